/*
 * Frames and unframes packets over a binary stream and encodes strings inside payloads. Both
 * senders lock on the shared writer, so each header and payload go out together before the flush.
 */
namespace TerrariaBot;

// Terraria binary-stream protocol primitives
// Wire format: 2-byte length(including these 2 bytes), 1-byte packet type, payload.
// Numbers are little-endian fixed-width; strings are 7-bit-prefixed UTF-8.
internal static class Proto
{
    // 7-bit-encoded int (used as the length prefix of a string)
    public static void Write7Bit(BinaryWriter bw, int value)
    {
        uint v = (uint)value;
        // Writes the low seven bits first and sets the high bit while more bytes follow, so 300
        // becomes 0xAC, 0x02.
        while (v >= 0x80) { bw.Write((byte)(v | 0x80)); v >>= 7; }
        bw.Write((byte)v);
    }

    public static void WriteString(BinaryWriter bw, string s)
    {
        byte[] b = System.Text.Encoding.UTF8.GetBytes(s ?? "");
        // The prefix counts UTF-8 bytes, not characters.
        Write7Bit(bw, b.Length);
        bw.Write(b);
    }

    public static string ReadString(BinaryReader br)
    {
        int len = Read7Bit(br);
        if (len < 0) return "";
        byte[] b = br.ReadBytes(len);
        // A string longer than 4096 bytes is read past and returned empty.
        return len > 4096 ? "" : System.Text.Encoding.UTF8.GetString(b);
    }

    public static int Read7Bit(BinaryReader br)
    {
        int result = 0, shift = 0;
        byte b;
        do
        {
            b = br.ReadByte();
            result |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0 && shift < 35);
        return result;
    }

    // Sends a full packet. payload excludes the 3-byte header.
    public static void SendPacket(BinaryWriter bw, byte type, byte[] payload)
    {
        lock (bw)
        {
            // The total counts the two length bytes and the type byte, so a 10-byte payload gives
            // 13.
            short total = (short)(3 + payload.Length);
            bw.Write(total);
            bw.Write(type);
            bw.Write(payload);
            bw.Flush();
        }
    }

    // Sends a packet whose payload is written by the callback.
    public static void SendPacket(BinaryWriter bw, byte type, Action<BinaryWriter> write)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) write(w);
        SendPacket(bw, type, ms.ToArray());
    }

    // Header-only packet (no payload)
    public static void SendRaw(BinaryWriter bw, byte type)
    {
        lock (bw)
        {
            bw.Write((short)3);
            bw.Write(type);
            bw.Flush();
        }
    }

    // Reads one packet: returns (type, payloadBytes)
    public static (byte type, byte[] payload) ReadPacket(BinaryReader br)
    {
        int length = br.ReadUInt16();
        // A length below 3 cannot hold the header, so this returns type 0 with a null payload.
        if (length < 3) return (0, null);
        byte type = br.ReadByte();
        int n = length - 3;
        // A header-only packet yields an empty array rather than null.
        byte[] payload = n > 0 ? br.ReadBytes(n) : Array.Empty<byte>();
        return (type, payload);
    }
}
