// Stand-in for WMI event delivery (ManagementEventWatcher): polls the repository file and raises __InstanceCreationEvent /
// __InstanceDeletionEvent when instances appear in or leave it, and extrinsic events when an instance of the event class appears.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Management
{
    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        private Thread thread;
        private volatile bool running;

        public ManagementEventWatcher() : this(new ManagementScope(), null) { }
        public ManagementEventWatcher(string query) : this(new ManagementScope(), new EventQuery(query)) { }
        public ManagementEventWatcher(EventQuery query) : this(new ManagementScope(), query) { }
        public ManagementEventWatcher(string scope, string query) : this(new ManagementScope(scope), new EventQuery(query)) { }
        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            Scope = scope ?? new ManagementScope();
            Query = query;
        }

        public ManagementScope Scope { get; set; }
        public EventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (running) return;
            var wql = Wql.Parse(Query.QueryString);
            var ns = Scope.Path;
            bool creation = string.Equals(wql.From, "__InstanceCreationEvent", StringComparison.OrdinalIgnoreCase);
            bool deletion = string.Equals(wql.From, "__InstanceDeletionEvent", StringComparison.OrdinalIgnoreCase);
            // Intrinsic events watch every class of the namespace; an extrinsic event class is watched for new instances of itself.
            string watched = creation || deletion ? null : wql.From;
            var seen = Snapshot(ns, watched);
            // With no WITHIN clause the repository file is polled once a second.
            var interval = TimeSpan.FromSeconds(wql.Within > 0 ? wql.Within : 1);
            running = true;
            thread = new Thread(() =>
            {
                while (running)
                {
                    Thread.Sleep(interval);
                    if (!running) break;
                    Dictionary<string, ManagementBaseObject> now;
                    try { now = Snapshot(ns, watched); }
                    catch (Exception) { continue; }   // a file being edited by hand is read again next time
                    var events = new List<ManagementBaseObject>();
                    if (!deletion)
                        events.AddRange(now.Where(p => !seen.ContainsKey(p.Key)).Select(p => Wrap(creation ? "__InstanceCreationEvent" : null, p.Value)));
                    else
                        events.AddRange(seen.Where(p => !now.ContainsKey(p.Key)).Select(p => Wrap("__InstanceDeletionEvent", p.Value)));
                    seen = now;
                    foreach (var e in events.Where(wql.Where))
                    {
                        if (!running) break;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
                    }
                }
            }) { IsBackground = true, Name = "WMI event watcher" };
            thread.Start();
        }

        public void Stop()
        {
            running = false;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
            thread = null;
        }

        public void Dispose() => Stop();

        private static ManagementBaseObject Wrap(string eventClass, ManagementBaseObject target)
        {
            if (eventClass == null) return target;
            var e = new ManagementBaseObject(null, eventClass);
            e["TargetInstance"] = target;
            e["TIME_CREATED"] = (ulong)DateTime.UtcNow.ToFileTimeUtc();
            return e;
        }

        /// <summary>Instances keyed by class and content; equal twins get a running number.</summary>
        private static Dictionary<string, ManagementBaseObject> Snapshot(string ns, string cls)
        {
            var result = new Dictionary<string, ManagementBaseObject>();
            foreach (var o in Repository.Read(root => Repository.Instances(root, ns, cls)))
            {
                var key = o.ClassName + ":" + Repository.Canonical(o.Stored);
                int n = 0;
                while (result.ContainsKey(key + "#" + n)) n++;
                result[key + "#" + n] = o;
            }
            return result;
        }
    }
}
