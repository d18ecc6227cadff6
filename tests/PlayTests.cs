using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

public sealed class PlayTests {
    /// <summary>
    /// Every bad nick in the nick test must produce exactly this refusal text.
    /// </summary>
    private static readonly string Nick = "Ник должен содержать от 3 до 16 латинских букв, цифр или знаков подчёркивания.";

    [Fact]
    public void SyncInstallsThePackAndJavaAndInstallsAgainOnTheNextSync() {
        using (var rig = new Rig()) {
            var release = rig.Publish("1.2.5");
            Assert.Equal("0 UPDATED", rig.Run("--sync", "Steve", rig.Minecraft));
            var game = Path.Combine(rig.Data, "game");
            Assert.True(File.Exists(Path.Combine(rig.Data, "java17", "bin", "javaw.exe")));
            // The installed record holds two lines: the version, then the pack digest the channel
            // announced.
            Assert.Equal(new[] { "1.2.5", release.Modes[0].Pack.Sha256 }, File.ReadAllLines(Path.Combine(rig.Data, "installed-version.txt")));
            // StandIn.Pack renames mods/classkit.jar to classkit-VERSION.jar, and that renamed jar
            // is the only file expected in mods.
            Assert.Equal(new[] { "classkit-1.2.5.jar" }, Directory.GetFiles(Path.Combine(game, "mods")).Select(Path.GetFileName));

            var mine = new[] { "mods/extra.jar", "options.txt", "saves/ZHiGrief/level.dat", "CustomSkinLoader/CustomSkinLoader.json" };
            foreach (var file in mine) File.WriteAllText(Path.Combine(game, file), "mine");
            Assert.Equal("0 UPDATED", rig.Run("--sync", "Steve", rig.Minecraft));
            // The player's world and options stay; the mods and the skin config are the pack's.
            Assert.Equal(new[] { false, true, true, false }, mine.Select(delegate (string file) { return File.Exists(Path.Combine(game, file)) && File.ReadAllText(Path.Combine(game, file)) == "mine"; }));
            Assert.True(File.Exists(Path.Combine(game, "mods", "classkit-1.2.5.jar")));
            Assert.Empty(Directory.GetDirectories(rig.Data, "mods-previous-*"));
        }
    }

    [Fact]
    public void JoinStartsTheGameOnTheChannelsServer() {
        using (var rig = new Rig()) {
            rig.Publish("1.2.5");
            var arguments = rig.GameArguments(rig.Run("--join", "Steve", rig.Minecraft)).ToList();
            // Each classpath entry is the Minecraft folder joined to the relative path with a
            // forward slash, and the entries are separated by semicolons.
            var classpath = string.Join(";", new[] {
                "libraries/cpw/mods/bootstraplauncher/1.1.2/bootstraplauncher-1.1.2.jar", "libraries/net/minecraftforge/fmlloader/1.20.1-47.4.16/fmlloader-1.20.1-47.4.16.jar",
                "libraries/org/ow2/asm/asm/9.7/asm-9.7.jar", "versions/1.20.1/1.20.1.jar" }.Select(delegate (string file) { return rig.Minecraft + "/" + file; }));
            var expected = new[] { "-Xmx6G", "-Dzmine.server.address=" + rig.Server, classpath, "cpw.mods.bootstraplauncher.BootstrapLauncher" };
            // Intersect yields the expected values in the order they occur in arguments, so this
            // checks that all four are present and in this order.
            Assert.Equal(expected, arguments.Intersect(expected));
            Assert.Equal("Steve", arguments[arguments.IndexOf("--username") + 1]);
            Assert.Equal("5627dd98e6be3c21b8a8e92344183641", arguments[arguments.IndexOf("--uuid") + 1]);
            // The quick-play pair must be the last two arguments and must name the server taken
            // from the channel.
            Assert.Equal(new[] { "--quickPlayMultiplayer", rig.Server }, arguments.Skip(arguments.Count - 2));
        }
    }

    [Fact]
    public void SingleplayerStartsTheGameMenu() {
        using (var rig = new Rig()) {
            rig.Publish("1.2.5");
            var arguments = rig.GameArguments(rig.Run("--singleplayer", "Steve", rig.Minecraft));
            Assert.Contains("cpw.mods.bootstraplauncher.BootstrapLauncher", arguments);
            Assert.DoesNotContain("--quickPlayMultiplayer", arguments);
        }
    }

    [Fact]
    public void CachedChannelServesSingleplayerOnly() {
        using (var rig = new Rig()) {
            rig.Publish("1.2.5");
            Assert.Equal("0 UPDATED", rig.Run("--sync", "Steve", rig.Minecraft));
            // With the update server closed, only what the earlier sync left on disk is available,
            // so join must fail while singleplayer still starts.
            rig.StopUpdate();
            Assert.StartsWith("1 ", rig.Run("--join", "Steve", rig.Minecraft));
            Assert.DoesNotContain("--quickPlayMultiplayer", rig.GameArguments(rig.Run("--singleplayer", "Steve", rig.Minecraft)));
        }
    }

    [Fact]
    public void NickMustBeThreeToSixteenLatinLettersDigitsOrUnderscores() {
        using (var rig = new Rig()) {
            foreach (var nick in new[] { "", "ab", "Игрок" }) Assert.Equal("1 " + Nick, rig.Run("--join", nick, rig.Minecraft));
        }
    }

    [Fact]
    public void SyncRefusesABadPackOrJava() {
        using (var rig = new Rig()) {
            var cases = new Dictionary<string, string> {
                { "readme.txt", "1 В обновлении найден незнакомый путь." },
                { "mods/../../escape.jar", "1 Обновление содержит недопустимый путь." },
                { "mods/classkit-1.2.4.jar", "1 Сборка неполная." }
            };
            // Each case adds one entry holding "extra" to a fresh good pack and republishes 1.2.5
            // over the same Files map.
            foreach (var entry in cases) {
                var pack = StandIn.Pack("1.2.5");
                pack[entry.Key] = Encoding.UTF8.GetBytes("extra");
                rig.Publish("1.2.5", pack, StandIn.Java());
                Assert.Equal(entry.Value, rig.Run("--sync", "Steve", rig.Minecraft));
            }

            var release = rig.Publish("1.2.5");
            // The announced pack digest is replaced, so it differs from the digest of the pack.zip
            // actually served.
            release.Modes[0].Pack.Sha256 = new string('0', 64);
            rig.Serve(StandIn.Sign(release));
            Assert.Equal("1 Контрольная сумма обновления не совпала.", rig.Run("--sync", "Steve", rig.Minecraft));
            release = rig.Publish("1.2.5");
            // The channel announces one byte fewer than pack.zip holds, so the download runs past
            // the declared size.
            release.Modes[0].Pack.Bytes--;
            rig.Serve(StandIn.Sign(release));
            Assert.Equal("1 Получено больше данных, чем заявлено.", rig.Run("--sync", "Steve", rig.Minecraft));

            // This Java archive puts javaw.exe at jdk-17/javaw.exe instead of under bin, where the
            // good archive has it.
            rig.Publish("1.2.5", StandIn.Pack("1.2.5"), new Dictionary<string, byte[]> { { "jdk-17/javaw.exe", StandIn.Java().Values.Single() } });
            Assert.Equal("1 В архиве Java отсутствует javaw.exe.", rig.Run("--sync", "Steve", rig.Minecraft));

            rig.Publish("1.2.5");
            Assert.Equal("0 UPDATED", rig.Run("--sync", "Steve", rig.Minecraft));
            rig.Publish("1.2.4");
            Assert.Equal("1 Сервер предложил более старую версию сборки.", rig.Run("--sync", "Steve", rig.Minecraft));
        }
    }

    // Needs a display (xvfb-run): the window is driven through its own controls.
    [Fact]
    public void WindowUpdatesThroughItsButtonAndShowsThePlayers() {
        using (var rig = new Rig()) {
            rig.Game(Rig.Players(3, 20));
            rig.Publish("1.2.5");
            Directory.CreateDirectory(rig.Data);
            // These pre-written settings give the window an empty nick, the rig's Minecraft folder
            // and 6 GiB of memory.
            File.WriteAllText(Path.Combine(rig.Data, "launcher-settings.json"), new JavaScriptSerializer().Serialize(new { Nick = "", Minecraft = rig.Minecraft, MemoryGiB = 6 }));
            // The window runs in this process, so the variables Run would pass to a child process
            // are set on this one instead.
            foreach (var setting in rig.Settings()) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            var shown = new List<string>();
            var thread = new Thread(delegate () {
                var type = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZMine.exe")).GetType("LauncherWindow");
                using (var window = (Form)Activator.CreateInstance(type, true)) {
                    window.Show();
                    window.Controls.OfType<TextBox>().Single().Text = "Steve";
                    window.Controls.OfType<Button>().Single(delegate (Button button) { return button.Text == "Обновить"; }).PerformClick();
                    // The loop polls up to 1200 times at 50 ms, about 60 seconds, and pumps
                    // messages with DoEvents so the window's work and label updates can run,
                    // stopping once both expected labels show.
                    for (var wait = 0; wait < 1200 && shown.Count < 2; wait++) {
                        Application.DoEvents();
                        Thread.Sleep(50);
                        shown = window.Controls.OfType<Label>().Select(delegate (Label label) { return label.Text; })
                            .Where(delegate (string text) { return text == "Установлена сборка 1.2.5" || text.StartsWith("Сервер доступен", StringComparison.Ordinal); }).ToList();
                    }
                }
            });
            // Windows Forms needs a single-threaded apartment, and a background thread lets the
            // test process end even if the window hangs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Assert.True(thread.Join(90000), "the window did not finish");
            // The labels come back in the order of the window's Controls collection, so this
            // assertion also fixes their order.
            Assert.Equal(new[] { "Сервер доступен   ·   Игроки 3 / 20", "Установлена сборка 1.2.5" }, shown);
            Assert.True(File.Exists(Path.Combine(rig.Data, "game", "mods", "classkit-1.2.5.jar")));
        }
    }
}
