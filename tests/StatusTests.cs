using System.Linq;
using Xunit;

public sealed class StatusTests {
    [Fact]
    public void StatusCountsThePlayersOfTheChannelsServer() {
        using (var rig = new Rig()) {
            rig.Game(Rig.Players(3, 20));
            rig.Publish("1.2.5");
            // Nothing listens at the default server, so only the channel's server can answer.
            rig.Server = "127.0.0.1:1";
            Assert.Equal("0 ZHiGriefSrv 3/20", rig.Run("--status"));
        }
    }

    [Fact]
    public void StatusFallsBackToTheDefaultServerAndRefusesBadReplies() {
        using (var rig = new Rig()) {
            // No update server runs in this test.
            rig.Game(Rig.Players(3, 20));
            Assert.Equal("0 ZHiGriefSrv 3/20", rig.Run("--status"));

            rig.Server = "127.0.0.1:1";
            Assert.StartsWith("1 ", rig.Run("--status"));

            rig.Game(StandIn.StatusReply("{\"players\":{\"online\":3}}"));
            Assert.Equal("1 Сервер не прислал количество игроков.", rig.Run("--status"));

            var reply = Rig.Players(3, 20).Concat(new byte[] { 32 }).ToArray();
            // The reply's packet is under 128 bytes, so its first byte is the whole frame length.
            // Raising that byte by one makes the frame cover the appended byte, while the inner
            // JSON length still does not.
            reply[0]++;
            rig.Game(reply);
            Assert.Equal("1 Некорректный размер статуса сервера.", rig.Run("--status"));
        }
    }
}
