/*
 * Exposes PLINECONVERTMODE as an integer setting through IntSysvarCommandBase, limited to 0–1 with
 * default 0 and stored in DraftingSettings.PlineconvertmodeCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PLINECONVERTMODE: spline-to-polyline fitting (0–1), kept in <see cref="DraftingSettings.PlineconvertmodeCount"/>.</summary>
public sealed class PlineconvertmodeCommand : IntSysvarCommandBase
{
    public override string Name => "PLINECONVERTMODE";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.PlineconvertmodeCount;
    protected override void Set(DraftingSettings s, int value) => s.PlineconvertmodeCount = value;
    /// <summary>
    /// Records in PlineconvertmodeLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.PlineconvertmodeLastRun = true;
}
