/*
 * Exposes the EXTNAMES integer setting, with range 0 to 1 and default 1. The shared base handles
 * input and bounds; this class maps the value onto DraftingSettings.ExtnamesCount and marks the
 * run.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>EXTNAMES: named-object name rules (0–1), kept in <see cref="DraftingSettings.ExtnamesCount"/>.</summary>
public sealed class ExtnamesCommand : IntSysvarCommandBase
{
    public override string Name => "EXTNAMES";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.ExtnamesCount;
    protected override void Set(DraftingSettings s, int value) => s.ExtnamesCount = value;
    protected override void MarkRun(DraftingSettings s) => s.ExtnamesLastRun = true;
}
