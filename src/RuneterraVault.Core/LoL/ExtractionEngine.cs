/*
 * Walks a list of archive entries and writes each one under an output directory, either as the raw
 * bytes or, when the matching option is set, converted: textures to PNG, property bins to text,
 * models to glb. For each entry it picks a relative target, reports progress, reads the bytes by
 * hash from the archive, and counts the outcome as extracted, skipped (the target exists and
 * overwrite is off) or failed. Errors are caught per entry so one bad entry does not end the
 * batch, while cancellation is rethrown. The counts and up to 50 failure messages come back in one
 * result.
 */
namespace RuneterraVault.Core.LoL;

/// <summary>
/// 高层批量解包管线：对应「把整段 .wad.client 当成文件浏览器树，选路径解包 + 可选转换」的核心操作。
/// 可选把图片转成 PNG（逐条 <see cref="WadEntryItem"/>），不在底层格式读取器里做解码。
/// </summary>
public static class ExtractionEngine
{
    /// <summary>
    /// 按路径树里已选中的条目批量解包。
    /// 目标文件名：<c>&lt;输出目录&gt;/&lt;路径相对分隔符&gt;</c>；未知路径退回
    /// <c>&lt;输出目录&gt;/__unhashed/&lt;hashhex&gt;.&lt;扩展名&gt;</c>。
    /// </summary>
    public static ExtractionJobResult ExtractWadEntries(
        ReadOnlyWadArchive archive,
        IEnumerable<WadEntryItem> entries,
        NameTable names,
        ExtractionJobOptions options,
        IProgress<(int Done, int Total, string Current)>? progress = null,
        CancellationToken ct = default)
    {
        // Materialised once, so the total used for progress and the result is known up front and
        // the input is enumerated only once.
        var list = entries.ToList();
        var extracted = 0;
        var skipped = 0;
        var failed = 0;
        var failureDetails = new List<string>();

        for (var i = 0; i < list.Count; i++)
        {
            // Checked before each entry, so cancellation stops between entries; files already
            // written stay on disk.
            ct.ThrowIfCancellationRequested();
            var entry = list[i];
            // Entries with no known path are named by their hex hash under __unhashed; an entry
            // with an empty extension gets "__unhashed/<hex>.bin".
            var targetRel = string.IsNullOrEmpty(entry.Path)
                ? "__unhashed/" + PathHashing.ToHex(entry.Hash) + "." + (entry.Extension.Length > 0 ? entry.Extension : "bin")
                : entry.Path;
            // Reported before the work, with a 1-based count, so Done equals Total when the last
            // entry starts, not when it finishes.
            progress?.Report((i + 1, list.Count, targetRel));

            try
            {
                // Joined inside the try, so an exception from SafeCombineUnderRoot counts as a
                // failure of this entry only.
                var outFilePath = WadScanner.SafeCombineUnderRoot(options.OutputDirectory, targetRel);

                var extL = entry.Extension;
                // With no extension on the entry, it is taken from the known path, lowercased and
                // without the dot, so "a/b.TEX" gives "tex".
                if (string.IsNullOrEmpty(extL) && entry.Path is not null)
                {
                    extL = Path.GetExtension(entry.Path).TrimStart('.').ToLowerInvariant();
                }

                // ---- 贴图转 PNG（逐条成功）----
                if (options.ConvertTexturesToPng && (extL is "tex" or "dds" or "tga"))
                {
                    // The branches are tried in order and each ends the entry with continue, so an
                    // entry takes at most one. The skip check looks at the converted name, e.g.
                    // "x/y.tex" is checked as "x/y.png".
                    var pngPath = Path.ChangeExtension(outFilePath, ".png");

                    if (!options.OverwriteExisting && File.Exists(pngPath))
                    {
                        skipped++;
                        continue;
                    }

                    var raw = archive.ReadBytes(entry.Hash);
                    var decoded = TextureService.Decode(raw, extL);
                    PngWriter.WriteRgbaToFile(decoded.Width, decoded.Height, decoded.Rgba, pngPath);
                    extracted++;
                    continue;
                }

                // ---- .bin 转 ritobin 文本 (.py) ----
                if (options.ConvertBinToRitobin && extL is "bin")
                {
                    var pyPath = Path.ChangeExtension(outFilePath, ".py");
                    if (!options.OverwriteExisting && File.Exists(pyPath))
                    {
                        skipped++;
                        continue;
                    }

                    var raw = archive.ReadBytes(entry.Hash);
                    var bin = PropertyBinDocument.Parse(raw);
                    // The name table turns hashed entries, fields and types into names where it
                    // knows them.
                    var text = bin.ToRitobinText(names);
                    EnsureDir(pyPath);
                    File.WriteAllText(pyPath, text);
                    extracted++;
                    continue;
                }

                // ---- glTF / glb 模型 ----
                if (options.ExportModelAsGlb && (extL is "skn" or "scb" or "sco"))
                {
                    // Same pattern as the other conversions: the existence check is on the .glb
                    // name, not the original.
                    var glbPath = Path.ChangeExtension(outFilePath, ".glb");
                    if (!options.OverwriteExisting && File.Exists(glbPath))
                    {
                        skipped++;
                        continue;
                    }

                    var raw = archive.ReadBytes(entry.Hash);
                    var decoded = ModelService.Decode(raw, extL);
                    ModelService.ExportGlb(decoded, glbPath);
                    extracted++;
                    continue;
                }

                // ---- 默认：原样拷贝 ----
                if (!options.OverwriteExisting && File.Exists(outFilePath))
                {
                    skipped++;
                    continue;
                }

                // The default path creates the parent directories before writing the bytes
                // unchanged.
                var raw2 = archive.ReadBytes(entry.Hash);
                EnsureDir(outFilePath);
                File.WriteAllBytes(outFilePath, raw2);
                extracted++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                failed++;
                // The message list stops at 50 while failed keeps counting every failure.
                if (failureDetails.Count < 50)
                {
                    failureDetails.Add(targetRel + ": " + ex.Message);
                }
            }
        }

        // Each entry lands in exactly one of extracted, skipped or failed, so after a full run
        // they sum to list.Count.
        return new ExtractionJobResult(list.Count, extracted, skipped, failed, failureDetails);
    }

    private static void EnsureDir(string filePath)
    {
        // The full path is resolved first so a relative file path still yields a directory; a root
        // path has no directory name and nothing is created.
        var fullDir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (!string.IsNullOrEmpty(fullDir))
        {
            Directory.CreateDirectory(fullDir);
        }
    }
}
