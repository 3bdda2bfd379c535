/*
 * These tests join bots to StubServers listening on free ports (port 0). They check that the bot's
 * tile copy matches the stub's world, that packets longer than 32767 bytes frame correctly, that
 * the server password and SSC produce /register and /login chat, and that a kick during the
 * handshake fails the join.
 */
using StubGameServer;

namespace TerrariaBot.Tests;

public class JoinTests
{
    [Fact]
    public void JoinLoadsTheStandInWorldAndSpawns()
    {
        using var server = new StubServer(0);
        var bot = new Bot("127.0.0.1", server.Port, "Bot1", "");
        Assert.True(bot.Join(1));
        bot.Close();

        // This reads the bot's private _map field by name, so renaming that field breaks the test.
        var map = Priv.Get<TileMap>(bot, "_map");
        Assert.Equal((StubServer.Width, StubServer.Height), (map.Width, map.Height));
        // Join 自己载入出生点所在区块：每一格的类型、实心与斜坡都与服务器一致
        for (int x = 200; x < 400; x++)
            for (int y = 0; y < StubServer.SectionH; y++)
            {
                short t = server.Tiles[x, y];
                Assert.Equal(t, map.TypeMap[x, y]);
                // Solid tiles must map to 2, while air (-1) and non-solid tiles map to 1.
                Assert.Equal(t >= 0 && TileTable.IsSolid((ushort)t) ? 2 : 1, map.Map[x, y]);
                Assert.Equal(server.Slopes[x, y], map.GetSlopeCode(x, y));
            }
        Assert.Equal(2, map.Map[300, 101]);     // 出生点下的土
        Assert.Equal(-1, map.TypeMap[300, 90]); // 空气
        Assert.Equal(7, map.TypeMap[303, 103]); // 铜矿
        Assert.Equal(3, map.GetSlopeCode(232, 99));
        Assert.True(map.IsSolidTop(340, 95));   // 木平台
        Assert.Contains(server.Lines, l => l == "Bot1 出生 @(300,100)");
    }

    [Fact]
    public void APacketOver32767BytesIsReadWholeAndTheNextOneAfterIt()
    {
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        // A 40000-byte payload does not fit a signed 16-bit length. The second packet proves the
        // reader stopped exactly at the end of the first one.
        Proto.SendPacket(bw, 10, new byte[40000]);
        Proto.SendRaw(bw, 49);
        ms.Position = 0;
        var br = new BinaryReader(ms);
        Assert.Equal((byte)10, Proto.ReadPacket(br).type);
        Assert.Equal((byte)49, Proto.ReadPacket(br).type);
    }

    [Fact]
    public void PasswordIsAnsweredAndUsedForRegisterAndLogin()
    {
        using var server = new StubServer(0, password: "pw1");
        var bot = new Bot("127.0.0.1", server.Port, "Bot1", "pw1");
        Assert.True(bot.Join(0));
        bot.Close();
        Assert.Contains("密码正确", server.Lines);
        Assert.Contains("Bot1 聊天: /register pw1", server.Lines);
        Assert.Contains("Bot1 聊天: /login pw1", server.Lines);
    }

    [Fact]
    public void SscServerGetsAGeneratedRegisterAndLogin()
    {
        using var server = new StubServer(0, ssc: true);
        var bot = new Bot("127.0.0.1", server.Port, "Bot2", "");
        Assert.True(bot.Join(0));
        bot.Close();
        var register = Assert.Single(server.Lines, l => l.StartsWith("Bot2 聊天: /register tb"));
        // The generated password after "/register " must reappear unchanged in the /login line.
        Assert.Contains("Bot2 聊天: /login " + register["Bot2 聊天: /register ".Length..], server.Lines);
    }

    [Fact]
    public void KickDuringHandshakeFailsTheJoin()
    {
        using var server = new StubServer(0) { KickReason = "服务器已满" };
        var bot = new Bot("127.0.0.1", server.Port, "Bot1", "");
        // Join must return false when the kick arrives before spawning, and the stub must never
        // log a spawn.
        Assert.False(bot.Join(1));
        bot.Close();
        Assert.DoesNotContain(server.Lines, l => l.Contains("出生"));
    }
}
