/*
 * Runs ZMine.exe with --check through a Rig and compares the returned exit code and result text
 * with exact strings. Each test publishes a good signed 1.2.5 release, then breaks one thing at a
 * time, either in the served channel or in the Minecraft folder copied into the rig, and restores
 * it before the next case.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public sealed class CheckTests {
    [Fact]
    public void CheckReportsTheChannelVersionForAnInstalledRuntime() {
        using (var rig = new Rig()) {
            rig.Publish("1.2.5");
            Assert.Equal("0 OK ZMine / ZHiGriefSrv / 1.2.5", rig.Run("--check", rig.Minecraft));
        }
    }

    [Fact]
    public void CheckRefusesAChannelThatBreaksARule() {
        using (var rig = new Rig()) {
            var json = new JavaScriptSerializer();
            var release = rig.Publish("1.2.5");
            // The envelope keeps the signature made for 1.2.5 while its payload is swapped for the
            // one signed for 1.2.6, so the signature no longer matches the bytes it travels with.
            var envelope = json.Deserialize<ChannelEnvelope>(StandIn.Sign(release));
            release.Version = "1.2.6";
            envelope.Payload = json.Deserialize<ChannelEnvelope>(StandIn.Sign(release)).Payload;
            rig.Serve(json.Serialize(envelope));
            Assert.Equal("1 Подпись обновления не совпала.", rig.Run("--check", rig.Minecraft));

            release = rig.Publish("1.2.5");
            release.Project = "Other";
            rig.Serve(StandIn.Sign(release));
            Assert.Equal("1 Получен канал обновлений другого проекта.", rig.Run("--check", rig.Minecraft));

            // This channel is published and signed like a good one, so the refusal comes from the
            // version value alone.
            release = rig.Publish("1.1.9");
            Assert.Equal("1 Получена неизвестная версия сборки.", rig.Run("--check", rig.Minecraft));

            release = rig.Publish("1.2.5");
            release.Modes[0].Id = "other";
            rig.Serve(StandIn.Sign(release));
            Assert.Equal("1 В канале обновлений отсутствует ZHiGriefSrv.", rig.Run("--check", rig.Minecraft));

            release = rig.Publish("1.2.5");
            // This path starts under releases/1.2.5/ but climbs out of it with a parent segment.
            release.Java.Path = "releases/1.2.5/../java.zip";
            rig.Serve(StandIn.Sign(release));
            Assert.Equal("1 Некорректный файл обновления.", rig.Run("--check", rig.Minecraft));
        }
    }

    [Fact]
    public void CheckNamesAMissingOrChangedRuntimeFileAndMissingAssets() {
        using (var rig = new Rig()) {
            rig.Publish("1.2.5");
            var library = "libraries/org/ow2/asm/asm/9.7/asm-9.7.jar";
            File.Delete(Path.Combine(rig.Minecraft, library));
            Assert.Equal("1 Файл Minecraft или Forge отсутствует либо повреждён: " + library, rig.Run("--check", rig.Minecraft));

            // The deleted library is restored from the test folder so that the next case fails
            // only on the changed client jar.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "minecraft", library), Path.Combine(rig.Minecraft, library));
            var client = "versions/1.20.1/1.20.1.jar";
            // The client jar still exists and only its content differs, yet the check still names
            // it.
            File.AppendAllText(Path.Combine(rig.Minecraft, client), "changed");
            Assert.Equal("1 Файл Minecraft или Forge отсутствует либо повреждён: " + client, rig.Run("--check", rig.Minecraft));

            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "minecraft", client), Path.Combine(rig.Minecraft, client), true);
            Directory.Delete(Path.Combine(rig.Minecraft, "assets", "objects"), true);
            Assert.Equal("1 Установлены не все игровые ресурсы Minecraft.", rig.Run("--check", rig.Minecraft));
        }
    }
}
