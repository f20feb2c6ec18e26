/*
 * Encodes an 8-bit RGBA pixel buffer as PNG without an imaging library. The output is the
 * signature, IHDR, one IDAT holding the zlib-compressed rows, and then IEND. The byte-array and
 * file entry points both funnel into WriteRgbaToStream. Every chunk goes through WriteChunk, which
 * appends a CRC-32 built from a table computed once.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace RuneterraVault.Core.LoL;

/// <summary>最小 PNG 8 位 RGBA 写入（用于从 RGBA 缓冲导出贴图文件，不依赖 System.Drawing）。</summary>
public static class PngWriter
{
    public static byte[] EncodeRgbaToPngBytes(int width, int height, byte[] rgba)
    {
        using var ms = new MemoryStream();
        WriteRgbaToStream(width, height, rgba, ms);
        return ms.ToArray();
    }

    public static void WriteRgbaToFile(int width, int height, byte[] rgba, string path)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var fs = File.Create(path);
        WriteRgbaToStream(width, height, rgba, fs);
    }

    /// <summary>
    /// rgba must run row by row from top to bottom, with 4 bytes per pixel and at least
    /// width*height*4 bytes. A shorter buffer makes BlockCopy throw partway through, after some
    /// bytes are already written.
    /// </summary>
    public static void WriteRgbaToStream(int width, int height, byte[] rgba, Stream output)
    {
        // PNGSignature
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // IHDR (13 bytes): Width(4), Height(4), BitDepth(1), ColorType(1)=6 (RGBA), Compression(1), Filter(1), Interlace(1)
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr.Slice(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr.Slice(4, 4), height);
        ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        WriteChunk(output, "IHDR"u8, ihdr);

        using (var comp = new MemoryStream())
        {
            using (var z = new ZLibStream(comp, CompressionLevel.Fastest, leaveOpen: true))
            {
                int rowStride = width * 4;
                byte[] row = new byte[1 + rowStride];
                for (int y = 0; y < height; y++)
                {
                    // Each scanline starts with its filter-type byte, so a row of width 2 is 9
                    // bytes: the 0, then 8 pixel bytes.
                    row[0] = 0; // filter: none
                    System.Buffer.BlockCopy(rgba, y * rowStride, row, 1, rowStride);
                    z.Write(row, 0, row.Length);
                }
            }
            // The zlib stream is disposed before this point, which flushes its final block;
            // reading comp any earlier would give incomplete data.
            WriteChunk(output, "IDAT"u8, comp.ToArray());
            WriteChunk(output, "IEND"u8, ReadOnlySpan<byte>.Empty);
        }
    }

    private static void WriteChunk(Stream output, ReadOnlySpan<byte> tag, ReadOnlySpan<byte> data)
    {
        Span<byte> len = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        output.Write(len);
        output.Write(tag);
        if (!data.IsEmpty) output.Write(data);
        // CRC-32 as PNG defines it: start with all ones, cover the tag and data but not the
        // length, and invert at the end.
        uint crc = 0xFFFFFFFFu;
        crc = UpdateCrc(crc, tag);
        crc = UpdateCrc(crc, data);
        crc ^= 0xFFFFFFFFu;
        Span<byte> cs = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(cs, crc);
        output.Write(cs);
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
            table[n] = c;
        }
        return table;
    }

    private static uint UpdateCrc(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
            crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        return crc;
    }
}
