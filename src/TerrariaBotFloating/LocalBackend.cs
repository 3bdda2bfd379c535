/*
 * The app's local backend: an HttpListener on 127.0.0.1:3001 that serves the built-in panel
 * (mini.html, an embedded resource) and a small JSON API that runs bots in-process: start one,
 * read every bot's state, hand a bot a command, stop one. It uses no Android type, so a plain
 * console can host it too. The hot-updated files/panel/mini.html.enc is encrypted and not served.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using TerrariaBot;

namespace TerrariaBotFloating;

/// <summary>
/// Requests run on thread-pool threads and each bot runs on its own thread, so every piece of
/// shared state is either behind _startLock or in the concurrent _bots map, which is keyed by bot
/// name.
/// </summary>
public static class LocalBackend
{
    const string Prefix = "http://127.0.0.1:3001/";
    static readonly object _startLock = new();
    static HttpListener? _listener;
    // 运行中的机器人：名字 → Bot
    static readonly ConcurrentDictionary<string, Bot> _bots = new();
    /// <summary>
    /// The panel HTML is read from the embedded resource once, on the first GET /, and the same
    /// text is served to every later request.
    /// </summary>
    static readonly Lazy<string> _panel = new(() =>
    {
        using var s = typeof(LocalBackend).Assembly.GetManifestResourceStream("mini.html")!;
        return new StreamReader(s).ReadToEnd();
    });

    /// <summary>启动本地面板服务（只启动一次，重复调用无效果）。</summary>
    public static void Start()
    {
        HttpListener listener;
        // The check and the assignment happen under the lock, so concurrent calls start only one
        // listener. _listener is set only after listener.Start returns, so if Start throws (for
        // example, the port is taken), a later call can try again.
        lock (_startLock)
        {
            if (_listener != null) return;
            listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            _listener = listener;
        }
        // Accepting is kept on one background thread, and each request goes to the thread pool, so
        // a slow handler does not hold up the next connection. The loop has no exit.
        new Thread(() =>
        {
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }) { IsBackground = true, Name = "LocalBackend" }.Start();
    }

    /// <summary>断开并移除所有机器人。</summary>
    public static void StopAllBots()
    {
        // Keys gives a snapshot, and TryRemove may still fail if the bot's own thread or /api/stop
        // removes it first. Each bot is therefore closed here at most once.
        foreach (var name in _bots.Keys)
            if (_bots.TryRemove(name, out var bot)) bot.Close();
    }

    static void Handle(HttpListenerContext ctx)
    {
        try
        {
            string method = ctx.Request.HttpMethod, path = ctx.Request.Url!.AbsolutePath;
            if (method == "GET" && path == "/") Reply(ctx, 200, _panel.Value, "text/html; charset=utf-8");
            else if (method == "GET" && path == "/api/state") Reply(ctx, 200, State());
            else if (method == "POST")
            {
                // Every POST must carry a JSON object. Invalid JSON or a non-object throws and
                // ends in the 500 reply below. Str returns the trimmed value, or "" when the key
                // is missing or null.
                var body = JsonNode.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd())!.AsObject();
                string Str(string key) => body[key]?.ToString().Trim() ?? "";
                string name = Str("name");
                switch (path)
                {
                    case "/api/start": StartBot(ctx, Str("host"), Str("port"), name, Str("password"), Str("owner")); break;
                    case "/api/cmd":
                        if (!_bots.TryGetValue(name, out var bot)) { Fail(ctx, "没有这个机器人: " + name); break; }
                        // The reply is ok as soon as the bot exists, whatever ReceiveCommand then
                        // does with the text.
                        bot.ReceiveCommand(Str("cmd"), null);
                        Reply(ctx, 200, "{\"ok\":true}");
                        break;
                    case "/api/stop":
                        if (!_bots.TryRemove(name, out var stopped)) { Fail(ctx, "没有这个机器人: " + name); break; }
                        stopped.Close();
                        Reply(ctx, 200, "{\"ok\":true}");
                        break;
                    default: Reply(ctx, 404, "{\"ok\":false}"); break;
                }
            }
            else Reply(ctx, 404, "{\"ok\":false}");
        }
        catch (Exception e)
        {
            // Writing the error reply can itself fail once the client has gone, so that failure is
            // swallowed.
            try { Reply(ctx, 500, new JsonObject { ["ok"] = false, ["msg"] = e.Message }.ToJsonString()); } catch { /* 连接已断 */ }
        }
    }

    // 连接服务器并在独立线程上 Join，存活到被停止（Close 断开连接）
    static void StartBot(HttpListenerContext ctx, string host, string port, string name, string password, string owner)
    {
        // An empty or non-numeric port falls back to 7777; for example, "" gives 7777 and "7778"
        // gives 7778.
        if (host.Length == 0 || name.Length == 0) { Fail(ctx, "需要服务器地址和机器人名字"); return; }
        if (_bots.ContainsKey(name)) { Fail(ctx, "同名机器人已在运行: " + name); return; }
        var bot = new Bot(host, int.TryParse(port, out int p) ? p : 7777, name, password);
        if (owner.Length > 0) bot.Owner = owner;
        _bots[name] = bot;
        // Join with int.MaxValue runs until the bot's connection ends. Removing only the exact
        // (name, bot) pair means a newer bot that took the same name after /api/stop stays
        // registered.
        new Thread(() =>
        {
            bot.Join(int.MaxValue);
            bot.Close();
            _bots.TryRemove(new KeyValuePair<string, Bot>(name, bot));
        }) { IsBackground = true, Name = "Bot " + name }.Start();
        // The request is answered before the bot has connected, so a failed join shows only as the
        // bot dropping out of /api/state.
        Reply(ctx, 200, "{\"ok\":true}");
    }

    // 每个机器人最近一次的状态；还没有状态的按名字列出
    static string State()
    {
        var list = new JsonArray();
        // Bots are listed in name order. A bot with no state yet appears as {"name": ...} only.
        foreach (var (name, bot) in _bots.OrderBy(kv => kv.Key))
            list.Add(bot.LastStateJson is { } json ? JsonNode.Parse(json) : new JsonObject { ["name"] = name });
        return list.ToJsonString();
    }

    static void Fail(HttpListenerContext ctx, string msg) =>
        Reply(ctx, 400, new JsonObject { ["ok"] = false, ["msg"] = msg }.ToJsonString());

    /// <summary>
    /// Every reply, JSON or HTML, is sent UTF-8 encoded, and the response is closed here, so each
    /// handler must call Reply or Fail exactly once.
    /// </summary>
    static void Reply(HttpListenerContext ctx, int status, string text, string type = "application/json; charset=utf-8")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
