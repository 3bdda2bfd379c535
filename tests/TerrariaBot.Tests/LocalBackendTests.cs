/*
 * Drives the local web panel over HTTP against a running game server, checking that bots started
 * through the API appear in the /api/state JSON array, follow commands, and leave it when stopped.
 * The helpers block on .Result, so each request has finished before the next assertion reads the
 * state. Start is called twice and the test then uses the panel, so a repeated call must not
 * throw.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using StubGameServer;
using TerrariaBotFloating;

namespace TerrariaBot.Tests;

public class LocalBackendTests
{
    /// <summary>
    /// All requests go to this fixed loopback address, so the test only passes if
    /// LocalBackend.Start serves the panel there.
    /// </summary>
    readonly HttpClient _http = new() { BaseAddress = new Uri("http://127.0.0.1:3001/") };

    HttpStatusCode Post(string path, object body) => _http.PostAsJsonAsync(path, body).Result.StatusCode;

    JsonArray State() => JsonNode.Parse(_http.GetStringAsync("/api/state").Result)!.AsArray();

    /// <summary>
    /// Returns null when no entry has that name, which the stop checks rely on.
    /// </summary>
    JsonNode? Bot(string name) => State().FirstOrDefault(b => (string?)b!["name"] == name);

    [Fact]
    public async Task PanelStartsCommandsAndStopsBots()
    {
        using var server = new StubServer(0);
        LocalBackend.Start();
        LocalBackend.Start();
        Assert.Contains("class=\"dragbar\"", await _http.GetStringAsync("/"));

        // An empty bot name is refused with 400 and leaves the state list empty.
        Assert.Equal(HttpStatusCode.BadRequest, Post("/api/start", new { host = "127.0.0.1", port = server.Port, name = "" }));
        Assert.Empty(State());

        Assert.Equal(HttpStatusCode.OK, Post("/api/start", new { host = "127.0.0.1", port = server.Port, name = "Web1", password = "", owner = "Owner" }));
        // The port may also arrive as a string, and password and owner may be omitted.
        Assert.Equal(HttpStatusCode.OK, Post("/api/start", new { host = "127.0.0.1", port = server.Port.ToString(), name = "Web2" }));
        Assert.NotNull(Bot("Web1"));
        // Both bots must reach idle mode before a command is sent.
        Session.WaitUntil(() => (string?)Bot("Web1")?["mode"] == "idle" && (string?)Bot("Web2")?["mode"] == "idle");

        Assert.Equal(HttpStatusCode.OK, Post("/api/cmd", new { name = "Web1", cmd = "follow" }));
        Session.WaitUntil(() => (string?)Bot("Web1")?["mode"] == "follow");
        // The follow target comes from the owner given when the bot was started.
        Assert.Equal("Owner", (string?)Bot("Web1")!["target"]);
        Assert.Equal(HttpStatusCode.BadRequest, Post("/api/cmd", new { name = "Nobody", cmd = "stop" }));

        Assert.Equal(HttpStatusCode.OK, Post("/api/stop", new { name = "Web1" }));
        // The entry is gone as soon as stop returns, but the server only logs the disconnect
        // later, hence the wait.
        Assert.Null(Bot("Web1"));
        Session.WaitUntil(() => server.Lines.Contains("Web1 断开"));

        // Stops the remaining bot, leaving an empty state list.
        LocalBackend.StopAllBots();
        Assert.Empty(State());
        Session.WaitUntil(() => server.Lines.Contains("Web2 断开"));
    }
}
