/*
 * Holds data gathered for one skin: the champion name, optional skeleton and skin paths, texture
 * paths and hashes, and sound bank units. Each unit has a category, an optional voice-over, bank
 * paths and event names.
 */
namespace RuneterraVault.Core.LoL;

/// <summary>皮肤相关骨骼、贴图与音频库信息摘要。</summary>
public sealed class SkinMetadataSummary
{
    public string ChampionName { get; set; }
    public string? SkeletonPath { get; set; }
    public string? SimpleSkinPath { get; set; }
    public List<string> TexturePaths { get; } = new();
    public List<ulong> TextureHashes { get; } = new();
    /// <summary>音频库单元列表。</summary>
    public List<SkinBankUnitInfo> BankUnits { get; } = new();
}

/// <summary>音频库单元：类别、语音、库路径与事件名。</summary>
public sealed class SkinBankUnitInfo
{
    public string Category { get; init; } = "";
    public string? VoiceOver { get; init; }
    public List<string> BankPaths { get; init; } = new();
    public List<string> Events { get; init; } = new();
}
