using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TerrariaBot;

partial class Bot
{
    void EmitState(float x, float y)
    {
        try
        {
            // 有密码（SSC/登录）时：背包与 0-49 槽按本地声明值显示，其余槽位按服务器 serverSlots（忽略 ≤0 的值）
            bool sscMode = _pass.Length > 0;
            int GetSlot(int slot, int fallback)
            {
                if (sscMode && slot < 50) return fallback; // SSC：0-49 使用本地声明值
                if (!_serverSlots.TryGetValue(slot, out int v) || v <= 0) return fallback;
                return v;
            }
            var items = new List<(int id, string name, int slot)>();
            if (sscMode)
            {
                for (int i = 0; i < _inventory.Length; i++)
                    if (_inventory[i] > 0) items.Add((_inventory[i], ItemName(_inventory[i]), i));
            }
            else
            {
                // 优先用服务端返回的槽位（背包投影），避免 slot 列表不全导致只显示 0 项
                if (_serverSlots.Any(kv => kv.Key < 50 && kv.Value > 0))
                {
                    foreach (var kv in _serverSlots.OrderBy(kv => kv.Key))
                        if (kv.Key < 50 && kv.Value > 0) items.Add((kv.Value, ItemName(kv.Value), kv.Key));
                }
                else
                {
                    for (int i = 0; i < _inventory.Length; i++)
                        if (_inventory[i] > 0) items.Add((_inventory[i], ItemName(_inventory[i]), i));
                }
            }
            // 奔赴/追随目标
            string mode, targetText;
            lock (_stateLock) { mode = _mode; targetText = _targetText; }
            // 周围玩家（过滤名字为空的幽灵条目）
            var others = _players
                .Where(kv => kv.Value.name != null && kv.Value.name.Length > 0)
                .OrderBy(kv => kv.Key).Take(30)
                .Select(kv => new { id = kv.Key, name = kv.Value.name, x = (int)kv.Value.x, y = (int)kv.Value.y })
                .ToList();
            var o = new JsonObject
            {
                ["name"] = _name, ["server"] = _serverName, ["mode"] = mode,
                ["x"] = (int)x, ["y"] = (int)y, ["life"] = _life, ["maxLife"] = _maxLife,
                ["mineDir"] = _mineDir, ["lockOre"] = _mineLockOre, ["realSlots"] = _serverSlots.Count,
                ["weapon"] = ItemName(GetSlot(0, _weaponId)),
                ["helmet"] = ItemName(GetSlot(50, _helmetId)),
                ["chest"] = ItemName(GetSlot(51, _chestId)),
                ["legs"] = ItemName(GetSlot(52, _legsId)),
                ["inv"] = new JsonArray(items.Select(x => (JsonNode)new JsonObject { ["id"] = x.id, ["name"] = x.name, ["slot"] = x.slot }).ToArray()),
                ["buffs"] = new JsonArray(_buffs.ConvertAll(BuffName).Select(b => (JsonNode)b).ToArray()),
                ["target"] = targetText,
                ["players"] = new JsonArray(others.Select(x => (JsonNode)new JsonObject { ["id"] = x.id, ["name"] = x.name, ["x"] = x.x, ["y"] = x.y }).ToArray()),
            };
            var json = o.ToJsonString();
            LastStateJson = json;
            Console.WriteLine("STATE: " + json);
        }
        catch { /* 状态广播失败不影响主流程 */ }
    }
    static string ItemName(int id) => ItemNames.TryGetValue(id, out var n) ? n : $"#{id}";
    static string BuffName(int id) => BuffNames.TryGetValue(id, out var n) ? n : $"#{id}";
    static string MineDirName(int d) =>
        d switch { 1 => "左直挖", 2 => "右直挖", 3 => "左下斜挖", 4 => "右下斜挖", _ => "垂直下挖" };

    public bool Join(int keepAliveSeconds = 30)
    {
        using var connectMs = new MemoryStream();
        using (var w = new BinaryWriter(connectMs, Encoding.UTF8, true))
            Proto.WriteString(w, "Terraria319");
        Proto.SendPacket(_bw, 1, connectMs.ToArray());
        Console.WriteLine("[Bot] 已发送 Connect Request (Terraria319)");

        byte myId = 0;
        bool dump = Environment.GetEnvironmentVariable("BOT_DUMP") == "1";
        for (int attempt = 0; attempt < 40; attempt++)
        {
            _tcp.ReceiveTimeout = 6000;
            if (dump)
            {
                var raw = new byte[1024];
                int read = _ns.Read(raw, 0, raw.Length);
                Console.WriteLine($"[DUMP] 读取 {read} 字节: {BitConverter.ToString(raw, 0, Math.Min(read, 120))}");
                if (read > 0) continue;
                Console.WriteLine("[DUMP] 连接关闭");
                break;
            }

            var (type, payload) = Proto.ReadPacket(_br);
            if (payload == null)
            {
                Console.WriteLine("[Bot] ⚠\uFE0F 握手包长度异常，断开");
                return false;
            }
            Console.WriteLine($"[Bot] 收到包 type={type} 长度={payload.Length}");

            switch (type)
            {
                case 2:
                    Console.WriteLine("[Bot] ⚠\uFE0F 服务器拒绝: " + ReadNetworkText(payload));
                    return false;

                case 3:
                {
                    if (payload.Length < 2) continue;
                    myId = payload[0];
                    Console.WriteLine($"[Bot] ✅ 服务器分配 PlayerSlot={myId}，继续登录...");
                    string uuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("terraria-bot:" + _name))).ToString("D");
                    using var uuidMs = new MemoryStream();
                    using (var w = new BinaryWriter(uuidMs, Encoding.UTF8, true))
                        Proto.WriteString(w, uuid);
                    Proto.SendPacket(_bw, 68, uuidMs.ToArray());
                    Console.WriteLine("[Bot] 已发送 ClientUUID (固定: " + uuid.Substring(0, 8) + "...)");
                    SendPlayerInfo(myId);
                    Console.WriteLine("[Bot] 已发送 Player Info");
                    Proto.SendRaw(_bw, 6);
                    Console.WriteLine("[Bot] 已主动发送 ContinueConnecting2 (type=6)");
                    continue;
                }

                case 37:
                {
                    using (var passMs = new MemoryStream())
                    {
                        using (var w = new BinaryWriter(passMs, Encoding.UTF8, true))
                            Proto.WriteString(w, _pass);
                        Proto.SendPacket(_bw, 38, passMs.ToArray());
                    }
                    Console.WriteLine("[Bot] 🔑 服务器要求密码，已回包 38");
                    continue;
                }

                case 9:
                {
                    using var r = new BinaryReader(new MemoryStream(payload));
                    string status = Proto.ReadString(r);
                    int percent = r.ReadInt32();
                    Console.WriteLine($"[Bot] 加载状态: {status} ({percent}%)");
                    continue;
                }

                case 0:
                    Console.WriteLine($"[Bot] ContinueConnecting 收到 {payload.Length} 字节");
                    Proto.SendRaw(_bw, 6);
                    Console.WriteLine("[Bot] 已发送 ContinueConnecting2 (type=6)");
                    continue;

                case 7:
                {
                    if (payload.Length == 0)
                    {
                        Console.WriteLine("[Bot] ⚠\uFE0F WorldInfo 长度为 0（包解析可能错位）");
                        continue;
                    }
                    using var r = new BinaryReader(new MemoryStream(payload));
                    r.ReadInt32();
                    r.ReadByte();
                    r.ReadByte();
                    short maxTilesX = r.ReadInt16();
                    short maxTilesY = r.ReadInt16();
                    short spawnX = r.ReadInt16();
                    short spawnY = r.ReadInt16();
                    _spawnPX = spawnX * 16f - 2f;
                    _spawnPY = spawnY * 16f - 42f;
                    r.ReadInt16();
                    r.ReadInt16();
                    r.ReadInt32();
                    string worldName = Proto.ReadString(r);
                    Console.WriteLine($"🎉🎉 [Bot] 成功进入世界: 「{worldName}」 (玩家 {_name})");

                    try
                    {
                        r.ReadByte();
                        r.ReadBytes(16);
                        r.ReadInt64();
                        r.ReadByte();
                        r.ReadBytes(4);
                        r.ReadBytes(9);
                        r.ReadBytes(3);
                        r.ReadSingle();
                        r.ReadByte();
                        r.ReadBytes(12);
                        r.ReadBytes(4);
                        r.ReadBytes(12);
                        r.ReadBytes(4);
                        r.ReadBytes(13);
                        r.ReadSingle();
                        byte flags = r.ReadByte();
                        _sscDetected = (flags & 64) != 0;
                    }
                    catch
                    {
                        _sscDetected = false;
                    }

                    if (_sscDetected)
                    {
                        if (_pass.Length == 0)
                            _pass = "tb" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("tbpw:" + _name))).Substring(0, 8).ToLowerInvariant();
                        Console.WriteLine("[Bot] 🧬 检测到 SSC 服务器（角色数据服务端存储）→ 自动注册/登录（密码已随机生成）");
                    }
                    else
                    {
                        Console.WriteLine("[Bot] 非 SSC 服务器（或检测失败），按配置处理");
                    }

                    _map.Init(maxTilesX, maxTilesY);
                    Console.WriteLine($"[Bot] 🗺\uFE0F 世界地图初始化 {maxTilesX}x{maxTilesY}");

                    using (var tilesMs = new MemoryStream())
                    {
                        using (var w = new BinaryWriter(tilesMs, Encoding.UTF8, true))
                        {
                            w.Write((int)spawnX);
                            w.Write((int)spawnY);
                            w.Write((byte)0);
                        }
                        Proto.SendPacket(_bw, 8, tilesMs.ToArray());
                    }
                    Console.WriteLine("[Bot] 已发送 RequestEssentialTiles");

                    _tcp.ReceiveTimeout = 3000;
                    int drained = 0;
                    var drainStart = DateTime.UtcNow;
                    while ((DateTime.UtcNow - drainStart).TotalSeconds < 3d && drained < 40)
                    {
                        try
                        {
                            var (dType, dPayload) = Proto.ReadPacket(_br);
                            if (dPayload == null)
                            {
                                Console.WriteLine("[Bot] ⚠\uFE0F 排空包长度异常，断开");
                                return false;
                            }
                            drained++;
                            if (dType == 2)
                            {
                                Console.WriteLine("[Bot] ⚠\uFE0F 被踢: " + ReadNetworkText(dPayload));
                                return false;
                            }
                            if (dType == 10)
                                _map.UpdateFromSection(dPayload);
                        }
                        catch
                        {
                            break;
                        }
                    }
                    Console.WriteLine($"[Bot] 已排空 {drained} 个包");

                    using (var spawnMs = new MemoryStream())
                    {
                        using (var w = new BinaryWriter(spawnMs, Encoding.UTF8, true))
                        {
                            w.Write(myId);
                            w.Write(spawnX);
                            w.Write(spawnY);
                            w.Write(0);
                            w.Write((short)0);
                            w.Write((short)0);
                            w.Write((byte)0);
                            w.Write((byte)1);
                        }
                        Proto.SendPacket(_bw, 12, spawnMs.ToArray());
                    }
                    Console.WriteLine("[Bot] 已发送 PlayerSpawn，正式出生");
                    SendEquipment(myId);
                    SendInventory(myId);

                    if (_pass.Length > 0)
                    {
                        string masked = _pass.Length > 2 ? _pass.Substring(0, 2) + "****" : "****";
                        SendChatForce("/register " + _pass);
                        Console.WriteLine("[Bot] 🔑 自动注册(" + _name + ") " + masked);
                        Thread.Sleep(2500);
                        SendChatForce("/login " + _pass);
                        Console.WriteLine("[Bot] 🔑 已发送登录命令 (" + _name + ") " + masked);
                        Thread.Sleep(2500);
                        Console.WriteLine("[Bot] 登录后重新声明装备背包");
                        SendEquipment(myId);
                        SendInventory(myId);
                        _serverSlots.Clear();
                        Console.WriteLine("[Bot] 已清除服务器初始槽位缓存（显示声明值=真实值）");
                    }

                    Console.WriteLine("[Bot] 进入存活模式，持续发包维持在线...");
                    int spanX = 200, spanY = 150;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            using var areaMs = new MemoryStream();
                            using (var w = new BinaryWriter(areaMs, Encoding.UTF8, true))
                            {
                                w.Write(spawnX + dx * spanX);
                                w.Write(spawnY + dy * spanY);
                                w.Write((byte)0);
                            }
                            Proto.SendPacket(_bw, 8, areaMs.ToArray());
                        }
                    }
                    Console.WriteLine("[Bot] 已请求出生点周边 3x3 区块地图 (A* 寻路)");

                    return KeepAlive(myId, _spawnPX, _spawnPY, keepAliveSeconds);
                }

                case 49:
                    Console.WriteLine("[Bot] ✅ 服务器确认连接完成");
                    continue;

                default:
                    continue;
            }
        }
        Console.WriteLine("[Bot] 握手阶段结束（未收到 WorldInfo，可能流程有差异）");
        return false;
    }

    void SendPlayerInfo(byte pid)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            void WriteColor(byte r, byte g, byte b) { w.Write(r); w.Write(g); w.Write(b); }

            w.Write(pid);
            w.Write((byte)0);
            w.Write((byte)1);
            w.Write(0f);
            w.Write((byte)0);
            Proto.WriteString(w, _name);
            w.Write((byte)0);
            w.Write((ushort)0);
            w.Write((byte)0);
            WriteColor(255, 255, 255);
            WriteColor(255, 210, 180);
            for (int i = 0; i < 5; i++)
                WriteColor(255, 255, 255);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write((byte)0);
        }
        Proto.SendPacket(_bw, 4, ms.ToArray());
    }

    public void Close() => _tcp?.Close();

    // Terraria 物品名（部分）
    static readonly Dictionary<int, string> ItemNames = new()
    {
        { 4956, "天顶剑" }, { 757, "泰拉之刃" }, { 272, "恶魔镰刀" }, { 188, "治疗药水" },
        { 1, "铁镐" }, { 10, "铁斧" }, { 472, "木平台" }, { 556, "神圣头盔" }, { 557, "神圣板甲" }, { 558, "神圣护腿" },
        { 22, "铁锭" }, { 3, "木材" }, { 2, "火把" }, { 8, "泥块" },
    };
    // Terraria Buff 名（部分）
    static readonly Dictionary<int, string> BuffNames = new()
    {
        { 1, "黑曜石皮肤" }, { 2, "再生" }, { 3, "迅捷" }, { 5, "铁皮" }, { 6, "夜视" }, { 7, "光芒" }, { 87, "战利品" },
    };
    // 城镇/平民 NPC（伤害判定跳过）
    static readonly HashSet<int> TownNpcs = new()
    {
        17, 18, 19, 20, 22, 37, 38, 54, 107, 124, 142, 147, 160, 178, 207,
        208, 209, 210, 227, 228, 229, 368, 369, 453, 550, 588, 589, 625, 626, 627, 653,
        670, 678, 679, 680, 681, 682, 683, 684
    };
    // 环境小动物（不攻击）
    static readonly HashSet<int> CritterNpcs = new()
    {
        46, 303, 337, 540, 443, 74, 297, 298, 442, 611, 689, 377, 446, 612, 613, 356,
        444, 595, 596, 597, 598, 599, 600, 601, 604, 605, 357, 448, 374, 484, 355, 358,
        606, 359, 360, 485, 486, 487, 148, 149, 55, 230, 592, 593, 299, 538, 539,
        300, 447, 361, 445, 362, 363, 364, 365, 367, 366, 583, 584, 585, 602, 603, 607,
        608, 609, 610, 616, 617, 615, 639, 640, 641, 642, 643, 644, 645, 646, 647, 648,
        649, 650, 651, 652, 653, 654, 655, 661, 669, 671, 672, 673, 674, 675, 677, 687, 688
    };
    // 矿石 tile id
    static readonly HashSet<int> OreTiles = new()
    {
        6, 7, 8, 9, 22, 37, 58, 63, 64, 65, 66, 67, 68, 107, 108, 111,
        166, 167, 168, 169, 204, 211, 221, 222, 223
    };
}
