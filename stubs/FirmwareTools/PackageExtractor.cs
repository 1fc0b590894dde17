// Stand-in for a firmware package's self-extracting installer: "/DIR=<folder>" writes the files it carries (its embedded resources) there.
using System;
using System.IO;
using System.Reflection;

static class PackageExtractor
{
    static int Main(string[] args)
    {
        string target = null;
        // Only /DIR is read; /VERYSILENT and other switches are ignored, and there is no default
        // folder to fall back on.
        foreach (string arg in args)
            if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase))
                target = arg.Substring("/DIR=".Length).Trim('"', '\'');
        if (string.IsNullOrEmpty(target))
        {
            Console.WriteLine("Usage: /VERYSILENT /DIR=<folder>");
            return 1;
        }
        Directory.CreateDirectory(target);
        Assembly self = Assembly.GetEntryAssembly();
        foreach (string name in self.GetManifestResourceNames())
            using (Stream from = self.GetManifestResourceStream(name))
            using (Stream to = File.Create(Path.Combine(target, name)))
                from.CopyTo(to);
        return 0;
    }
}
