using System.Buffers.Binary;
using System.IO.Compression;

namespace DraraRa.Pdfium.Converter;

/// <summary>
/// Writes an 8-bit RGB PNG from a PDFium BGRx buffer (filter type 0 on every row).
/// </summary>
internal static unsafe class Png
{
    /// <summary>
    /// CRC-32 table for the reflected polynomial 0xEDB88320, as PNG chunk checksums require.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static void Write(string path, byte* bgrx, int stride, int width, int height)
    {
        var raw = new MemoryStream();
        // ZLibStream adds the zlib wrapper that IDAT data needs. It must be disposed before raw is
        // read, so that the last block is flushed; leaveOpen keeps raw usable.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Each row is one filter byte followed by 3 bytes per pixel: width 100 gives 301
            // bytes. Index 0 is never written, so the filter stays 0.
            var row = new byte[1 + width * 3];
            for (var y = 0; y < height; y++)
            {
                // The long cast keeps y * stride from overflowing int on large bitmaps.
                var src = bgrx + (long)y * stride;
                for (var x = 0; x < width; x++)
                {
                    // BGRx to RGB: byte 2 is red, byte 1 green, byte 0 blue, and the fourth byte
                    // is dropped.
                    row[1 + x * 3] = src[x * 4 + 2];
                    row[2 + x * 3] = src[x * 4 + 1];
                    row[3 + x * 3] = src[x * 4];
                }
                z.Write(row);
            }
        }

        // Bytes 10 to 12 (compression, filter, interlace) stay 0.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type RGB

        using var file = File.Create(path);
        file.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(file, "IHDR", header);
        // GetBuffer can be longer than the data written, so only Length bytes are used.
        WriteChunk(file, "IDAT", raw.GetBuffer().AsSpan(0, (int)raw.Length));
        WriteChunk(file, "IEND", []);
    }

    private static void WriteChunk(Stream s, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        s.Write(word);
        var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        s.Write(typeBytes);
        s.Write(data);
        // The CRC covers the type and the data but not the length word.
        var crc = 0xFFFFFFFFu;
        foreach (var b in typeBytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(word, crc ^ 0xFFFFFFFFu);
        s.Write(word);
    }
}
