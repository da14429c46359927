/*
 * Exposes PELLIPSE as an integer setting through IntSysvarCommandBase, limited to 0–1 with default
 * 0 and stored in DraftingSettings.PellipseCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PELLIPSE: ellipse type, 0 true ellipse / 1 polyline (0–1), kept in <see cref="DraftingSettings.PellipseCount"/>.</summary>
public sealed class PellipseCommand : IntSysvarCommandBase
{
    public override string Name => "PELLIPSE";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.PellipseCount;
    protected override void Set(DraftingSettings s, int value) => s.PellipseCount = value;
    /// <summary>
    /// Records in PellipseLastRun that the command has been run.
    /// </summary>
    protected override void MarkRun(DraftingSettings s) => s.PellipseLastRun = true;
}
