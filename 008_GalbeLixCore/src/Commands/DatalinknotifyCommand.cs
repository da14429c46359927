/*
 * Exposes the DATALINKNOTIFY integer setting, with range 0 to 2 and default 2. The shared base
 * class handles input and bounds; this class only maps the value onto DraftingSettings and marks
 * the run.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DATALINKNOTIFY: data link notification (0–2), kept in <see cref="DraftingSettings.DatalinknotifyCount"/>.</summary>
public sealed class DatalinknotifyCommand : IntSysvarCommandBase
{
    public override string Name => "DATALINKNOTIFY";
    protected override int Min => 0;
    protected override int Max => 2;
    protected override int Default => 2;
    protected override int Get(DraftingSettings s) => s.DatalinknotifyCount;
    protected override void Set(DraftingSettings s, int value) => s.DatalinknotifyCount = value;
    protected override void MarkRun(DraftingSettings s) => s.DatalinknotifyLastRun = true;
}
