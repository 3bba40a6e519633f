/*
 * Runs GartaTro.exe with --check and --install against the temporary install and the packages that
 * AddPackage writes to the feed folder. Install progress is read back from
 * managed-update-status.json in Shared, whose status moves from applying to succeeded or failed.
 */
using System.IO;
using System.Threading;
using Xunit;

public class UpdaterTests : ManagedInstall
{
    private string Status => Path.Combine(Shared, "managed-update-status.json");

    public UpdaterTests()
    {
        string metadata = Path.Combine(Current, "resources", "managed-update.json");
        // Each test then runs in the TEST environment; the refusal test rewrites the file to
        // PRODUCTION with another feed.
        File.WriteAllText(metadata, File.ReadAllText(metadata).Replace("PRODUCTION", "TEST"));
    }

    [Fact]
    public void CheckReportsWhetherFeedHoldsNewerPackage()
    {
        Assert.Equal(0, Run("GartaTro.exe", "--check", out string output));
        // The output is compared as exact text, so key order matters; with an empty feed nothing
        // is available and version is the installed 1.0.0.
        Assert.Equal("{\"success\":true,\"available\":false,\"installable\":false,\"version\":\"1.0.0\",\"release_notes\":\"\"}", output.Trim());

        AddPackage("1.0.1");
        Assert.Equal(0, Run("GartaTro.exe", "--check", out output));
        Assert.Equal("{\"success\":true,\"available\":true,\"installable\":true,\"version\":\"1.0.1\",\"release_notes\":\"\"}", output.Trim());
    }

    [Fact]
    public void CheckRefusesUntrustedProductionFeedAndOtherArguments()
    {
        File.WriteAllText(Path.Combine(Current, "resources", "managed-update.json"),
            "{\"feed\":\"https://updates.example.evil/\",\"channel\":\"win\",\"environment\":\"PRODUCTION\"}");
        Assert.Equal(1, Run("GartaTro.exe", "--check", out string output));
        Assert.Equal("{\"success\":false,\"error\":\"managed_update_check_failed\"}", output.Trim());
        Assert.Contains("Update feed is not trusted.", File.ReadAllText(Path.Combine(Shared, "managed-update.log")));

        // With no arguments the exit code is 2, unlike the 1 of a failed check.
        Assert.Equal(2, Run("GartaTro.exe", ""));
    }

    [Fact]
    public void InstallStopsRuntimeBacksUpDataAndAppliesPackage()
    {
        Assert.Equal(0, Run("SOLBETECProf.exe", "--no-browser"));
        AddPackage("1.0.1");

        Assert.Equal(0, Run("GartaTro.exe", "--install"));
        string backup = (string)ReadJson(Status)["backup_path"]!;
        // The launcher's --shutdown deletes run/runtime.json, so its absence from the backup shows
        // the runtime was stopped before the snapshot.
        Assert.False(File.Exists(Path.Combine(backup, "run", "runtime.json")), "the runtime was still running at the snapshot");
        Assert.True(File.Exists(Path.Combine(backup, "config", "installation-complete.json")));
        Assert.True(File.Exists(Path.Combine(backup, "snapshot-complete.json")));
        // The status can still read applying when --install returns, so this polls once a second
        // for at most 60 seconds.
        for (int second = 0; second < 60 && (string)ReadJson(Status)["status"]! == "applying"; second++) Thread.Sleep(1000);
        Assert.Equal("succeeded", (string)ReadJson(Status)["status"]!);
        Assert.Equal("1.0.1", (string)ReadJson(Path.Combine(Current, "version.json"))["APP_VERSION"]!);
    }

    [Fact]
    public void FailedInstallRecordsErrorAndLeavesPackageUnapplied()
    {
        AddPackage("1.0.1");
        Directory.Delete(Path.Combine(Current, "launcher"), true);
        Assert.Equal(1, Run("GartaTro.exe", "--install"));
        Assert.Equal("failed", (string)ReadJson(Status)["status"]!);
        // Without the launcher directory the runtime cannot be stopped, and the error is stored as
        // exception type and message.
        Assert.Equal("InvalidOperationException: Runtime shutdown failed.", (string)ReadJson(Status)["error"]!);

        Assert.Equal(0, Run("GartaTro.exe", "--check", out string output));
        // The package is still reported as available, so current was not updated.
        Assert.Contains("\"available\":true", output);
    }
}
