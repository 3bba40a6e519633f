// Stand-in for Velopack's Update.exe, as Velopack calls it:
// [--silent] apply --package P --waitPid N [--norestart] --rootDir R --packageDir D [-- ARGS]
// It waits for process N to end, writes the package's lib/app/ files over R/current/ and its .nuspec as
// R/current/sq.version, then, unless --norestart, starts the nuspec's mainExe with ARGS and VELOPACK_RESTART=1.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Update {
    private static int Main(string[] args) {
        int split = Array.IndexOf(args, "--");
        string[] options = split < 0 ? args : args.Take(split).ToArray();
        Func<string, string> option = name => options[Array.IndexOf(options, name) + 1];
        try {
            using (Process waited = Process.GetProcessById(int.Parse(option("--waitPid")))) {
                waited.WaitForExit();
            }
        } catch (ArgumentException) {}
        string current = Path.Combine(option("--rootDir"), "current");
        string mainExe = null;
        using (ZipArchive package = ZipFile.OpenRead(option("--package"))) {
            foreach (ZipArchiveEntry entry in package.Entries) {
                if (entry.FullName.StartsWith("lib/app/") && entry.Name != "") {
                    string target = Path.Combine(current, entry.FullName.Substring("lib/app/".Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                } else if (entry.FullName.EndsWith(".nuspec")) {
                    entry.ExtractToFile(Path.Combine(current, "sq.version"), true);
                    using (StreamReader reader = new StreamReader(entry.Open())) {
                        mainExe = Regex.Match(reader.ReadToEnd(), "<mainExe>(.*?)</mainExe>").Groups[1].Value;
                    }
                }
            }
        }
        if (Array.IndexOf(options, "--norestart") >= 0) {
            return 0;
        }
        ProcessStartInfo restart = new ProcessStartInfo(
            Path.Combine(current, mainExe),
            split < 0 ? "" : string.Join(" ", args.Skip(split + 1).Select(arg => "\"" + arg + "\""))
        );
        restart.UseShellExecute = false;
        restart.EnvironmentVariables["VELOPACK_RESTART"] = "1";
        Process.Start(restart);
        return 0;
    }
}
