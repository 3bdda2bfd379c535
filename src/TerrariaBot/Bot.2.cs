/*
 * Picks a movement direction toward the stored ore target tile. It clears the target and zeroes
 * the scan tick when the tile is no longer ore or sits two or more rows above. When there is no
 * target or the target is far away, it returns the given direction, or _manualMineDir when
 * _mineSnake is off.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;

namespace TerrariaBot
{
    internal partial class Bot
    {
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
