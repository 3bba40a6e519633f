/*
 * Starts a Velopack-managed install: Velopack handles its hooks first, without applying updates on
 * startup. Main then finds a data root through pointer files and starts the bundled launcher with
 * that root plus selected flags. It either waits for a shutdown run to finish or confirms the
 * launcher stays up. Only after that does it check whether a pending update can be marked
 * succeeded or failed through a local health endpoint. All diagnostics go to a startup log whose
 * path Main sets before the first Log call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velopack;

internal static class SolbetecManagedEntry {
    /// <summary>
    /// Stays null until Main sets it, so any Log call before then writes nothing.
    /// </summary>
    private static string StartupLog;
    /// <summary>
    /// Appends one UTC ISO 8601 timestamped line; any IO error is swallowed so logging can never
    /// end startup.
    /// </summary>
    private static void Log(string message) {
        try {
            if (StartupLog != null) {
                File.AppendAllText(
                    StartupLog,
                    DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine
                );
            }
        } catch {}
    }

    /// <summary>
    /// Exit codes: 20 no data root, 23 launcher missing, 24 start failed, 25 shutdown wait timed
    /// out, 26 unexpected exception, 27 launcher exited within 5 seconds, 0 launcher still running;
    /// a shutdown run returns the launcher's own exit code.
    /// </summary>
    private static int Main(string[] args) {
        // Velopack runs before any other work so its hooks can act; SetAutoApplyOnStartup(false)
        // keeps a downloaded update from being applied here.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        try {
            // Trimming the trailing separator makes GetParent return the folder above the app
            // folder; for example "C:\App\current\" becomes "C:\App\current", whose parent is
            // "C:\App".
            string current = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar
            );
            string parent = Directory.GetParent(current).FullName;
            // The shared folder lives beside the app folder rather than inside it.
            string shared = Path.Combine(parent, "shared");
            Directory.CreateDirectory(shared);
            StartupLog = Path.Combine(shared, "startup.log");
            Log("entry started");
            string dataRoot = ResolveDataRoot(parent, shared);
            if (dataRoot == null) {
                Log("data pointer missing or invalid");
                return 20;
            }
            string launcher = Path.Combine(
                current,
                "launcher",
                "SOLBETECLauncher.exe"
            );
            if (!File.Exists(launcher)) {
                Log("launcher missing");
                return 23;
            }
            string launcherArgs = "--root \"" + current + "\" --data-root \"" +
                dataRoot + "\"";
            // Only --no-browser and --shutdown are forwarded, matched case-insensitively but
            // passed on with their original casing.
            foreach (string arg in args) {
                if (arg.Equals(
                        "--no-browser",
                        StringComparison.OrdinalIgnoreCase
                    ) ||
                    arg.Equals(
                        "--shutdown",
                        StringComparison.OrdinalIgnoreCase
                    )) {
                    launcherArgs += " " + arg;
                }
            }
            ProcessStartInfo psi = new ProcessStartInfo(launcher, launcherArgs);
            psi.WorkingDirectory = Path.GetDirectoryName(launcher);
            psi.UseShellExecute = false;
            // Setting environment variables on ProcessStartInfo requires UseShellExecute to be
            // false, as set above.
            psi.EnvironmentVariables["SOLBETEC_MANAGED_MODE"] = "1";
            Process started = Process.Start(psi);
            if (started == null) {
                Log("launcher start failed");
                return 24;
            }
            Log("launcher started pid=" + started.Id);
            // With --shutdown the entry blocks up to 150 seconds for the launcher and mirrors its
            // exit code.
            if (Array.Exists(
                    args,
                    delegate(string arg) {
                        return arg.Equals(
                            "--shutdown",
                            StringComparison.OrdinalIgnoreCase
                        );
                    }
                )) {
                if (!started.WaitForExit(150000)) {
                    Log("shutdown timeout");
                    return 25;
                }
                Log("shutdown exit=" + started.ExitCode);
                return started.ExitCode;
            }
            // A launcher that exits within 5 seconds counts as a failed start; only one still
            // running afterwards lets the pending-update check run.
            if (started.WaitForExit(5000)) {
                Log("launcher exited early code=" + started.ExitCode);
                return 27;
            }
            Log("launcher remains active");
            CompletePendingUpdateIfHealthy(current, shared, dataRoot);
            return 0;
        } catch (Exception ex) {
            Log("entry exception=" + ex.GetType().Name + ": " + ex.Message);
            return 26;
        }
    }

    /// <summary>
    /// Tries the LocalApplicationData pointer first, then the shared one; the first naming a valid
    /// data root wins and is rewritten to both files so they agree.
    /// </summary>
    private static string ResolveDataRoot(string managedRoot, string shared) {
        string local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData
        );
        string persistent = Path.Combine(
            local,
            "SOLBETEC-Managed",
            "install.json"
        );
        string replaceable = Path.Combine(shared, "data-root.json");
        foreach (string pointerPath in new string[] {
            persistent, replaceable
        }) {
            string candidate = ReadPointer(pointerPath);
            if (IsDataRoot(candidate)) {
                PersistPointers(
                    candidate,
                    managedRoot,
                    persistent,
                    replaceable
                );
                return candidate;
            }
        }
        // The fallback is claimed only if it is already a data root or is empty, so a folder
        // holding other content yields null.
        string fallback = Path.Combine(local, "SOLBETEC");
        if (!Directory.Exists(fallback)) {
            Directory.CreateDirectory(fallback);
        }
        if (IsDataRoot(fallback) ||
            Directory.GetFileSystemEntries(fallback).Length == 0) {
            PersistPointers(fallback, managedRoot, persistent, replaceable);
            return Path.GetFullPath(fallback);
        }
        return null;
    }

    private static string ReadPointer(string path) {
        try {
            if (!File.Exists(path)) {
                return null;
            }
            string text = File.ReadAllText(path);
            // Takes the first "data_root" string value via regex, allowing escaped characters
            // inside; {"data_root":"C:\\Data"} gives C:\Data after Unescape.
            Match match = Regex.Match(
                text,
                "\\\"data_root\\\"\\s*:\\s*\\\"(?<value>(?:\\\\.|[^\\\"])*)\\\""
            );
            if (!match.Success) {
                return null;
            }
            string value = Regex.Unescape(match.Groups["value"].Value);
            return Path.GetFullPath(value);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// A directory counts as a data root if it exists and holds at least one of three marker files.
    /// </summary>
    private static bool IsDataRoot(string value) {
        if (String.IsNullOrWhiteSpace(value) || !Directory.Exists(value)) {
            return false;
        }
        return File.Exists(
            Path.Combine(value, "config", "installation-complete.json")
        ) ||
            File.Exists(Path.Combine(value, "config", "schema-version.json")) ||
            File.Exists(Path.Combine(value, "private", "runtime-admin.json"));
    }

    private static void PersistPointers(
        string dataRoot,
        string managedRoot,
        string persistent,
        string replaceable
    ) {
        // The same single-line JSON goes to both pointer files.
        JObject json = new JObject();
        json["protocol_version"] = 1;
        json["data_root"] = Path.GetFullPath(dataRoot);
        json["managed_root"] = Path.GetFullPath(managedRoot);
        json["updated_at"] = DateTime.UtcNow.ToString("o");
        string text = json.ToString(Formatting.None);
        WriteAtomic(persistent, text);
        WriteAtomic(replaceable, text);
    }

    /// <summary>
    /// Writes a uniquely named temp file beside the target as UTF-8 without BOM, then replaces or
    /// moves it into place so the target is swapped whole.
    /// </summary>
    private static void WriteAtomic(string path, string value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, value, new UTF8Encoding(false));
        if (File.Exists(path)) {
            File.Replace(temp, path, null);
        } else {
            File.Move(temp, path);
        }
    }

    /// <summary>
    /// Acts only when status is "applying" and to_version equals this app folder's APP_VERSION;
    /// otherwise the status file is left untouched.
    /// </summary>
    private static void CompletePendingUpdateIfHealthy(
        string current,
        string shared,
        string dataRoot
    ) {
        try {
            string statusPath = Path.Combine(
                shared,
                "managed-update-status.json"
            );
            if (!File.Exists(statusPath)) {
                return;
            }
            JObject status = JObject.Parse(File.ReadAllText(statusPath));
            if ((string)status["status"] != "applying") {
                return;
            }
            string versionText = File.ReadAllText(
                Path.Combine(current, "version.json")
            );
            JObject version = JObject.Parse(versionText);
            if ((string)status["to_version"] != (string)version["APP_VERSION"]) {
                return;
            }
            string runtimePath = Path.Combine(
                dataRoot,
                "run",
                "runtime.json"
            );
            // Polls up to 60 times, sleeping one second after each failed try; a missing
            // runtime.json, bad URL, non-loopback host, HTTP error or timeout all just retry.
            for (int attempt = 0; attempt < 60; attempt++) {
                try {
                    JObject runtime = JObject.Parse(
                        File.ReadAllText(runtimePath)
                    );
                    Uri baseUri = new Uri((string)runtime["url"] ?? "");
                    // A path starting with "/" replaces any path in the base URL, so only its
                    // scheme, host and port are used.
                    Uri healthUri = new Uri(
                        baseUri,
                        "/commercial_health.php"
                    );
                    // Throwing here falls into the retry catch, so non-loopback hosts are never
                    // contacted.
                    if (healthUri.Host != "127.0.0.1" && healthUri.Host != "localhost") {
                        throw new InvalidOperationException(
                            "Unexpected health host."
                        );
                    }
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
                        healthUri
                    );
                    request.Timeout = 3000;
                    using (HttpWebResponse response =
                        (HttpWebResponse)request.GetResponse()) {
                        // GetResponse throws for error status codes, which also lands in the retry
                        // catch.
                        if (response.StatusCode == HttpStatusCode.OK) {
                            status["status"] = "succeeded";
                            status["updated_at"] = DateTime.UtcNow.ToString("o");
                            string temp = statusPath + "." +
                                Guid.NewGuid().ToString("N") + ".tmp";
                            File.WriteAllText(
                                temp,
                                status.ToString(Formatting.None)
                            );
                            File.Replace(temp, statusPath, null);
                            Log("managed update health passed");
                            return;
                        }
                    }
                } catch {}
                Thread.Sleep(1000);
            }
            // Once all attempts are used up, the status becomes "failed", written with the same
            // temp-and-replace step.
            Log("managed update health not confirmed");
            status["status"] = "failed";
            status["updated_at"] = DateTime.UtcNow.ToString("o");
            string failed = statusPath + "." + Guid.NewGuid().ToString("N") +
                ".tmp";
            File.WriteAllText(failed, status.ToString(Formatting.None));
            File.Replace(failed, statusPath, null);
        } catch (Exception ex) {
            Log("managed update status error=" + ex.GetType().Name);
        }
    }
}
