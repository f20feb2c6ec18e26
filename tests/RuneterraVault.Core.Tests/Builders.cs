/*
 * Builds in memory the binary inputs that the Core parsers read: WAD archives, PROP bin documents,
 * Wwise WEM, WPK and BNK containers, TEX textures and SKN, SCB and SKL models, plus a throwaway
 * folder and a synchronous progress sink. Every builder joins its parts with Bytes.Cat and
 * computes lengths and offsets from parts it has already built, so a header is always written
 * after the data it points at has been measured. Values are written in BitConverter's byte order.
 * Zeroed fields and constant values are written exactly as shown, and the parsers under test must
 * accept them as they stand.
 */
using System.IO.Compression;
using System.Text;
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Core.Tests;

/// <summary>A temporary folder, removed on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// The folder is created when the instance is constructed, under the system temp folder with
    /// the prefix rv-test-.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("rv-test-").FullName;
    /// <summary>
    /// The indexer only joins paths and creates no folder; Write is the member that creates the
    /// missing parent folders.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative);
    public string Write(string relative, byte[] bytes)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this[relative])!);
        File.WriteAllBytes(this[relative], bytes);
        return this[relative];
    }
    /// <summary>
    /// The delete is recursive, so everything written below Path goes with it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Records progress synchronously, unlike Progress&lt;T&gt;.</summary>
public sealed class SyncProgress(List<string> messages) : IProgress<string>
{
    /// <summary>
    /// The message is appended on the caller's thread before Report returns, so the list is
    /// complete as soon as the reporting call finishes.
    /// </summary>
    public void Report(string value) => messages.Add(value);
}

/// <summary>Little-endian byte building.</summary>
public static class Bytes
{
    public static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    /// <summary>
    /// The int is cut to 16 bits, so 70000 is written as 4464; U32 and I32 write the same 4 bytes
    /// for values that fit in both.
    /// </summary>
    public static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
    public static byte[] U32(uint v) => BitConverter.GetBytes(v);
    public static byte[] I32(int v) => BitConverter.GetBytes(v);
    public static byte[] F32(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();
    public static byte[] Ascii(string s, int size = 0)
    {
        var b = Encoding.ASCII.GetBytes(s);
        // Pads with zero bytes up to size; size 0 means no padding. Size must be at least the
        // string's byte length: Ascii("crate", 128) gives 5 letters followed by 123 zeros.
        return size == 0 ? b : b.Concat(new byte[size - b.Length]).ToArray();
    }
}

/// <summary>WAD v3 archives.</summary>
public static class WadBuilder
{
    public static byte[] Build(params (ulong Hash, byte[] Data, WadStorageType Type)[] entries)
    {
        var stored = entries.Select(e => Store(e.Data, e.Type)).ToList();
        // The header is 272 bytes ("RW", version bytes 3 and 4, 264 zeros, a u32 count) and each
        // table entry is 32 bytes, so with two entries the first data starts at 336.
        int offset = 272 + 32 * entries.Length;
        var header = Bytes.Cat(Bytes.Ascii("RW"), [3, 4], new byte[264], Bytes.U32((uint)entries.Length));
        var toc = new List<byte>();
        for (int i = 0; i < entries.Length; i++)
        {
            toc.AddRange(BitConverter.GetBytes(entries[i].Hash));
            toc.AddRange(Bytes.U32((uint)offset));
            toc.AddRange(Bytes.U32((uint)stored[i].Length));
            toc.AddRange(Bytes.U32((uint)entries[i].Data.Length));
            // The type byte also carries 0x20 when the entry is ZstdChunked.
            toc.Add((byte)((byte)entries[i].Type | (entries[i].Type == WadStorageType.ZstdChunked ? 0x20 : 0)));
            toc.AddRange(new byte[11]);
            // Offsets advance by the stored (compressed) length, while the raw length is recorded
            // separately in the same entry.
            offset += stored[i].Length;
        }
        return Bytes.Cat(header, toc.ToArray(), stored.SelectMany(s => s).ToArray());
    }

    public static byte[] Build(params (string Path, byte[] Data)[] entries) =>
        Build(entries.Select(e => (PathHashing.HashWadPath(e.Path), e.Data, WadStorageType.Zstd)).ToArray());

    private static byte[] Store(byte[] data, WadStorageType type)
    {
        using var zstd = new ZstdSharp.Compressor();
        switch (type)
        {
            case WadStorageType.GZip:
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps ms usable, and the GZip stream is disposed first so its
                    // final block is flushed before ToArray.
                    using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true)) gz.Write(data);
                    return ms.ToArray();
                }
            case WadStorageType.Zstd:
                return zstd.Wrap(data).ToArray();
            case WadStorageType.ZstdChunked:
                int half = data.Length / 2;
                // The data is stored as two independent zstd frames written back to back; an odd
                // length puts the extra byte in the second half, so 5 bytes split into 2 and 3.
                return Bytes.Cat(zstd.Wrap(data.AsSpan(0, half)).ToArray(), zstd.Wrap(data.AsSpan(half)).ToArray());
            default:
                // Any other storage type is written raw.
                return data;
        }
    }
}

/// <summary>Property BIN documents (PROP v3).</summary>
public static class BinBuilder
{
    public static byte[] Str(string s)
    {
        var b = Encoding.UTF8.GetBytes(s);
        // The u16 prefix counts UTF-8 bytes, not characters.
        return Bytes.Cat(Bytes.U16(b.Length), b);
    }

    public static byte[] Prop(uint name, BinPropKind kind, byte[] value) => Bytes.Cat(Bytes.U32(name), [(byte)kind], value);

    public static byte[] Struct(uint classHash, params byte[][] props)
    {
        // The size field counts the u16 property count plus the properties, but not the class hash
        // or the size field itself.
        var body = Bytes.Cat([Bytes.U16(props.Length), .. props]);
        return Bytes.Cat(Bytes.U32(classHash), Bytes.U32((uint)body.Length), body);
    }

    public static byte[] List(BinPropKind itemKind, params byte[][] items)
    {
        var body = Bytes.Cat([Bytes.U32((uint)items.Length), .. items]);
        // Layout: item kind byte, u32 size, then a u32 item count and the items; the size covers
        // the count and the items.
        return Bytes.Cat([(byte)itemKind], Bytes.U32((uint)body.Length), body);
    }

    public static byte[] Document(uint classHash, uint pathHash, params byte[][] props)
    {
        var entry = Bytes.Cat([Bytes.U32(pathHash), Bytes.U16(props.Length), .. props]);
        // After "PROP" and version 3 come the values 0 and 1, then the class hash, size and body
        // of a single entry; the body is the path hash, a u16 property count and the properties.
        return Bytes.Cat(Bytes.Ascii("PROP"), Bytes.U32(3), Bytes.U32(0), Bytes.U32(1), Bytes.U32(classHash),
            Bytes.U32((uint)entry.Length), entry);
    }

    /// <summary>A skin bin with mesh properties and one bank unit.</summary>
    public static byte[] Skin(string champion, string skn, string texture, string[] bankPaths, string[] events, ulong textureLink = 0)
    {
        // The skeleton path is derived from the champion name: "ahri" gives
        // assets/characters/ahri/skins/base/ahri.skl.
        var mesh = Struct(0x1111,
            Prop(PropertyBinDocument.HashSkeleton, BinPropKind.String, Str($"assets/characters/{champion}/skins/base/{champion}.skl")),
            Prop(PropertyBinDocument.HashSimpleSkin, BinPropKind.String, Str(skn)),
            Prop(PropertyBinDocument.HashTexture, BinPropKind.String, Str(texture)));
        // One bank unit carries the name "{champion}_Base_VO", the bank paths and event names as
        // string lists, and VoiceOver as the string "true".
        var unit = Struct(0x2222,
            Prop(PropertyBinDocument.HashName, BinPropKind.String, Str($"{champion}_Base_VO")),
            Prop(PropertyBinDocument.HashBankPath, BinPropKind.Container, List(BinPropKind.String, bankPaths.Select(Str).ToArray())),
            Prop(PropertyBinDocument.HashEvents, BinPropKind.Container, List(BinPropKind.String, events.Select(Str).ToArray())),
            Prop(PropertyBinDocument.HashVoiceOver, BinPropKind.String, Str("true")));
        var audio = Struct(0x3333, Prop(PropertyBinDocument.HashBankUnits, BinPropKind.Container, List(BinPropKind.Embedded, unit)));
        // The extra 0x5555 property writes textureLink as a raw 8-byte chunk link, which is 0 when
        // the argument is omitted.
        return Document(0x9828CA3, 0x4444,
            Prop(PropertyBinDocument.HashSkinMeshProperties, BinPropKind.Embedded, mesh),
            Prop(PropertyBinDocument.HashSkinAudioProperties, BinPropKind.Embedded, audio),
            Prop(0x5555, BinPropKind.WadChunkLink, BitConverter.GetBytes(textureLink)));
    }
}

/// <summary>Wwise WEM, WPK and BNK containers.</summary>
public static class WwiseBuilder
{
    public static byte[] Wem(short[] samples, int formatTag = 0xFFFE, int rate = 24000)
    {
        var data = samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray();
        // The fmt body is 24 bytes: tag, mono, rate, byte rate (rate × 2), block align 2, 16 bits,
        // then 8 zero bytes.
        var fmt = Bytes.Cat(Bytes.U16(formatTag), Bytes.U16(1), Bytes.U32((uint)rate), Bytes.U32((uint)rate * 2), Bytes.U16(2), Bytes.U16(16), new byte[8]);
        var body = Bytes.Cat(Bytes.Ascii("WAVE"), Bytes.Ascii("fmt "), Bytes.U32((uint)fmt.Length), fmt, Bytes.Ascii("data"), Bytes.U32((uint)data.Length), data);
        // The RIFF size counts everything from "WAVE" onward; six samples give a 56-byte body and
        // a 64-byte file.
        return Bytes.Cat(Bytes.Ascii("RIFF"), Bytes.U32((uint)body.Length), body);
    }

    public static byte[] Wpk(params (uint WemId, byte[] Wem)[] files)
    {
        // Names are UTF-16, so "111.wem" takes 14 bytes, and the descriptor stores its length in
        // characters (7).
        var names = files.Select(f => Encoding.Unicode.GetBytes($"{f.WemId}.wem")).ToArray();
        int descriptorStart = 12 + 4 * files.Length;
        var descriptors = new List<byte[]>();
        // The 12-byte header is followed by one 4-byte offset per file, and each descriptor is 12
        // bytes plus its name. For Package's two files, descriptors start at 20 and data at 72.
        int dataOffset = descriptorStart + names.Sum(n => 12 + n.Length);
        for (int i = 0; i < files.Length; i++)
        {
            descriptors.Add(Bytes.Cat(Bytes.I32(dataOffset), Bytes.I32(files[i].Wem.Length), Bytes.I32(names[i].Length / 2), names[i]));
            dataOffset += files[i].Wem.Length;
        }
        var offsets = new List<byte[]>();
        int pos = descriptorStart;
        foreach (var d in descriptors)
        {
            // Each table slot points at its descriptor, and the descriptor in turn points at the
            // WEM data.
            offsets.Add(Bytes.I32(pos));
            pos += d.Length;
        }
        return Bytes.Cat([Bytes.Ascii("r3d2"), Bytes.U32(1), Bytes.I32(files.Length), .. offsets, .. descriptors, .. files.Select(f => f.Wem)]);
    }

    /// <summary>A bank whose HIRC routes each event (by name) through a play action to a sound of the given WEM id; optional embedded WEMs.</summary>
    public static byte[] Bnk(IEnumerable<(string Event, uint WemId)> routes, params (uint WemId, byte[] Wem)[] embedded)
    {
        var objects = new List<byte[]>();
        uint next = 1000;
        foreach (var (ev, wem) in routes)
        {
            // Ids start at 1000 and each route takes two in turn, so the first route gets action
            // 1000 and sound 1001, and the second gets 1002 and 1003.
            uint action = next++, sound = next++;
            // Type 2 is the sound object: its id, the constant 0x00040001, a zero byte, then the
            // target WEM id.
            objects.Add(Hirc(2, Bytes.Cat(Bytes.U32(sound), Bytes.U32(0x00040001), [0], Bytes.U32(wem))));
            // Type 3 is the play action: its id, the constant 0x0403, then the sound it plays.
            objects.Add(Hirc(3, Bytes.Cat(Bytes.U32(action), Bytes.U16(0x0403), Bytes.U32(sound))));
            // Type 4 is the event: its id is the hashed event name, followed by an action count of
            // 1 and the action id.
            objects.Add(Hirc(4, Bytes.Cat(Bytes.U32(PathHashing.HashWwiseEvent(ev)), [1], Bytes.U32(action))));
        }
        var sections = new List<byte[]> { Section("BKHD", Bytes.Cat(Bytes.U32(145), Bytes.U32(77), Bytes.U32(0))) };
        if (embedded.Length > 0)
        {
            var didx = new List<byte[]>();
            int offset = 0;
            foreach (var (id, wem) in embedded)
            {
                // DIDX offsets are relative to the start of DATA: the first WEM is at 0 and the
                // next one at the first WEM's length.
                didx.Add(Bytes.Cat(Bytes.U32(id), Bytes.I32(offset), Bytes.I32(wem.Length)));
                offset += wem.Length;
            }
            sections.Add(Section("DIDX", Bytes.Cat(didx.ToArray())));
            sections.Add(Section("DATA", Bytes.Cat(embedded.Select(e => e.Wem).ToArray())));
        }
        // HIRC is written last, with its object count first; DIDX and DATA appear only when WEMs
        // are embedded.
        sections.Add(Section("HIRC", Bytes.Cat([Bytes.U32((uint)objects.Count), .. objects])));
        return Bytes.Cat(sections.ToArray());
    }

    private static byte[] Hirc(byte type, byte[] body) => Bytes.Cat([type], Bytes.U32((uint)body.Length), body);
    /// <summary>
    /// Section lengths exclude the 4-byte tag and the length field itself.
    /// </summary>
    private static byte[] Section(string tag, byte[] body) => Bytes.Cat(Bytes.Ascii(tag), Bytes.I32(body.Length), body);
}

/// <summary>TEX textures and SKN / SCB / SKL models.</summary>
public static class AssetBuilder
{
    /// <summary>
    /// A BC1 block holds two 16-bit colours and 32 bits of 2-bit indices; with every index at zero,
    /// all 16 texels take the given colour.
    /// </summary>
    public static byte[] Bc1Block(ushort color) => Bytes.Cat(Bytes.U16(color), Bytes.U16(0), Bytes.U32(0));

    public static byte[] Tex(int width, int height, byte format, bool mipmaps, byte[] data) =>
        Bytes.Cat(Bytes.Ascii("TEX\0"), Bytes.U16(width), Bytes.U16(height), [1, format, 0, (byte)(mipmaps ? 1 : 0)], data);

    /// <summary>SKN v4, basic vertices; each submesh is (name, positions as xyz triples, global indices).</summary>
    public static byte[] SknV4(params (string Name, float[] Positions, int[] Indices)[] submeshes)
    {
        var table = new List<byte[]>();
        int firstVertex = 0, firstIndex = 0;
        foreach (var s in submeshes)
        {
            table.Add(Bytes.Cat(Bytes.Ascii(s.Name, 64), Bytes.U32((uint)firstVertex), Bytes.U32((uint)(s.Positions.Length / 3)),
                Bytes.U32((uint)firstIndex), Bytes.U32((uint)s.Indices.Length)));
            // Table entries carry running totals, so submeshes with 4 and then 3 vertices start at
            // vertices 0 and 4. Indices are global, so callers must already add these offsets.
            firstVertex += s.Positions.Length / 3;
            firstIndex += s.Indices.Length;
        }
        var indices = submeshes.SelectMany(s => s.Indices).SelectMany(i => Bytes.U16(i)).ToArray();
        var vertices = submeshes.SelectMany(s => s.Positions.Chunk(3)).SelectMany(p =>
            Bytes.Cat(Bytes.F32(p), [0, 1, 0, 0], Bytes.F32(1, 0, 0, 0), Bytes.F32(0, 1, 0), Bytes.F32(p[0] / 10, p[1] / 10))).ToArray();
        return Bytes.Cat([Bytes.U32(0x00112233), Bytes.U16(4), Bytes.U16(1), Bytes.U32((uint)submeshes.Length), .. table,
            Bytes.U32(0), Bytes.U32((uint)firstIndex), Bytes.U32((uint)firstVertex), Bytes.U32(52), Bytes.U32(0), new byte[40], indices, vertices]);
    }

    /// <summary>SCB 3.2 with one material per face.</summary>
    public static byte[] Scb(float[] positions, params (int A, int B, int C, string Material)[] faces)
    {
        // Each face is three u32 indices, a 64-byte material name and two float triples.
        var faceBytes = faces.Select(f => Bytes.Cat(Bytes.U32((uint)f.A), Bytes.U32((uint)f.B), Bytes.U32((uint)f.C),
            Bytes.Ascii(f.Material, 64), Bytes.F32(0, 1, 0), Bytes.F32(0, 0, 1))).ToArray();
        // The mesh name is always "crate"; positions go in as a flat xyz array, so the vertex
        // count is their length / 3.
        return Bytes.Cat([Bytes.Ascii("r3d2Mesh"), Bytes.U16(3), Bytes.U16(2), Bytes.Ascii("crate", 128),
            Bytes.U32((uint)(positions.Length / 3)), Bytes.U32((uint)faces.Length), Bytes.U32(0), new byte[24], Bytes.U32(0),
            Bytes.F32(positions), new byte[12], .. faceBytes]);
    }

    /// <summary>SKL (current layout) with the given joint names, two influences and a skeleton name.</summary>
    public static byte[] Skl(string name, params string[] joints)
    {
        // Joints take 100 bytes each from offset 64, followed by 4 influence bytes, then the joint
        // names and finally the skeleton name. With 3 joints, influences sit at 364 and the joint
        // names at 368.
        int jointsOffset = 64, influencesOffset = jointsOffset + 100 * joints.Length, namesOffset = influencesOffset + 4;
        var names = joints.Select(j => Bytes.Ascii(j + "\0")).ToArray();
        int nameOffset = namesOffset + names.Sum(n => n.Length);
        var jointBytes = new List<byte[]>();
        int namePos = namesOffset;
        for (int i = 0; i < joints.Length; i++)
        {
            int field = jointsOffset + i * 100 + 96;
            // The parent id i - 1 is cut to 16 bits, so the first joint's parent is written as
            // 0xFFFF. The last field sits at byte 96 of the joint and holds the name's offset
            // relative to that field.
            jointBytes.Add(Bytes.Cat(Bytes.U16(0), Bytes.U16(i), Bytes.U16(i - 1), Bytes.U16(0), Bytes.U32(0), new byte[84], Bytes.I32(namePos - field)));
            namePos += names[i].Length;
        }
        // These header fields add up to exactly 64 bytes, which is why jointsOffset is 64.
        // nameOffset points at the skeleton name that follows the joint names.
        return Bytes.Cat([Bytes.U32(0), Bytes.U32(0x22FD4FC3), Bytes.U32(0), Bytes.U16(0), Bytes.U16(joints.Length), Bytes.U32(2),
            Bytes.I32(jointsOffset), Bytes.I32(0), Bytes.I32(influencesOffset), Bytes.I32(nameOffset), Bytes.I32(0), Bytes.I32(0), new byte[20],
            .. jointBytes, Bytes.U16(0), Bytes.U16(1), .. names, Bytes.Ascii(name + "\0")]);
    }
}
