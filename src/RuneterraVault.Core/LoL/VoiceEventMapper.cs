/*
 * Builds a per-skin index of audio streams, each tied to the event names that reach it. Bank units
 * from the skin bin's metadata give event names and bank paths, and non-VO units are kept only
 * when includeSfx is set. Each bank path, plus its locale-substituted variant, is read from the
 * locale WAD before the base WAD. The bytes are parsed both as a bank hierarchy and as a stream
 * container. A reverse map built by walking the hierarchy from each hashed event name then labels
 * every stream, and the resulting lines are grouped, sorted and counted into a report.
 */
namespace RuneterraVault.Core.LoL;

/// <summary>
/// 项目里单条语音资源的可解释说明。
/// 这里显式表达“WemId = 项目内部运行时语音身份”。
/// </summary>
public sealed record MappedVoiceLine(
    uint WemId,
    string FileName,
    string Champion,
    string Skin,
    string Locale,
    string AudioCategory,
    string SemanticGroup,
    IReadOnlyList<string> EventNames,
    string SourceWadPath,
    string ContainerEntryPath,
    int StreamIndex,
    int FormatTag,
    string CodecName,
    int SizeBytes)
{
    // 这里的首选事件名不是最终永久文件名：
    // - 仅用于展示
    // - 没有事件映射时退回 wem_{WemId}
    public string PrimaryEventName => EventNames.Count > 0 ? EventNames[0] : $"wem_{WemId}";

    /// <summary>
    /// Joins every mapped event name with ", " for display; a line with no events shows the fixed
    /// unmapped text instead.
    /// </summary>
    public string EventSummary => EventNames.Count > 0 ? string.Join(", ", EventNames) : "(未命中事件映射)";

    // 语义化导出名：
    // - 事件名 = 业务语义
    // - WemId = 不变主键
    public string SemanticExportName => EventNames.Count > 0
        ? $"{WadScanner.SanitizeSegment(EventNames[0])}__{WemId}"
        : WemId.ToString();
}

/// <summary>
/// 一次“皮肤级语音库”扫描的汇总结果。
/// </summary>
public sealed record VoiceMappingReport(
    string Champion,
    string Skin,
    string Locale,
    int TotalWems,
    int MappedWems,
    int TotalEvents,
    IReadOnlyList<MappedVoiceLine> Lines)
{
    /// <summary>
    /// The zero check keeps an empty report from dividing by zero; for example, 30 mapped out of 40
    /// total gives 75.0.
    /// </summary>
    public double CoveragePercent => TotalWems == 0 ? 0 : (MappedWems * 100.0) / TotalWems;
}

/// <summary>
/// 从“皮肤 bin -> bank -> container/wem”构建稳定语音索引。
///
/// 注意：
/// - 同一个 WemId 可能被多个事件连接共享；
/// - 默认只收录 VO，显式请求时才纳入 SFX/VFX 等其他类别。
/// </summary>
public static class VoiceEventMapper
{
    /// <summary>
    /// Runs in a fixed order: collect candidates from bin metadata, read and parse them, fall back
    /// to scanning the locale WAD, build the reverse event map, emit lines, then sort. The event
    /// map must exist before any line is built, because each line's events and group come from it.
    /// </summary>
    public static VoiceMappingReport MapChampionSkinAudio(
        string championAlias,
        string skinLabel,
        string locale,
        ReadOnlyWadArchive baseWad,
        ReadOnlyWadArchive localeWad,
        PropertyBinDocument skinBin,
        NameTable? names = null,
        bool includeSfx = false)
    {
        var metadata = skinBin.ExtractSkinMetadata();
        var eventBanks = new List<WwiseHircBank>();
        // Case-insensitive, so the same event listed by several units is counted once; its final
        // size becomes TotalEvents.
        var eventNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var bankCandidates = new List<(string Category, string Path)>();

        foreach (var unit in metadata.BankUnits)
        {
            // 这里默认以“VO 优先”为目标；
            // 只有显式请求时，才把额外 SFX/VFX/UI 官方语音也纳入统一波形索引。
            var isVoUnit = unit.Category.Contains("VO", StringComparison.OrdinalIgnoreCase) ||
                           unit.BankPaths.Any(p => p.Contains("_vo_", StringComparison.OrdinalIgnoreCase) ||
                                                   p.Contains("/vo/", StringComparison.OrdinalIgnoreCase));
            // A unit counts as VO when its category contains "VO" or any of its bank paths
            // contains "_vo_" or "/vo/". Skipped units add neither event names nor banks.
            if (!includeSfx && !isVoUnit)
            {
                continue;
            }

            foreach (var eventName in unit.Events)
            {
                eventNames.Add(eventName);
            }

            foreach (var bankPath in unit.BankPaths)
            {
                var normalized = bankPath.Replace('\\', '/').ToLowerInvariant();
                // VO units are labelled "VO"; other kept units keep their own category, or "SFX"
                // when the category is blank.
                var unitCategory = isVoUnit ? "VO" : string.IsNullOrWhiteSpace(unit.Category) ? "SFX" : unit.Category;
                bankCandidates.Add((unitCategory, normalized));
                // Both the plain path and its locale variant become candidates. For example,
                // ".../en_us/x.bnk" with locale "fr_FR" adds ".../fr_fr/x.bnk". The variant is
                // added only when it differs from the original.
                var localized = LocalizeBankPath(normalized, locale);
                if (!string.Equals(localized, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    bankCandidates.Add((unitCategory, localized));
                }
            }
        }

        var binAnalyzedBankCandidates = new List<(string Category, string Path, ReadOnlyWadArchive Owner, WwiseContainer Container)>();
        var seenCandidatePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, logicalPath) in bankCandidates)
        {
            // Deduplicates by path, so when two units list the same bank, the category of the
            // first one is kept.
            if (!seenCandidatePaths.Add(logicalPath))
            {
                continue;
            }

            // Paths found in neither WAD are silently dropped.
            if (!TryReadEntry(logicalPath, localeWad, baseWad, out var bytes, out var owner))
            {
                continue;
            }

            // Only ".bnk" entries feed the event hierarchy, and banks with neither events nor
            // sounds are left out of the traversal.
            if (logicalPath.EndsWith(".bnk", StringComparison.OrdinalIgnoreCase))
            {
                var bank = WwiseHircParser.ParseBnk(bytes);
                if (bank.Events.Count > 0 || bank.Sounds.Count > 0)
                {
                    eventBanks.Add(bank);
                }
            }

            // The same bytes are also tried as a stream container whatever their extension. Only
            // containers holding at least one stream produce lines.
            try
            {
                var container = WwiseContainer.Parse(bytes);
                if (container.Streams.Count > 0)
                {
                    binAnalyzedBankCandidates.Add((category, logicalPath, owner, container));
                }
            }
            catch
            {
                // 一些 bank 只负责事件，不携带 WEM 流。
            }
        }

        // 某些 locale WAD 未显式引用对应 bank 时，按语言 + 角色名兜底扫描。
        if (binAnalyzedBankCandidates.Count == 0 && localeWad != null)
        {
            // Runs only when the bin-driven pass produced no stream container. It scans every
            // locale WAD entry with a known path, a "bnk" or "wpk" extension and the champion
            // alias in its path. Paths already tried are skipped, and every hit is labelled "VO"
            // and owned by the locale WAD.
            foreach (var item in localeWad.ReadEntries(names))
            {
                if (item.Path == null)
                {
                    continue;
                }

                var extension = item.Extension;
                if (extension != "bnk" && extension != "wpk")
                {
                    continue;
                }
                if (!item.Path.Contains(championAlias, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!seenCandidatePaths.Add(item.Path))
                {
                    continue;
                }

                var bytes = localeWad.ReadBytes(item.Hash);
                if (item.Extension == "bnk")
                {
                    var bank = WwiseHircParser.ParseBnk(bytes);
                    if (bank.Events.Count > 0 || bank.Sounds.Count > 0)
                    {
                        eventBanks.Add(bank);
                    }
                }

                try
                {
                    var container = WwiseContainer.Parse(bytes);
                    if (container.Streams.Count > 0)
                    {
                        binAnalyzedBankCandidates.Add(("VO", item.Path, localeWad, container));
                    }
                }
                catch
                {
                }
            }
        }

        // 反向索引按语义名传播：
        // WemId -> [事件名...]
        var reverseIndex = BuildReverseEventMap(eventNames, eventBanks);

        var lines = new List<MappedVoiceLine>();
        // Keyed on WemId plus bank path, so a WemId found in two different banks yields two lines,
        // while a repeat inside one bank yields one.
        var seenWems = new HashSet<(uint WemId, string SourceBank)>();

        foreach (var candidate in binAnalyzedBankCandidates)
        {
            var category = candidate.Category;
            var sourceBank = candidate.Path;
            var owner = candidate.Owner;
            foreach (var stream in candidate.Container.Streams)
            {
                if (!seenWems.Add((stream.WemId, sourceBank)))
                {
                    continue;
                }

                // Sorting makes EventNames[0] the alphabetically first name, so PrimaryEventName
                // and SemanticExportName come out the same on every run.
                var matchedEvents = reverseIndex.TryGetValue(stream.WemId, out var mapped)
                    ? mapped.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray()
                    : Array.Empty<string>();

                var semanticGroup = ClassifySemanticGroup(matchedEvents);
                lines.Add(new MappedVoiceLine(
                    WemId: stream.WemId,
                    FileName: stream.FileName,
                    Champion: championAlias,
                    Skin: skinLabel,
                    Locale: locale,
                    AudioCategory: category,
                    SemanticGroup: semanticGroup,
                    EventNames: matchedEvents,
                    SourceWadPath: owner.FilePath,
                    ContainerEntryPath: sourceBank,
                    StreamIndex: stream.Index,
                    FormatTag: stream.FormatTag,
                    CodecName: stream.CodecName,
                    SizeBytes: stream.Length));
            }
        }

        // Orders lines by group, then primary event name, then WemId; unmapped lines sort by their
        // "wem_{WemId}" fallback name.
        var ordered = lines
            .OrderBy(l => l.SemanticGroup)
            .ThenBy(l => l.PrimaryEventName)
            .ThenBy(l => l.WemId)
            .ToList();

        // Both TotalWems and MappedWems count lines rather than distinct WemIds, so a WemId shared
        // by two banks counts twice.
        var mappedCount = ordered.Count(l => l.EventNames.Count > 0);
        return new VoiceMappingReport(
            Champion: championAlias,
            Skin: skinLabel,
            Locale: locale,
            TotalWems: ordered.Count,
            MappedWems: mappedCount,
            TotalEvents: eventNames.Count,
            Lines: ordered);
    }

    /// <summary>
    /// Hashes each event name with PathHashing.HashWwiseEvent and walks the hierarchy from that ID.
    /// The name is added to the set of every WEM it reaches, so a WEM reached by three events ends
    /// up with three names. With no banks the result is empty.
    /// </summary>
    public static Dictionary<uint, HashSet<string>> BuildReverseEventMap(
        IEnumerable<string> eventNames,
        IReadOnlyList<WwiseHircBank> banks)
    {
        var reverse = new Dictionary<uint, HashSet<string>>();
        if (banks.Count == 0)
        {
            return reverse;
        }

        foreach (var eventName in eventNames)
        {
            var eventId = PathHashing.HashWwiseEvent(eventName);
            var wems = TraverseEventToWems(eventId, banks);
            foreach (var wem in wems)
            {
                if (!reverse.TryGetValue(wem, out var bag))
                {
                    bag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    reverse[wem] = bag;
                }

                bag.Add(eventName);
            }
        }

        return reverse;
    }

    /// <summary>
    /// Breadth-first walk in which each node ID is looked up in every bank. Event and action
    /// entries enqueue their targets, and container entries enqueue their children. Sound and
    /// music-track entries are leaves that add WEM IDs. The visited set stops cycles and repeats,
    /// and an ID present in several banks contributes from each of them.
    /// </summary>
    private static HashSet<uint> TraverseEventToWems(uint eventId, IReadOnlyList<WwiseHircBank> banks)
    {
        var wems = new HashSet<uint>();
        var visited = new HashSet<uint>();
        var queue = new Queue<uint>();
        queue.Enqueue(eventId);

        while (queue.Count > 0)
        {
            var nodeId = queue.Dequeue();
            if (!visited.Add(nodeId))
            {
                continue;
            }

            foreach (var bank in banks)
            {
                if (bank.Events.TryGetValue(nodeId, out var eventTargets))
                {
                    foreach (var target in eventTargets)
                    {
                        queue.Enqueue(target);
                    }
                }

                if (bank.ActionTargets.TryGetValue(nodeId, out var actionTarget))
                {
                    queue.Enqueue(actionTarget);
                }

                if (bank.Sounds.TryGetValue(nodeId, out var wemId))
                {
                    wems.Add(wemId);
                }

                if (bank.Containers.TryGetValue(nodeId, out var containerChildren))
                {
                    foreach (var child in containerChildren)
                    {
                        queue.Enqueue(child);
                    }
                }

                if (bank.MusicTracks.TryGetValue(nodeId, out var musicWems))
                {
                    foreach (var mWem in musicWems)
                    {
                        wems.Add(mWem);
                    }
                }
            }
        }

        return wems;
    }

    // classify 目前主要服务于 UI 分组与业务语义扫描；
    // 真正进入引擎播放/导出链路时，仍应以 WemId 作为权威键。
    public static string ClassifySemanticGroup(IReadOnlyList<string> events)
    {
        // All event names are joined and lowercased, then checked against the substrings in the
        // order written, and the first match wins. For example, ["play_vo_taunt_kill"] returns
        // "Taunt" because "taunt" is tested before "kill". Names matching none of the substrings
        // return "Other".
        if (events.Count == 0)
        {
            return "Unmapped";
        }

        var lowered = string.Join(" ", events).ToLowerInvariant();
        if (lowered.Contains("joke"))
        {
            return "Joke";
        }
        if (lowered.Contains("taunt"))
        {
            return "Taunt";
        }
        if (lowered.Contains("dance"))
        {
            return "Dance";
        }
        if (lowered.Contains("laugh"))
        {
            return "Laugh";
        }
        if (lowered.Contains("recall"))
        {
            return "Recall";
        }
        if (lowered.Contains("death"))
        {
            return "Death";
        }
        if (lowered.Contains("kill"))
        {
            return "Kill";
        }
        if (lowered.Contains("first") || lowered.Contains("encounter") || lowered.Contains("greeting"))
        {
            return "Interaction";
        }
        if (lowered.Contains("attack"))
        {
            return "Attack";
        }
        if (lowered.Contains("move"))
        {
            return "Move";
        }
        if (lowered.Contains("spell") || lowered.Contains("cast") || lowered.Contains("passive") || lowered.Contains("basicattack") || lowered.Contains("ultimate"))
        {
            return "Ability";
        }
        if (lowered.Contains("select") || lowered.Contains("ban") || lowered.Contains("lobby"))
        {
            return "Lobby";
        }

        return "Other";
    }

    /// <summary>
    /// Lowercases the path and turns backslashes into slashes, then swaps every "/en_us/" segment
    /// for the lowercased locale. An empty locale, or a path without that segment, comes back only
    /// normalized.
    /// </summary>
    private static string LocalizeBankPath(string rawPath, string locale)
    {
        var normalized = rawPath.Replace('\\', '/').ToLowerInvariant();
        var wanted = locale.ToLowerInvariant();
        if (!string.IsNullOrEmpty(wanted) && normalized.Contains("/en_us/"))
        {
            return normalized.Replace("/en_us/", "/" + wanted + "/");
        }

        return normalized;
    }

    // 声音资源优先取 locale WAD 内容，不存在时再回退基础 WAD。
    private static bool TryReadEntry(string logicalPath, ReadOnlyWadArchive? primary, ReadOnlyWadArchive secondary, out byte[] bytes, out ReadOnlyWadArchive owner)
    {
        // The locale WAD wins when both archives hold the path, and the archive that supplied the
        // bytes is reported as owner. That owner becomes the line's SourceWadPath.
        if (primary != null && primary.TryGetBytesByPath(logicalPath, out bytes))
        {
            owner = primary;
            return true;
        }

        if (secondary.TryGetBytesByPath(logicalPath, out bytes))
        {
            owner = secondary;
            return true;
        }

        // On a miss, bytes is empty and owner is null. Callers must check the return value before
        // using either.
        bytes = Array.Empty<byte>();
        owner = null!;
        return false;
    }
}
