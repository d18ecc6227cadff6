using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// ZMine.exe in a folder of its own, run as the program runs, against stand-in servers started in
// this process on 127.0.0.1.
internal sealed class Rig : IDisposable {
    internal readonly string Folder = Path.Combine(Path.GetTempPath(), "zmine-" + Guid.NewGuid().ToString("N"));
    internal readonly string Minecraft;
    internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    internal readonly int UpdatePort = FreePort();
    internal string Server;
    private HttpListener update;
    private readonly List<TcpListener> games = new List<TcpListener>();

    internal Rig() {
        Minecraft = Path.Combine(Folder, "minecraft");
        Directory.CreateDirectory(Folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZMine.exe"), Path.Combine(Folder, "ZMine.exe"));
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "minecraft");
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
            var target = Minecraft + file.Substring(source.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        Server = "127.0.0.1:" + FreePort();
    }

    internal string Data { get { return Path.Combine(Folder, "data"); } }

    // Publishes the stand-in pack and Java for the version, with the mode's server at Server.
    internal Release Publish(string version) {
        return Publish(version, StandIn.Pack(version), StandIn.Java());
    }

    internal Release Publish(string version, IDictionary<string, byte[]> pack, IDictionary<string, byte[]> java) {
        var release = StandIn.Publish(version, Server, pack, java, Files);
        Serve(StandIn.Sign(release));
        return release;
    }

    internal void Serve(string channel) {
        Files["channel.json"] = Encoding.UTF8.GetBytes(channel);
        if (update == null) update = StandIn.Serve(UpdatePort, Files);
    }

    internal void StopUpdate() {
        update.Close();
        update = null;
    }

    // Starts a game server stand-in with this reply on a new port and makes it the Server.
    internal void Game(byte[] reply) {
        var port = FreePort();
        games.Add(StandIn.Answer(port, reply));
        Server = "127.0.0.1:" + port;
    }

    internal static byte[] Players(int online, int max) {
        return StandIn.StatusReply("{\"players\":{\"max\":" + max + ",\"online\":" + online + "}}");
    }

    // Runs ZMine.exe and returns its exit code and result file as "code text".
    internal string Run(params string[] args) {
        var start = new ProcessStartInfo("mono", "ZMine.exe " + string.Join(" ", Array.ConvertAll(args, delegate (string item) { return "\"" + item + "\""; }))) {
            WorkingDirectory = Folder, UseShellExecute = false
        };
        foreach (var setting in Settings()) start.EnvironmentVariables[setting.Key] = setting.Value;
        using (var process = Process.Start(start)) {
            Assert.True(process.WaitForExit(120000), "ZMine.exe did not exit");
            var result = Path.Combine(Folder, args[0] == "--status" ? "launcher-status.txt" : "launcher-check.txt");
            return process.ExitCode + " " + File.ReadAllText(result);
        }
    }

    internal Dictionary<string, string> Settings() {
        return new Dictionary<string, string> {
            { "ZMINE_LAUNCHER_DATA", Data }, { "ZMINE_CHANNEL", "http://127.0.0.1:" + UpdatePort + "/" }, { "ZMINE_SERVER", Server }
        };
    }

    // The arguments the Java stand-in got from the game that a run reported as "0 STARTED <pid>".
    internal string[] GameArguments(string result) {
        Assert.StartsWith("0 STARTED ", result);
        var file = Path.Combine(Data, "game", "javaw-arguments.txt");
        // ZMine.exe doesn't wait for the game, which writes its file whole when it runs.
        for (var wait = 0; wait < 600 && !File.Exists(file); wait++) Thread.Sleep(50);
        return File.ReadAllLines(file);
    }

    private static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose() {
        if (update != null) update.Close();
        foreach (var game in games) game.Stop();
        Directory.Delete(Folder, true);
    }
}
