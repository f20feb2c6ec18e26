/*
 * These xUnit tests run the core services on bytes built in memory. They cover hash tables loaded
 * first from text files and then from the binary index those files leave behind, and property bin
 * parsing and rendering. They also cover texture decoding with PNG encoding, model export to GLB
 * and OBJ, sound-bank parsing with event mapping, and SRT formatting. Tests that touch disk do so
 * inside a TempDir scoped by using. The only state shared between tests is static byte arrays that
 * a class builds once.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using RuneterraVault.Core.LoL;
using RuneterraVault.Core.Services;

namespace RuneterraVault.Core.Tests;

public class HashTableTests
{
    [Fact]
    public void TextTablesBuildABinaryIndexThatLoadsBackAlone()
    {
        using var dir = new TempDir();
        var settings = new AppSettingsStore(dir.Path);
        // File.WriteAllText does not create folders, so the hash directory has to exist before the
        // tables are written.
        Directory.CreateDirectory(settings.HashDirectory);
        string path = "data/characters/ahri/skins/skin0.bin";
        // Three lines go into the numbered game table: a valid hash and path pair, a line whose
        // first token is not hex, and a blank line. Only the first is indexed, which is why
        // WadPathCount is expected to be 1.
        File.WriteAllText(Path.Combine(settings.HashDirectory, "hashes.game.txt.0"),
            $"{PathHashing.ToHex(PathHashing.HashWadPath(path))} {path}\nnot-a-hash ignored\n\n");
        // The hex key 0000abcd is the value 0xabcd, so FormatBinField(0xabcd) below resolves it to
        // the field name.
        File.WriteAllText(Path.Combine(settings.HashDirectory, "hashes.binfields.txt"), "0000abcd skinMeshProperties\n");
        using var api = new VaultApiClient(settings);
        var service = new HashTableService(settings, api);

        // This first load reads the text tables. The second load further down only works if this
        // one also wrote the binary index beside them.
        var first = service.LoadBestAvailable();
        Assert.Equal(path, first.GetWadPath(PathHashing.HashWadPath(path)));
        Assert.Equal(1, first.WadPathCount);
        Assert.Equal("skinMeshProperties", first.FormatBinField(0xabcd));
        // A hash with no name is printed as 0x followed by eight zero-padded hex digits.
        Assert.Equal("0x00001234", first.FormatBinField(0x1234));

        // With the text tables gone, only the binary index can answer.
        File.Delete(Path.Combine(settings.HashDirectory, "hashes.game.txt.0"));
        File.Delete(Path.Combine(settings.HashDirectory, "hashes.binfields.txt"));
        var second = service.LoadBestAvailable();
        Assert.Equal(path, second.GetWadPath(PathHashing.HashWadPath(path)));
        // GetBinField is checked here, rather than FormatBinField, so the name has to come from
        // the index and not from the hex fallback.
        Assert.Equal("skinMeshProperties", second.GetBinField(0xabcd));
    }
}

public class PropertyBinTests
{
    /// <summary>
    /// One skin bin is shared by both tests that parse it. The texture link 0xfeed comes back as a
    /// texture hash, and as a link value that the name table resolves.
    /// </summary>
    private static readonly byte[] SkinBin = BinBuilder.Skin("ahri", "assets/characters/ahri/skins/base/ahri.skn",
        "assets/characters/ahri/skins/base/ahri_base_tx_cm.tex",
        ["assets/sounds/wwise2016/vo/en_us/characters/ahri/skins/base/ahri_base_vo_events.bnk"],
        ["Play_vo_Ahri_Taunt", "Play_vo_Ahri_Joke"], textureLink: 0xfeedUL);

    [Fact]
    public void ExtractSkinMetadataFindsMeshTexturesAndBankUnits()
    {
        var meta = PropertyBinDocument.Parse(SkinBin).ExtractSkinMetadata();

        // The builder is given only the .skn path. The expected skeleton path is that same path
        // with .skl in place of .skn.
        Assert.Equal("assets/characters/ahri/skins/base/ahri.skl", meta.SkeletonPath);
        Assert.Equal("assets/characters/ahri/skins/base/ahri.skn", meta.SimpleSkinPath);
        Assert.Equal(["assets/characters/ahri/skins/base/ahri_base_tx_cm.tex"], meta.TexturePaths);
        Assert.Equal([0xfeedUL], meta.TextureHashes);
        // One bank path and two event names go in, so exactly one bank unit with both events and
        // one bank path is expected.
        var unit = Assert.Single(meta.BankUnits);
        Assert.Equal("ahri_Base_VO", unit.Category);
        Assert.Equal("true", unit.VoiceOver);
        Assert.Equal(["Play_vo_Ahri_Taunt", "Play_vo_Ahri_Joke"], unit.Events);
        Assert.Single(unit.BankPaths);
    }

    [Fact]
    public void RitobinTextUsesNamesAndStopsAtTheLineLimit()
    {
        // The five dictionaries are given by position. The first resolves the 0xfeed link value to
        // a path, the third names the HashSimpleSkin field, and the fourth names the class whose
        // ELF hash LeagueToolkitTests checks as 0x09828CA3.
        var names = new NameTable(new() { [0xfeed] = "assets/ahri.tex" }, new(),
            new() { [PropertyBinDocument.HashSimpleSkin] = "simpleSkin" }, new() { [0x9828CA3] = "SkinCharacterDataProperties" }, new());
        var doc = PropertyBinDocument.Parse(SkinBin);

        var text = doc.ToRitobinText(names);
        Assert.StartsWith("#PROP_text (version 3, PROP)", text);
        // The entry key has no name, so it stays hex, while its class hash is replaced by the
        // class name.
        Assert.Contains("\"0x00004444\" = SkinCharacterDataProperties {", text);
        Assert.Contains("simpleSkin: string = \"assets/characters/ahri/skins/base/ahri.skn\"", text);
        // The field hash 0x00005555 has no name and prints as hex, but its link value is still
        // resolved through the first dictionary.
        Assert.Contains("0x00005555: link = \"assets/ahri.tex\"", text);
        // A full render contains no truncation marker.
        Assert.DoesNotContain("输出已截断", text);

        // With maxLines 3 the text stops after three lines and ends with a marker that repeats the
        // limit, so the link field further down never appears.
        var cut = doc.ToRitobinText(names, maxLines: 3);
        Assert.EndsWith("# ... 输出已截断至 3 行" + Environment.NewLine, cut);
        Assert.DoesNotContain("link =", cut);
    }

    [Fact]
    public void NonPropSignatureIsRejected()
    {
        // Eight ASCII bytes without the PROP signature are refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PropertyBinDocument.Parse(Encoding.ASCII.GetBytes("JUNK0000")));
    }
}

public class TextureTests
{
    [Fact]
    public void DdsDecodesToRgbaAndEncodesToAPngOfTheSamePixels()
    {
        // A 4x4 BC1 block of pure red, wrapped as DDS by the TEX stand-in.
        var dds = TextureService.UnwrapTexToDds(AssetBuilder.Tex(4, 4, 10, false, AssetBuilder.Bc1Block(0xF800)));
        // The extension is passed with a leading dot and in capitals, and it still selects the DDS
        // decoder.
        var tex = TextureService.Decode(dds, ".DDS");
        Assert.Equal((4, 4), (tex.Width, tex.Height));
        // 4x4 pixels give 64 RGBA bytes, which is 16 chunks, and each chunk must be opaque red.
        Assert.All(tex.Rgba.Chunk(4), px => Assert.Equal(new byte[] { 255, 0, 0, 255 }, px));

        var png = PngWriter.EncodeRgbaToPngBytes(tex.Width, tex.Height, tex.Rgba);
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png[..8]);
        // The first chunk starts after the 8-byte signature. Its 4-byte length comes first, so its
        // type sits at bytes 12 to 16 and the width starts at 16.
        Assert.Equal(Bytes.Ascii("IHDR"), png[12..16]);
        Assert.Equal(4, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        // Offset 33 is 8 signature + 4 length + 4 type + 13 IHDR data + 4 CRC. The test therefore
        // expects IDAT to follow IHDR directly.
        int idatLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        Assert.Equal(Bytes.Ascii("IDAT"), png[37..41]);
        // The IDAT data starts at 41, which is 33 plus its own 4-byte length and 4-byte type, and
        // it is read as one zlib stream.
        using var z = new ZLibStream(new MemoryStream(png, 41, idatLength), CompressionMode.Decompress);
        var rows = new MemoryStream();
        z.CopyTo(rows);
        // Each row is 4 pixels times 4 bytes = 16 bytes, and PNG puts a filter byte of 0 in front
        // of each row. That gives 4 rows of 17 bytes, 68 bytes in all.
        var expected = tex.Rgba.Chunk(16).SelectMany(row => new byte[] { 0 }.Concat(row)).ToArray();
        Assert.Equal(expected, rows.ToArray());
        // The last 8 bytes are the IEND type and its CRC, and ^8..^4 picks the type.
        Assert.Equal(Bytes.Ascii("IEND"), png[^8..^4]);
    }

    [Fact]
    public void UnknownTextureFormatIsRefused()
    {
        // An extension the decoder does not handle is refused with NotSupportedException, not
        // InvalidDataException.
        Assert.Throws<NotSupportedException>(() => TextureService.Decode([1, 2, 3, 4], "png"));
    }
}

public class ModelExportTests
{
    /// <summary>
    /// The body has three vertices (nine floats) and the tail has four (twelve floats), seven in
    /// all. The tail's indices 3 to 6 count from the start of the whole mesh.
    /// </summary>
    private static DecodedModel TwoParts() => ModelService.Decode(AssetBuilder.SknV4(
        ("body", [0, 0, 0, 10, 0, 0, 0, 20, 0], [0, 1, 2]),
        ("tail", [0, 0, 5, 10, 0, 5, 0, 20, 5, 5, 5, 5], [3, 4, 5, 4, 5, 6])), "skn");

    [Fact]
    public void GlbHasAValidHeaderChunksAndOneIndexAccessorPerPart()
    {
        using var dir = new TempDir();
        var path = dir["out/model.glb"];
        // The five texture bytes are never checked as a PNG. Only the declared mime type of the
        // embedded image is asserted.
        ModelService.ExportGlb(TwoParts(), path, pngTextureBytes: [1, 2, 3, 4, 5]);

        var glb = File.ReadAllBytes(path);
        // The GLB header holds the magic, container version 2 and the total file length, each as a
        // little-endian uint32.
        Assert.Equal(0x46546C67u, BitConverter.ToUInt32(glb, 0));
        Assert.Equal(2u, BitConverter.ToUInt32(glb, 4));
        Assert.Equal((uint)glb.Length, BitConverter.ToUInt32(glb, 8));
        int jsonLength = BitConverter.ToInt32(glb, 12);
        // GLB chunks are padded to 4 bytes, so the JSON length must be a multiple of four.
        Assert.Equal(0, jsonLength % 4);
        Assert.Equal(0x4E4F534Au, BitConverter.ToUInt32(glb, 16));
        // The BIN chunk header follows the 12-byte file header, the 8-byte JSON chunk header and
        // the JSON data.
        int binLength = BitConverter.ToInt32(glb, 20 + jsonLength);
        // 12 + 8 + JSON + 8 + BIN accounts for every byte, so there are exactly two chunks and
        // nothing trails them.
        Assert.Equal(glb.Length, 28 + jsonLength + binLength);

        using var json = JsonDocument.Parse(glb.AsMemory(20, jsonLength));
        var root = json.RootElement;
        Assert.Equal(binLength, root.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32());
        var primitives = root.GetProperty("meshes")[0].GetProperty("primitives");
        Assert.Equal(2, primitives.GetArrayLength());
        Assert.Equal("image/png", root.GetProperty("images")[0].GetProperty("mimeType").GetString());
        // The second part's indices are read back from the binary chunk: local 0,1,2,1,2,3.
        var accessor = root.GetProperty("accessors")[primitives[1].GetProperty("indices").GetInt32()];
        var view = root.GetProperty("bufferViews")[accessor.GetProperty("bufferView").GetInt32()];
        // A buffer view's byteOffset counts from the start of the BIN data, which begins at 28 +
        // jsonLength. An accessor offset of zero is assumed here.
        int start = 28 + jsonLength + view.GetProperty("byteOffset").GetInt32();
        var indices = Enumerable.Range(0, 6).Select(i => BitConverter.ToUInt32(glb, start + 4 * i));
        // The tail's global indices 3,4,5,4,5,6, minus its first vertex 3, give the local
        // 0,1,2,1,2,3.
        Assert.Equal([0u, 1, 2, 1, 2, 3], indices);
    }

    [Fact]
    public void ObjShiftsEachPartsFacesByTheVerticesBeforeIt()
    {
        using var dir = new TempDir();
        var path = dir["model.obj"];
        // Besides model.obj, ExportObj writes model.mtl next to it, which names the texture file
        // it was given.
        ModelService.ExportObj(TwoParts(), path, "model.png");

        var lines = File.ReadAllLines(path);
        Assert.Contains("mtllib model.mtl", lines);
        Assert.Contains("map_Kd model.png", File.ReadAllText(dir["model.mtl"]));
        // The body's 3 vertices plus the tail's 4 give 7 vertex lines.
        Assert.Equal(7, lines.Count(l => l.StartsWith("v ")));
        var faces = lines.Where(l => l.StartsWith("f ")).ToList();
        // OBJ indices are 1-based and global, with one number reused for v, vt and vn. The body's
        // 0,1,2 become 1,2,3. The tail's local 0..3 are shifted past the 3 body vertices plus 1,
        // so 0,1,2 becomes 4,5,6 and 1,2,3 becomes 5,6,7.
        Assert.Equal(["f 1/1/1 2/2/2 3/3/3", "f 4/4/4 5/5/5 6/6/6", "f 5/5/5 6/6/6 7/7/7"], faces);
        Assert.Contains("vt 0 1", lines);
    }
}

public class WwiseTests
{
    /// <summary>
    /// Vo1 uses the builder's default format tag and is reported as PCM. Vo2 uses tag 0xFFFF and is
    /// reported as Vorbis.
    /// </summary>
    private static readonly byte[] Vo1 = WwiseBuilder.Wem([1, 2, 3]);
    private static readonly byte[] Vo2 = WwiseBuilder.Wem([4, 5], formatTag: 0xFFFF);

    [Fact]
    public void WpkAndBnkStreamsAreFoundAndCut()
    {
        var wpk = WwiseContainer.Parse(WwiseBuilder.Wpk((111, Vo1), (222, Vo2)));
        Assert.Equal("wpk", wpk.ContainerFormat);
        Assert.Equal([111u, 222u], wpk.Streams.Select(s => s.WemId));
        Assert.Equal(["PCM", "Vorbis"], wpk.Streams.Select(s => s.CodecName));
        Assert.Equal("111.wem", wpk.Streams[0].FileName);
        // ExtractStreamBytes returns exactly the bytes that were embedded for the stream.
        Assert.Equal(Vo2, wpk.ExtractStreamBytes(wpk.Streams[1]));

        var bnk = WwiseContainer.Parse(WwiseBuilder.Bnk([], (333, Vo1)));
        // The bank version 145 and bank id 77 are the values WwiseBuilder.Bnk writes, since the
        // call passes neither.
        Assert.Equal(("bnk", 145u, 77u), (bnk.ContainerFormat, bnk.BankVersion, bnk.BankId));
        var stream = Assert.Single(bnk.Streams);
        Assert.Equal("333.wem", stream.FileName);
        Assert.Equal(Vo1, bnk.ExtractStreamBytes(stream));

        // A copy of the stream record whose Length runs past the data throws
        // ArgumentOutOfRangeException instead of returning a short read.
        Assert.Throws<ArgumentOutOfRangeException>(() => bnk.ExtractStreamBytes(stream with { Length = 1_000_000 }));
        Assert.Throws<InvalidDataException>(() => WwiseContainer.Parse(Bytes.Ascii("NOTABANK....")));
    }

    [Fact]
    public void EventsMapBackToTheirWemsAndGroups()
    {
        var events = WwiseHircParser.ParseBnk(WwiseBuilder.Bnk([("Play_vo_Ahri_Joke", 111), ("Play_vo_Ahri_Taunt", 111), ("Play_vo_Ahri_Move", 222)]));
        // Play_vo_Ahri_Missing has no entry in the parsed bank, so it reaches no wem and the map
        // keeps only two keys.
        var reverse = VoiceEventMapper.BuildReverseEventMap(["Play_vo_Ahri_Joke", "Play_vo_Ahri_Taunt", "Play_vo_Ahri_Move", "Play_vo_Ahri_Missing"], [events]);

        // Order() is used because the order of events under one wem is not asserted.
        Assert.Equal(["Play_vo_Ahri_Joke", "Play_vo_Ahri_Taunt"], reverse[111].Order());
        Assert.Equal(["Play_vo_Ahri_Move"], reverse[222]);
        Assert.Equal(2, reverse.Count);
        Assert.Equal("Joke", VoiceEventMapper.ClassifySemanticGroup(reverse[111].ToList()));
        Assert.Equal("Move", VoiceEventMapper.ClassifySemanticGroup(["Play_vo_Ahri_Move"]));
        Assert.Equal("Attack", VoiceEventMapper.ClassifySemanticGroup(["Play_vo_Ahri_BasicAttack"]));
        // An empty event list gets its own group, Unmapped, which is kept apart from Other. Other
        // is returned for the Idle name, which fits none of the checked groups.
        Assert.Equal("Unmapped", VoiceEventMapper.ClassifySemanticGroup([]));
        Assert.Equal("Other", VoiceEventMapper.ClassifySemanticGroup(["Play_vo_Ahri_Idle"]));
    }
}

public class SrtTests
{
    [Fact]
    public void SegmentsBecomeNumberedCuesAndTextAloneBecomesOne()
    {
        // 0.5 s becomes 00:00:00,500. 3725.5 s is 1 h 2 min 5.5 s, which becomes 01:02:05,500. The
        // start of -1 comes out as zero. Cues are numbered from 1 and separated by blank lines,
        // and CRLF is folded to LF before comparing.
        var srt = FasterWhisperService.FormatSrt([new TranscriptSegment { Start = 0.5, End = 3725.5, Text = "hi" }, new TranscriptSegment { Start = -1, End = 1, Text = "yo" }]);
        Assert.Equal("1\n00:00:00,500 --> 01:02:05,500\nhi\n\n2\n00:00:00,000 --> 00:00:01,000\nyo\n\n", srt.Replace("\r\n", "\n"));

        // With no segments, the text becomes one cue. Even with 0.2 as the third argument, the cue
        // ends at 00:00:01,000.
        Assert.Equal("1\n00:00:00,000 --> 00:00:01,000\nwhole\n\n", FasterWhisperService.FormatSrt([], "whole", 0.2).Replace("\r\n", "\n"));
        // Text that is only whitespace yields an empty string and no cue.
        Assert.Equal("", FasterWhisperService.FormatSrt([], " "));
    }
}
