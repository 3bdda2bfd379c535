/*
 * Picks a movement direction toward the stored ore target tile. It clears the target and zeroes
 * the scan tick when the tile is no longer ore or sits two or more rows above. When there is no
 * target or the target is far away, it returns the given direction, or _manualMineDir when
 * _mineSnake is off. This file also holds the bot's state fields, its connection and the small
 * packets it sends (slots, chat, section requests).
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace TerrariaBot
{
    internal partial class Bot
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _ns;
        readonly BinaryReader _br;
        readonly BinaryWriter _bw;
        readonly string _name, _serverName;
        string _pass;
        bool _sscDetected;
        int _myPid;
        float _spawnPX, _spawnPY;
        readonly TileMap _map = new();

        // 装备与背包：0 号槽武器，1 号铁镐，2 号铁斧（FindToolSlot 的兜底槽位）
        readonly int _weaponId = 4956, _helmetId = 556, _chestId = 557, _legsId = 558;
        readonly int[] _inventory = new int[50];
        // 服务器回传的本人槽位 (slot → itemId)、其他玩家 (id → 名字, 像素坐标)、本人 Buff
        readonly ConcurrentDictionary<int, int> _serverSlots = new();
        readonly ConcurrentDictionary<int, (string? name, float x, float y)> _players = new();
        List<int> _buffs = new();
        int _life = 100, _maxLife = 100;

        readonly object _stateLock = new(), _ownerLock = new();
        string _mode = "idle", _targetText = "";
        public string? Owner { get; set; }
        public string? LastStateJson { get; private set; }

        // 物理（PhysicsStep 跨帧保存）
        float _vx, _vy, _speedScale = 1f;
        int _jump, _walkPrefetchTick;
        bool _jumpCanPress = true, _jumpHeld, _grounded;

        // 挖矿 / 砍树
        (int, int)? _oreTarget;
        int _oreScanTick, _oreScanRange = 10;
        bool _mineSnake, _mineLockOre;
        int _mineDir, _manualMineDir, _mineTick, _handSlot;
        readonly ConcurrentQueue<(int x, int y, bool axe)> _blastQueue = new();
        (float, float)? _pendingTp;
        int _snakeStuck, _snakeDropTo;
        // 附近 NPC：id → (类型, 像素坐标)
        readonly Dictionary<int, (int type, float x, float y)> _npcs = new();
        const float StrikeReach = 80f;
        const short StrikeDamage = 30;

        public Bot(string host, int port, string name, string pass)
        {
            _tcp = new TcpClient(host, port) { NoDelay = true };
            _ns = _tcp.GetStream();
            _br = new BinaryReader(_ns);
            _bw = new BinaryWriter(_ns);
            _name = name; _pass = pass ?? ""; _serverName = host + ":" + port;
            _inventory[0] = _weaponId; _inventory[1] = 1; _inventory[2] = 10;
        }

        void Send(byte type, Action<BinaryWriter> write) => Proto.SendPacket(_bw, type, write);

        // 5 号包：玩家槽位 (slot, 数量, 前缀, 物品 id)
        void SendSlot(byte pid, int slot, int itemId) => Send(5, w =>
        {
            w.Write(pid); w.Write((short)slot); w.Write((short)(itemId > 0 ? 1 : 0)); w.Write((byte)0); w.Write((short)itemId);
        });

        void SendEquipment(byte pid)
        {
            SendSlot(pid, 0, _weaponId);
            SendSlot(pid, 50, _helmetId); SendSlot(pid, 51, _chestId); SendSlot(pid, 52, _legsId);
        }

        void SendInventory(byte pid)
        {
            for (int i = 0; i < _inventory.Length; i++)
                if (_inventory[i] > 0) SendSlot(pid, i, _inventory[i]);
        }

        // 82 号包：NetTextModule 聊天，原样发送（含 / 命令）
        void SendChatForce(string text) => Send(82, w =>
        {
            w.Write((ushort)1); Proto.WriteString(w, "Say"); Proto.WriteString(w, text);
        });

        void SendSectionRequest(int tileX, int tileY) => Send(8, w => { w.Write(tileX); w.Write(tileY); w.Write((byte)0); });

        // 排队待破坏的格子，同一格只排一次
        void AddBlast(int x, int y, bool axe)
        {
            if (!_blastQueue.Any(b => b.x == x && b.y == y)) _blastQueue.Enqueue((x, y, axe));
        }

        /// <summary>
        /// 存活主循环：50ms 一帧，直到 seconds 秒（返回 true）、断线或被踢（返回 false）。
        /// 收包线程只负责排队，包在帧内处理，地图与玩家表只在本线程改动。
        /// </summary>
        bool KeepAlive(byte myId, float x, float y, int seconds)
        {
            _myPid = myId;
            _tcp.ReceiveTimeout = 0;
            var inbox = new ConcurrentQueue<(byte type, byte[] payload)>();
            bool dropped = false, faceRight = true;
            int walkDir = 1, walkTicksLeft = 0;
            new Thread(() =>
            {
                try { while (true) { var (t, p) = Proto.ReadPacket(_br); if (p == null) break; inbox.Enqueue((t, p)); } }
                catch { /* 连接已断开 */ }
                dropped = true;
            }) { IsBackground = true }.Start();

            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                for (long frame = 0; clock.Elapsed.TotalSeconds < seconds; frame++)
                {
                    bool gone = dropped;
                    while (inbox.TryDequeue(out var pk))
                    {
                        if (pk.type == 2) { Console.WriteLine($"[{_name}] ⚠\uFE0F 被踢: " + ReadNetworkText(pk.payload)); return false; }
                        HandlePacket(pk.type, pk.payload);
                    }
                    if (gone) { Console.WriteLine($"[{_name}] ⚠\uFE0F 连接断开"); return false; }

                    string mode;
                    lock (_stateLock)
                    {
                        mode = _mode;
                        if (_pendingTp is (float tpx, float tpy)) { x = tpx; y = tpy; _vx = _vy = 0; _pendingTp = null; }
                    }
                    PrefetchSections(x, y, Math.Sign(_vx));
                    float move = 0; bool jump = false, down = false;
                    // 身体所在区块未加载：原地等待，不掉进未知地图
                    if (IsLocalUnknown(x, y)) _vx = _vy = 0;
                    else
                    {
                        if (mode == "follow") move = FollowInput(x, y, out jump, out down);
                        else if (mode == "mine") move = MineTick(x, y, out down);
                        else if (mode == "chop")
                        {
                            _mineTick++;
                            ChopTick(ref x, ref y, ref walkDir, ref walkTicksLeft);
                            if (_blastQueue.IsEmpty) { move = walkDir; walkTicksLeft--; }
                        }
                        PhysicsStep(move, 1f, jump, down, ref x, ref y);
                    }
                    if (frame % 3 == 0) BlastOne();
                    if (frame % 10 == 0) StrikeNearest(x, y);
                    if (move != 0) faceRight = move > 0;
                    byte control = (byte)((down ? 2 : 0) | (move < 0 ? 4 : 0) | (move > 0 ? 8 : 0) | (_jumpHeld ? 16 : 0) | (faceRight ? 64 : 0));
                    Send(13, w =>
                    {
                        w.Write((byte)_myPid); w.Write(control); w.Write((byte)4); w.Write((byte)0); w.Write((byte)0); w.Write((byte)_handSlot);
                        w.Write(x); w.Write(y); w.Write(_vx); w.Write(_vy);
                    });
                    if (frame % 20 == 0) EmitState(x, y);
                    Thread.Sleep((int)Math.Max(0, (frame + 1) * 50 - clock.ElapsedMilliseconds));
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                Console.WriteLine($"[{_name}] ⚠\uFE0F 连接断开");
                return false;
            }
            return true;
        }

        /// <summary>处理一个服务器包，更新地图、其他玩家、本人血量/槽位/Buff，聊天交给 CheckCommand。</summary>
        void HandlePacket(byte type, byte[] payload)
        {
            using var r = new BinaryReader(new MemoryStream(payload));
            try
            {
                switch (type)
                {
                    case 10:
                        _map.UpdateFromSection(payload);
                        break;
                    case 4:
                    {
                        int id = r.ReadByte();
                        r.ReadBytes(7);
                        string name = Proto.ReadString(r);
                        if (id != _myPid) _players.AddOrUpdate(id, (name, 0f, 0f), (_, p) => (name, p.x, p.y));
                        break;
                    }
                    case 13:
                    {
                        int id = r.ReadByte();
                        r.ReadBytes(5);
                        float px = r.ReadSingle(), py = r.ReadSingle();
                        if (id != _myPid) _players.AddOrUpdate(id, (null, px, py), (_, p) => (p.name, px, py));
                        break;
                    }
                    case 14:
                    {
                        int id = r.ReadByte();
                        if (r.ReadByte() == 0) _players.TryRemove(id, out _);
                        break;
                    }
                    case 16:
                        if (r.ReadByte() == _myPid) { _life = r.ReadInt16(); _maxLife = r.ReadInt16(); }
                        break;
                    case 5:
                        if (r.ReadByte() == _myPid) { int slot = r.ReadInt16(); r.ReadBytes(3); _serverSlots[slot] = r.ReadInt16(); }
                        break;
                    case 50:
                        if (r.ReadByte() == _myPid)
                        {
                            var buffs = new List<int>();
                            while (r.BaseStream.Position + 2 <= payload.Length) { int b = r.ReadUInt16(); if (b > 0) buffs.Add(b); }
                            _buffs = buffs;
                        }
                        break;
                    case 23:
                    {
                        int id = r.ReadInt16();
                        float nx = r.ReadSingle(), ny = r.ReadSingle();
                        r.ReadBytes(10);
                        byte flags1 = r.ReadByte();
                        r.ReadByte();
                        for (int bit = 4; bit <= 32; bit <<= 1) if ((flags1 & bit) != 0) r.ReadSingle();
                        int npcType = r.ReadInt16();
                        if (npcType == 0) _npcs.Remove(id); else _npcs[id] = (npcType, nx, ny);
                        break;
                    }
                    case 82:
                    {
                        r.ReadUInt16();
                        int author = r.ReadByte();
                        string text = ReadNetworkTextLenient(r);
                        CheckCommand(text, _players.TryGetValue(author, out var p) ? p.name : null);
                        break;
                    }
                }
            }
            catch (EndOfStreamException) { /* 包体不完整，忽略 */ }
        }

        (string? name, float x, float y) FindPlayer(string? name) =>
            _players.Values.FirstOrDefault(p => p.name != null && string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>跟随：走向目标；前方齐身高有实心墙或目标在上方时跳，目标在下方时按下；两格内站定。</summary>
        float FollowInput(float x, float y, out bool jump, out bool down)
        {
            string target;
            lock (_stateLock) target = _targetText;
            var p = FindPlayer(target);
            jump = down = false;
            if (p.name == null) return 0;
            float dx = p.x - x, dy = p.y - y;
            down = dy > 48;
            jump = dy < -48;
            if (Math.Abs(dx) <= 32) return 0;
            int dir = dx < 0 ? -1 : 1;
            int fx = (int)((x + 10 + dir * 16) / 16);
            jump |= IsSolid(fx, (int)(y / 16)) || IsSolid(fx, (int)((y + 21) / 16));
            return dir;
        }

        /// <summary>聊天/面板命令：首个英文单词决定动作，未指定玩家时默认发命令的人，再默认主人。</summary>
        public void ReceiveCommand(string cmd, string? author)
        {
            string[] words = cmd.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string? who = words.Length > 1 ? string.Join(' ', words[1..]) : author ?? Owner;
            switch (words[0].ToLowerInvariant())
            {
                case "follow":
                    lock (_stateLock) { _mode = "follow"; _targetText = who ?? ""; }
                    Console.WriteLine($"[{_name}] 👣 跟随 {who}");
                    break;
                case "stop":
                    lock (_stateLock) { _mode = "idle"; _targetText = ""; }
                    _blastQueue.Clear();
                    _oreTarget = null;
                    Console.WriteLine($"[{_name}] ⏹ 停止，待机");
                    break;
                case "tp":
                    var p = FindPlayer(who);
                    if (p.name == null) { Console.WriteLine($"[{_name}] ❓ 找不到玩家 {who}"); break; }
                    TeleportTo(p.x, p.y);
                    Console.WriteLine($"[{_name}] ✨ 传送到 {p.name} @({(int)p.x},{(int)p.y})");
                    break;
                case "mine":
                    if (words.Length > 1 && words[1] == "snake")
                    {
                        _mineSnake = true;
                        if (_mineDir is not (1 or 2)) _mineDir = 2;
                        Console.WriteLine($"[{_name}] 🐍 蛇形挖矿，先{MineDirName(_mineDir)}");
                    }
                    else
                    {
                        _mineSnake = false;
                        _manualMineDir = _mineDir = words.Length > 1 && int.TryParse(words[1], out int d) && d is >= 0 and <= 4 ? d : 0;
                        Console.WriteLine($"[{_name}] ⛏ 挖矿：{MineDirName(_mineDir)}");
                    }
                    lock (_stateLock) { _mode = "mine"; _targetText = ""; }
                    break;
                case "ore":
                    _mineLockOre = words.Length > 1 && words[1].Equals("on", StringComparison.OrdinalIgnoreCase);
                    if (!_mineLockOre) _oreTarget = null;
                    Console.WriteLine($"[{_name}] 🔒 锁定矿物：{(_mineLockOre ? "开" : "关")}");
                    break;
                case "chop":
                    lock (_stateLock) { _mode = "chop"; _targetText = ""; }
                    Console.WriteLine($"[{_name}] 🪓 砍树");
                    break;
                case "home":
                    TeleportTo(_spawnPX, _spawnPY);
                    Console.WriteLine($"[{_name}] 🏠 传送回出生点");
                    break;
                default:
                    Console.WriteLine($"[{_name}] ❓ 未知命令: {cmd}");
                    break;
            }
        }

        /// <summary>
        /// 挖矿一帧：方向取蛇形/手动方向，锁矿时由 ScanOre + GuideToOre 决定；身体朝该方向要经过的
        /// 可挖格子加入爆破队列。返回水平输入，向下的方向按住下键。
        /// </summary>
        float MineTick(float x, float y, out bool down)
        {
            _mineTick++;
            int dir = _mineSnake ? _mineDir : _manualMineDir;
            if (_mineLockOre) { ScanOre(x, y); dir = GuideToOre(x, y, dir); }
            int left = (int)(x / 16), right = (int)((x + 19) / 16), top = (int)(y / 16), bottom = (int)((y + 41) / 16);
            // 蛇形掉头后先下挖一个身位，挖不动且已着地才继续横挖
            if (_mineSnake && bottom < _snakeDropTo && (DigRow(left, right, bottom + 1) || !_grounded)) { down = true; return 0; }
            int side = dir is 1 or 3 ? -1 : dir is 2 or 4 ? 1 : 0;
            down = dir is 0 or 3 or 4;
            int front = side < 0 ? left - 1 : right + 1;
            if (_mineSnake && side != 0)
            {
                // 蛇形：这一侧走不动了（地图边缘，或没有可挖的却推不动）就掉头
                _snakeStuck = _blastQueue.IsEmpty && Math.Abs(_vx) < 0.01f ? _snakeStuck + 1 : 0;
                if (front < 0 || front >= _map.Width || _snakeStuck > 10)
                {
                    _snakeDropTo = bottom + 3;
                    _mineDir = _mineDir == 1 ? 2 : 1;
                    _snakeStuck = 0;
                    _vx = 0;
                    Console.WriteLine($"[{_name}] 🐍 到头了，下挖一个身位后掉头 → {MineDirName(_mineDir)}");
                    return 0;
                }
            }
            if (side != 0)
                for (int ty = top; ty <= bottom + (down ? 1 : 0); ty++)
                    if (IsMineable(front, ty)) AddBlast(front, ty, false);
            if (down) DigRow(left, right, bottom + 1);
            return side;
        }

        bool DigRow(int left, int right, int ty)
        {
            bool any = false;
            for (int tx = left; tx <= right; tx++)
                if (IsMineable(tx, ty)) { AddBlast(tx, ty, false); any = true; }
            return any;
        }

        /// <summary>
        /// 爆破队列里第一个仍有方块的格子：先切到对应工具（本帧的 13 号包上报），下一次再发 17 号包破坏，
        /// 本地地图随即置空。
        /// </summary>
        void BlastOne()
        {
            while (_blastQueue.TryPeek(out var b))
            {
                if (b.x < 0 || b.y < 0 || b.x >= _map.Width || b.y >= _map.Height || _map.Map[b.x, b.y] == 0 || _map.TypeMap[b.x, b.y] < 0)
                {
                    _blastQueue.TryDequeue(out _);
                    continue;
                }
                int slot = FindToolSlot(b.axe);
                if (slot != _handSlot) { _handSlot = slot; return; }
                _blastQueue.TryDequeue(out _);
                Send(17, w => { w.Write((byte)0); w.Write((short)b.x); w.Write((short)b.y); w.Write((short)0); w.Write((byte)0); });
                _map.Map[b.x, b.y] = 1;
                _map.TypeMap[b.x, b.y] = -1;
                return;
            }
        }

        /// <summary>用武器（0 号槽）打射程内最近的敌对 NPC（28 号包）；城镇 NPC 与小动物不打。</summary>
        void StrikeNearest(float x, float y)
        {
            int best = -1;
            float bestD = StrikeReach * StrikeReach, bestDx = 0;
            foreach (var (id, n) in _npcs)
            {
                if (!IsHostileNpc(n.type)) continue;
                float dx = n.x - x, dy = n.y - y, d = dx * dx + dy * dy;
                if (d <= bestD) { best = id; bestD = d; bestDx = dx; }
            }
            if (best < 0) return;
            _handSlot = 0;
            Send(28, w => { w.Write((short)best); w.Write(StrikeDamage); w.Write(4f); w.Write((byte)(bestDx >= 0 ? 1 : 0)); w.Write((byte)0); });
        }

        void TeleportTo(float tx, float ty)
        {
            SendTeleport(tx, ty);
            lock (_stateLock) _pendingTp = (tx, ty);
        }

        // ── 自動ホーミング ──
        // GuideToOre: 目的の鉱石 (_oreTarget) へ向かう移動方向を返す。
        //   ターゲットが無い/無効なときは mineDir
        //   (_mineSnake でなければ _manualMineDir) を返す。
        private int GuideToOre(float myX, float myY, int mineDir)
        {
            if (!_oreTarget.HasValue) return mineDir;
            int tx=_oreTarget.Value.Item1, ty=_oreTarget.Value.Item2;
            // Adding 8 before dividing by 16 rounds to a tile, e.g. myX=100 gives 108/16 = tile 6.
            int mx = (int)((myX + 8) / 16);     // 自プレイヤー中心タイル
            int my = (int)((myY + 8) / 16);
            int dx = tx - mx, dy = ty - my;

            // ターゲット消失判定: マップ内のセルが鉱石でなくなった
            if (tx >= 0 && ty >= 0 && tx < _map.Width && ty < _map.Height
                && !IsOre(_map.TypeMap[tx, ty]))
            {
                _oreTarget = default; _oreScanTick = 0; // 即座に再スキャン
                if (!_mineSnake) mineDir = _manualMineDir;
                return mineDir;
            }

            // 遠すぎる場合はターゲットを保持したまま通常の方向へ
            if (Math.Abs(dx) > 6 || dy > 6)
            {
                if (!_mineSnake) mineDir = _manualMineDir;
                return mineDir;
            }

            // 上すぎる場合はターゲットを破棄
            if (dy <= -2)
            {
                _oreTarget = default; _oreScanTick = 0; // 即座に再スキャン
                if (!_mineSnake) mineDir = _manualMineDir;
                return mineDir;
            }

            if (Math.Abs(dx) <= 1 && dy >= 1)
                return 0;

            // For example, dx=-3 and dy=0 returns 1, while dx=-3 and dy=2 returns 3.
            if (dx < 0)
            {
                if (dy < 1) return 1;
                return 3;
            }
            if (dx > 0)
            {
                if (dy < 1) return 2;
                return 4;
            }
            // dx of zero with dy of 0 or -1 returns mineDir without the manual override.
            if (dy < 1) return mineDir;
            return 0;
        }
    }
}
