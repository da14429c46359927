/*
 * Binds REGENMODE, range 0 to 1 with default 1, to RegenmodeCount. Get and Set map the value onto
 * that field, and MarkRun sets RegenmodeLastRun for the integer-variable base.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>REGENMODE: automatic regeneration (0–1), kept in <see cref="DraftingSettings.RegenmodeCount"/>.</summary>
public sealed class RegenmodeCommand : IntSysvarCommandBase
{
    public override string Name => "REGENMODE";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.RegenmodeCount;
    protected override void Set(DraftingSettings s, int value) => s.RegenmodeCount = value;
    protected override void MarkRun(DraftingSettings s) => s.RegenmodeLastRun = true;
}
