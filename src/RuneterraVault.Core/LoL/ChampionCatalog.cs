/*
 * Builds a catalog of champion WAD archives found under a game install and reads per-skin details
 * and voice mappings from them. DiscoverChampions groups the "*.wad.client" files in the champions
 * folder by the alias before the first dot, picking one base archive and any locale archives per
 * alias. Its items carry no skins; LoadChampionSkins opens the base archive afterwards and returns
 * the skins as a separate list. MapChampionVoice opens the base archive and, for zh_CN or en_US,
 * the matching locale archive, then hands both to VoiceEventMapper.
 */
using System.IO;

namespace RuneterraVault.Core.LoL;

/// <summary>
/// One discovered champion; the zh_CN and en_US paths are null when those archives were not found.
/// </summary>
public sealed record ChampionCatalogItem(
    string Alias,
    string BaseWadPath,
    string? ZhCnWadPath,
    string? EnUsWadPath,
    IReadOnlyList<string> AvailableLocales,
    IReadOnlyList<ChampionSkinNode> Skins)
{
    public string DisplayTitle => Alias;
    /// <summary>
    /// Joins the locales, e.g. ["zh_CN", "en_US"] gives "zh_CN / en_US"; an empty list shows
    /// "Base".
    /// </summary>
    public string LocaleBadge => AvailableLocales.Count > 0 ? string.Join(" / ", AvailableLocales) : "Base";
    public int SkinCount => Skins.Count;
}

public static class ChampionCatalogService
{
    public static IReadOnlyList<ChampionCatalogItem> DiscoverChampions(string inputPath)
    {
        // Only the install directory is used; it is expected to contain FINAL/Champions, or a
        // folder named Champions anywhere below it.
        var (installDir, _) = WadScanner.ResolveInstallDirectories(inputPath);
        string championsDir = Path.Combine(installDir, "FINAL", "Champions");
        if (!Directory.Exists(championsDir))
        {
            // Fallback search
            championsDir = Directory.EnumerateDirectories(installDir, "Champions", SearchOption.AllDirectories).FirstOrDefault() ?? "";
        }

        // If neither location exists, no champions are reported.
        if (!Directory.Exists(championsDir))
        {
            return Array.Empty<ChampionCatalogItem>();
        }

        // Keys ignore case, so "Ahri.wad.client" and "ahri.zh_CN.wad.client" share one group.
        var grouped = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.EnumerateFiles(championsDir, "*.wad.client", SearchOption.TopDirectoryOnly))
        {
            string fileName = Path.GetFileName(file);
            string alias = ExtractChampionAlias(fileName);
            if (!grouped.TryGetValue(alias, out var list))
            {
                list = new List<string>();
                grouped[alias] = list;
            }
            list.Add(file);
        }

        var results = new List<ChampionCatalogItem>(grouped.Count);
        // Groups are emitted in case-insensitive alias order, so the catalog order does not depend
        // on file enumeration order.
        foreach (var (alias, files) in grouped.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Identify base file and locale files
            string? basePath = files.FirstOrDefault(f => Path.GetFileName(f).Equals(alias + ".wad.client", StringComparison.OrdinalIgnoreCase)) ?? files[0];
            // Locale archives are matched by suffix; if several match, the first in enumeration
            // order wins.
            string? zh = files.FirstOrDefault(f => f.EndsWith(".zh_CN.wad.client", StringComparison.OrdinalIgnoreCase));
            string? en = files.FirstOrDefault(f => f.EndsWith(".en_US.wad.client", StringComparison.OrdinalIgnoreCase));

            var locales = new List<string>();
            if (zh != null) locales.Add("zh_CN");
            if (en != null) locales.Add("en_US");

            // Add other locales if any
            foreach (string f in files)
            {
                string fName = Path.GetFileName(f);
                if (fName.Equals(alias + ".wad.client", StringComparison.OrdinalIgnoreCase)) continue;

                // Strips the alias and extension, e.g. "Ahri.ko_KR.wad.client" gives "ko_KR";
                // zh_CN and en_US were added above and are not repeated.
                string locale = fName.Replace(alias + ".", "", StringComparison.OrdinalIgnoreCase).Replace(".wad.client", "", StringComparison.OrdinalIgnoreCase);
                if (!locales.Contains(locale, StringComparer.OrdinalIgnoreCase))
                {
                    locales.Add(locale);
                }
            }

            // Skins stay empty here; call LoadChampionSkins to read them.
            results.Add(new ChampionCatalogItem(alias, basePath, zh, en, locales, Array.Empty<ChampionSkinNode>()));
        }

        return results;
    }

    public static IReadOnlyList<ChampionSkinNode> LoadChampionSkins(ChampionCatalogItem champ, NameTable? names = null)
    {
        var nodes = new List<ChampionSkinNode>();
        using var wad = ReadOnlyWadArchive.Open(champ.BaseWadPath);

        string aliasLower = champ.Alias.ToLowerInvariant();

        // 1. Generate candidate skin paths (skin0 to skin80)
        var targetPathsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Fixed paths skin0 to skin80 are probed because entries may lack a resolved path and
        // would be missed by the scan below.
        for (int i = 0; i <= 80; i++)
        {
            targetPathsSet.Add($"data/characters/{aliasLower}/skins/skin{i}.bin");
        }

        // 2. Add any other skin bin paths found in the WAD entries
        foreach (var entry in wad.ReadEntries(names))
        {
            // Takes bin files under this champion's skins folder, leaving out anything under a
            // particles folder.
            if (entry.Path != null &&
                entry.Path.StartsWith($"data/characters/{aliasLower}/skins/", StringComparison.OrdinalIgnoreCase) &&
                entry.Extension == "bin" &&
                !entry.Path.Contains("/particles/", StringComparison.OrdinalIgnoreCase))
            {
                // Lowercased and stored in a case-insensitive set, so a name found both ways is
                // tried only once.
                targetPathsSet.Add(entry.Path.ToLowerInvariant());
            }
        }

        foreach (string p in targetPathsSet.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            if (wad.TryGetBytesByPath(p, out byte[] binBytes))
            {
                try
                {
                    // Any exception while parsing or reading metadata skips this skin; the empty
                    // catch below swallows it.
                    var doc = PropertyBinDocument.Parse(binBytes);
                    var metadata = doc.ExtractSkinMetadata();

                    int sIdx = ParseSkinIndex(p);
                    string label = sIdx == 0 ? "Skin 0 · 基础外观" : $"Skin {sIdx}";

                    // Parse audio count
                    int totalAudioEvents = metadata.BankUnits.Sum(b => b.Events.Count);

                    // Extract texture paths
                    foreach (ulong hash in metadata.TextureHashes)
                    {
                        // Texture hashes become paths only when a NameTable is given; only .tex
                        // and .dds paths are added to the metadata list, without case-insensitive
                        // duplicates.
                        string? tPath = names?.GetWadPath(hash);
                        if (!string.IsNullOrEmpty(tPath) &&
                            (tPath.EndsWith(".tex", StringComparison.OrdinalIgnoreCase) || tPath.EndsWith(".dds", StringComparison.OrdinalIgnoreCase)))
                        {
                            if (!metadata.TexturePaths.Contains(tPath, StringComparer.OrdinalIgnoreCase))
                            {
                                metadata.TexturePaths.Add(tPath);
                            }
                        }
                    }

                    nodes.Add(new ChampionSkinNode(
                        sIdx,
                        label,
                        p,
                        metadata.SimpleSkinPath,
                        metadata.SkeletonPath,
                        metadata.TexturePaths,
                        metadata.BankUnits.Count,
                        totalAudioEvents
                    ));
                }
                catch { }
            }
        }

        // Skins whose file name is not "skin<number>" get index 999 and sort last.
        return nodes.OrderBy(s => s.SkinIndex).ToList();
    }

    /// <summary>
    /// The skin bin is read from the base archive; if it is absent, an empty PropertyBinDocument is
    /// mapped instead.
    /// </summary>
    public static VoiceMappingReport MapChampionVoice(
        ChampionCatalogItem champ,
        ChampionSkinNode skin,
        string locale,
        NameTable? names = null,
        bool includeSfx = false)
    {
        using var baseWad = ReadOnlyWadArchive.Open(champ.BaseWadPath);

        // Locales other than zh_CN and en_US get no locale archive, even when DiscoverChampions
        // listed them.
        string? localePath = locale.Equals("zh_CN", StringComparison.OrdinalIgnoreCase) ? champ.ZhCnWadPath :
                             locale.Equals("en_US", StringComparison.OrdinalIgnoreCase) ? champ.EnUsWadPath : null;

        // locWad is null when the path is missing or the file no longer exists.
        using var locWad = !string.IsNullOrEmpty(localePath) && File.Exists(localePath) ? ReadOnlyWadArchive.Open(localePath) : null;

        byte[] skinBinBytes = baseWad.TryGetBytesByPath(skin.BinPath, out var b) ? b : Array.Empty<byte>();
        var skinDoc = skinBinBytes.Length > 0 ? PropertyBinDocument.Parse(skinBinBytes) : new PropertyBinDocument();

        return VoiceEventMapper.MapChampionSkinAudio(
            champ.Alias,
            skin.Label,
            locale,
            baseWad,
            locWad,
            skinDoc,
            names,
            includeSfx
        );
    }

    private static string ExtractChampionAlias(string wadFileName)
    {
        // "Ahri.zh_CN.wad.client" becomes "Ahri.zh_CN", then is cut at the first dot to "Ahri".
        string nameOnly = wadFileName.EndsWith(".wad.client", StringComparison.OrdinalIgnoreCase)
            ? wadFileName[..^".wad.client".Length]
            : Path.GetFileNameWithoutExtension(wadFileName);

        int dot = nameOnly.IndexOf('.');
        // dot > 0 keeps a name that starts with a dot whole.
        if (dot > 0)
        {
            return nameOnly[..dot];
        }
        return nameOnly;
    }

    private static int ParseSkinIndex(string binPath)
    {
        string name = Path.GetFileNameWithoutExtension(binPath);
        if (name.StartsWith("skin", StringComparison.OrdinalIgnoreCase))
        {
            // "skin12" parses to 12; "skin_base" leaves "_base", which fails and falls through to
            // 999.
            if (int.TryParse(name[4..], out int idx)) return idx;
        }
        return 999;
    }
}

/// <summary>英雄的一个皮肤：bin、模型、骨骼、贴图路径与音频计数。</summary>
public sealed record ChampionSkinNode(
    int SkinIndex,
    string Label,
    string BinPath,
    string? SimpleSkinPath,
    string? SkeletonPath,
    IReadOnlyList<string> TexturePaths,
    int BankUnitCount,
    int EventCount);
