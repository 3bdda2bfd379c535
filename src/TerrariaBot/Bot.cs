/*
 * Runs the bot's per-tick work against a locally cached tile map. It picks ore and tree targets,
 * chooses tool slots, filters chat commands by owner, decodes network text and builds teleport
 * packets. PhysicsStep runs three PhysicsSubsteps per frame, and each one applies input, jump and
 * gravity before DryCollision clips the motion against tiles. Every tile query checks bounds
 * against _map.Width and _map.Height. A Map value of 0 means not loaded and 2 means solid, which
 * is what the prefetch and unknown-area checks rely on. The fields _vx, _vy, _jump, _jumpCanPress
 * and _grounded persist between frames and are shared by the physics methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TerrariaBot
{
    internal partial class Bot
    {
        /// <summary>
        /// Picks the closest ore tile around the player and stores it in _oreTarget. It scans from
        /// one row above the player's tile to R rows below, across ±R columns, so R=10 covers 12
        /// rows by 21 columns. Ties keep the first tile found in row-then-column order.
        /// </summary>
        private void ScanOre(float myX, float myY)
        {
            // Pre-decrement means the scan body runs only when the counter reaches 0. After the
            // reset to 100, the next 99 calls return early, so a scan happens once every 100
            // calls.
            if (--_oreScanTick > 0) return;
            _oreScanTick = 100;
            // The counter is already reset at this point, so a missing map only delays the next
            // attempt by another 100 calls.
            if (_map.Map == null) return;
            // The +8 pixel offset takes the tile under a point 8 pixels into the body rather than
            // its top-left corner.
            int pcx = (int)((myX + 8) / 16), pcy = (int)((myY + 8) / 16);
            int bestD = -1, bestX = 0, bestY = 0;
            int R = _oreScanRange;
            for (int dy = -1; dy <= R; dy++)
                for (int dx = -R; dx <= R; dx++)
                {
                    int tx = pcx + dx, ty = pcy + dy;
                    if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) continue;
                    int t = _map.TypeMap[tx, ty];
                    if (!IsOre(t)) continue;
                    // Squared distance is enough for comparing candidates; the square root is
                    // taken only for the log. For example, dx=3 and dy=4 give 25, which is logged
                    // as 5 tiles.
                    int d2 = dx*dx + dy*dy;
                    if (bestD < 0 || d2 < bestD) { bestD = d2; bestX = tx; bestY = ty; }
                }
            // A scan that finds nothing clears any earlier target instead of keeping a stale one.
            _oreTarget = bestD < 0 ? null : (bestX, bestY);
            if (bestD >= 0)
                Console.WriteLine($"[{_name}] 🔒 锁定矿物#{_map.TypeMap[bestX, bestY]} @({bestX},{bestY}) 距离={Math.Sqrt(bestD):F0}格");
        }

        private static bool IsOre(int type) => OreTiles.Contains(type);

        /// <summary>
        /// Builds the payload as: a zero byte, the bot's id as a 16-bit value, two 32-bit floats
        /// for the target, and a trailing zero byte. It sends this as packet type 65, which
        /// requires _bw to be non-null.
        /// </summary>
        private void SendTeleport(float tx, float ty)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms, Encoding.UTF8, true);
            w.Write((byte)0);
            w.Write((short)_myPid);
            w.Write(tx); w.Write(ty);
            w.Write((byte)0);
            Proto.SendPacket(_bw, 65, ms.ToArray());
        }

        /// <summary>
        /// The first byte selects the layout. Modes 1 and 3 carry a 32-bit count followed by that
        /// many extra strings. At most 8 of those strings are read and all are discarded, and a
        /// negative count reads none. Only the leading string is returned, so any unread bytes do
        /// not affect the result. Any read failure returns a placeholder that includes the payload
        /// length.
        /// </summary>
        private static string ReadNetworkText(byte[] payload)
        {
            using var br = new BinaryReader(new MemoryStream(payload));
            try
            {
                byte mode = br.ReadByte();
                switch (mode)
                {
                    case 0: return Proto.ReadString(br);
                    case 1:
                        string s = Proto.ReadString(br);
                        int n = br.ReadInt32();
                        for (int i = 0; i < n && i < 8; i++) Proto.ReadString(br);
                        return s;
                    case 2: return "[" + Proto.ReadString(br) + "]";
                    case 3:
                        string ls = Proto.ReadString(br);
                        int ln = br.ReadInt32();
                        for (int i = 0; i < ln && i < 8; i++) Proto.ReadString(br);
                        return "[" + ls + "]";
                    default: return $"mode={mode}";
                }
            }
            catch { return $"<解析失败 len={payload.Length}>"; }
        }

        /// <summary>PKT Message 出错时也尝试读文本，避免 BinaryReader 异常吞掉调试信息。</summary>
        private static string ReadNetworkTextLenient(BinaryReader br)
        {
            // Reads from the caller's reader, so that reader's position advances. Unlike
            // ReadNetworkText, every mode other than 0 and 2 is parsed with the count-and-extras
            // layout, and mode 3 is not bracketed. A failure returns an empty string.
            try
            {
                byte mode = br.ReadByte();
                if (mode == 0) return Proto.ReadString(br);
                if (mode == 2) return "[" + Proto.ReadString(br) + "]";
                string s = Proto.ReadString(br);
                int n = br.ReadInt32();
                for (int i = 0; i < n && i < 8; i++) Proto.ReadString(br);
                return s;
            }
            catch { return ""; }
        }

        /// <summary>检查聊天中的命令，authorName=发消息的玩家名（null 表示无法确认作者）。</summary>
        private void CheckCommand(string chat, string? authorName = null)
        {
            // Null or empty chat is dropped before any trimming or owner check.
            if (string.IsNullOrEmpty(chat)) return;
            string msg = chat.Trim();
            // The message must begin with the bot's exact name. The ASCII colon, full-width colon,
            // spaces and tabs after the name are then stripped, so "Bot: follow" yields "follow".
            if (!msg.StartsWith(_name)) return;
            string rest = msg.Substring(_name.Length).TrimStart(':', '：', ' ', '\t');
            if (rest.Length == 0) return;
            // 权限校验：有主人时只响应主人发的命令
            string? owner;
            // Owner is read under _ownerLock so that a concurrent owner change cannot be observed
            // halfway through.
            lock (_ownerLock) owner = Owner;
            // With no owner set, any author's command is accepted, including an unknown (null)
            // author. With an owner set, a null author never matches, and names are compared
            // ordinally without regard to case.
            if (owner != null && !string.Equals(owner, authorName, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[{_name}] ⛔ 忽略未授权聊天命令 作者={authorName ?? "?"} 命令={rest}");
                return;
            }
            ReceiveCommand(rest, authorName);
        }

        /// <summary>
        /// Resolves the slot to use in priority order. First it takes a slot whose server-reported
        /// item is exactly 10 (axe) or 1 (pickaxe). Next it takes any item in the matching list,
        /// then looks in the local _inventory estimate, and finally falls back to a fixed slot.
        /// Only slots 0 to 9 holding positive ids count, and within a pass the first match in
        /// _serverSlots enumeration order wins. _serverSlots must be non-null and _inventory must
        /// have at least 10 entries.
        /// </summary>
        private int FindToolSlot(bool wantAxe)
        {
            int[] AXES = { 10, 3506, -16 };
            int[] PICKAXES = { 1, 3509, -13 };

            foreach (var kv in _serverSlots)
            {
                if (kv.Key < 0 || kv.Key > 9 || kv.Value <= 0) continue;
                if (wantAxe && kv.Value == 10) return kv.Key;
                if (!wantAxe && kv.Value == 1) return kv.Key;
            }

            foreach (var kv in _serverSlots)
            {
                if (kv.Key < 0 || kv.Key > 9 || kv.Value <= 0) continue;
                if (wantAxe && AXES.Contains(kv.Value)) return kv.Key;
                if (!wantAxe && PICKAXES.Contains(kv.Value)) return kv.Key;
            }

            for (int i = 0; i < 10; i++)
            {
                int est = _inventory[i];
                if (est <= 0) continue;
                if (wantAxe && AXES.Contains(est)) return i;
                if (!wantAxe && PICKAXES.Contains(est)) return i;
            }
            // Reached only when no pass matched, so the returned slot may not actually hold the
            // tool.
            if (wantAxe) return 2;
            return 1;
        }

        /// <summary>排除城镇 NPC 和小动物，其余 NPC 视为敌对。</summary>
        private bool IsHostileNpc(int type)
        {
            // Non-positive types are treated as no NPC. Every positive type outside the town and
            // critter sets counts as hostile, including types the sets do not know.
            if (type <= 0) return false;
            if (TownNpcs.Contains(type)) return false;
            if (CritterNpcs.Contains(type)) return false;
            return true;
        }

        /// <summary>
        /// Off-map cells count as not solid here, whereas IsLocalUnknown treats them as unknown.
        /// </summary>
        private bool IsSolid(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) return false;
            return _map.Map[tx, ty] == 2;
        }

        /// <summary>身体 20x42 碰撞框覆盖了未加载的区块时返回 true。</summary>
        private bool IsLocalUnknown(float x, float y)
        {
            // The box covers x to x+20 and y to y+42, and both right and bottom edges are
            // inclusive. For example, x=30 and y=100 check columns 1 to 3 and rows 6 to 8, nine
            // cells in all.
            int lcx = (int)(x / 16f);
            int rcx = (int)((x + 20f) / 16f);
            int tcy = (int)(y / 16f);
            int bcy = (int)((y + 42f) / 16f);
            for (int cy = tcy; cy <= bcy; cy++)
            for (int cx = lcx; cx <= rcx; cx++)
            {
                // The first off-map or unloaded cell ends the scan, so standing at the map edge
                // always reports unknown.
                if (cx < 0 || cy < 0 || cx >= _map.Width || cy >= _map.Height) return true;
                if (_map.Map[cx, cy] == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// 向服务器请求附近未加载的区块：每隔几帧只请求一个，先查身体周围，再查行进方向。
        /// </summary>
        private void PrefetchSections(float x, float y, int dir)
        {
            // Post-decrement lets the body run when the counter is 0, which leaves it at -1 before
            // the reset to 5. A request is therefore possible once every 6 calls.
            if (_walkPrefetchTick-- > 0) return;
            _walkPrefetchTick = 5;

            // The probe center is the tile under the point 8 pixels right of x and at mid-height
            // (y+21).
            int bcx = (int)((x + 8f) / 16f);
            int bcy = (int)((y + 42f / 2f) / 16f);
            // Order decides priority because only the first unloaded probe is requested. The order
            // is: the four corners at ±2, above at 3, below at 3 and 6, then up to two tiles ahead
            // in dir. With dir=0 the ahead probes fall on the center column.
            int[][] probes = new[]
            {
                new[]{bcx - 2, bcy - 2}, new[]{bcx + 2, bcy - 2},
                new[]{bcx - 2, bcy + 2}, new[]{bcx + 2, bcy + 2},
                new[]{bcx,     bcy - 3}, new[]{bcx,     bcy + 3},
                new[]{bcx,     bcy + 6},
                new[]{bcx + dir, bcy}, new[]{bcx + dir * 2, bcy},
                new[]{bcx + dir, bcy + 1}, new[]{bcx + dir, bcy - 1},
            };
            foreach (var p in probes)
            {
                int pcx = p[0], pcy = p[1];
                if (pcx < 0 || pcy < 0 || pcx >= _map.Width || pcy >= _map.Height) continue;
                // Any nonzero cell is loaded. Off-map and loaded probes are skipped, and if every
                // probe is loaded the call sends nothing.
                if (_map.Map[pcx, pcy] != 0) continue;
                SendSectionRequest(pcx, pcy);
                return;
            }
        }
        /// <summary>
        /// Empty or off-map cells return all false. Otherwise solid means Map==2, top-solid comes
        /// from the map, and slope codes of 2 or more become 1, 2, 3 and so on (code 3 gives slope
        /// 2).
        /// </summary>
        private (bool exist, bool solid, bool topSolid, int slope, bool halfBrick) GetTileShape(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) return (false, false, false, 0, false);
            byte slopeCode = _map.GetSlopeCode(tx, ty);  // 1=半砖，>=2 为斜坡
            if (_map.Map[tx, ty] == 0) return (false, false, false, 0, false);
            return (_map.Map[tx, ty] != 0, _map.Map[tx, ty] == 2, _map.IsSolidTop(tx, ty), slopeCode >= 2 ? slopeCode - 1 : 0, slopeCode == 1);
        }
        /// <summary>
        /// Uses the same code-to-slope mapping as GetTileShape but does not check whether the cell
        /// is loaded. Off-map cells return 0.
        /// </summary>
        private int SlopeAt(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) return 0;
            byte sc = _map.GetSlopeCode(tx, ty);
            return sc >= 2 ? sc - 1 : 0;
        }
        /// <summary>
        /// Code 1 marks a half brick. Off-map cells return false.
        /// </summary>
        private bool HalfBrickAt(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) return false;
            return _map.GetSlopeCode(tx, ty) == 1;
        }

        /// <summary>
        /// Strict comparisons mean boxes that only touch along an edge do not intersect.
        /// </summary>
        private static bool AabbIntersect(float ax, float ay, float aw, float ah,
                                          float bx, float by, float bw, float bh)
            => ax + aw > bx && ax < bx + bw && ay + ah > by && ay < by + bh;

        /// <summary>
        /// Clips vx and vy so the box moved to (x+vx, y+vy) does not enter blocking tiles; x and y
        /// are left unchanged for the caller to advance. Each overlapping tile is classified by
        /// where the box was before the move: above gives a landing, left or right gives a wall,
        /// and below gives a ceiling. Top-solid tiles block only from above. The loops use &lt; on
        /// the clamped maximum, so the last clamped column and row are not tested.
        /// </summary>
        private void TileCollision(ref float x, ref float y, ref float vx, ref float vy, int width, int height, bool fallThrough, bool fall2, ref bool collDown, ref bool collUp)
        {
            collUp = false; collDown = false;
            float ovX = vx, ovY = vy; float resVX = vx, resVY = vy;
            float tileTargetX = x + vx, tileTargetY = y + vy;
            float oldX = x, oldY = y;
            int tileMinX = (int)(x / 16f) - 1, tileMaxX = (int)((x + width) / 16f) + 2;
            int tileMinY = (int)(y / 16f) - 1, tileMaxY = (int)((y + height) / 16f) + 2;
            if (tileMinX < 0) tileMinX = 0; if (tileMaxX > _map.Width - 1) tileMaxX = _map.Width - 1;
            if (tileMinY < 0) tileMinY = 0; if (tileMaxY > _map.Height - 1) tileMaxY = _map.Height - 1;
            // tileFloorY starts below the scanned area so the first landing tile always qualifies.
            // After that, only a higher tile top replaces it, which keeps the nearest floor.
            // vertHitX and vertHitY hold the column and row of the last vertical hit, and wallHitX
            // and wallHitY those of the last wall hit.
            float tileFloorY = (tileMaxY + 3) * 16; int wallHitX = -1, wallHitY = -1, vertHitX = -1, vertHitY = -1;
            for (int tx = tileMinX; tx < tileMaxX; tx++)
                for (int ty = tileMinY; ty < tileMaxY; ty++)
                {
                    var shape = GetTileShape(tx, ty);
                    if (!shape.exist) continue;
                    if (!shape.solid && !shape.topSolid) continue;
                    float tileX = tx * 16f; float tileY = ty * 16f; int tileHeight = 16;
                    // A half brick occupies only the lower 8 pixels of its cell.
                    if (shape.halfBrick) { tileY += 8f; tileHeight -= 8; }
                    if (tileTargetX + width <= tileX || tileTargetX >= tileX + 16 || tileTargetY + height <= tileY || tileTargetY >= tileY + tileHeight) continue;
                    bool sloped = false, currentSloped = false;
                    // A tile whose slope the body already stands within is skipped entirely and
                    // left to SlopeCollision. For slopes 1 and 2 the tile is also marked sloped,
                    // so a landing on it records the hit without clipping vy.
                    if (shape.slope > 2) { if (shape.slope == 3 && oldY + Math.Abs(vx) >= tileY && oldX >= tileX) currentSloped = true; if (shape.slope == 4 && oldY + Math.Abs(vx) >= tileY && oldX + width <= tileX + 16) currentSloped = true; }
                    else if (shape.slope > 0) { sloped = true; if (shape.slope == 1 && oldY + height - Math.Abs(vx) <= tileY + tileHeight && oldX >= tileX) currentSloped = true; if (shape.slope == 2 && oldY + height - Math.Abs(vx) <= tileY + tileHeight && oldX + width <= tileX + 16) currentSloped = true; }
                    if (currentSloped) continue;

                    // The landing check records collDown even when the body then falls through a
                    // top-solid tile. Falling through happens when fallThrough is set and either
                    // vy ≤ 1 or fall2 is true. The branches that follow handle walls, which are
                    // ignored when the neighbouring tile slopes toward the body, and then
                    // ceilings.
                    if (oldY + height <= tileY)
                    {
                        collDown = true;
                        // Example: feet at 150, a tile top at 160 and vy=14 clip resVY to 10, so
                        // the body lands exactly on the tile.
                        if (!(shape.topSolid && fallThrough && (vy <= 1f || fall2)) && tileFloorY > tileY) { vertHitX = tx; vertHitY = ty; if (tileHeight < 16) vertHitY++; if (vertHitX != wallHitX && !sloped) { resVY = tileY - (oldY + height); tileFloorY = tileY; } }
                    }
                    else if (oldX + width <= tileX && !shape.topSolid) { if (tx < 1 || (SlopeAt(tx - 1, ty) != 2 && SlopeAt(tx - 1, ty) != 4)) { wallHitX = tx; wallHitY = ty; if (wallHitY != vertHitY) resVX = tileX - (oldX + width); if (vertHitX == wallHitX) resVY = ovY; } }
                    else if (oldX >= tileX + 16 && !shape.topSolid) { if (SlopeAt(tx + 1, ty) != 1 && SlopeAt(tx + 1, ty) != 3) { wallHitX = tx; wallHitY = ty; if (wallHitY != vertHitY) resVX = tileX + 16f - oldX; if (vertHitX == wallHitX) resVY = ovY; } }
                    else if (oldY >= tileY + tileHeight && !shape.topSolid) { collUp = true; vertHitX = tx; vertHitY = ty; resVY = tileY + tileHeight - oldY + 0.01f; if (vertHitY == wallHitY) resVX = ovX; }
                }
            // Only the velocities are written back. A wall hit on the same column as the landing
            // tile restores the original vy, and a ceiling hit on the same row as a wall restores
            // the original vx.
            vx = resVX; vy = resVY;
        }

        /// <summary>
        /// Adds downward speed while walking down a slope so the body stays on it instead of
        /// stepping off. It runs only when vy is exactly 0.4f, which is what gravity adds to a vy
        /// of 0.
        /// </summary>
        private void WalkDownSlope(ref float x, ref float y, ref float vx, ref float vy)
        {
            if (vy != 0.4f) return;

            // Checks the body's columns in the two rows starting at the tile 4 pixels below the
            // feet, keeping the highest surface found.
            int tileMinX = (int)(x / 16f), tileMaxX = (int)((x + 20f) / 16f);
            int tileMinY = (int)((y + 42f + 4f) / 16f);
            if (tileMinX < 0) tileMinX = 0; if (tileMaxX > _map.Width - 1) tileMaxX = _map.Width - 1;
            // The row is clamped to Height-3 so that ty+1 stays on the map.
            if (tileMinY < 0) tileMinY = 0; if (tileMinY > _map.Height - 3) tileMinY = _map.Height - 3;

            float tileFloorY = (tileMinY + 3) * 16f;
            int floorTileX = -1, floorTileY = -1;
            // Moving left prefers slope 2 and moving right prefers slope 1 when several surfaces
            // sit at the same height.
            int wantSlope = vx < 0f ? 2 : 1;

            for (int tx = tileMinX; tx <= tileMaxX; tx++)
                for (int ty = tileMinY; ty <= tileMinY + 1; ty++)
                {
                    var shape = GetTileShape(tx, ty);
                    if (!shape.exist || (!shape.solid && !shape.topSolid)) continue;

                    float tileY = ty * 16f;
                    if (shape.halfBrick) tileY += 8f;
                    // The tile's test box is raised by 17 pixels, so tiles just under the feet
                    // count as touching.
                    if (!AabbIntersect(tx * 16f, ty * 16f - 17f, 16f, 16f, x, y, 20f, 42f)) continue;
                    if (tileY > tileFloorY) continue;

                    if (tileFloorY == tileY)
                    {
                        if (shape.slope != 0)
                        {
                            // A slope replaces an equally high candidate only if the existing
                            // candidate is flat, or if the new slope matches the walking
                            // direction.
                            if (floorTileX != -1 && floorTileY != -1 && SlopeAt(floorTileX, floorTileY) != 0)
                            {
                                if (shape.slope == wantSlope) { tileFloorY = tileY; floorTileX = tx; floorTileY = ty; }
                            }
                            else { tileFloorY = tileY; floorTileX = tx; floorTileY = ty; }
                        }
                    }
                    else { tileFloorY = tileY; floorTileX = tx; floorTileY = ty; }
                }

            if (floorTileX == -1 || floorTileY == -1) return;
            int slp = SlopeAt(floorTileX, floorTileY);
            if (slp <= 0) return;

            float stx = floorTileX * 16f, sty = floorTileY * 16f;
            if (slp == 2)
            {
                // Example: a slope-1 tile at stx=160 with x=164 gives diff=4. If the feet are at
                // or below sty+4 and vx=3, then vy becomes 0.4+3=3.4.
                float diff = stx + 16f - (x + 20f);
                if (y + 42f >= sty + diff && vx < 0f) vy += Math.Abs(vx);
            }
            else if (slp == 1)
            {
                float diff = x - stx;
                if (y + 42f >= sty + diff && vx > 0f) vy += Math.Abs(vx);
            }
        }

        /// <summary>
        /// Snaps the body down onto a floor 8 to 16 pixels below the feet at the next x position.
        /// Only y changes. Example: feet at 160 over a tile top at 176 gives delta 16, so y becomes
        /// 134.
        /// </summary>
        private void StepDown(ref float x, ref float y, ref float vx, ref float vy)
        {
            float wantX = x + vx;
            // snapY aligns the feet to a tile boundary, so the probe rows start just under the
            // current tile row.
            float snapY = (float)Math.Floor((y + 42f) / 16f) * 16f - 42f;

            int tileMinX = (int)(wantX / 16f), tileMaxX = (int)((wantX + 20f) / 16f);
            int tileMinY = (int)((snapY + 42f + 4f) / 16f), maxStep = 3;

            // The initial value is 3 rows below the probe, which is farther than the 17-pixel
            // limit allows. If no tile is found, the limit check below therefore fails and nothing
            // changes.
            float farTileFloorY = (tileMinY + maxStep) * 16f;
            for (int tx = tileMinX; tx <= tileMaxX; tx++)
                for (int ty = tileMinY; ty <= tileMinY + 1; ty++)
                {
                    if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) continue;
                    var shape = GetTileShape(tx, ty);
                    if (!shape.exist || (!shape.solid && !shape.topSolid)) continue;
                    float tileY = ty * 16f;
                    if (shape.halfBrick) tileY += 8f;
                    if (!AabbIntersect(tx * 16f, ty * 16f - 17f, 16f, 16f, x, y, 20f, 42f)) continue;
                    if (tileY < farTileFloorY) farTileFloorY = tileY;
                }

            float delta = farTileFloorY - (y + 42f);
            // Drops of 7 pixels or less, and drops of 17 pixels or more, leave y unchanged for
            // gravity and normal collision to handle.
            if (delta > 7f && delta < 17f) y = farTileFloorY - 42f;
        }

        /// <summary>
        /// Lifts the body onto a tile ledge at most one tile high just ahead of it. For example,
        /// feet at 160 give tileBottom 9 and snapY 144, a rise of 16, so y becomes 102.
        /// </summary>
        private void StepUp(ref float x, ref float y, ref float vx, ref float vy)
        {
            // With vx=0, dir is 0, so the probed column is the body's center column and "behind"
            // is the same column.
            int dir = vx < 0f ? -1 : vx > 0f ? 1 : 0;
            float wantX = x + vx;

            // The probe point sits 11 pixels past the body's center in the direction of motion,
            // which is one pixel beyond its leading edge.
            int tileCX = (int)((wantX + 10f + 11 * dir) / 16f);
            int tileBottom = (int)((y + 42f - 1f) / 16f);
            int maxStep = 3;
            // Step-up is never attempted within 40 rows of the map bottom.
            if (tileCX < 0 || tileBottom < 0 || tileCX >= _map.Width || tileBottom >= _map.Height - 40) return;

            bool emptyAboveSlot = true, emptyAboveWant = true;

            // The foot cell and the four cells above it must all be loaded, though not necessarily
            // solid. Any unloaded cell cancels the step-up.
            if (_map.Map[tileCX, tileBottom] == 0) return;
            for (int i = 1; i < maxStep + 2; i++)
            {
                if (tileCX < 0 || tileBottom - i < 0 || tileCX >= _map.Width || tileBottom - i >= _map.Height) return;
                if (_map.Map[tileCX, tileBottom - i] == 0) return;
            }
            if (tileCX - dir < 0 || tileBottom - maxStep < 0 || tileCX - dir >= _map.Width || tileBottom - maxStep >= _map.Height) return;
            if (_map.Map[tileCX - dir, tileBottom - maxStep] == 0) return;

            // The cells 2 and 3 above the foot in the target column, and the cell at head-step
            // height behind it, must not be full solid blocks.
            for (int i = 2; i < maxStep + 1; i++)
            {
                var s = GetTileShape(tileCX, tileBottom - i);
                emptyAboveSlot &= !(s.exist && s.solid && !s.topSolid);
            }
            {
                var s = GetTileShape(tileCX - dir, tileBottom - maxStep);
                emptyAboveWant &= !(s.exist && s.solid && !s.topSolid);
            }

            bool heightFree = true, solidAtHitbox = true, topSolidness = true;
            var sl1 = GetTileShape(tileCX, tileBottom - 1);
            var sl2 = GetTileShape(tileCX, tileBottom - (maxStep + 1));
            // The cell directly above the foot must not be a full solid block. The exceptions
            // are slopes whose low side the body center is on, and a half brick with no full
            // block 4 cells above the foot.
            if (sl1.exist && sl1.solid && !sl1.topSolid &&
                !(sl1.slope == 1 && x + 10f > tileCX * 16f) &&
                !(sl1.slope == 2 && x + 10f < tileCX * 16f + 16f))
                heightFree = sl1.halfBrick && !(sl2.exist && sl2.solid && !sl2.topSolid);
            var sl0 = GetTileShape(tileCX, tileBottom);
            bool isSlopedSlot = sl0.slope == 3 || sl0.slope == 4;
            // The foot cell itself must be a full solid block, or there must be a half brick just
            // above it. A sloped foot cell additionally needs the feet below its row top.
            if (!((sl0.exist &&
                (!isSlopedSlot || (sl0.slope == 1 && x + 10f < tileCX * 16f) || (sl0.slope == 2 && x + 10f > tileCX * 16f + 16f)) &&
                (!isSlopedSlot || y + 42f > tileBottom * 16f) &&
                sl0.solid && !sl0.topSolid) ||
                (sl1.halfBrick && sl1.exist)))
                solidAtHitbox = false;
            // The step is refused when both the foot cell and the cell above it are top-solid.
            topSolidness &= !sl0.topSolid || !sl1.topSolid;

            // The probed column must overlap the body's next horizontal span.
            if (!(tileCX * 16f < wantX + 20f && tileCX * 16f + 16f > wantX)) return;
            if (!(solidAtHitbox && heightFree && emptyAboveSlot && emptyAboveWant && topSolidness)) return;

            float snapY = tileBottom * 16f;
            // A half brick above the foot raises the target by 8 pixels. A half-brick foot cell
            // lowers it by 8 pixels.
            if (HalfBrickAt(tileCX, tileBottom - 1)) snapY -= 8f;
            else if (HalfBrickAt(tileCX, tileBottom)) snapY += 8f;
            if (!(snapY < y + 42f)) return; /* 必须真的在脚下，否则是平地误判 */
            // A rise of 16.1 pixels or less snaps the body up; a larger rise leaves y unchanged.
            if (y + 42f - snapY <= 16.1f) y = snapY - 42f;
        }

        /// <summary>SlopeCollision：斜坡方块碰撞，把身体推到斜面之上或之下。</summary>
        private void SlopeCollision(ref float x, ref float y, ref float vx, ref float vy, bool fall)
        {
            // upY and downY track the highest upward and the lowest downward correction made so
            // far, so each tile can only push the body further.
            float startX = x, startY = y, upY = y, downY = y; float resVX = vx, resVY = vy;
            float resX = x, resY = y;

            // The tile range and loop bounds match TileCollision, so the last clamped row and
            // column are excluded here too.
            int tileMinX = (int)(x / 16f) - 1, tileMaxX = (int)((x + 20f) / 16f) + 2;
            int tileMinY = (int)(y / 16f) - 1, tileMaxY = (int)((y + 42f) / 16f) + 2;
            if (tileMinX < 0) tileMinX = 0; if (tileMaxX > _map.Width - 1) tileMaxX = _map.Width - 1;
            if (tileMinY < 0) tileMinY = 0; if (tileMaxY > _map.Height - 1) tileMaxY = _map.Height - 1;

            // Indexed by slope number 1 to 4. Each entry records whether that slope type moved the
            // body, which the second pass uses to turn a blocked vertical correction into
            // horizontal movement.
            bool[] sloped = new bool[5];

            // first pass: slope-top boundary correction
            for (int cx = tileMinX; cx < tileMaxX; cx++)
                for (int cy = tileMinY; cy < tileMaxY; cy++)
                {
                    var shape = GetTileShape(cx, cy);
                    if (!shape.exist || (!shape.solid && !shape.topSolid)) continue;
                    float tileX = cx * 16f; float tileY = cy * 16f; int tileHeight = 16;
                    if (shape.halfBrick) { tileY += 8f; tileHeight -= 8; }
                    if (x + 20f <= tileX || x >= tileX + 16 || y + 42f <= tileY || y >= tileY + tileHeight) continue;
                    bool collisionPass = true;
                    // A top-solid tile counts only when the body is not rising and its feet are
                    // within about one tile plus |vx| of the tile's top.
                    if (shape.topSolid)
                    {
                        if (vy < 0f) collisionPass = false;
                        if (y + 42f < cy * 16f || y + 42f - (1f + Math.Abs(vx)) > cy * 16f + 16f) collisionPass = false;
                        // When the slope's rising side faces the motion, the tile is also ignored
                        // if the feet sit exactly on this tile row's bottom edge.
                        if ((shape.slope == 1 && vx >= 0f) || (shape.slope == 2 && vx <= 0f))
                            if ((y + 42f) / 16f - 1f == cy) collisionPass = false;
                    }
                    if (!collisionPass) continue;
                    bool fallThrough = fall && shape.topSolid;
                    int slp = shape.slope;

                    // slope AABB overlap
                    if (x + 20f > cx * 16 && x < cx * 16 + 16 && y + 42f > cy * 16 && y < cy * 16 + 16)
                    {
                        float diffX = 0f;
                        if (slp == 3 || slp == 4)
                        {
                            // Slope 3 measures the distance from the tile's left edge and slope 4
                            // from its right edge. Any overlap pushes the body down below the
                            // surface and forces vy to at least 0.0101 so it keeps falling.
                            diffX = slp == 3 ? x - cx * 16f : cx * 16 + 16 - (x + 20f);
                            if (diffX >= 0f)
                            {
                                if (y <= cy * 16 + 16 - diffX)
                                {
                                    float add = cy * 16 + 16f - y - diffX;
                                    if (y + add > downY) { resY = y + add; downY = resY; if (resVY < 0.0101f) resVY = 0.0101f; sloped[slp] = true; }
                                }
                            }
                            else if (y > cy * 16) { float t = cy * 16 + 16; if (resY < t) { resY = t; if (resVY < 0.0101f) resVY = 0.0101f; } }
                        }
                        if (slp == 1 || slp == 2)
                        {
                            // Example: a slope-1 tile at cx=10 and cy=5 (left edge 160, top 80)
                            // with x=166 gives diffX=6, so the surface is at 86. Feet at 90 give
                            // t=-4, which lifts the body by 4 pixels and cancels any downward vy.
                            diffX = slp == 1 ? x - cx * 16 : cx * 16 + 16 - (x + 20);
                            if (diffX >= 0)
                            {
                                if (y + 42 >= cy * 16 + diffX)
                                { float t = cy * 16 - (y + 42) + diffX; if (y + t < upY && !fallThrough) { resY = y + t; upY = resY; if (resVY > 0f) resVY = 0f; sloped[slp] = true; } }
                            }
                            else if (!shape.topSolid || y + 42 - 4 - Math.Abs(vx) <= cy * 16f)
                            {
                                // When the body extends past the slope's low edge, its feet are
                                // placed on the full tile top. A top-solid tile only does this if
                                // the feet are already within 4+|vx| pixels of that top.
                                float t = cy * 16 - 42; if (resY > t && !fallThrough) { resY = t; if (resVY > 0f) resVY = 0f; }
                            }
                        }
                    }
                }

            // second pass: tile collision with corrections
            float wantedVX = resX - startX;
            // resX still equals x here, so the probe moves only vertically. It re-runs the
            // vertical correction from the original position through TileCollision to see whether
            // a wall or ceiling limits it.
            float wantedVY = resY - startY;
            float probeX = startX, probeY = startY, probeVX = wantedVX, probeVY = wantedVY;
            bool probeDown = false, probeUp = false;
            TileCollision(ref probeX, ref probeY, ref probeVX, ref probeVY, 20, 42, false, false, ref probeDown, ref probeUp);
            // This case means the upward lift was cut short. The lost amount moves x along the
            // slope instead. For example, wantedVY=-4 and probeVY=-1 give diff=-3, and slope 1 then
            // moves x by +3.
            if (probeVY > wantedVY)
            {
                float diff = wantedVY - probeVY;
                resY = startY + probeVY;
                if (sloped[1]) resX = startX - diff;
                if (sloped[2]) resX = startX + diff;
                resVX = 0f; resVY = 0f;
            }
            else if (probeVY < wantedVY)
            {
                float diff = probeVY - wantedVY;
                resY = startY + probeVY;
                if (sloped[3]) resX = startX - diff;
                if (sloped[4]) resX = startX + diff;
                resVX = 0f; resVY = 0f;
            }
            // Position and velocity are written together. Velocity is zeroed whenever the probe
            // clipped the correction.
            x = resX; y = resY; vx = resVX; vy = resVY;
        }

        /// <summary>
        /// Moves the body by (vx, vy) through the collision helpers and returns the applied
        /// velocity. A move longer than 16 pixels is split along its direction into pieces of at
        /// most 16. For example, vx=3 and vy=20 give a length of about 20.2, split into pieces of
        /// 16 and 4.2.
        /// </summary>
        private void DryCollision(ref float x, ref float y, ref float vx, ref float vy,
                                  bool fallThrough, out bool grounded)
        {
            grounded = false;
            const float maxStepDist = 16f;
            float dist = (float)Math.Sqrt(vx * vx + vy * vy);
            if (dist > 0f)
            {
                float velDirX = vx / dist;
                float velDirY = vy;
                // The division is skipped for zero vy, so a purely horizontal move keeps a zero
                // vertical direction.
                if (velDirY != 0f) velDirY /= dist; else velDirY = 0f;
                float distLeft = dist;
                float collisionX = 0f;
                float collisionY = 0f;
                while (distLeft > 0f)
                {
                    float stepDist = distLeft;
                    if (stepDist > maxStepDist) stepDist = maxStepDist;
                    distLeft -= stepDist;
                    vx = velDirX * stepDist;
                    vy = velDirY * stepDist;
                    WalkDownSlope(ref x, ref y, ref vx, ref vy);
                    // StepDown runs only when WalkDownSlope added nothing, that is, when vy is
                    // still at the resting 0.4.
                    if (Math.Abs(vy - 0.4f) < 1e-4f) StepDown(ref x, ref y, ref vx, ref vy);
                    // Holding down (fallThrough) disables step-up, so the body can drop through
                    // platforms instead of climbing.
                    if (vy >= 0.4f && !fallThrough) StepUp(ref x, ref y, ref vx, ref vy);
                    bool hitFloor = false, hitCeiling = false;
                    TileCollision(ref x, ref y, ref vx, ref vy, 20, 42, fallThrough, false, ref hitFloor, ref hitCeiling);
                    if (hitFloor) grounded = true;
                    // Hitting a ceiling cancels the remaining jump-hold substeps.
                    if (hitCeiling) _jump = 0;
                    x += vx; y += vy;
                    SlopeCollision(ref x, ref y, ref vx, ref vy, fallThrough);
                    collisionX += vx;
                    collisionY += vy;
                }
                // The caller receives the sum of the clipped per-piece velocities, not the
                // original request.
                vx = collisionX;
                vy = collisionY;
            }
            else
            {
                bool hitFloor = false, hitCeiling = false;
                TileCollision(ref x, ref y, ref vx, ref vy, 20, 42, fallThrough, false, ref hitFloor, ref hitCeiling);
                if (hitFloor) grounded = true;
                if (hitCeiling) _jump = 0;
                x += vx; y += vy;
            }
        }

        /// <summary>
        /// Updates _vx and _vy for one substep from input, applies gravity and collision, and
        /// stores the grounded flag in _grounded.
        /// </summary>
        private void PhysicsSubstep(bool cLeft, bool cRight, bool cJump, bool cDown,
                                    float speedScale, ref float x, ref float y,
                                    ref float vx, ref float vy)
        {
            float maxFall = 10f;
            float maxSpeed = 3f * speedScale;
            float accel = 0.08f * speedScale;
            float brakeAccel = 0.2f;
            maxFall += 0.01f;

            // Pressing against the current motion adds the 0.2 brake on top of the acceleration.
            // For example, vx=2 while pressing left with scale 1 gives 2-0.2-0.08=1.72.
            if (cLeft && vx > -maxSpeed) { if (vx > brakeAccel) vx -= brakeAccel; vx -= accel; }
            else if (cRight && vx < maxSpeed) { if (vx < -brakeAccel) vx += brakeAccel; vx += accel; }
            else if (cLeft && vx > -maxSpeed) { vx -= accel * 0.2f; }
            else if (cRight && vx < maxSpeed) { vx += accel * 0.2f; }
            else if (vy == 0f)
            {
                // With no input, friction is 0.2 per substep on the ground (vy==0) and 0.1 in the
                // air. Speeds within that amount snap to 0.
                if (vx > brakeAccel) vx -= brakeAccel;
                else if (vx < -brakeAccel) vx += brakeAccel;
                else vx = 0f;
            }
            else
            {
                if (vx > brakeAccel * 0.5f) vx -= brakeAccel * 0.5f;
                else if (vx < -brakeAccel * 0.5f) vx += brakeAccel * 0.5f;
                else vx = 0f;
            }

            if (cJump)
            {
                // A jump starts only when vy is 0 and the button has been released since the last
                // jump. While the button is held, vy is held at -5.01 for up to 15 substeps, which
                // is 5 frames, and touching ground ends the hold early.
                if (_jump > 0) { if (vy == 0f) _jump = 0; else { vy = -5.01f; _jump--; } }
                else if (vy == 0f && _jumpCanPress) { vy = -5.01f; _jump = 15; _jumpCanPress = false; }
            }
            else _jumpCanPress = true;

            // Gravity is 0.4 per substep, and the fall speed is capped at 10.01.
            vy += 0.4f;
            if (vy > maxFall) vy = maxFall;

            // DryCollision overwrites _grounded on every substep, so only the last substep's
            // result survives.
            DryCollision(ref x, ref y, ref vx, ref vy, cDown, out _grounded);

        }

        /// <summary>逐帧物理：每帧执行 3 次子步进，返回是否着地。</summary>
        private bool PhysicsStep(float moveDir, float speedScale, bool wantJump, bool controlDown,
                                 ref float x, ref float y)
        {
            // A negative moveDir means left and a positive one means right; 0 means no horizontal
            // input.
            bool moveLeft = moveDir < 0f;
            bool moveRight = moveDir > 0f;
            speedScale *= _speedScale;

            // Jump input is decided once from the state at the start of the frame and shared by
            // all three substeps.
            bool jumpPressed = wantJump && (_jump > 0 || _jumpCanPress);
            _jumpHeld = jumpPressed;
            // 3 次子步进
            for (int i = 0; i < 3; i++)
                PhysicsSubstep(moveLeft, moveRight, jumpPressed, controlDown, speedScale,
                               ref x, ref y, ref _vx, ref _vy);

            // Releasing jump re-arms it, so the next pressed frame can start a new jump when
            // grounded.
            if (!wantJump) _jumpCanPress = true;
            return _grounded;
        }

        /// <summary>
        /// Solid cells are always mineable. Otherwise the type decides: platforms, standable types
        /// and the listed types qualify. Off-map cells and non-positive types do not.
        /// </summary>
        private bool IsMineable(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) return false;
            if (_map.Map[tx, ty] == 2) return true;
            int t = _map.TypeMap[tx, ty];
            if (t <= 0) return false;
            if (TileTable.IsPlatform((ushort)t) || TileTable.IsStandable((ushort)t)) return true;
            switch (t)
            {
                case 5: case 583: case 72: case 585:
                case 323: case 324:
                case 596:
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Accepts the same fixed type list that IsMineable accepts explicitly.
        /// </summary>
        private static bool IsTreeTile(int t)
        {
            switch (t)
            {
                case 5: case 583: case 72: case 585:
                case 323: case 324: case 596:
                    return true;
            }
            return false;
        }

        // 扫描附近 20 格内的树木
        private void ChopTick(ref float myX, ref float myY, ref int walkDir, ref int walkTicksLeft)
        {
            // The reference tile is taken at the point 8 pixels right of x and 40 pixels down,
            // near the feet.
            int pcx = (int)((myX + 8) / 16);
            int pcy = (int)((myY + 40) / 16);
            const int ChopRange = 20;
            int bestX = -1, bestY = -1, bestD = int.MaxValue;

            for (int dy = -ChopRange; dy <= ChopRange; dy++)
                for (int dx = -ChopRange; dx <= ChopRange; dx++)
                {
                    int tx = pcx + dx, ty = pcy + dy;
                    if (tx < 0 || ty < 0 || tx >= _map.Width || ty >= _map.Height) continue;
                    int t = _map.TypeMap[tx, ty];
                    if (!IsTreeTile(t)) continue;
                    int trunkBase = ty;
                    // Follows the tree run toward higher row indexes to its last tree tile.
                    // Distance is Manhattan distance to that tile, so every tile of one run gives
                    // the same candidate.
                    while (trunkBase + 1 < _map.Height && IsTreeTile(_map.TypeMap[tx, trunkBase + 1]))
                        trunkBase++;
                    int dist = Math.Abs(tx - pcx) + Math.Abs(trunkBase - pcy);
                    if (dist < bestD) { bestD = dist; bestX = tx; bestY = trunkBase; }
                }

            if (bestX >= 0)
            {
                int dirToTree = bestX - pcx;
                // A tree in the bot's own column (offset 0) sends it right.
                walkDir = dirToTree < 0 ? -1 : 1;
                // Example: a tree 2 columns away and 3 rows off is near. At 3 columns away the bot
                // keeps walking instead.
                bool near = Math.Abs(dirToTree) <= 2 && Math.Abs(bestY - pcy) <= 3;
                if (near)
                {
                    // The queue is cleared and refilled with rows bestY up to bestY-4 of that
                    // column (row indexes grow downward, so bestY is the trunk's base), clipped at
                    // row 0, so only this tree is queued.
                    _blastQueue.Clear();
                    for (int i = 0; i < 5 && bestY - i >= 0; i++)
                        AddBlast(bestX, bestY - i, true);
                    // The log line appears only on every 25th mine tick to limit output.
                    if (_mineTick % 25 == 0)
                        Console.WriteLine($"[{_name}] 🪓 砍树 @({bestX},{bestY}) 槽{_handSlot}");
                }
            }
            else
            {
                if (walkTicksLeft <= 0)
                {
                    // With no tree in range, the bot wanders. When its ticks run out it picks a
                    // random direction for 3 to 9 ticks, since the upper bound is exclusive. This
                    // method never decrements walkTicksLeft.
                    walkDir = Random.Shared.Next(2) == 0 ? -1 : 1;
                    walkTicksLeft = Random.Shared.Next(3, 10);
                }
            }
        }
    }
}
