/*
 * These tests drive a bot joined to a StubServer through Session, play other players with Say and
 * Move, and check both the state JSON the bot reports and the positions or teleports the server
 * records. Commands are chat lines of the form "Bot1 <command>", and only the player named Owner
 * is obeyed.
 */
using System.Text.Json.Nodes;
using StubGameServer;

namespace TerrariaBot.Tests;

public class CommandTests
{
    static JsonNode State(Session s) => JsonNode.Parse(s.Bot.LastStateJson!)!;

    [Fact]
    public void OnlyTheOwnerIsObeyedAndFollowWalksAfterThem()
    {
        using var s = new Session();
        s.Server.Say("Other", "Bot1 follow");
        // The pause gives the bot time to act on the stranger's command, so the idle check would
        // fail if it were obeyed.
        Thread.Sleep(1500);
        Assert.Equal("idle", (string?)State(s)["mode"]);

        s.Server.Say("Owner", "Bot1 follow");
        s.Server.Move("Owner", 280, StubServer.SpawnY);
        Session.WaitUntil(() => Math.Abs(s.Position.x - 280 * 16) <= 48);

        Thread.Sleep(1100);
        var state = State(s);
        Assert.Equal("Bot1", (string?)state["name"]);
        Assert.Equal("follow", (string?)state["mode"]);
        Assert.Equal("Owner", (string?)state["target"]);
        var owner = Assert.Single(state["players"]!.AsArray(), p => (string?)p!["name"] == "Owner")!;
        // Owner was moved to tile 280, and 280 * 16 = 4480 pixels is the x the bot reports for
        // that player.
        Assert.Equal(280 * 16, (int)owner["x"]!);

        // 230-232 列只高一格的斜坡土包：不跳，迈上去走过
        s.Server.Move("Owner", 215, StubServer.SpawnY);
        Session.WaitUntil(() => Math.Abs(s.Position.x - 215 * 16) <= 48);
    }

    [Fact]
    public void TpAndHomeTeleportToThePlayerAndTheSpawn()
    {
        using var s = new Session();
        s.Server.Move("Owner", 250, StubServer.SpawnY);
        s.Server.Say("Owner", "Bot1 tp");
        Session.WaitUntil(() => s.Server.Teleports.Count == 1);
        // The teleport lands exactly on Owner's pixel position: 250 * 16 = 4000, and 100 * 16 - 42
        // = 1558, as Move sets it.
        Assert.Equal(("Bot1", 250 * 16f, StubServer.SpawnY * 16f - 42), s.Server.Teleports.Last());
        Session.WaitUntil(() => Math.Abs(s.Position.x - 250 * 16) < 16);

        s.Server.Say("Owner", "Bot1 home");
        Session.WaitUntil(() => s.Server.Teleports.Count == 2);
        // home lands at SpawnX * 16 - 2 = 4798 and at the same 1558 height.
        Assert.Equal(("Bot1", StubServer.SpawnX * 16f - 2, StubServer.SpawnY * 16f - 42), s.Server.Teleports.Last());
    }
}
