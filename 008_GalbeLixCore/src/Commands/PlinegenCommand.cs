/*
 * Exposes PLINEGEN as an integer setting through IntSysvarCommandBase, limited to 0–1 with default
 * 0 and stored in DraftingSettings.PlinegenCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PLINEGEN: linetype generation along polylines (0–1), kept in <see cref="DraftingSettings.PlinegenCount"/>.</summary>
public sealed class PlinegenCommand : IntSysvarCommandBase
{
    public override string Name => "PLINEGEN";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.PlinegenCount;
    protected override void Set(DraftingSettings s, int value) => s.PlinegenCount = value;
    /// <summary>
    /// Records in PlinegenLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.PlinegenLastRun = true;
}
