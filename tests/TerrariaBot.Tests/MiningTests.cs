/*
 * Sends chat commands as "Owner" to a live bot and checks the tiles it kills (position, type, tool
 * slot), the NPCs it strikes and where it ends up. Every expected coordinate depends on the fixed
 * terrain the server builds around its spawn point.
 */
using StubGameServer;

namespace TerrariaBot.Tests;

public class MiningTests
{
    /// <summary>
    /// Spawn column converted to pixels (16 per tile) minus 2, used to show the bot never moved.
    /// </summary>
    const float SpawnPX = StubServer.SpawnX * 16 - 2;

    [Fact]
    public void MineRightTunnelsThroughTheMoundAndMovesRight()
    {
        using var s = new Session();
        s.Server.Say("Owner", "Bot1 mine 2");
        // Waits for at least six kills and for the bot to pass tile 306 (306 * 16 = 4896 px).
        Session.WaitUntil(() => s.Server.Kills.Count >= 6 && s.Position.x > 306 * 16);
        // 只挖身体高度（97-99 行）的前方格子，脚下的地面不动
        Assert.All(s.Server.Kills, k => Assert.True(k.x >= 306 && k.y is >= 97 and <= 99, k.ToString()));
        // Slot 1 is the pick slot that the bag fallback in RuleTests also returns.
        Assert.All(s.Server.Kills, k => Assert.Equal(1, k.slot));
    }

    [Fact]
    public void MineDownBreaksBelowAndOreOnReachesTheOrePocket()
    {
        using var s = new Session();
        s.Server.Say("Owner", "Bot1 mine 0");
        Session.WaitUntil(() => s.Server.Kills.Count >= 3);
        // The first three kills are the three tiles on the spawn row directly under the bot,
        // columns 299 to 301.
        Assert.All(s.Server.Kills.Take(3), k => Assert.True(k.x is >= 299 and <= 301 && k.y == StubServer.SpawnY, k.ToString()));

        s.Server.Say("Owner", "Bot1 ore on");
        // Allows 40 seconds for exactly four type 7 kills, after which the bot must sit below its
        // spawn height.
        Session.WaitUntil(() => s.Server.Kills.Count(k => k.type == 7) == 4, 40);
        Assert.True(s.Position.y > StubServer.SpawnY * 16);
    }

    [Fact]
    public void MineSnakeTurnsAtTheMapEdgeOneBodyLower()
    {
        using var s = new Session();
        s.Server.Move("Owner", 590, StubServer.SpawnY);
        // Brings the bot next to the owner at column 590 before the snake starts.
        s.Server.Say("Owner", "Bot1 tp");
        Session.WaitUntil(() => s.Position.x > 589 * 16);
        s.Server.Say("Owner", "Bot1 mine snake");
        // 走到右边缘，下挖一个身位（100-102 行），再往左横挖同样三行
        Session.WaitUntil(() => s.Server.Kills.Any(k => k.x < 595), 30);
        // The turn is cleared row by row, columns 598 and 599 on each of rows 100 to 102.
        Assert.Equal([(598, 100), (599, 100), (598, 101), (599, 101), (598, 102), (599, 102)], s.Server.Kills.Take(6).Select(k => (k.x, k.y)));
        Assert.All(s.Server.Kills, k => Assert.True(k.y is >= 100 and <= 102, k.ToString()));
        // The expected height is three rows (48 px) below the spawn-row value.
        Assert.Equal(StubServer.SpawnY * 16 + 48 - 42, s.Position.y);
    }

    [Fact]
    public void ChopKillsOnlyTreeTilesWithTheAxe()
    {
        using var s = new Session();
        s.Server.Say("Owner", "Bot1 chop");
        Session.WaitUntil(() => s.Server.Kills.Count >= 10, 30);
        // Every chop uses type 5 and slot 2, the axe fallback slot from RuleTests.
        Assert.All(s.Server.Kills, k => Assert.Equal((5, 2), (k.type, k.slot)));
        // The trunk at column 290 is cut from row 99 upward.
        Assert.Equal([(290, 99), (290, 98), (290, 97), (290, 96), (290, 95)], s.Server.Kills.Take(5).Select(k => (k.x, k.y)));
    }

    [Fact]
    public void OnlyTheHostileNpcIsStruck()
    {
        using var s = new Session();
        // No command is given, so the strikes come from the bot's own behaviour.
        Session.WaitUntil(() => s.Server.Strikes.Count >= 3);
        // 僵尸 (3) 在 4 格外；更近的兔子 (46) 和向导 (22) 从不挨打
        Assert.All(s.Server.Strikes, k => Assert.Equal((0, 3), k));
        // The bot strikes from its spawn spot without moving.
        Assert.Equal(SpawnPX, s.Position.x);
    }
}
