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
using System.Text;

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

        public Bot(string host, int port, string name, string pass)
        {
            _tcp = new TcpClient(host, port) { NoDelay = true };
            _ns = _tcp.GetStream();
            _br = new BinaryReader(_ns);
            _bw = new BinaryWriter(_ns);
            _name = name; _pass = pass ?? ""; _serverName = host + ":" + port;
            _inventory[0] = _weaponId; _inventory[1] = 1; _inventory[2] = 10;
        }

        void Send(byte type, Action<BinaryWriter> write)
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true)) write(w);
            Proto.SendPacket(_bw, type, ms.ToArray());
        }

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

        bool KeepAlive(byte myId, float x, float y, int seconds)
        {
            _myPid = myId;
            _tcp.ReceiveTimeout = 500;
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                try
                {
                    var (type, payload) = Proto.ReadPacket(_br);
                    if (payload == null) return false;
                    if (type == 2) { Console.WriteLine($"[{_name}] ⚠\uFE0F 被踢: " + ReadNetworkText(payload)); return false; }
                }
                catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut }) { }
                catch { Console.WriteLine($"[{_name}] 连接断开"); return false; }
            }
            return true;
        }

        public void ReceiveCommand(string cmd, string? author) => Console.WriteLine($"[{_name}] ❓ 未知命令: {cmd}");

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
            if (System.Math.Abs(dx) > 6 || dy > 6)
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
