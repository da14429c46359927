/*
 * Exposes MEASUREINIT as an integer setting through IntSysvarCommandBase, limited to 0–1 with
 * default 0 and stored in DraftingSettings.MeasureinitCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>MEASUREINIT: initial units, 0 imperial / 1 metric (0–1), kept in <see cref="DraftingSettings.MeasureinitCount"/>.</summary>
public sealed class MeasureinitCommand : IntSysvarCommandBase
{
    public override string Name => "MEASUREINIT";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.MeasureinitCount;
    protected override void Set(DraftingSettings s, int value) => s.MeasureinitCount = value;
    /// <summary>
    /// Records in MeasureinitLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.MeasureinitLastRun = true;
}
