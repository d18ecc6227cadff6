/*
 * Main checks its command-line switches and runs one of three headless modes, each calling
 * LauncherCore once. Each mode writes either a one-line result or the exception message to a text
 * file next to the executable, and returns 0 on success or 1 on failure. With no matching switch,
 * it starts the LauncherWindow form instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class EntryPoint
{
    /// <summary>
    /// Drops every progress message so headless runs can call LauncherCore.Run without a window.
    /// </summary>
    private sealed class SilentProgress : IProgress<string>
    {
        public void Report(string message) { }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--check") {
            // The optional second argument picks the game version, falling back to
            // LauncherCore.DefaultMinecraft.
            string mc = args.Length > 1 ? args[1] : LauncherCore.DefaultMinecraft;
            try {
                LauncherCore core = new LauncherCore();
                Release r = core.ReadChannel(false, true);
                core.PrepareRuntime(mc);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-check.txt"),
                    "OK " + LauncherCore.ProjectName + " / ZHiGriefSrv / " + r.Version);
                return 0;
            } catch (Exception ex) {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-check.txt"), ex.Message);
                return 1;
            }
        }
        // This mode accepts exactly one argument. Maximum reads Max.Value, so a reply with no Max
        // throws and that message is written to the file.
        if (args.Length == 1 && args[0] == "--status") {
            try {
                PlayerCount count = new LauncherCore().GetModeStatus();
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-status.txt"),
                    "ZHiGriefSrv " + count.Online + "/" + count.Maximum);
                return 0;
            } catch (Exception ex) {
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-status.txt"), ex.Message);
                return 1;
            }
        }
        if (args.Length > 1 && (args[0] == "--join" || args[0] == "--singleplayer" || args[0] == "--sync")) {
            string result = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-check.txt");
            try {
                // "--sync" maps to null, "--join" to true and "--singleplayer" to false.
                bool? join = args[0] == "--sync" ? (bool?)null : args[0] == "--join";
                LocalSettings s = new LocalSettings {
                    Nick = args[1],
                    MemoryGiB = 6,
                    Minecraft = args.Length > 2 ? args[2] : LauncherCore.DefaultMinecraft
                };
                Process p = new LauncherCore().Run(s, join, new SilentProgress());
                // This mode writes to the same launcher-check.txt file as "--check". A null
                // process from Run is recorded as UPDATED.
                File.WriteAllText(result, p == null ? "UPDATED" : "STARTED " + p.Id);
                return 0;
            } catch (Exception ex) {
                File.WriteAllText(result, ex.Message);
                return 1;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherWindow());
        return 0;
    }
}
