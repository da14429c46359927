/*
 * Exposes MEASUREMENT as an integer setting through IntSysvarCommandBase, limited to 0–1 with
 * default 0 and stored in DraftingSettings.MeasurementCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>MEASUREMENT: drawing units, 0 imperial / 1 metric (0–1), kept in <see cref="DraftingSettings.MeasurementCount"/>.</summary>
public sealed class MeasurementCommand : IntSysvarCommandBase
{
    public override string Name => "MEASUREMENT";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.MeasurementCount;
    protected override void Set(DraftingSettings s, int value) => s.MeasurementCount = value;
    /// <summary>
    /// Records in MeasurementLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.MeasurementLastRun = true;
}
