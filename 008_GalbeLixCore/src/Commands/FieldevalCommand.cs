/*
 * Integer from 0 to 31, default 31, which is the sum of all five FieldUpdateTrigger bits
 * (1+2+4+8+16). The base class parses and range-checks input, and a valid value sets
 * FieldevalLastRun.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>FIELDEVAL: field update triggers (0–31), kept in <see cref="DraftingSettings.FieldevalCount"/>.</summary>
public sealed class FieldevalCommand : IntSysvarCommandBase
{
    public override string Name => "FIELDEVAL";
    protected override int Min => 0;
    protected override int Max => 31;
    protected override int Default => 31;
    protected override int Get(DraftingSettings s) => s.FieldevalCount;
    protected override void Set(DraftingSettings s, int value) => s.FieldevalCount = value;
    protected override void MarkRun(DraftingSettings s) => s.FieldevalLastRun = true;
}
