/*
 * The bot's local copy of the world's tiles. Map holds 0 for a cell not loaded yet, 1 for a loaded
 * cell that is not solid and 2 for a solid one; TypeMap holds the tile type, -1 where a loaded
 * cell has no tile (0 while not loaded); the slope code is kept per cell. UpdateFromSection fills
 * them from a type-10 map section (layout in shared/PROTOCOL.md).
 */
using System.IO.Compression;

namespace TerrariaBot;

internal class TileMap
{
    public int Width { get; private set; }
    public int Height { get; private set; }
    public byte[,] Map { get; private set; } = null!;
    public short[,] TypeMap { get; private set; } = null!;
    byte[,] _slope = null!;

    public void Init(int width, int height)
    {
        Width = width; Height = height;
        Map = new byte[width, height];
        TypeMap = new short[width, height];
        _slope = new byte[width, height];
    }

    /// <summary>0 完整方块，1 半砖，2-5 斜坡 1-4。</summary>
    public byte GetSlopeCode(int x, int y) => _slope[x, y];

    /// <summary>平台与可站立家具：只有顶面挡人。</summary>
    public bool IsSolidTop(int x, int y)
    {
        int t = TypeMap[x, y];
        return Map[x, y] != 0 && t > 0 && (TileTable.IsPlatform((ushort)t) || TileTable.IsStandable((ushort)t));
    }

    public void UpdateFromSection(byte[] payload)
    {
        if (Map == null || payload.Length < 2) return;
        Stream s = new MemoryStream(payload, 1, payload.Length - 1);
        if (payload[0] != 0) s = new DeflateStream(s, CompressionMode.Decompress);
        using var r = new BinaryReader(s);
        int xStart = r.ReadInt32(), yStart = r.ReadInt32();
        int w = r.ReadInt16(), h = r.ReadInt16();
        byte map = 0, slope = 0; short type = -1;
        int repeat = 0;
        for (int y = yStart; y < yStart + h; y++)
            for (int x = xStart; x < xStart + w; x++)
            {
                if (repeat > 0) repeat--;
                else
                {
                    byte h1 = r.ReadByte(), h2 = 0, h3 = 0;
                    if ((h1 & 1) != 0) h2 = r.ReadByte();
                    if ((h2 & 1) != 0) h3 = r.ReadByte();
                    if ((h3 & 1) != 0) r.ReadByte();
                    map = 1; type = -1; slope = 0;
                    if ((h1 & 2) != 0)
                    {
                        ushort t = (h1 & 32) != 0 ? r.ReadUInt16() : r.ReadByte();
                        if (TileTable.IsFrameImportant(t)) { r.ReadInt16(); r.ReadInt16(); }
                        if ((h3 & 8) != 0) r.ReadByte();
                        type = (short)t;
                        slope = (byte)((h2 >> 4) & 7);
                        // 被制动器关闭(inactive)的方块不挡人
                        if (TileTable.IsSolid(t) && (h3 & 4) == 0) map = 2;
                    }
                    if ((h1 & 4) != 0) { r.ReadByte(); if ((h3 & 16) != 0) r.ReadByte(); }
                    if (((h1 >> 3) & 3) != 0) r.ReadByte();
                    if ((h3 & 64) != 0) r.ReadByte();
                    repeat = (h1 & 128) != 0 ? r.ReadInt16() : (h1 & 64) != 0 ? r.ReadByte() : 0;
                }
                if (x < 0 || y < 0 || x >= Width || y >= Height) continue;
                Map[x, y] = map; TypeMap[x, y] = type; _slope[x, y] = slope;
            }
    }
}
