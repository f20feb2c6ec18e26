/*
 * Finds a directory of text hash tables and parses it into a NameTable holding 64-bit WAD path
 * names and four 32-bit BIN symbol maps. It also caches that table as a gzip-compressed binary
 * index named rv-names.idx. LoadBestAvailable reads the index first and parses the text only when
 * the index is missing or unreadable. SyncFromServerOrGitHubAsync downloads each listed file
 * through the API client, or from two fixed mirror URLs when that fails, then rebuilds and
 * rewrites the index. The index writer and reader must keep the same header, version and map
 * order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.LoL;

/// <summary>
/// Loads DawnResourceExtractionTool-compatible text hashtables (hashes/*.txt).
/// Format: "16HexHash name\n" per line (BasicHashProvider).
/// Also supports an optional binary cache for faster startup.
/// </summary>
public sealed class HashTableService
{
    /// <summary>
    /// Header value written first into the binary index and checked on read, so an unrelated file
    /// is rejected before any map is parsed.
    /// </summary>
    private const uint BinaryMagic = 0x544E5652;
    /// <summary>
    /// Download list used when the server manifest is empty.
    /// </summary>
    private static readonly string[] ExpectedFiles =
    {
        "hashes.game.txt.0","hashes.game.txt.1","hashes.game.txt.2","hashes.game.txt.3",
        "hashes.game.txt.4","hashes.game.txt.5","hashes.game.txt.6","hashes.game.txt.7",
        "hashes.game.txt.8","hashes.lcu.txt",
        "hashes.binentries.txt","hashes.binfields.txt","hashes.bintypes.txt","hashes.binhashes.txt",
    };

    private readonly AppSettingsStore _settings;
    private readonly VaultApiClient _api;

    public HashTableService(AppSettingsStore settings, VaultApiClient api)
    {
        _settings = settings;
        _api = api;
    }

    /// <summary>
    /// Returns the configured hash directory when it holds any hashes.* file, else a per-user local
    /// application data folder when that one does, else the configured directory even though it may
    /// be empty or missing.
    /// </summary>
    public string ResolveActiveDirectory()
    {
        var hashDir = _settings.HashDirectory;
        if (HasAnyTextTables(hashDir)) return hashDir;

        var dawnLocal = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DawnResourceExtractionTool", "hashtable");
        if (HasAnyTextTables(dawnLocal)) return dawnLocal;

        return hashDir;
    }

    /// <summary>
    /// The recursive search means tables in subfolders also count.
    /// </summary>
    public static bool HasAnyTextTables(string dir)
        => Directory.Exists(dir) && Directory.EnumerateFiles(dir, "hashes.*", SearchOption.AllDirectories).Any();

    /// <summary>Load the binary cache if present; otherwise parse the text tables and write the cache.</summary>
    public NameTable LoadBestAvailable(Action<string>? log = null)
    {
        var dir = ResolveActiveDirectory();
        // The cache always sits in the configured directory, even when the text tables were found
        // in the fallback folder.
        var binaryPath = Path.Combine(_settings.HashDirectory, "rv-names.idx");

        // Any failure reading the cache, including a wrong header or a truncated stream, falls
        // through to a full text parse.
        if (File.Exists(binaryPath))
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var loaded = ReadBinaryIndex(binaryPath);
                log?.Invoke($"已加载本地二进制哈希索引 ({loaded.WadPathCount:N0} 条路径，{loaded.BinSymbolCount:N0} 条 BIN 符号，耗时 {sw.ElapsedMilliseconds} ms)");
                return loaded;
            }
            catch
            {
                // fall through to text parse
            }
        }

        // Callers get an empty table rather than an exception when no tables exist at all.
        if (!Directory.Exists(dir))
            return NameTable.Empty;

        var table = BuildFromTextDirectory(dir, log);
        // An empty parse result is not cached, so the next start parses the text again instead of
        // loading an empty index.
        if (table.WadPathCount > 0)
        {
            try { WriteBinaryIndex(binaryPath, table); }
            catch { /* cache optional */ }
        }
        return table;
    }

    /// <summary>Download hash tables from VaultServer (or GitHub fallback) then load.</summary>
    public async Task<NameTable> SyncFromServerOrGitHubAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_settings.HashDirectory);

        var manifest = await _api.GetHashManifestAsync(ct).ConfigureAwait(false);
        // When the manifest is empty, every file in ExpectedFiles is downloaded because no remote
        // size exists to compare against.
        var targets = manifest.Count > 0
            ? manifest.Select(m => m.Name).ToArray()
            : ExpectedFiles;

        var index = 0;
        foreach (var fileName in targets)
        {
            ct.ThrowIfCancellationRequested();
            index++;
            var dest = Path.Combine(_settings.HashDirectory, fileName);
            // A missing local file counts as size 0, which never matches a positive remote size.
            var localSize = File.Exists(dest) ? new FileInfo(dest).Length : 0L;
            var remote = manifest.FirstOrDefault(m => m.Name == fileName);

            // Freshness is judged by byte length alone, so a changed file of equal size is
            // skipped.
            if (remote is not null && remote.Size > 0 && localSize == remote.Size)
            {
                progress?.Report($"[{index}/{targets.Length}] 已是最新: {fileName}");
                continue;
            }

            progress?.Report($"[{index}/{targets.Length}] 正在同步 {fileName}...");

            // Any failure from the API download, not only a network error, sends the file to the
            // direct mirrors.
            try
            {
                await _api.DownloadHashFileAsync(fileName, dest, cancellationToken: ct).ConfigureAwait(false);
            }
            catch
            {
                // Fallback: direct CommunityDragon + GitHub mirrors.
                await DownloadDirectFallbackAsync(fileName, dest, ct).ConfigureAwait(false);
            }
        }

        progress?.Report("正在构建高速二进制哈希索引...");
        var table = BuildFromTextDirectory(_settings.HashDirectory, msg => progress?.Report(msg));
        var idxPath = Path.Combine(_settings.HashDirectory, "rv-names.idx");
        // Unlike LoadBestAvailable, a failure writing the index here propagates to the caller.
        WriteBinaryIndex(idxPath, table);
        progress?.Report($"哈希索引就绪：{table.WadPathCount:N0} 条路径，{table.BinSymbolCount:N0} 条 BIN 符号");

        return table;
    }

    /// <summary>
    /// Tries each mirror in order and stops at the first success. Cancellation propagates at once,
    /// and when every mirror fails the last error is rethrown.
    /// </summary>
    private static async Task DownloadDirectFallbackAsync(string fileName, string dest, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("RuneterraVault", "1.0.0"));

        var urls = new[]
        {
            $"https://raw.communitydragon.org/data/hashes/lol/{fileName}",
            $"https://raw.githubusercontent.com/CommunityDragon/Data/master/hashes/lol/{fileName}",
        };

        Exception? last = null;
        foreach (var url in urls)
        {
            try
            {
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                // Data goes to a .part file first, so an interrupted download never replaces an
                // existing table.
                var tmp = dest + ".part";
                await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // The temp file is closed before the move, which an open file would block on Windows.
                await using (var dst = File.Create(tmp))
                    await src.CopyToAsync(dst, ct).ConfigureAwait(false);
                File.Move(tmp, dest, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                last = ex;
            }
        }

        // The fallback exception only applies if the URL list were empty.
        throw last ?? new InvalidOperationException($"无法下载 {fileName}");
    }

    /// <summary>
    /// Routes each file by lowercase name: every hashes.game.txt.N shard and hashes.lcu.txt merge
    /// into one 64-bit map, and each BIN file fills its own 32-bit map. Other files are ignored.
    /// </summary>
    public static NameTable BuildFromTextDirectory(string dir, Action<string>? log = null)
    {
        // Capacities are presizing hints only; the maps grow beyond them as needed.
        var wadPaths = new Dictionary<ulong, string>(capacity: 1_200_000);
        var binEntries = new Dictionary<uint, string>(capacity: 64_000);
        var binFields = new Dictionary<uint, string>(capacity: 64_000);
        var binTypes = new Dictionary<uint, string>(capacity: 16_000);
        var binHashes = new Dictionary<uint, string>(capacity: 64_000);

        // Because TryAdd keeps the first name, the name kept for a hash repeated across files
        // depends on enumeration order.
        foreach (var filePath in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
        {
            var name = Path.GetFileName(filePath).ToLowerInvariant();
            if (name.StartsWith("hashes.game.txt", StringComparison.Ordinal) || name == "hashes.lcu.txt")
                ParseHex64Table(filePath, wadPaths);
            else if (name == "hashes.binentries.txt")
                ParseHex32Table(filePath, binEntries);
            else if (name == "hashes.binfields.txt")
                ParseHex32Table(filePath, binFields);
            else if (name == "hashes.bintypes.txt")
                ParseHex32Table(filePath, binTypes);
            else if (name == "hashes.binhashes.txt")
                ParseHex32Table(filePath, binHashes);
        }

        log?.Invoke($"文本哈希表解析完成：{wadPaths.Count:N0} WAD 路径");
        return new NameTable(wadPaths, binEntries, binFields, binTypes, binHashes);
    }

    /// <summary>
    /// Each line is "hash name", split at the first space. For "0123456789abcdef data/a.bin" the
    /// space index is 16, the key is parsed from the first 16 characters and the name is
    /// "data/a.bin".
    /// </summary>
    private static void ParseHex64Table(string filePath, Dictionary<ulong, string> target)
    {
        foreach (var line in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var space = line.IndexOf(' ');
            // This rejects lines with no space (index -1), a leading space (index 0), or a space
            // as the last character, which leaves no name.
            if (space <= 0 || space >= line.Length - 1) continue;
            if (!PathHashing.TryParseHex(line[..space], out var hash)) continue;
            var name = line[(space + 1)..].Trim();
            // Later duplicates of a hash are ignored.
            if (name.Length > 0) target.TryAdd(hash, name);
        }
    }

    /// <summary>
    /// Same line rules as ParseHex64Table, but the key is parsed as 32-bit hexadecimal with the
    /// invariant culture.
    /// </summary>
    private static void ParseHex32Table(string filePath, Dictionary<uint, string> target)
    {
        foreach (var line in File.ReadLines(filePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var space = line.IndexOf(' ');
            if (space <= 0 || space >= line.Length - 1) continue;
            if (!uint.TryParse(line.AsSpan(0, space), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var hash))
                continue;
            var name = line[(space + 1)..].Trim();
            if (name.Length > 0) target.TryAdd(hash, name);
        }
    }

    /// <summary>
    /// Layout: uint header, int version 2, then wad, entries, fields, types and hashes maps, each
    /// as an int count followed by key and length-prefixed UTF-8 string pairs, all inside one gzip
    /// stream.
    /// </summary>
    private static void WriteBinaryIndex(string path, NameTable table)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Writing to a .tmp file and moving it over the target means a crash mid-write leaves any
        // previous index intact.
        var tmp = path + ".tmp";
        using (var fs = File.Create(tmp))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
        using (var bw = new BinaryWriter(gz, Encoding.UTF8))
        {
            bw.Write(BinaryMagic);
            bw.Write(2); // version
            WriteMap64(bw, table._wadPaths);
            WriteMap32(bw, table._binEntries);
            WriteMap32(bw, table._binFields);
            WriteMap32(bw, table._binTypes);
            WriteMap32(bw, table._binHashes);
        }
        File.Move(tmp, path, overwrite: true);
    }

    private static NameTable ReadBinaryIndex(string path)
    {
        using var fs = File.OpenRead(path);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var br = new BinaryReader(gz, Encoding.UTF8);
        var magic = br.ReadUInt32();
        // The version is only read after the header matches, so a foreign file throws before any
        // map is read.
        if (magic != BinaryMagic || br.ReadInt32() != 2) throw new InvalidDataException("Invalid RuneterraVault hash index");
        var wad = ReadMap64(br);
        var entries = ReadMap32(br);
        var fields = ReadMap32(br);
        var types = ReadMap32(br);
        var hashes = ReadMap32(br);
        return new NameTable(wad, entries, fields, types, hashes);
    }

    /// <summary>
    /// The key is written as 8 bytes, followed by the string with its length prefix.
    /// </summary>
    private static void WriteMap64(BinaryWriter bw, Dictionary<ulong, string> map)
    {
        bw.Write(map.Count);
        foreach (var (k, v) in map)
        {
            bw.Write(k);
            bw.Write(v);
        }
    }

    private static Dictionary<ulong, string> ReadMap64(BinaryReader br)
    {
        var count = br.ReadInt32();
        // The count read from the stream sizes the dictionary up front.
        var map = new Dictionary<ulong, string>(count);
        for (var i = 0; i < count; i++)
            map[br.ReadUInt64()] = br.ReadString();
        return map;
    }

    /// <summary>
    /// Same as WriteMap64 but with 4-byte keys; must stay in step with ReadMap32.
    /// </summary>
    private static void WriteMap32(BinaryWriter bw, Dictionary<uint, string> map)
    {
        bw.Write(map.Count);
        foreach (var (k, v) in map)
        {
            bw.Write(k);
            bw.Write(v);
        }
    }

    /// <summary>
    /// A stream that ends before count pairs are read throws, which LoadBestAvailable treats as a
    /// bad cache.
    /// </summary>
    private static Dictionary<uint, string> ReadMap32(BinaryReader br)
    {
        var count = br.ReadInt32();
        var map = new Dictionary<uint, string>(count);
        for (var i = 0; i < count; i++)
            map[br.ReadUInt32()] = br.ReadString();
        return map;
    }
}
