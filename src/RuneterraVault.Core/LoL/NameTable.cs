/*
 * Holds five hash-to-name dictionaries, one keyed by 64-bit archive path hashes and four by 32-bit
 * property-bin hashes, and answers lookups from them. Get methods return null for an unknown hash,
 * while Format methods fall back to 0x and eight lowercase hex digits. MergeWadPaths adds names by
 * hashing them. The dictionaries are kept by reference, so later changes by the caller or by
 * MergeWadPaths are seen by every holder of the table.
 */
namespace RuneterraVault.Core.LoL;

/// <summary>
/// 结构化且可按类别查询的哈希表：
///   wad_paths  哈希表 —— hash → wad 内相对路径
///   bin_entries / bin_fields / bin_types / bin_hashes  哈希表
///
/// 格式化惯例：
///   类型 (type)   未知哈希 → 0xXXXXXXXX
///   字段 (field)  未知哈希 → 0xXXXXXXXX
///   条目 (entry)  未知哈希 → 0xXXXXXXXX
/// </summary>
public sealed class NameTable
{
    internal readonly Dictionary<ulong, string> _wadPaths;
    internal readonly Dictionary<uint, string> _binEntries;
    internal readonly Dictionary<uint, string> _binFields;
    internal readonly Dictionary<uint, string> _binTypes;
    internal readonly Dictionary<uint, string> _binHashes;

    public NameTable(
        Dictionary<ulong, string> wadPaths,
        Dictionary<uint, string> binEntries,
        Dictionary<uint, string> binFields,
        Dictionary<uint, string> binTypes,
        Dictionary<uint, string> binHashes)
    {
        _wadPaths = wadPaths;
        _binEntries = binEntries;
        _binFields = binFields;
        _binTypes = binTypes;
        _binHashes = binHashes;
    }

    public int WadPathCount => _wadPaths.Count;
    /// <summary>
    /// A sum of the four bin dictionaries; a name present in two of them counts twice.
    /// </summary>
    public int BinSymbolCount => _binEntries.Count + _binFields.Count + _binTypes.Count + _binHashes.Count;

    public string? GetWadPath(ulong hash) => _wadPaths.TryGetValue(hash, out var s) ? s : null;
    public string? GetBinEntry(uint hash) => _binEntries.TryGetValue(hash, out var s) ? s : null;
    public string? GetBinField(uint hash) => _binFields.TryGetValue(hash, out var s) ? s : null;
    public string? GetBinType(uint hash) => _binTypes.TryGetValue(hash, out var s) ? s : null;
    public string? GetBinHash(uint hash) => _binHashes.TryGetValue(hash, out var s) ? s : null;

    /// <summary>
    /// An unknown field hash 0x1A formats as "0x0000001a".
    /// </summary>
    public string FormatBinField(uint hash) => GetBinField(hash) ?? $"0x{hash:x8}";
    public string FormatBinType(uint hash) => GetBinType(hash) ?? $"0x{hash:x8}";
    public string FormatBinEntry(uint hash) => GetBinEntry(hash) ?? $"0x{hash:x8}";
    public string FormatBinHash(uint hash) => GetBinHash(hash) ?? $"0x{hash:x8}";

    public void MergeWadPaths(IEnumerable<string> paths)
    {
        foreach (var p in paths)
        {
            if (string.IsNullOrWhiteSpace(p)) continue;
            // Backslashes become forward slashes and whitespace is trimmed before hashing, so
            // "a\b.bin" and "a/b.bin" share one key; TryAdd keeps any name already stored for that
            // hash.
            var norm = p.Replace('\\', '/').Trim();
            _wadPaths.TryAdd(PathHashing.HashWadPath(norm), norm);
        }
    }

    /// <summary>
    /// A single shared instance, so paths merged into it are seen by every user of Empty.
    /// </summary>
    public static NameTable Empty { get; } = new(
        new Dictionary<ulong, string>(),
        new Dictionary<uint, string>(),
        new Dictionary<uint, string>(),
        new Dictionary<uint, string>(),
        new Dictionary<uint, string>());
}
