/*
 * Records for one extraction run: output folder and conversion choices in, then processed,
 * written, skipped and failed counts plus error messages out.
 */
namespace RuneterraVault.Core.LoL;

public sealed record ExtractionJobOptions(
    string OutputDirectory,
    bool ConvertTexturesToPng = true,
    AudioOutputFormat AudioFormat = AudioOutputFormat.Mp3,
    bool ConvertBinToRitobin = false,
    bool ExportModelAsGlb = false,
    bool OverwriteExisting = true);

public sealed record ExtractionJobResult(
    int ProcessedEntries,
    int WrittenFiles,
    int SkippedEntries,
    int FailedEntries,
    IReadOnlyList<string> Errors);
