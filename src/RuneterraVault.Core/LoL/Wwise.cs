/*
 * Reads Wwise audio containers and bank hierarchies from raw byte arrays. WwiseContainer.Parse
 * checks the four-byte magic and hands off to a BNK chunk walker or a WPK index reader. Both
 * produce WwiseStreamEntry records whose offsets are absolute within the buffer the container
 * keeps, so ExtractStreamBytes can later copy any stream out. WwiseHircParser walks a BNK's chunks
 * on its own and decodes HIRC objects into a WwiseHircBank of ID maps linking events, actions,
 * containers, sounds and music tracks to source IDs. ZstdHelper decompresses zstd data with a
 * fixed-size fast path and a streaming fallback.
 */
using System.Buffers.Binary;
using System.Text;

namespace RuneterraVault.Core.LoL;

/// <summary>Wwise SoundBank / Package 容器解析：按头部 demux 出内嵌的 .wem 流。</summary>
public sealed class WwiseContainer
{
    /// <summary>
    /// The byte array given to Parse, held without copying; every entry offset indexes into it.
    /// </summary>
    private readonly byte[] _buffer;
    /// <summary>
    /// Set only by ParseWpk; it only selects the ContainerFormat string.
    /// </summary>
    private readonly bool _isWpk;

    private WwiseContainer(byte[] buffer, bool isWpk, uint bankVersion, uint bankId, uint languageId, IReadOnlyList<WwiseStreamEntry> streams)
    {
        _buffer = buffer;
        _isWpk = isWpk;
        BankVersion = bankVersion;
        BankId = bankId;
        LanguageId = languageId;
        Streams = streams;
    }

    public uint BankVersion { get; }
    /// <summary>
    /// BankId and LanguageId come from a BNK's BKHD chunk; ParseWpk passes 0 for both, and
    /// BankVersion then holds the WPK header version.
    /// </summary>
    public uint BankId { get; }
    public uint LanguageId { get; }
    public string ContainerFormat => _isWpk ? "wpk" : "bnk";
    public IReadOnlyList<WwiseStreamEntry> Streams { get; }

    /// <summary>按 WwiseStreamEntry 的 absolute offset/length 抠字节——调用方负责后续处理（落盘 .wem 或 ffmpeg 转码）。</summary>
    public byte[] ExtractStreamBytes(WwiseStreamEntry stream)
    {
        // Entries made by the parsers already fit the buffer; the check matters for records built
        // by callers, since WwiseStreamEntry is a public record.
        if (stream.Offset < 0 || stream.Length <= 0 || stream.Offset + stream.Length > _buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(stream));
        }
        // ToArray copies the bytes, so the result does not share memory with the container's
        // buffer.
        return _buffer.AsSpan(stream.Offset, stream.Length).ToArray();
    }

    /// <summary>自动识别容器类型并解析成 WwiseContainer：r3d2 → WPK，BKHD → BNK；其它直接抛 InvalidDataException。</summary>
    public static WwiseContainer Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // Both branches require 12 bytes, which covers the WPK magic, version and file count at
        // offsets 0, 4 and 8.
        if (bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("r3d2"u8))
        {
            return ParseWpk(bytes);
        }
        if (bytes.Length >= 12 && bytes.AsSpan(0, 4).SequenceEqual("BKHD"u8))
        {
            return ParseBnk(bytes);
        }
        throw new InvalidDataException("不是有效的 Wwise BNK 或 WPK 音频容器");
    }

    /// <summary>
    /// Walks a list of chunks, each a 4-byte ASCII tag, a little-endian int32 size and a payload.
    /// It keeps only the BKHD header fields, the DIDX rows and the position of the DATA payload,
    /// and skips unknown tags. DIDX offsets are relative to DATA, so rows are resolved only after
    /// the walk, which lets DIDX and DATA appear in either order.
    /// </summary>
    private static WwiseContainer ParseBnk(byte[] bytes)
    {
        var bankVersion = 0u;
        var bankId = 0u;
        var languageId = 0u;
        // DIDX rows held as read until the DATA position is known.
        var rawEntries = new List<(uint Id, int Offset, int Length)>();
        // These stay 0 if no DATA chunk appears; every row with a positive length then fails the
        // range check below, and no entries are returned.
        var dataOffset = 0;
        var dataSize = 0;

        var pos = 0;
        while (pos + 8 <= bytes.Length)
        {
            var tag = Encoding.ASCII.GetString(bytes, pos, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4, 4));
            var sectionStart = pos + 8;
            // A negative or overlong size ends the walk instead of throwing; chunks read before it
            // are kept.
            if (size < 0 || sectionStart + (long)size > bytes.Length)
            {
                break;
            }

            switch (tag)
            {
                case "BKHD":
                    // A shorter BKHD payload leaves 0 in any field that does not fit.
                    if (size >= 4) bankVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(sectionStart, 4));
                    if (size >= 12)
                    {
                        bankId = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(sectionStart + 4, 4));
                        languageId = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(sectionStart + 8, 4));
                    }
                    break;
                case "DIDX":
                    // Each DIDX row is 12 bytes: ID, offset into DATA, length. A trailing partial
                    // row is ignored; for example, size 30 yields two rows.
                    for (var offset = 0; offset + 12 <= size; offset += 12)
                    {
                        var id = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(sectionStart + offset, 4));
                        var entryOffset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(sectionStart + offset + 4, 4));
                        var entryLength = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(sectionStart + offset + 8, 4));
                        rawEntries.Add((id, entryOffset, entryLength));
                    }
                    break;
                case "DATA":
                    dataOffset = sectionStart;
                    dataSize = size;
                    break;
            }

            pos = sectionStart + size;
            // After an odd-sized chunk, a zero byte is stepped over as padding when at least four
            // bytes remain. A zero byte cannot begin a printable tag, so the ASCII test never
            // blocks this skip.
            if ((size & 1) == 1 && pos < bytes.Length && bytes[pos] == 0 && pos + 4 <= bytes.Length && !IsAsciiTag(bytes.AsSpan(pos, 4)))
            {
                pos += 1;
            }
        }

        var entries = new List<WwiseStreamEntry>(rawEntries.Count);
        for (var i = 0; i < rawEntries.Count; i++)
        {
            var raw = rawEntries[i];
            // Turns the DATA-relative offset into an absolute buffer position; for example, DATA
            // payload at 0x60 and row offset 0x10 give a stream at 0x70.
            var offset = dataOffset + raw.Offset;
            // Rows outside the DATA payload or with non-positive length are dropped, but Index
            // keeps the DIDX row number, so indices can have gaps.
            if (raw.Offset < 0 || raw.Length <= 0 || (long)dataOffset + raw.Offset + raw.Length > dataOffset + dataSize)
            {
                continue;
            }
            // BNK streams carry no name; FileName falls back to the ID.
            entries.Add(new WwiseStreamEntry(i, raw.Id, offset, raw.Length, ReadFormatTag(bytes, offset, raw.Length), null));
        }

        return new WwiseContainer(bytes, false, bankVersion, bankId, languageId, entries);
    }

    /// <summary>
    /// Layout as read here: magic, uint32 version, int32 file count, then one int32 descriptor
    /// position per file. Each descriptor holds an absolute offset, a length, the name's length in
    /// UTF-16 characters, then the name. A bad descriptor only drops its own stream. The whole
    /// parse fails only when the position table itself would overrun the buffer.
    /// </summary>
    private static WwiseContainer ParseWpk(byte[] bytes)
    {
        var version = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4, 4));
        var fileCount = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8, 4));
        // For example, fileCount 3 needs 12 + 3×4 = 24 bytes for the header and table.
        if (fileCount < 0 || 12L + (long)fileCount * 4 > bytes.Length)
        {
            throw new InvalidDataException("WPK 索引区损坏");
        }

        var entries = new List<WwiseStreamEntry>(fileCount);
        for (var index = 0; index < fileCount; index++)
        {
            var descriptorPos = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12 + index * 4, 4));
            if (descriptorPos < 0 || descriptorPos + 12L > bytes.Length)
            {
                continue;
            }
            var offset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(descriptorPos, 4));
            var length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(descriptorPos + 4, 4));
            var nameCharCount = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(descriptorPos + 8, 4));
            string? name = null;
            // The name is decoded only if all its UTF-16 bytes lie inside the buffer; otherwise
            // the stream stays unnamed but can still be kept.
            if (nameCharCount > 0 && descriptorPos + 12 + nameCharCount * 2L <= bytes.Length)
            {
                // TrimEnd drops trailing NUL padding inside the declared length.
                name = Encoding.Unicode.GetString(bytes, descriptorPos + 12, nameCharCount * 2).TrimEnd('\0');
            }
            if (offset < 0 || length <= 0 || (long)offset + length > bytes.Length)
            {
                continue;
            }
            // A numeric file stem becomes the WEM ID, e.g. "123456.wem" gives 123456; otherwise
            // the entry's index is used.
            var wemId = ParseWemId(name, (uint)index);
            entries.Add(new WwiseStreamEntry(index, wemId, offset, length, ReadFormatTag(bytes, offset, length), name));
        }
        return new WwiseContainer(bytes, true, version, 0, 0, entries);
    }

    /// <summary>
    /// A null or whitespace name, or a stem that fails uint.TryParse, returns the fallback.
    /// </summary>
    private static uint ParseWemId(string? name, uint fallback)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return fallback;
        }
        var stem = Path.GetFileNameWithoutExtension(name);
        return uint.TryParse(stem, out var id) ? id : fallback;
    }

    /// <summary>扫描 RIFF/fmt 块读取 wFormatTag；不是 RIFF 或找不到 fmt 块时返回 0。</summary>
    private static int ReadFormatTag(byte[] buf, int offset, int length)
    {
        // Streams under 24 bytes or without a RIFF magic return 0, which CodecName shows as
        // "unknown".
        if (length < 24 || !buf.AsSpan(offset, 4).SequenceEqual("RIFF"u8))
        {
            return 0;
        }
        // The scan is capped at the first 256 bytes of the stream and starts after the 12-byte
        // RIFF header.
        var end = offset + Math.Min(length, 256);
        var pos = offset + 12;
        while (pos + 8 <= end)
        {
            var chunkSize = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(pos + 4, 4));
            // wFormatTag is the first two bytes of the fmt payload, so only those bytes need to
            // lie inside the window.
            if (buf.AsSpan(pos, 4).SequenceEqual("fmt "u8) && pos + 10 <= end)
            {
                return BinaryPrimitives.ReadUInt16LittleEndian(buf.AsSpan(pos + 8, 2));
            }
            // A negative chunk size, or a chunk reaching past the window, stops the scan.
            if (chunkSize < 0 || pos + 8L + chunkSize > end)
            {
                break;
            }
            // RIFF chunks are word-aligned, so an odd size is followed by one pad byte; for
            // example, size 5 advances 8 + 5 + 1 = 14.
            pos += 8 + chunkSize + (chunkSize & 1);
        }
        return 0;
    }

    /// <summary>
    /// True only if every byte is printable ASCII, 32 to 126.
    /// </summary>
    private static bool IsAsciiTag(ReadOnlySpan<byte> span)
    {
        foreach (var b in span)
        {
            if (b < 32 || b > 126)
            {
                return false;
            }
        }
        return true;
    }
}

/// <summary>
/// Holds the ID maps filled by WwiseHircParser, which a caller can follow from events through
/// actions and containers to source IDs. The parser assigns by key, so a later object with the same
/// ID overwrites an earlier one.
/// </summary>
public sealed class WwiseHircBank
{
    /// <summary>
    /// Stays 0 until a BKHD chunk is read; the parser uses it to choose field layouts.
    /// </summary>
    public uint BankVersion { get; set; }
    /// <summary>事件 ID → 该事件下挂的 Action ID 列表（一个 Event 可同时下发多个 Action）。</summary>
    public Dictionary<uint, uint[]> Events { get; } = [];
    /// <summary>Action ID → 目标 ID。</summary>
    public Dictionary<uint, uint> ActionTargets { get; } = [];
    /// <summary>Sound HIRC ID → SourceID。</summary>
    public Dictionary<uint, uint> Sounds { get; } = [];
    /// <summary>容器 HIRC ID → 子项 HIRC ID 列表。</summary>
    public Dictionary<uint, uint[]> Containers { get; } = [];
    /// <summary>MusicTrack HIRC ID → 该轨里所有非零 sourceID。</summary>
    public Dictionary<uint, uint[]> MusicTracks { get; } = [];
}

/// <summary>HIRC 段解析器：收集 Event / Action / Sound / Container / MusicTrack 节点用于构建 playmap。</summary>
public static class WwiseHircParser
{
    /// <summary>
    /// Returns an empty bank for non-BNK input instead of throwing. Uses the same chunk framing as
    /// WwiseContainer but without the odd-size padding step. A HIRC chunk that comes before BKHD is
    /// parsed with the fallback version.
    /// </summary>
    public static WwiseHircBank ParseBnk(byte[] bytes)
    {
        var bank = new WwiseHircBank();
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("BKHD"u8))
        {
            return bank;
        }
        var pos = 0;
        while (pos + 8 <= bytes.Length)
        {
            var tag = Encoding.ASCII.GetString(bytes, pos, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4, 4));
            var sectionStart = pos + 8;
            if (size < 0 || sectionStart + (long)size > bytes.Length)
            {
                break;
            }
            if (tag == "BKHD" && size >= 4)
            {
                bank.BankVersion = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(sectionStart, 4));
            }
            else if (tag == "HIRC")
            {
                ParseHircSection(bytes.AsSpan(sectionStart, size), bank);
            }
            pos = sectionStart + size;
        }
        return bank;
    }

    private static void ParseHircSection(ReadOnlySpan<byte> section, WwiseHircBank bank)
    {
        if (section.Length < 4)
        {
            return;
        }
        // numObjects is only an upper bound; the loop also stops when fewer than 5 bytes remain
        // for an object header.
        var numObjects = BinaryPrimitives.ReadUInt32LittleEndian(section);
        var off = 4;
        // Without a BKHD version, layouts are chosen as for version 145.
        var version = (int)(bank.BankVersion > 0 ? bank.BankVersion : 145);
        for (uint i = 0; i < numObjects && off + 5 <= section.Length; i++)
        {
            // Each object is a 1-byte type, a uint32 payload length and the payload; the ID is the
            // payload's first four bytes.
            var type = section[off];
            var len = BinaryPrimitives.ReadUInt32LittleEndian(section.Slice(off + 1, 4));
            off += 5;
            // A length past the section ends parsing; since len is a uint, the int.MaxValue test
            // keeps the int casts below from wrapping.
            if (len > int.MaxValue || off + len > section.Length)
            {
                break;
            }
            var data = section.Slice(off, (int)len);
            // Advancing by the declared length before decoding keeps later objects aligned even
            // when this one is misread or throws.
            off += (int)len;
            try
            {
                // The field readers rely on span bounds checks, so a truncated payload throws, and
                // only this object is lost.
                ParseHircObject(type, data, bank, version);
            }
            catch
            {
                // 单对象解析失败不影响其它对象
            }
        }
    }

    /// <summary>
    /// Decodes only enough of each type to record its links and skips fixed fields by byte count;
    /// unlisted types are ignored. When a payload ends early, the object is either left out or
    /// recorded with what was read.
    /// </summary>
    private static void ParseHircObject(byte hircType, ReadOnlySpan<byte> data, WwiseHircBank bank, int version)
    {
        var p = 0;
        if (data.Length < 4)
        {
            return;
        }
        var id = ReadU32(data, ref p);
        switch (hircType)
        {
            case 2: // Sound
                p += 4; // PluginID
                p += 1; // stream type
                // A zero source ID is not recorded.
                if (p + 4 <= data.Length)
                {
                    var sourceId = ReadU32(data, ref p);
                    if (sourceId != 0)
                    {
                        bank.Sounds[id] = sourceId;
                    }
                }
                break;
            case 3: // Action
            {
                if (p + 2 > data.Length) break;
                // The action type is a little-endian uint16.
                var actionType = (ushort)(data[p] | (data[p + 1] << 8));
                p += 2;
                // Actions with these two type values get no ActionTargets entry.
                bool skipsTarget = actionType == 0x1204 || actionType == 0x1901;
                if (skipsTarget) break;
                if (p + 4 > data.Length) break;
                var targetId = ReadU32(data, ref p);
                if (targetId != 0)
                {
                    bank.ActionTargets[id] = targetId;
                }
                break;
            }
            case 4: // Event
            {
                if (p >= data.Length) break;
                // A one-byte action count, then that many uint32 action IDs. A truncated list
                // keeps the IDs that fit, and an event with no actions still gets an empty entry.
                var count = ReadU8(data, ref p);
                var list = new List<uint>(count);
                for (var i = 0; i < count && p + 4 <= data.Length; i++)
                {
                    list.Add(ReadU32(data, ref p));
                }
                bank.Events[id] = list.ToArray();
                break;
            }
            case 5: // Random / Sequence Container
                // After the shared prefix, 24 fixed bytes come before the child list.
                SkipBaseParams(data, ref p, version);
                p += 24;
                bank.Containers[id] = ReadU32List(data, ref p);
                break;
            case 6: // Switch Container
                SkipBaseParams(data, ref p, version);
                // Fixed fields skipped by byte count; versions up to 89 carry 3 more bytes. For
                // example, version 88 skips 1 + 3 + 9 = 13 bytes, and version 145 skips 10.
                p += 1;
                if (version <= 89)
                {
                    p += 3;
                }
                p += 9;
                bank.Containers[id] = ReadU32List(data, ref p);
                break;
            // Type 9's child list follows the shared prefix directly.
            case 9:
                SkipBaseParams(data, ref p, version);
                bank.Containers[id] = ReadU32List(data, ref p);
                break;
            case 10:
            case 12:
            case 13:
                // Types 10, 12 and 13 have one extra byte before the shared prefix.
                p += 1;
                SkipBaseParams(data, ref p, version);
                bank.Containers[id] = ReadU32List(data, ref p);
                break;
            case 11: // MusicTrack
            {
                p += 1;
                if (p + 4 > data.Length) break;
                var numSources = ReadU32(data, ref p);
                // Source entries are skipped at 14 bytes each.
                p += (int)numSources * 14;
                if (p + 4 > data.Length) break;
                var numPlaylistItem = ReadU32(data, ref p);
                var firstSources = new List<uint>((int)Math.Min(numPlaylistItem, 128));
                // Each playlist item is 44 bytes: a track ID, a source ID and 36 more bytes. Only
                // items wholly inside the payload are read, and preallocation is capped at 128 so
                // a huge count cannot reserve a huge list.
                for (uint i = 0; i < numPlaylistItem && p + 44 <= data.Length; i++)
                {
                    p += 4; // TrackID
                    var sourceId = ReadU32(data, ref p);
                    if (sourceId != 0)
                    {
                        firstSources.Add(sourceId);
                    }
                    p += 36;
                }
                bank.MusicTracks[id] = firstSources.ToArray();
                break;
            }
            default:
                break;
        }
    }

    /// <summary>跳过 AkPropBundle / AkRtpcBundle / children count / automation / positioning 通用前缀（仅用于 Container 节点）。</summary>
    private static void SkipBaseParams(ReadOnlySpan<byte> data, ref int p, int version)
    {
        // Advances p without keeping any values. Widths and presence depend on version thresholds
        // and on flag bits read along the way. If p ends past the payload, ReadU32List returns an
        // empty child list; a count read past the end throws instead.
        p += 1;
        var paramCount = ReadU8(data, ref p);
        if (paramCount > 0)
        {
            // Entries are 7 bytes up to version 145 and 6 after, plus one byte; for example, 3
            // entries at version 145 skip 1 + 21 = 22.
            p += 1 + paramCount * (version <= 145 ? 7 : 6);
        }
        if (version > 136)
        {
            p += 1;
            var fxCount = ReadU8(data, ref p);
            if (fxCount > 0)
            {
                p += 6 * fxCount;
            }
        }
        if ((version > 89) && (version <= 145))
        {
            p += 1;
        }
        p += 8;
        p += (version <= 89) ? 2 : 1;
        var curveCount = ReadU8(data, ref p);
        p += 5 * curveCount;
        var automationCount = ReadU8(data, ref p);
        p += 9 * automationCount;
        var positioningBits = ReadU8(data, ref p);
        // Bits 0 and 1 together add one byte; a nonzero value in bits 5–6 adds a block with two
        // counted arrays.
        var hasPositioning = (positioningBits & 0x01) != 0;
        var hasDedicatedAux = (positioningBits & 0x02) != 0;
        var hasAux = ((positioningBits >> 5) & 0x03) != 0;
        if (hasPositioning && hasDedicatedAux)
        {
            p += 1;
        }
        if (hasAux)
        {
            p += 5;
            var c = ReadU32(data, ref p);
            p += (int)c * 16;
            var d = ReadU32(data, ref p);
            // Entries in this second array are 16 bytes up to version 89 and 20 after.
            p += (int)d * (version <= 89 ? 16 : 20);
        }
        var hdrBits = ReadU8(data, ref p);
        // Bit 3 of this byte adds 16 bytes.
        if (((hdrBits >> 3) & 0x01) != 0)
        {
            p += 16;
        }
        if (version > 135)
        {
            p += 4;
        }
        p += 6;
        var final3 = ReadU8(data, ref p);
        p += 3 * final3;
        var numParams = ReadU8(data, ref p);
        // Each item is 5 bytes and a count, then 8 bytes per counted element.
        for (var i = 0; i < numParams; i++)
        {
            p += 5;
            var n = ReadU8(data, ref p);
            p += 8 * n;
        }
        var numRanges = ReadU16(data, ref p);
        // Each range is 13 or 12 fixed bytes depending on version, then a uint16 count, then 12
        // bytes per counted element.
        var rangeStepSize = version <= 89 ? 13 : 12;
        for (var i = 0; i < numRanges; i++)
        {
            p += rangeStepSize;
            var intc = ReadU16(data, ref p);
            p += 12 * intc;
        }
    }

    private static byte ReadU8(ReadOnlySpan<byte> d, ref int p) => d[p++];
    private static ushort ReadU16(ReadOnlySpan<byte> d, ref int p)
    {
        var v = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(p, 2));
        p += 2;
        return v;
    }
    private static uint ReadU32(ReadOnlySpan<byte> d, ref int p)
    {
        var v = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(p, 4));
        p += 4;
        return v;
    }

    /// <summary>
    /// Reads a uint32 count, then that many uint32 IDs; for example, count 3 needs 12 more bytes.
    /// If the count is 0, above 50,000 or would overrun, it returns an empty array with p left just
    /// after the count.
    /// </summary>
    private static uint[] ReadU32List(ReadOnlySpan<byte> d, ref int p)
    {
        if (p + 4 > d.Length)
        {
            return [];
        }
        var count = ReadU32(d, ref p);
        if (count == 0 || count > 50_000 || p + count * 4 > d.Length)
        {
            return [];
        }
        var arr = new uint[(int)count];
        for (uint i = 0; i < count; i++)
        {
            arr[(int)i] = ReadU32(d, ref p);
        }
        return arr;
    }
}

/// <summary>zstd 解码 helper（ZstdSharp）。</summary>
public static class ZstdHelper
{
    /// <summary>
    /// With a positive expectedSize, decodes in one call into a buffer of that size and trims it if
    /// fewer bytes were written. Any exception on that path falls back to streaming, which grows
    /// the output as needed. A zero or negative expectedSize goes straight to streaming.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> compressed, int expectedSize = 0)
    {
        // 优先按 expectedSize 一次性解码（最快路径）
        if (expectedSize > 0)
        {
            try
            {
                using var dec = new ZstdSharp.Decompressor();
                var dest = new byte[expectedSize];
                var written = dec.Unwrap(compressed, dest);
                return written == expectedSize ? dest : dest[..written];
            }
            catch
            {
                // 回退到流式解码
            }
        }
        // The span is copied into a read-only MemoryStream because a span cannot back a Stream.
        using var src = new MemoryStream(compressed.ToArray(), writable: false);
        using var ds = new ZstdSharp.DecompressionStream(src);
        using var dst = new MemoryStream();
        ds.CopyTo(dst);
        return dst.ToArray();
    }

    /// <summary>
    /// Compares only the four leading magic bytes; the rest of the frame is not validated.
    /// </summary>
    public static bool IsZstdFrame(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && bytes[0] == 0x28 && bytes[1] == 0xB5 && bytes[2] == 0x2F && bytes[3] == 0xFD;
}

/// <summary>容器中的一条 WEM 流；Offset 为容器缓冲内的绝对位置。</summary>
public sealed record WwiseStreamEntry(int Index, uint WemId, int Offset, int Length, int FormatTag, string? Name)
{
    /// <summary>
    /// Unnamed entries, which include every BNK stream, are named after their WEM ID.
    /// </summary>
    public string FileName => Name ?? $"{WemId}.wem";

    /// <summary>
    /// Maps known wFormatTag values to codec names. 0 means ReadFormatTag found no fmt chunk, and
    /// any other value is shown as four hex digits, e.g. 4660 gives "0x1234".
    /// </summary>
    public string CodecName => FormatTag switch
    {
        0x0001 or 0xFFFE => "PCM",
        0x0002 => "ADPCM",
        0xFFFF => "Vorbis",
        0x3040 or 0x3041 => "Opus",
        0x0166 => "XMA2",
        0 => "unknown",
        _ => $"0x{FormatTag:X4}",
    };
}
