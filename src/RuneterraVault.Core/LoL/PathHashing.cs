/*
 * Computes the hashes used to look up resources by name: xxHash64 over normalised paths, two
 * 32-bit FNV variants and an ELF hash. It also formats 64-bit values as hex text and parses them
 * back.
 */
using System.Buffers.Binary;
using LeagueToolkit.Helpers.Cryptography;

namespace RuneterraVault.Core.LoL;

/// <summary>资源路径哈希（LoL WAD：xxHash64）。</summary>
public static class PathHashing
{
    /// <summary>hash game path: replace \\ with /, trim, lower, utf-8, xxhash64 (seed 0).</summary>
    public static ulong HashWadPath(string path)
    {
        // For example, "Data\Champ.BIN " becomes "data/champ.bin", so letter case, slash style and
        // outer spaces don't change the hash.
        string p = path.Replace('\\', '/').Trim().ToLowerInvariant();
        ReadOnlySpan<byte> utf8 = System.Text.Encoding.UTF8.GetBytes(p);
        return System.IO.Hashing.XxHash64.HashToUInt64(utf8, seed: 0);
    }

    /// <summary>FNV-1a 32 位哈希（先转小写）。</summary>
    public static uint HashBinFnv1a(string text)
    {
        uint hash = 2166136261u;
        foreach (byte c in System.Text.Encoding.UTF8.GetBytes(text.ToLowerInvariant()))
        {
            // FNV-1a XORs the byte and then multiplies; HashWwiseEvent below does the same two
            // steps in reverse order.
            hash ^= c;
            hash *= 16777619u;
        }
        return hash;
    }

    /// <summary>WWISE 事件名 32 位哈希（FNV-1，先转小写）。</summary>
    public static uint HashWwiseEvent(string eventName)
    {
        uint hash = 2166136261u;
        foreach (byte c in System.Text.Encoding.UTF8.GetBytes(eventName.ToLowerInvariant()))
        {
            hash *= 16777619u;
            hash ^= c;
        }
        return hash;
    }

    /// <summary>Bin 类型/字段用的 ElfHash（与 LeagueToolkit 一致）。</summary>
    public static uint HashElf(string name) => Cryptography.ElfHash(name);

    /// <summary>
    /// Always 16 lowercase hex digits with leading zeros, which TryParseHex reads back.
    /// </summary>
    public static string ToHex(ulong hash) => $"{hash:x16}";

    public static bool TryParseHex(string text, out ulong hash)
    {
        var span = text.Trim().AsSpan();
        // An optional 0x prefix in either case is accepted; any other prefix or a non-hex
        // character makes parsing fail.
        if (span.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            span = span[2..];
        return ulong.TryParse(span, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out hash);
    }
}
