/*
 * Switch held as an integer in FielddisplayCount. The inherited prompt accepts only 0 or 1, a
 * stored value outside that range reads as 1, and each accepted value also sets
 * FielddisplayLastRun.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>FIELDDISPLAY: field background display (0–1), kept in <see cref="DraftingSettings.FielddisplayCount"/>.</summary>
public sealed class FielddisplayCommand : IntSysvarCommandBase
{
    public override string Name => "FIELDDISPLAY";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.FielddisplayCount;
    protected override void Set(DraftingSettings s, int value) => s.FielddisplayCount = value;
    protected override void MarkRun(DraftingSettings s) => s.FielddisplayLastRun = true;
}
