/*
 * A helper that checks for and installs managed updates through Velopack, in one of two modes.
 * With --check it prints a single JSON line about whether an update is available. With --install
 * it downloads the update, stops the runtime through the main executable, waits until the runtime
 * processes exit, and copies the data folder into a backup under the shared folder. It then hands
 * the update to Velopack to apply once this process exits, writing a status JSON file at each
 * stage. On failure it appends to a log, records a failed status, and either prints an error JSON
 * line or restarts the main executable.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

internal static class GartaTro
{
    /// <summary>
    /// Current is the executable's folder without a trailing separator, Root is its parent, and
    /// Shared is "shared" under Root; they are set before the mode is validated, so the catch block
    /// can usually use them.
    /// </summary>
    private static string Current;
    private static string Root;
    private static string Shared;
    private static string StatusPath;

    private static int Main(string[] args)
    {
        // Any argument count other than one gives an empty mode, which returns exit code 2 below.
        string mode = args.Length == 1 ? args[0] : "";
        try
        {
            // Runs before argument validation; automatic apply on startup is disabled.
            Velopack.VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            Root = Directory.GetParent(Current).FullName;
            Shared = Path.Combine(Root, "shared");
            StatusPath = Path.Combine(Shared, "managed-update-status.json");
            // Exit codes are 2 for an unknown mode, 1 for any caught failure, and 0 otherwise.
            if (mode != "--check" && mode != "--install") return 2;
            var metadata = JObject.Parse(File.ReadAllText(Path.Combine(Current, "resources", "managed-update.json")));
            string feed = (string)metadata["feed"];
            string channel = (string)metadata["channel"];
            string environment = (string)metadata["environment"];
            // TEST lets an environment variable replace the feed without any host check;
            // PRODUCTION requires an absolute https URL with one of two fixed host names; any
            // other environment value throws.
            if (environment == "TEST")
            {
                string env = Environment.GetEnvironmentVariable("GARTATRO_FEED");
                if (!string.IsNullOrWhiteSpace(env)) feed = env;
            }
            else if (environment != "PRODUCTION" || !Uri.TryCreate(feed, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps || (uri.Host != "updates.example" && uri.Host != "www.updates.example"))
            {
                throw new InvalidOperationException("Update feed is not trusted.");
            }
            var manager = new Velopack.UpdateManager(feed, new Velopack.UpdateOptions { ExplicitChannel = channel });
            if (!manager.IsInstalled) throw new InvalidOperationException("Managed installation not detected.");
            var update = manager.CheckForUpdates();
            // The target release version when an update exists, otherwise the installed version,
            // so a no-op install reports the current version.
            string version = update == null ? manager.CurrentVersion.ToString() : update.TargetFullRelease.Version.ToString();
            if (mode == "--check")
            {
                var check = new JObject();
                check["success"] = true;
                check["available"] = update != null;
                // installable always equals available, and release_notes is always empty.
                check["installable"] = update != null;
                check["version"] = version;
                check["release_notes"] = "";
                Console.WriteLine(check.ToString(Newtonsoft.Json.Formatting.None));
                return 0;
            }
            // An install with nothing to download records success without touching the runtime.
            if (update == null)
            {
                WriteStatus("succeeded", version);
                return 0;
            }
            Directory.CreateDirectory(Shared);
            // Status moves through preparing, downloaded, runtime-stopped and applying; each write
            // replaces the previous file.
            WriteStatus("preparing", version);
            manager.DownloadUpdates(update);
            WriteStatus("downloaded", version);
            string main = Path.Combine(Current, "SOLBETECProf.exe");
            var shutdown = new System.Diagnostics.ProcessStartInfo(main, "--shutdown");
            shutdown.WorkingDirectory = Current;
            shutdown.UseShellExecute = false;
            shutdown.CreateNoWindow = true;
            using (var process = System.Diagnostics.Process.Start(shutdown))
            {
                // The shutdown call must exit with code 0 within 180000 ms (three minutes); a null
                // process, a timeout or a nonzero code all throw.
                if (process == null || !process.WaitForExit(180000) || process.ExitCode != 0) throw new InvalidOperationException("Runtime shutdown failed.");
            }
            // Polls up to 60 times, one second apart, so this adds up to about another minute; the
            // check after the loop decides failure.
            for (int attempt = 0; attempt < 60 && RuntimeStillRunning(); attempt++) System.Threading.Thread.Sleep(1000);
            if (RuntimeStillRunning()) throw new InvalidOperationException("Runtime processes remain active.");
            WriteStatus("runtime-stopped", version);
            string dataRoot = ReadDataRoot();
            // The folder name is a UTC timestamp in yyyyMMdd-HHmmss form plus a 32-character hex
            // GUID, so two runs in the same second get distinct folders.
            string backup = Path.Combine(Shared, "data-backups", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            CopyDataRoot(dataRoot, backup);
            // Only the applying status carries backup_path.
            WriteStatus("applying", version, backup);
            // Returns 0 straight after this call; the apply itself happens after this process
            // exits.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, false, true);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // Shared is null if the failure came before it was assigned, and then nothing is
                // logged; logging errors are swallowed so they cannot change the exit code.
                if (!string.IsNullOrWhiteSpace(Shared))
                {
                    Directory.CreateDirectory(Shared);
                    File.AppendAllText(Path.Combine(Shared, "managed-update.log"), DateTime.UtcNow.ToString("o") + " " + ex + Environment.NewLine);
                }
            }
            catch { }
            // The failed status has an empty version; it is wrapped in try because StatusPath may
            // be unset or unwritable.
            if (args.Length == 1 && args[0] == "--install") { try { WriteStatus("failed", "", null, ex.GetType().Name + ": " + ex.Message); } catch { } }
            if (args.Length == 1 && args[0] == "--check")
            {
                var result = new JObject();
                result["success"] = false;
                result["error"] = "managed_update_check_failed";
                Console.WriteLine(result.ToString(Newtonsoft.Json.Formatting.None));
            }
            else { try { var restart = new System.Diagnostics.ProcessStartInfo(Path.Combine(Current, "SOLBETECProf.exe"), "--no-browser"); restart.WorkingDirectory = Current; restart.UseShellExecute = false; System.Diagnostics.Process.Start(restart); } catch { } }
            return 1;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temp file, then replaces or moves it over StatusPath, so a reader
    /// sees either the whole old file or the whole new one.
    /// </summary>
    private static void WriteStatus(string status, string version, string backup = null, string error = null)
    {
        Directory.CreateDirectory(Shared);
        var value = new JObject();
        value["status"] = status;
        value["to_version"] = version;
        value["updated_at"] = DateTime.UtcNow.ToString("o");
        if (backup != null) value["backup_path"] = backup;
        if (error != null) value["error"] = error;
        string temp = StatusPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, value.ToString(Newtonsoft.Json.Formatting.None));
        if (File.Exists(StatusPath)) File.Replace(temp, StatusPath, null); else File.Move(temp, StatusPath);
    }

    /// <summary>
    /// Reads the LocalAppData install.json first, then shared/data-root.json; the first non-blank
    /// data_root wins, and missing or unparsable pointer files are skipped. The chosen folder must
    /// hold at least one of three marker files. Both pointers are rewritten before the check that
    /// Shared is not inside the data root.
    /// </summary>
    private static string ReadDataRoot()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] pointerFiles = new string[] { Path.Combine(localAppData, "SOLBETEC-Managed", "install.json"), Path.Combine(Shared, "data-root.json") };
        string root = null;
        foreach (string pointerFile in pointerFiles)
        {
            try
            {
                if (!File.Exists(pointerFile)) continue;
                var pointer = JObject.Parse(File.ReadAllText(pointerFile));
                string candidate = (string)pointer["data_root"];
                if (!string.IsNullOrWhiteSpace(candidate)) { root = Path.GetFullPath(candidate); break; }
            }
            catch { }
        }
        if (string.IsNullOrWhiteSpace(root)) root = Path.Combine(localAppData, "SOLBETEC");
        bool valid = Directory.Exists(root) && (File.Exists(Path.Combine(root, "config", "installation-complete.json")) || File.Exists(Path.Combine(root, "config", "schema-version.json")) || File.Exists(Path.Combine(root, "private", "runtime-admin.json")));
        if (!valid) throw new InvalidOperationException("DataRoot marker is missing.");
        PersistPointers(root);
        // Appending a separator makes C:\Data\shared count as inside C:\Data, while
        // C:\DataX\shared does not.
        if (Shared.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Backup destination is inside DataRoot.");
        return root;
    }

    /// <summary>
    /// Both pointer files get identical JSON, written through the same temp-then-replace pattern as
    /// the status file.
    /// </summary>
    private static void PersistPointers(string dataRoot)
    {
        var pointer = new JObject();
        pointer["protocol_version"] = 1;
        pointer["data_root"] = dataRoot;
        pointer["managed_root"] = Root;
        pointer["updated_at"] = DateTime.UtcNow.ToString("o");
        string text = pointer.ToString(Newtonsoft.Json.Formatting.None);
        foreach (string pointerFile in new string[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLBETEC-Managed", "install.json"), Path.Combine(Shared, "data-root.json") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pointerFile));
            string temp = pointerFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, text);
            if (File.Exists(pointerFile)) File.Replace(temp, pointerFile, null); else File.Move(temp, pointerFile);
        }
    }

    /// <summary>
    /// Makes two passes over the files. The first rejects reparse-point files and sums their sizes,
    /// throwing OverflowException on overflow, then requires free space of at least the total plus
    /// 512 MiB; for 2 GiB of data that means 2.5 GiB free. The second copies without overwriting,
    /// so an existing destination file throws. The marker file is written last, so its presence
    /// means every copy finished.
    /// </summary>
    private static void CopyDataRoot(string source, string target)
    {
        var files = System.Linq.Enumerable.ToArray(SafeFiles(source));
        long total = 0;
        foreach (string file in files)
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("DataRoot contains a reparse point.");
            total = checked(total + new FileInfo(file).Length);
        }
        var drive = new DriveInfo(Path.GetPathRoot(target));
        if (drive.AvailableFreeSpace < total + 512L * 1024 * 1024) throw new InvalidOperationException("Not enough disk space for the data snapshot.");
        Directory.CreateDirectory(target);
        foreach (string file in files)
        {
            // With source C:\Data and file C:\Data\config\a.json, the relative path is
            // config\a.json.
            string relative = file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
            string destination = Path.Combine(target, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            File.Copy(file, destination, false);
        }
        var marker = new JObject();
        marker["source"] = source;
        marker["file_count"] = files.Length;
        marker["bytes"] = total;
        marker["completed_at"] = DateTime.UtcNow.ToString("o");
        File.WriteAllText(Path.Combine(target, "snapshot-complete.json"), marker.ToString());
    }

    /// <summary>
    /// Depth-first walk using an explicit stack. Every directory, including the root, is checked
    /// for the reparse attribute before its children are listed. Because the method is lazy, any
    /// exception surfaces inside the ToArray call in CopyDataRoot.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SafeFiles(string root)
    {
        var stack = new System.Collections.Generic.Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string directory = stack.Pop();
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("DataRoot contains a reparse directory.");
            foreach (string child in Directory.EnumerateDirectories(directory)) stack.Push(child);
            foreach (string file in Directory.EnumerateFiles(directory)) yield return file;
        }
    }

    /// <summary>
    /// Reports true only for a process with one of the four names whose executable lies under
    /// Current. A process whose module path cannot be read is ignored, and each process object is
    /// disposed.
    /// </summary>
    private static bool RuntimeStillRunning()
    {
        string[] names = new string[] { "SOLBETECLauncher", "nginx", "php-cgi", "mysqld" };
        foreach (string name in names)
        {
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    string path = process.MainModule.FileName;
                    if (path.StartsWith(Current + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
                finally { process.Dispose(); }
            }
        }
        return false;
    }
}
