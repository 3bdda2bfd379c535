// Start of the stand-in game server (not the game's server): GameServer <port> [--password P] [--ssc]
using StubGameServer;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.WriteLine("用法: GameServer <port> [--password P] [--ssc]");
    return 1;
}
int pi = Array.IndexOf(args, "--password");
using var server = new StubServer(port, pi > 0 && pi + 1 < args.Length ? args[pi + 1] : null, args.Contains("--ssc"));
Console.WriteLine($"[stub] 监听 127.0.0.1:{server.Port}");
Thread.Sleep(Timeout.Infinite);
return 0;
