/*
 * Stand-in for the game's server, not a rebuild of it: it answers the handshake as Bot.Join
 * expects, holds a small generated world, answers section requests with type-10 sections in the
 * format of shared/PROTOCOL.md, streams a few NPCs and logs what the bot sends, one line each.
 * Say and Move play other players (made known next to the spawn), which the bot can follow and
 * take chat commands from; the bot's positions and teleports are recorded for the tests. Tile
 * kills (type 17) are applied to the world; kills and NPC strikes (type 28) are logged and recorded.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using TerrariaBot;

namespace StubGameServer;

public sealed class StubServer : IDisposable
{
    public const int Width = 600, Height = 300, SpawnX = 300, SpawnY = 100, SectionW = 200, SectionH = 150;

    // 世界：方块类型（-1 为空）与斜坡码
    public readonly short[,] Tiles = new short[Width, Height];
    public readonly byte[,] Slopes = new byte[Width, Height];
    // NPC：id → (类型, 像素坐标)；僵尸、向导、兔子
    public readonly (int type, float x, float y)[] Npcs =
    {
        (3, (SpawnX + 4) * 16f, SpawnY * 16f - 42f), (22, (SpawnX - 3) * 16f, SpawnY * 16f - 42f), (46, (SpawnX + 2) * 16f, SpawnY * 16f - 42f),
    };
    public readonly ConcurrentQueue<string> Lines = new();
    // 机器人上报的最新位置（按名字）与传送记录
    public readonly ConcurrentDictionary<string, (float x, float y)> Positions = new();
    public readonly ConcurrentQueue<(string name, float x, float y)> Teleports = new();
    // 破坏的格子（原方块类型、破坏时机器人选中的槽位）与被攻击的 NPC
    public readonly ConcurrentQueue<(int x, int y, int type, int slot)> Kills = new();
    public readonly ConcurrentQueue<(int id, int type)> Strikes = new();
    /// <summary>设置后，握手时以此理由踢出客户端（type 2）。</summary>
    public string? KickReason { get; set; }

    readonly TcpListener _listener;
    readonly string? _password;
    readonly bool _ssc;
    readonly ConcurrentDictionary<int, Client> _clients = new();
    int _nextId;
    // 扮演的其他玩家：名字 → (id, 像素坐标)
    readonly ConcurrentDictionary<string, (int id, float x, float y)> _others = new();

    sealed class Client(TcpClient tcp, int id)
    {
        public readonly TcpClient Tcp = tcp;
        public readonly BinaryWriter Writer = new(tcp.GetStream());
        public readonly int Id = id;
        public string Name = "?";
        public bool Spawned;
        public int Slot;
        public Timer? NpcTimer;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public StubServer(int port, string? password = null, bool ssc = false)
    {
        _password = password; _ssc = ssc;
        BuildWorld();
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        new Thread(() =>
        {
            try { while (true) { var tcp = _listener.AcceptTcpClient(); new Thread(() => Serve(tcp)) { IsBackground = true }.Start(); } }
            catch { /* 监听已关闭 */ }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var c in _clients.Values) c.Tcp.Close();
    }

    void Log(string line) { Lines.Enqueue(line); Console.WriteLine("[stub] " + line); }

    // 地表第 100 行（306-329 列抬高成 97 行的土丘），草/土，111 行起为石头；矿穴、两棵树、一排木平台、几块斜坡/半砖
    void BuildWorld()
    {
        for (int x = 0; x < Width; x++)
        {
            int ground = x >= 306 && x < 330 ? 97 : SpawnY;
            for (int y = 0; y < Height; y++)
                Tiles[x, y] = (short)(y < ground ? -1 : y == ground ? 2 : y < 111 ? 0 : 1);
        }
        void Fill(int x0, int y0, int w, int h, short type) { for (int x = x0; x < x0 + w; x++) for (int y = y0; y < y0 + h; y++) Tiles[x, y] = type; }
        Fill(303, 103, 2, 2, 7);    // 铜矿
        Fill(250, 120, 3, 2, 6);    // 铁矿
        Fill(350, 140, 2, 2, 8);    // 金矿
        Fill(290, SpawnY - 5, 1, 5, 5);   // 树
        Fill(270, SpawnY - 5, 1, 5, 5);
        Fill(340, 95, 10, 1, 19);   // 木平台
        Fill(230, SpawnY - 1, 3, 1, 2);
        Slopes[230, SpawnY - 1] = 2; Slopes[231, SpawnY - 1] = 1; Slopes[232, SpawnY - 1] = 3;
    }

    void Serve(TcpClient tcp)
    {
        var c = new Client(tcp, Interlocked.Increment(ref _nextId) - 1);
        _clients[c.Id] = c;
        try
        {
            using var br = new BinaryReader(tcp.GetStream());
            while (true)
            {
                var (type, payload) = Proto.ReadPacket(br);
                if (payload == null) break;
                Handle(c, type, new BinaryReader(new MemoryStream(payload)));
            }
        }
        catch { /* 连接断开 */ }
        c.NpcTimer?.Dispose();
        _clients.TryRemove(c.Id, out _);
        tcp.Close();
        Log($"{c.Name} 断开");
    }

    static void Send(Client c, byte type, Action<BinaryWriter> write) => Proto.SendPacket(c.Writer, type, write);

    static void SendText(Client c, byte type, string text) => Send(c, type, w => { w.Write((byte)0); Proto.WriteString(w, text); });

    void Handle(Client c, byte type, BinaryReader r)
    {
        switch (type)
        {
            // The client's version string is not read here, whereas the game's server kicks a
            // client whose version does not match.
            case 1:
                if (KickReason != null) { SendText(c, 2, KickReason); Log($"踢出: {KickReason}"); }
                else if (_password != null) Send(c, 37, _ => { });
                else AssignSlot(c);
                break;
            case 38:
                bool ok = Proto.ReadString(r) == _password;
                Log(ok ? "密码正确" : "密码错误");
                if (ok) AssignSlot(c);
                else SendText(c, 2, "密码错误");
                break;
            case 4:
                r.ReadBytes(8);
                c.Name = Proto.ReadString(r);
                break;
            case 6:
                Send(c, 7, WriteWorldInfo);
                break;
            // The game's server answers this request with the sections around the spawn and the
            // requested tile, then NPC and item data and packet 49. This stub sends only the one
            // section holding the tile and then repeats all its NPCs every 500 ms.
            case 8:
                int tx = r.ReadInt32(), ty = r.ReadInt32();
                if (tx >= 0 && ty >= 0 && tx < Width && ty < Height)
                    Send(c, 10, w => w.Write(EncodeSection(tx / SectionW * SectionW, ty / SectionH * SectionH)));
                c.NpcTimer ??= new Timer(_ => SendNpcs(c), null, 0, 500);
                break;
            case 12:
                r.ReadByte();
                Log($"{c.Name} 出生 @({r.ReadInt16()},{r.ReadInt16()})");
                c.Spawned = true;
                foreach (var (name, o) in _others) Introduce(c, name, o);
                break;
            case 13:
                r.ReadBytes(5);
                c.Slot = r.ReadByte();
                Positions[c.Name] = (r.ReadSingle(), r.ReadSingle());
                break;
            // The game's server passes a tile change on to the other players. Here only the stub's
            // own copy of the world changes.
            case 17:
                r.ReadByte();
                int kx = r.ReadInt16(), ky = r.ReadInt16(), killed;
                lock (Tiles) { killed = Tiles[kx, ky]; Tiles[kx, ky] = -1; Slopes[kx, ky] = 0; }
                Kills.Enqueue((kx, ky, killed, c.Slot));
                Log($"{c.Name} 破坏 ({kx},{ky}) 类型={killed} 槽={c.Slot}");
                break;
            // The game's server damages the NPC and sends out its new state. These NPCs never
            // change, move or die.
            case 28:
                int npc = r.ReadInt16();
                Strikes.Enqueue((npc, Npcs[npc].type));
                Log($"{c.Name} 攻击 NPC#{npc} 类型={Npcs[npc].type}");
                break;
            case 65:
                r.ReadBytes(3);
                var tp = (c.Name, r.ReadSingle(), r.ReadSingle());
                Teleports.Enqueue(tp);
                Log($"{c.Name} 传送 @({tp.Item2},{tp.Item3})");
                break;
            case 82:
                r.ReadUInt16(); Proto.ReadString(r);
                Log($"{c.Name} 聊天: {Proto.ReadString(r)}");
                break;
        }
    }

    static void AssignSlot(Client c) => Send(c, 3, w => { w.Write((byte)c.Id); w.Write((byte)0); });

    // 告知一个其他玩家：名字（4 号包）和位置（13 号包）
    static void Introduce(Client c, string name, (int id, float x, float y) o)
    {
        SendPlayerInfo(c, o.id, name);
        SendPlayerMove(c, o.id, o.x, o.y);
    }

    static void SendPlayerInfo(Client c, int id, string name) => Send(c, 4, w =>
    {
        w.Write((byte)id); w.Write((byte)0); w.Write((byte)0); w.Write(0f); w.Write((byte)0); Proto.WriteString(w, name);
    });

    static void SendPlayerMove(Client c, int id, float x, float y) => Send(c, 13, w =>
    {
        w.Write((byte)id); w.Write(new byte[5]); w.Write(x); w.Write(y);
    });

    void Broadcast(Action<Client> send)
    {
        foreach (var c in _clients.Values.Where(c => c.Spawned))
            try { send(c); } catch { /* 该连接已断开 */ }
    }

    // 第一次出现的玩家站在出生点左边 3 格，并告知各机器人
    (int id, float x, float y) Other(string player) => _others.GetOrAdd(player, name =>
    {
        var o = (200 + _others.Count, (SpawnX - 3) * 16f, SpawnY * 16f - 42f);
        Broadcast(c => Introduce(c, name, o));
        return o;
    });

    /// <summary>玩家 player 发一条聊天（82 号包）。</summary>
    public void Say(string player, string text)
    {
        int id = Other(player).id;
        Log($"{player} 说: {text}");
        Broadcast(c => Send(c, 82, w =>
        {
            w.Write((ushort)1); w.Write((byte)id); w.Write((byte)0); Proto.WriteString(w, text); w.Write(new byte[3]);
        }));
    }

    /// <summary>玩家 player 移动到站在 (tileX, tileY) 格上的位置。</summary>
    public void Move(string player, int tileX, int tileY)
    {
        var o = _others[player] = Other(player) with { x = tileX * 16f, y = tileY * 16f - 42f };
        Log($"{player} 移动到 ({tileX},{tileY})");
        Broadcast(c => SendPlayerMove(c, o.id, o.x, o.y));
    }

    // 与 Bot.Join 的读取顺序一致；最后的标志字节 bit 64 = SSC
    void WriteWorldInfo(BinaryWriter w)
    {
        w.Write(27000); w.Write((byte)1); w.Write((byte)0);
        w.Write((short)Width); w.Write((short)Height); w.Write((short)SpawnX); w.Write((short)SpawnY);
        w.Write((short)SpawnY); w.Write((short)111);
        w.Write(1);
        Proto.WriteString(w, "StubWorld");
        w.Write(new byte[96]);
        w.Write((byte)(_ssc ? 64 : 0));
    }

    void SendNpcs(Client c)
    {
        try
        {
            for (int i = 0; i < Npcs.Length; i++)
            {
                var n = Npcs[i];
                Send(c, 23, w =>
                {
                    w.Write((short)i); w.Write(n.x); w.Write(n.y); w.Write(0f); w.Write(0f);
                    w.Write((ushort)255); w.Write((byte)0); w.Write((byte)0); w.Write((short)n.type);
                });
            }
        }
        catch { c.NpcTimer?.Dispose(); }
    }

    /// <summary>按 PROTOCOL.md 的 10 号包格式编码一个区块（逐行，相同格子合并为重复计数）。</summary>
    byte[] EncodeSection(int sx, int sy)
    {
        int w = Math.Min(SectionW, Width - sx), h = Math.Min(SectionH, Height - sy), n = w * h;
        var ms = new MemoryStream();
        ms.WriteByte(1);
        using (var bw = new BinaryWriter(new DeflateStream(ms, CompressionLevel.Fastest, true)))
        lock (Tiles)
        {
            bw.Write(sx); bw.Write(sy); bw.Write((short)w); bw.Write((short)h);
            (short, byte) Cell(int i) => (Tiles[sx + i % w, sy + i / w], Slopes[sx + i % w, sy + i / w]);
            for (int i = 0; i < n;)
            {
                var (t, slope) = Cell(i);
                int repeat = 0;
                while (i + repeat + 1 < n && repeat < short.MaxValue && Cell(i + repeat + 1) == (t, slope)) repeat++;
                byte h1 = (byte)((t >= 0 ? 2 : 0) | (t > 255 ? 32 : 0) | (slope != 0 ? 1 : 0) | (repeat > 255 ? 128 : repeat > 0 ? 64 : 0));
                bw.Write(h1);
                if (slope != 0) bw.Write((byte)(slope << 4));
                if (t > 255) bw.Write((ushort)t); else if (t >= 0) bw.Write((byte)t);
                if (t >= 0 && TileTable.IsFrameImportant((ushort)t)) { bw.Write((short)0); bw.Write((short)0); }
                if (repeat > 255) bw.Write((short)repeat); else if (repeat > 0) bw.Write((byte)repeat);
                i += repeat + 1;
            }
            bw.Write((short)0); bw.Write((short)0); bw.Write((short)0);
        }
        return ms.ToArray();
    }
}
