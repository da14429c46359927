/*
 * Integer setting held in FflimitCount. The base class accepts whole numbers from 0 to 100, reads
 * an out-of-range stored value as 0, and sets FflimitLastRun whenever it stores a value.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>FFLIMIT: font limit (0–100), kept in <see cref="DraftingSettings.FflimitCount"/>.</summary>
public sealed class FflimitCommand : IntSysvarCommandBase
{
    public override string Name => "FFLIMIT";
    protected override int Min => 0;
    protected override int Max => 100;
    protected override int Default => 0;
    protected override int Get(DraftingSettings s) => s.FflimitCount;
    protected override void Set(DraftingSettings s, int value) => s.FflimitCount = value;
    protected override void MarkRun(DraftingSettings s) => s.FflimitLastRun = true;
}
