/*
 * Binds REGENAUTO, range 0 to 1 with default 1, to RegenautoCount. Get and Set map the value onto
 * that field, and MarkRun sets RegenautoLastRun for the integer-variable base.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>REGENAUTO: automatic regeneration (0–1), kept in <see cref="DraftingSettings.RegenautoCount"/>.</summary>
public sealed class RegenautoCommand : IntSysvarCommandBase
{
    public override string Name => "REGENAUTO";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.RegenautoCount;
    protected override void Set(DraftingSettings s, int value) => s.RegenautoCount = value;
    protected override void MarkRun(DraftingSettings s) => s.RegenautoLastRun = true;
}
