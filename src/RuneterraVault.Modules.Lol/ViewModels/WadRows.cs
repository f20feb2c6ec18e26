/*
 * Immutable rows pairing a WAD summary or entry with display strings the view model computes.
 */
using RuneterraVault.Core.LoL;

namespace RuneterraVault.Modules.Lol.ViewModels;

public sealed record WadNodeRow(WadSummaryItem Summary, string DisplayLabel, string SubLabel);

public sealed record WadEntryRow(WadEntryItem Entry, string DisplayPath, string ExtensionLabel, string SizeLabel, string CategoryLabel);
