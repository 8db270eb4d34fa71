// Stand-in for WeiDU, the mod installer that the setup runs as setup-<mod>.exe in the game folder.
// Named setup-X.exe it acts on X.tp2: --force-install N and --force-install-list N ... add those
// components to WeiDU.log; --force-uninstall N and --force-uninstall-list N ... remove them;
// --log F writes what it did to F. Other options are taken and ignored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

internal static class Program
{
    private static int Main(string[] args)
    {
        string setup = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
        string mod = setup.Substring(setup.IndexOf('-') + 1);
        List<string> installed = File.Exists("WeiDU.log") ? File.ReadAllLines("WeiDU.log").ToList() : new List<string>();
        var done = new List<string>();
        string log = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--log" && i + 1 < args.Length) log = args[++i];
            if (!args[i].StartsWith("--force-", StringComparison.Ordinal)) continue;
            bool install = args[i].StartsWith("--force-install", StringComparison.Ordinal), list = args[i].EndsWith("-list", StringComparison.Ordinal);
            for (int j = i + 1; j < args.Length && (list || j == i + 1) && !args[j].StartsWith("--", StringComparison.Ordinal); j++, i++)
            {
                int component = int.Parse(args[j]);
                // A WeiDU.log line: ~folder/mod.tp2~ #language #component // name
                var line = new Regex(@"^~[^~]*[/\\]" + Regex.Escape(mod) + @"\.tp2~\s+#\d+\s+#" + component + @"\b", RegexOptions.IgnoreCase);
                installed.RemoveAll(l => line.IsMatch(l));
                if (install) installed.Add("~" + mod + "/" + mod + ".tp2~ #0 #" + component + " // " + mod + " component " + component);
                done.Add((install ? "Installed " : "Removed ") + mod + " component " + component);
            }
        }
        File.WriteAllLines("WeiDU.log", installed.ToArray());
        foreach (string line in done) Console.WriteLine(line);
        if (log != null) File.WriteAllLines(log, done.ToArray());
        return 0;
    }
}
