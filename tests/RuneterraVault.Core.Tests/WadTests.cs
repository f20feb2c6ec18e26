/*
 * These tests build WAD archives with WadBuilder in a temporary folder and check the archive
 * services. They cover champion discovery and archive scanning from several starting folders, and
 * skin listing in numeric order. They cover voice mapping that reads banks from a locale archive,
 * and extraction of every storage type with conversion and overwrite control. They also cover path
 * confinement under the output root, and refusal of non-WAD files and unknown hashes. Names builds
 * a NameTable holding only WAD paths, and Raw builds a one-entry archive keyed by a raw hash.
 */
using System.Text;
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Core.Tests;

public class WadTests
{
    /// <summary>
    /// Bank paths in the skin bin point at the en_us folder. The voice test rewrites this to zh_cn
    /// for the locale archive.
    /// </summary>
    private const string BankDir = "assets/sounds/wwise2016/vo/en_us/characters/ahri/skins/base/";

    private static NameTable Names(params string[] paths)
    {
        // Four of the five dictionaries stay empty, and only WAD paths are merged in.
        var table = new NameTable(new(), new(), new(), new(), new());
        table.MergeWadPaths(paths);
        return table;
    }

    private static byte[] Raw(ulong hash, byte[] data, WadStorageType type) => WadBuilder.Build((hash, data, type));

    [Fact]
    public void ScanFindsChampionsAndArchivesFromEachStartingFolder()
    {
        using var dir = new TempDir();
        var oneEntry = WadBuilder.Build(("data/a.txt", [1]));
        // The two locale archives fold into Ahri's entry, so four archives yield two champions.
        foreach (var name in new[] { "Ahri.wad.client", "Ahri.zh_CN.wad.client", "Ahri.en_US.wad.client", "Annie.wad.client" })
            dir.Write("Game/DATA/FINAL/Champions/" + name, oneEntry);
        dir.Write("Game/DATA/FINAL/Maps/Common.wad.client", WadBuilder.Build(("data/a.txt", [1]), ("data/b.txt", [2])));
        // An archive under Plugins is only scanned when includeClientPlugins is true.
        dir.Write("Plugins/rcp-fe-lol-skins/assets.wad", oneEntry);

        // The same results are expected whether the scan starts at the install root, at Game or at
        // Game/DATA.
        foreach (var start in new[] { dir.Path, dir["Game"], dir["Game/DATA"] })
        {
            var champions = ChampionCatalogService.DiscoverChampions(start);
            Assert.Equal(["Ahri", "Annie"], champions.Select(c => c.Alias));
            Assert.Equal("zh_CN / en_US", champions[0].LocaleBadge);
            Assert.EndsWith("Ahri.zh_CN.wad.client", champions[0].ZhCnWadPath);
            // A champion with no locale archive gets the Base badge.
            Assert.Equal("Base", champions[1].LocaleBadge);

            var wads = WadScanner.ScanWads(start, includeClientPlugins: false);
            // 5 is the four champion archives plus Common, with the plugin archive left out.
            Assert.Equal(5, wads.Count);
            var common = Assert.Single(wads, w => w.FileName == "Common.wad.client");
            Assert.Equal(Path.Combine("Game", "DATA", "FINAL", "Maps", "Common.wad.client"), common.RelativePath);
            Assert.Equal(2, common.EntryCount);

            var withPlugins = WadScanner.ScanWads(start, includeClientPlugins: true);
            Assert.Equal(Path.Combine("Plugins", "rcp-fe-lol-skins", "assets.wad"), Assert.Single(withPlugins.Except(wads)).RelativePath);
        }
        // 1536 bytes is 1.5 × 1024, so KB here means 1024 bytes.
        Assert.Equal("1.5 KB", WadSummaryItem.FormatBytes(1536));
    }

    [Fact]
    public void SkinsAreListedInNumericOrderWithTexturesFromTheNameTable()
    {
        using var dir = new TempDir();
        string tex = "assets/characters/ahri/skins/skin10/ahri_skin10_tx_cm.tex";
        // skin10 is written before skin2. Its texture link carries the hash of tex, which only
        // Names(tex) can turn back into a path.
        var wad = dir.Write("Game/DATA/FINAL/Champions/Ahri.wad.client", WadBuilder.Build(
            ("data/characters/ahri/skins/skin10.bin", BinBuilder.Skin("ahri", "s10.skn", "s10_loadscreen.dds", [], ["Play_vo_Ahri_Joke"], PathHashing.HashWadPath(tex))),
            ("data/characters/ahri/skins/skin2.bin", BinBuilder.Skin("ahri", "s2.skn", "s2.tex", [], []))));
        var champion = ChampionCatalogService.DiscoverChampions(dir.Path).Single();

        var skins = ChampionCatalogService.LoadChampionSkins(champion, Names(tex));

        // Numeric order puts 2 before 10, where plain string order would put skin10 first.
        Assert.Equal(["Skin 2", "Skin 10"], skins.Select(s => s.Label));
        Assert.Equal("data/characters/ahri/skins/skin10.bin", skins[1].BinPath);
        Assert.Equal("s10.skn", skins[1].SimpleSkinPath);
        // The direct texture path comes first, followed by the link hash resolved to a path.
        Assert.Equal(["s10_loadscreen.dds", tex], skins[1].TexturePaths);
        Assert.Equal((1, 1), (skins[1].BankUnitCount, skins[1].EventCount));
    }

    [Fact]
    public void VoiceMappingReadsBanksFromTheLocaleArchive()
    {
        using var dir = new TempDir();
        var skinBin = BinBuilder.Skin("ahri", "ahri.skn", "ahri.tex",
            [BankDir + "ahri_base_vo_events.bnk", BankDir + "ahri_base_vo_audio.wpk"], ["Play_vo_Ahri_Joke", "Play_vo_Ahri_Taunt"]);
        // The base archive holds only the skin bin. The banks exist only in the zh_CN archive,
        // under the zh_cn folder.
        dir.Write("DATA/FINAL/Champions/Ahri.wad.client", WadBuilder.Build(("data/characters/ahri/skins/skin0.bin", skinBin)));
        string zhDir = BankDir.Replace("/en_us/", "/zh_cn/");
        // The bank maps Joke to wem 111 and Taunt to 222, while the WPK holds 111, 222 and 333.
        var localeWad = dir.Write("DATA/FINAL/Champions/Ahri.zh_CN.wad.client", WadBuilder.Build(
            (zhDir + "ahri_base_vo_events.bnk", WwiseBuilder.Bnk([("Play_vo_Ahri_Joke", 111), ("Play_vo_Ahri_Taunt", 222)])),
            (zhDir + "ahri_base_vo_audio.wpk", WwiseBuilder.Wpk((111, WwiseBuilder.Wem([1])), (222, WwiseBuilder.Wem([2])), (333, WwiseBuilder.Wem([3]))))));
        var champion = ChampionCatalogService.DiscoverChampions(dir.Path).Single();
        var skin = ChampionCatalogService.LoadChampionSkins(champion).Single();

        var report = ChampionCatalogService.MapChampionVoice(champion, skin, "zh_CN");

        // Three wems, two of them reached by the two events.
        Assert.Equal((3, 2, 2), (report.TotalWems, report.MappedWems, report.TotalEvents));
        Assert.Equal(["Joke", "Taunt", "Unmapped"], report.Lines.Select(l => l.SemanticGroup));
        var joke = report.Lines[0];
        Assert.Equal((111u, "Play_vo_Ahri_Joke", "VO"), (joke.WemId, joke.PrimaryEventName, joke.AudioCategory));
        // The export name is the event name, two underscores and the wem id.
        Assert.Equal("Play_vo_Ahri_Joke__111", joke.SemanticExportName);
        Assert.Equal(localeWad, joke.SourceWadPath);
        Assert.Equal(zhDir + "ahri_base_vo_audio.wpk", joke.ContainerEntryPath);
        // A wem with no event is named wem_ followed by its id and gets a fixed placeholder
        // summary.
        Assert.Equal(("wem_333", "(未命中事件映射)"), (report.Lines[2].PrimaryEventName, report.Lines[2].EventSummary));

        // en_US has no archive here, so no banks are found and nothing maps.
        Assert.Empty(ChampionCatalogService.MapChampionVoice(champion, skin, "en_US").Lines);
    }

    [Fact]
    public void ExtractionDecompressesEveryStorageTypeAndConverts()
    {
        using var dir = new TempDir();
        // "voice line " 40 times is 440 bytes of repeated text, so each compressed storage type
        // has real work to do.
        byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("voice line ", 40)));
        // A redirect payload is a 4-byte length of 10 followed by the 10 characters of data/a.txt.
        // Extraction writes the payload as it is, without following it.
        byte[] redirect = Bytes.Cat(Bytes.U32(10), Bytes.Ascii("data/a.txt"));
        byte[] bgra = AssetBuilder.Tex(1, 1, 20, false, [30, 20, 10, 255]);
        // The last path climbs two folders above the output root.
        string[] paths = ["data/a.txt", "data/b.txt", "data/c.txt", "data/d.txt", "data/e.txt", "assets/t.tex", "data/s.bin", "../../escape.txt"];
        var archive = dir.Write("x.wad.client", WadBuilder.Build(
            (PathHashing.HashWadPath(paths[0]), text, WadStorageType.Raw),
            (PathHashing.HashWadPath(paths[1]), text, WadStorageType.GZip),
            (PathHashing.HashWadPath(paths[2]), text, WadStorageType.Zstd),
            (PathHashing.HashWadPath(paths[3]), text, WadStorageType.ZstdChunked),
            (PathHashing.HashWadPath(paths[4]), redirect, WadStorageType.Redirect),
            (PathHashing.HashWadPath(paths[5]), bgra, WadStorageType.Zstd),
            (PathHashing.HashWadPath(paths[6]), BinBuilder.Skin("ahri", "a.skn", "a.tex", [], []), WadStorageType.Zstd),
            (PathHashing.HashWadPath(paths[7]), text, WadStorageType.Raw),
            (0xabcdefUL, [7, 7], WadStorageType.Raw)));
        var names = Names(paths);
        string output = dir["out"];
        using var wad = ReadOnlyWadArchive.Open(archive);
        // The indexed checks below rely on entries coming back in the order they were built.
        var entries = wad.ReadEntries(names);
        Assert.Equal(WadStorageType.ZstdChunked, entries[3].StorageType);
        Assert.Equal(("t.tex", "贴图", "tex"), (entries[5].DisplayName, entries[5].Category, entries[5].Extension));
        // An unnamed hash is shown as 16 hex digits and gets the category label for unknown
        // entries.
        Assert.Equal(("0000000000abcdef", "未知"), (entries[8].DisplayName, entries[8].Category));

        var result = ExtractionEngine.ExtractWadEntries(wad, entries, names, new ExtractionJobOptions(output, ConvertBinToRitobin: true));

        // 9 entries minus the one escaping path leaves 8 files written, one per entry. The
        // converted texture and bin are written as .png and .py.
        Assert.Equal((9, 8, 0, 1), (result.ProcessedEntries, result.WrittenFiles, result.SkippedEntries, result.FailedEntries));
        // Each error message starts with the entry's path.
        Assert.StartsWith("../../escape.txt: ", Assert.Single(result.Errors));
        Assert.False(File.Exists(dir["escape.txt"]));
        foreach (var p in paths[..4]) Assert.Equal(text, File.ReadAllBytes(Path.Combine(output, p)));
        Assert.Equal(redirect, File.ReadAllBytes(Path.Combine(output, "data/e.txt")));
        // Entries without a name are written under __unhashed as 16 hex digits plus .bin.
        Assert.Equal(new byte[] { 7, 7 }, File.ReadAllBytes(Path.Combine(output, "__unhashed/0000000000abcdef.bin")));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(output, "assets/t.png"))[..4]);
        Assert.StartsWith("#PROP_text", File.ReadAllText(Path.Combine(output, "data/s.py")));

        // With OverwriteExisting false, the 8 files already on disk are skipped and the escaping
        // path still fails.
        var again = ExtractionEngine.ExtractWadEntries(wad, entries, names, new ExtractionJobOptions(output, ConvertBinToRitobin: true, OverwriteExisting: false));
        Assert.Equal((0, 8, 1), (again.WrittenFiles, again.SkippedEntries, again.FailedEntries));
    }

    [Fact]
    public void OutputPathsStayUnderTheRootAndSegmentsAreSanitized()
    {
        using var dir = new TempDir();
        Assert.Equal(dir["a/b.txt"], WadScanner.SafeCombineUnderRoot(dir.Path, "a/b.txt"));
        // out2 begins with the same characters as out, yet ../out2 still resolves outside the root
        // and is refused.
        Assert.Throws<UnauthorizedAccessException>(() => WadScanner.SafeCombineUnderRoot(dir["out"], "../out2/x"));
        // An absolute path is refused even when it points inside the root.
        Assert.Throws<UnauthorizedAccessException>(() => WadScanner.SafeCombineUnderRoot(dir.Path, dir["x"]));
        // The characters ':', '/', '\' and '?' each become '_', giving Play_vo + __ + x + _ + y +
        // _.
        Assert.Equal("Play_vo__x_y_", WadScanner.SanitizeSegment("Play_vo:/x\\y?"));
    }

    [Fact]
    public void NonWadFilesAndUnknownHashesFail()
    {
        using var dir = new TempDir();
        // 400 bytes of 'x' carry no WAD magic.
        Assert.Throws<InvalidDataException>(() => ReadOnlyWadArchive.Open(dir.Write("fake.wad.client", Encoding.ASCII.GetBytes(new string('x', 400)))));
        // A valid one-entry archive with its third byte set to 2 is also refused.
        Assert.Throws<InvalidDataException>(() => ReadOnlyWadArchive.Open(dir.Write("v2.wad.client", Raw(1, [1], WadStorageType.Raw).Select((b, i) => i == 2 ? (byte)2 : b).ToArray())));

        using var wad = ReadOnlyWadArchive.Open(dir.Write("ok.wad.client", WadBuilder.Build(("data/a.txt", [1]))));
        // ReadBytes on a hash the archive does not contain throws KeyNotFoundException.
        Assert.Throws<KeyNotFoundException>(() => wad.ReadBytes(42));
        Assert.False(wad.TryGetBytesByPath("data/missing.txt", out var none));
        // A failed lookup hands back an empty array, not null.
        Assert.Empty(none);
        // Uppercase letters and backslashes still find data/a.txt.
        Assert.True(wad.TryGetBytesByPath("DATA\\A.TXT", out var found));
        Assert.Equal(new byte[] { 1 }, found);
    }
}
