/*
 * Exposes PLINETYPE as an integer setting through IntSysvarCommandBase, limited to 0–2 with
 * default 2 and stored in DraftingSettings.PlinetypeCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PLINETYPE: optimized polylines (0–2), kept in <see cref="DraftingSettings.PlinetypeCount"/>.</summary>
public sealed class PlinetypeCommand : IntSysvarCommandBase
{
    public override string Name => "PLINETYPE";
    protected override int Min => 0;
    protected override int Max => 2;
    protected override int Default => 2;
    protected override int Get(DraftingSettings s) => s.PlinetypeCount;
    protected override void Set(DraftingSettings s, int value) => s.PlinetypeCount = value;
    /// <summary>
    /// Records in PlinetypeLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.PlinetypeLastRun = true;
}
