/*
 * Gives each test its own temporary root and lays out an install there by running stubs/install.sh
 * through bash. Installed programs then run through the install's mono, with XDG_DATA_HOME set to
 * Local and GARTATRO_FEED set to Feed, and the tests expect the data root at Local/SOLBETEC.
 * AddPackage fills Feed, and Dispose stops any launcher and then deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

// A managed install laid out by stubs/install.sh in a folder of its own, with its own XDG_DATA_HOME and feed folder.
public abstract class ManagedInstall : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("solbetec-").FullName;
    protected string Current => Path.Combine(Root, "current");
    protected string Shared => Path.Combine(Root, "shared");
    protected string Local => Path.Combine(Root, "local");
    protected string DataRoot => Path.Combine(Local, "SOLBETEC");
    protected string Feed => Path.Combine(Root, "feed");

    protected ManagedInstall()
    {
        string top = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(top, "stubs", "install.sh"))) top = Path.GetDirectoryName(top)!;
        using var install = Process.Start("bash", new[] { Path.Combine(top, "stubs", "install.sh"), Root });
        install.WaitForExit();
        // Feed starts empty, so a check finds no package until AddPackage writes one.
        Directory.CreateDirectory(Feed);
    }

    // Runs an installed program with the install's mono; output is read only when asked, since a launcher keeps it open.
    protected int Run(string program, string args) => Run(program, args, false, out _);

    protected int Run(string program, string args, out string output) => Run(program, args, true, out output);

    private int Run(string program, string args, bool readOutput, out string output)
    {
        // The program path and args are joined with one space, so args goes through as a single
        // command-line string.
        var start = new ProcessStartInfo(Path.Combine(Current, "mono"), Path.Combine(Current, program) + " " + args);
        start.Environment["XDG_DATA_HOME"] = Local;
        start.Environment["GARTATRO_FEED"] = Feed;
        start.RedirectStandardOutput = readOutput;
        using var process = Process.Start(start)!;
        // Output is read to its end before waiting, so a child that fills the pipe is not left
        // blocked while the test waits.
        output = readOutput ? process.StandardOutput.ReadToEnd() : "";
        process.WaitForExit();
        return process.ExitCode;
    }

    protected static JsonNode ReadJson(string path) => JsonNode.Parse(File.ReadAllText(path))!;

    protected int LauncherPid() => (int)ReadJson(Path.Combine(DataRoot, "run", "runtime.json"))["pid"]!;

    // A killed launcher whose parent has gone stays a zombie until it is reaped: that counts as stopped.
    protected static bool Running(int pid)
    {
        // A stat line reads like "4242 (mono) S 1 ...": the text after ") " starts with the state
        // letter, here S, so the process counts as running; a vanished process throws an
        // IOException and counts as stopped.
        try { return File.ReadAllText("/proc/" + pid + "/stat").Split(") ")[1][0] != 'Z'; }
        catch (IOException) { return false; }
    }

    protected void AddPackage(string version)
    {
        using var package = ZipFile.Open(Path.Combine(Feed, "SOLBETEC-" + version + "-full.nupkg"), ZipArchiveMode.Create);
        using (var nuspec = new StreamWriter(package.CreateEntry("SOLBETEC.nuspec").Open()))
            nuspec.Write("<?xml version=\"1.0\"?><package><metadata><id>SOLBETEC</id><version>" + version + "</version><channel>win</channel>"
                + "<title>SOLBETEC</title><authors>SOLBETEC</authors><description>SOLBETEC</description><mainExe>SOLBETECProf.exe</mainExe></metadata></package>");
        // Once the package is applied, its lib/app/ files are written over current, so this
        // version.json becomes Current/version.json.
        using (var app = new StreamWriter(package.CreateEntry("lib/app/version.json").Open()))
            app.Write("{\"APP_VERSION\":\"" + version + "\"}");
    }

    public void Dispose()
    {
        // Shutdown is tried only while the launcher directory exists; tests that delete that
        // directory skip this call.
        if (Directory.Exists(Path.Combine(Current, "launcher"))) Run("SOLBETECProf.exe", "--shutdown");
        Directory.Delete(Root, true);
    }
}
