/*
 * Builds a PNG file in memory. Encode asks the pixel callback for each pixel, row by row from the
 * top, and deflates the rows into one zlib stream. It then writes that stream after the signature
 * and an IHDR chunk, as the IDAT chunk, and closes with IEND. Plain fills the whole picture with
 * one opaque colour.
 */
using System.IO.Compression;

/// <summary>Writes small plain RGBA PNG pictures, for kit files and heads the host side makes.</summary>
public static class Png
{
    public static byte[] Encode(int width, int height, Func<int, int, (byte R, byte G, byte B, byte A)> pixel)
    {
        var raw = new MemoryStream();
        // The true leaves raw open, so it can still be read after disposing the zlib stream has
        // flushed the last block.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (var y = 0; y < height; y++)
            {
                // Every row starts with filter type 0 (none), so the pixel bytes are stored as
                // given.
                z.WriteByte(0);
                for (var x = 0; x < width; x++)
                {
                    var (r, g, b, a) = pixel(x, y);
                    // Four bytes per pixel in R, G, B, A order, the layout colour type 6 expects.
                    z.Write([r, g, b, a]);
                }
            }
        var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        void Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // The length counts only the data, while the CRC covers the type and the data, which
            // is why body is built first.
            png.Write(BigEndian((uint)data.Length));
            png.Write(body);
            png.Write(BigEndian(Crc(body)));
        }
        // Bit depth 8, colour type 6 (RGBA), then default compression, default filtering and no
        // interlace.
        Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 6, 0, 0, 0]);
        Chunk("IDAT", raw.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }

    public static byte[] Plain(int width, int height, byte r, byte g, byte b) => Encode(width, height, (_, _) => (r, g, b, 255));

    private static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    /// <summary>
    /// The standard bitwise CRC-32 that PNG chunks carry.
    /// </summary>
    private static uint Crc(byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            c ^= b;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        }
        return ~c;
    }
}
