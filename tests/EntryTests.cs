/*
 * Checks how the main program starts, shuts down, refuses a bad setup with exit codes, and
 * confirms a pending update, each on a fresh install that ManagedInstall lays out.
 */
using System.IO;
using Xunit;

public class EntryTests : ManagedInstall
{
    [Fact]
    public void StartsLauncherOnFreshDataRootAndShutdownStopsIt()
    {
        Assert.Equal(0, Run("SOLBETECProf.exe", "--no-browser"));
        Assert.Contains("launcher remains active", File.ReadAllText(Path.Combine(Shared, "startup.log")));
        foreach (string pointer in new[] { Path.Combine(Local, "SOLBETEC-Managed", "install.json"), Path.Combine(Shared, "data-root.json") })
            Assert.Equal(DataRoot, (string)ReadJson(pointer)["data_root"]!);
        int pid = LauncherPid();
        // The kernel separates cmdline arguments with NUL bytes, so turning them into spaces lets
        // one substring check the launcher's whole argument order.
        string command = File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ');
        Assert.Contains("--root " + Current + " --data-root " + DataRoot + " --no-browser", command);

        Assert.Equal(0, Run("SOLBETECProf.exe", "--shutdown"));
        Assert.False(Running(pid));
    }

    [Fact]
    public void RefusesForeignFallbackFolderAndMissingLauncher()
    {
        Directory.CreateDirectory(DataRoot);
        File.WriteAllText(Path.Combine(DataRoot, "notes.txt"), "not a data root");
        // A data root folder holding only an unrelated file, and none of the launcher's marker
        // files, yields exit 20.
        Assert.Equal(20, Run("SOLBETECProf.exe", ""));

        // Emptying the folder first leaves the missing launcher directory as the only change,
        // which yields exit 23.
        File.Delete(Path.Combine(DataRoot, "notes.txt"));
        Directory.Delete(Path.Combine(Current, "launcher"), true);
        Assert.Equal(23, Run("SOLBETECProf.exe", ""));
    }

    [Fact]
    public void ConfirmsPendingUpdateOnlyForInstalledVersion()
    {
        string status = Path.Combine(Shared, "managed-update-status.json");
        Directory.CreateDirectory(Shared);
        File.WriteAllText(status, "{\"status\":\"applying\",\"to_version\":\"9.9.9\"}");
        Assert.Equal(0, Run("SOLBETECProf.exe", "--no-browser"));
        // The installed version is 1.0.0, so a pending update to 9.9.9 stays applying, while one
        // to 1.0.0 becomes succeeded.
        Assert.Equal("applying", (string)ReadJson(status)["status"]!);
        Run("SOLBETECProf.exe", "--shutdown");

        File.WriteAllText(status, "{\"status\":\"applying\",\"to_version\":\"1.0.0\"}");
        Assert.Equal(0, Run("SOLBETECProf.exe", "--no-browser"));
        Assert.Equal("succeeded", (string)ReadJson(status)["status"]!);
    }
}
