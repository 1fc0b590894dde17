// Stand-in for the WMI query engine: parses and evaluates the WQL the callers send (SELECT list, FROM, WITHIN, WHERE with =, <>, <, >, LIKE, ISA, IS NULL, AND, OR, NOT).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal sealed class Wql
    {
        public List<string> Select;   // null: all properties
        public string From;
        public double Within;          // seconds, 0 when absent
        public Func<ManagementBaseObject, bool> Where = o => true;

        private readonly List<string> tokens = new List<string>();
        private readonly List<bool> quoted = new List<bool>();
        private int pos;

        public static Wql Parse(string text)
        {
            var q = new Wql();
            q.Tokenize(text ?? "");
            q.Expect("SELECT");
            if (q.Accept("*")) { }
            else
            {
                q.Select = new List<string> { q.Next() };
                while (q.Accept(",")) q.Select.Add(q.Next());
            }
            q.Expect("FROM");
            q.From = q.Next();
            if (q.Accept("WITHIN")) q.Within = double.Parse(q.Next(), CultureInfo.InvariantCulture);
            if (q.Accept("WHERE")) q.Where = q.ParseOr();
            if (q.pos < q.tokens.Count) throw new ManagementException("Invalid query: unexpected '" + q.tokens[q.pos] + "'");
            return q;
        }

        private void Tokenize(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length && s[i] != c)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length) i++;
                        sb.Append(s[i++]);
                    }
                    if (i >= s.Length) throw new ManagementException("Invalid query: unterminated string");
                    i++;
                    Add(sb.ToString(), true);
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
                {
                    int start = i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.')) i++;
                    Add(s.Substring(start, i - start), false);
                }
                else if (i + 1 < s.Length && (s.Substring(i, 2) == "<>" || s.Substring(i, 2) == "!=" || s.Substring(i, 2) == "<=" || s.Substring(i, 2) == ">="))
                {
                    Add(s.Substring(i, 2), false);
                    i += 2;
                }
                else
                {
                    Add(c.ToString(), false);
                    i++;
                }
            }
        }

        private void Add(string token, bool isString) { tokens.Add(token); quoted.Add(isString); }

        private bool IsWord(string word) => pos < tokens.Count && !quoted[pos] && string.Equals(tokens[pos], word, StringComparison.OrdinalIgnoreCase);

        private bool Accept(string word)
        {
            if (!IsWord(word)) return false;
            pos++;
            return true;
        }

        private void Expect(string word)
        {
            if (!Accept(word)) throw new ManagementException("Invalid query: expected " + word);
        }

        private string Next()
        {
            if (pos >= tokens.Count) throw new ManagementException("Invalid query: unexpected end");
            return tokens[pos++];
        }

        private Func<ManagementBaseObject, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Accept("OR"))
            {
                var l = left; var r = ParseAnd();
                left = o => l(o) || r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseAnd()
        {
            var left = ParseNot();
            while (Accept("AND"))
            {
                var l = left; var r = ParseNot();
                left = o => l(o) && r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> ParseNot()
        {
            if (Accept("NOT"))
            {
                var inner = ParseNot();
                return o => !inner(o);
            }
            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            var property = Next();
            if (Accept("ISA"))
            {
                var cls = Next();
                // Only an exact class-name match counts here, while WMI's ISA also accepts
                // instances of subclasses of the named class.
                return o => Resolve(o, property) is ManagementBaseObject target && string.Equals(target.ClassName, cls, StringComparison.OrdinalIgnoreCase);
            }
            if (Accept("IS"))
            {
                bool not = Accept("NOT");
                Expect("NULL");
                return o => (Resolve(o, property) == null) != not;
            }
            bool notLike = Accept("NOT");
            if (Accept("LIKE"))
            {
                var regex = LikeToRegex(Next());
                return o => Resolve(o, property) is object v && !(v is Array) && regex.IsMatch(Text(v)) != notLike;
            }
            var op = Next();
            bool isString = quoted[pos];
            var literal = Next();
            if (!isString && string.Equals(literal, "NULL", StringComparison.OrdinalIgnoreCase))
                return o => op == "=" ? Resolve(o, property) == null : op == "<>" || op == "!=" ? Resolve(o, property) != null : false;
            return o =>
            {
                var v = Resolve(o, property);
                if (v == null || v is Array || v is ManagementBaseObject) return false;
                int cmp = Compare(v, literal);
                switch (op)
                {
                    case "=": return cmp == 0;
                    case "<>": case "!=": return cmp != 0;
                    case "<": return cmp < 0;
                    case ">": return cmp > 0;
                    case "<=": return cmp <= 0;
                    case ">=": return cmp >= 0;
                    default: throw new ManagementException("Invalid query: operator " + op);
                }
            };
        }

        private static object Resolve(ManagementBaseObject o, string path)
        {
            object current = o;
            foreach (var part in path.Split('.'))
            {
                if (!(current is ManagementBaseObject mbo) || !mbo.TryGet(part, out current)) return null;
            }
            return current;
        }

        private static string Text(object v) => v is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(v, CultureInfo.InvariantCulture);

        private static int Compare(object v, string literal)
        {
            if (v is bool b)
            {
                bool other = literal.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || literal == "1";
                return b == other ? 0 : 1;
            }
            if (!(v is string) && decimal.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture).CompareTo(number);
            return string.Compare(Text(v), literal, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>% any run, _ one character, [abc] / [^abc] a set; everything else literal, without case.</summary>
        internal static Regex LikeToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    int end = pattern.IndexOf(']', i + 1);
                    var set = pattern.Substring(i + 1, end - i - 1);
                    bool negate = set.StartsWith("^");
                    if (negate) set = set.Substring(1);
                    sb.Append('[').Append(negate ? "^" : "").Append(Regex.Escape(set).Replace("\\-", "-").Replace("]", "\\]")).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>Rows of a data query: instances of FROM that pass WHERE, cut to the SELECT list.</summary>
        public List<ManagementBaseObject> Run(Newtonsoft.Json.Linq.JObject root, string ns)
        {
            return Repository.Instances(root, ns, From).Where(Where).Select(o => Select == null ? o : o.Project(Select)).ToList();
        }
    }
}
