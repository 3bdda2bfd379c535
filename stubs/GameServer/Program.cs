// Start of the stand-in game server (not the game's server): GameServer <port> [--password P] [--ssc]
// Lines typed on its input play other players: "say <player> <text>", "move <player> <tileX> <tileY>".
using StubGameServer;

if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.WriteLine("用法: GameServer <port> [--password P] [--ssc]");
    return 1;
}
int pi = Array.IndexOf(args, "--password");
using var server = new StubServer(port, pi > 0 && pi + 1 < args.Length ? args[pi + 1] : null, args.Contains("--ssc"));
Console.WriteLine($"[stub] 监听 127.0.0.1:{server.Port}");
string? line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 3 && w[0] == "say") server.Say(w[1], w[2]);
    else if (w.Length == 3 && w[0] == "move" && w[2].Split(' ') is [var tx, var ty]) server.Move(w[1], int.Parse(tx), int.Parse(ty));
    else if (line.Trim().Length > 0) Console.WriteLine("用法: say <player> <text> | move <player> <tileX> <tileY>");
}
Thread.Sleep(Timeout.Infinite);
return 0;
