// 启动: TerrariaBot <host> <port> <name> [password] [owner] [seconds]
using TerrariaBot;

// The port must parse as an integer; with fewer than three arguments or a bad port, the usage line
// is printed and the exit code is 1.
if (args.Length < 3 || !int.TryParse(args[1], out int port))
{
    Console.WriteLine("用法: TerrariaBot <host> <port> <name> [password] [owner] [seconds]");
    return 1;
}
var bot = new Bot(args[0], port, args[2], args.Length > 3 ? args[3] : "");
if (args.Length > 4 && args[4].Length > 0) bot.Owner = args[4];
// A sixth argument goes to Join through int.Parse, which throws on non-numeric text; the exit code
// is 0 only when Join succeeds.
bool ok = args.Length > 5 ? bot.Join(int.Parse(args[5])) : bot.Join();
bot.Close();
return ok ? 0 : 1;
