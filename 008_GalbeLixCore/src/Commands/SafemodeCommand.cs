/*
 * Binds SAFEMODE, range 0 to 1 with default 0, to SafemodeCount. Get and Set map the value onto
 * that field, and MarkRun sets SafemodeLastRun for the integer-variable base.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SAFEMODE: executable-file safety (0–1), kept in <see cref="DraftingSettings.SafemodeCount"/>.</summary>
public sealed class SafemodeCommand : IntSysvarCommandBase
{
    public override string Name => "SAFEMODE";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.SafemodeCount;
    protected override void Set(DraftingSettings s, int value) => s.SafemodeCount = value;
    protected override void MarkRun(DraftingSettings s) => s.SafemodeLastRun = true;
}
