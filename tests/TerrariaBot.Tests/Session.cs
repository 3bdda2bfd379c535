using StubGameServer;

namespace TerrariaBot.Tests;

// A stand-in server and a real bot joined to it, kept online until disposed.
sealed class Session : IDisposable
{
    /// <summary>
    /// Starts a server on port 0 and a bot named Bot1 with owner "Owner". The constructor returns
    /// only once the server has recorded the bot's position.
    /// </summary>
    public readonly StubServer Server = new(0);
    public readonly Bot Bot;

    public Session()
    {
        Bot = new Bot("127.0.0.1", Server.Port, "Bot1", "") { Owner = "Owner" };
        // Join runs on a pool task so the constructor can go on to wait.
        Task.Run(() => Bot.Join(120));
        WaitUntil(() => Server.Positions.ContainsKey("Bot1"));
    }

    public (float x, float y) Position => Server.Positions["Bot1"];

    public static void WaitUntil(Func<bool> condition, int seconds = 20)
    {
        // WaitUntil polls every 50 ms and fails the test by assertion once the deadline passes.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(50);
        }
    }

    public void Dispose() { Bot.Close(); Server.Dispose(); }
}
