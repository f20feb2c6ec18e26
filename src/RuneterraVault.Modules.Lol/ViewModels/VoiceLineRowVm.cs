/*
 * Wraps one MappedVoiceLine for the voice grid. It forwards the model's read-only fields and holds
 * the per-row state the workbench changes: the batch tick, the transcript, the detected language
 * and the status text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Modules.Lol.ViewModels;

public sealed partial class VoiceLineRowVm : ObservableObject
{
    [ObservableProperty]
    private bool _isSelectedForBatch;

    [ObservableProperty]
    private string _transcript = "";

    [ObservableProperty]
    private string _detectedLanguage = "";

    /// <summary>
    /// Starts as "未转写". A transcription batch or a cloud pull changes it.
    /// </summary>
    [ObservableProperty]
    private string _transcriptStatus = "未转写";

    public VoiceLineRowVm(MappedVoiceLine model)
    {
        Model = model;
    }

    public MappedVoiceLine Model { get; }

    public uint WemId => Model.WemId;

    public string PrimaryEventName => Model.PrimaryEventName;

    public string SemanticGroup => Model.SemanticGroup;

    public string AudioCategory => Model.AudioCategory;

    public string CodecName => Model.CodecName;

    public string SizeLabel => WadSummaryItem.FormatBytes(Model.SizeBytes);

    public string AllEventsTooltip => Model.EventSummary;
}
