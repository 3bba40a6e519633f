// Stand-in for SOLBETEC's launcher, which runs nginx, php-cgi and mysqld for the product's PHP web app.
// It takes the launcher's arguments (--root R --data-root D [--no-browser] [--shutdown]). To start, it marks a data
// root that holds no marker as set up (the runtime's own first run), records in run/runtime.json where it listens
// on loopback, answers /commercial_health.php with 200 and keeps running. --shutdown ends the recorded one.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

internal static class SOLBETECLauncher {
    private static int Main(string[] args) {
        string dataRoot = args[Array.IndexOf(args, "--data-root") + 1];
        string runtimePath = Path.Combine(dataRoot, "run", "runtime.json");
        if (Array.IndexOf(args, "--shutdown") >= 0) {
            if (File.Exists(runtimePath)) {
                try {
                    int pid = (int)JObject.Parse(File.ReadAllText(runtimePath))["pid"];
                    using (Process running = Process.GetProcessById(pid)) {
                        running.Kill();
                        running.WaitForExit();
                    }
                } catch (ArgumentException) {}
                File.Delete(runtimePath);
            }
            return 0;
        }
        string marker = Path.Combine(dataRoot, "config", "installation-complete.json");
        if (!File.Exists(marker) &&
            !File.Exists(Path.Combine(dataRoot, "config", "schema-version.json")) &&
            !File.Exists(Path.Combine(dataRoot, "private", "runtime-admin.json"))) {
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, "{\"completed_at\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
        }
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        JObject runtime = new JObject();
        runtime["url"] = url;
        runtime["pid"] = Process.GetCurrentProcess().Id;
        Directory.CreateDirectory(Path.GetDirectoryName(runtimePath));
        File.WriteAllText(runtimePath, runtime.ToString());
        while (true) {
            HttpListenerContext context = listener.GetContext();
            context.Response.StatusCode =
                context.Request.Url.AbsolutePath == "/commercial_health.php" ? 200 : 404;
            context.Response.Close();
        }
    }
}
