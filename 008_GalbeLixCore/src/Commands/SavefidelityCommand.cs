/*
 * Binds SAVEFIDELITY, range 0 to 1 with default 1, to SavefidelityEnabled. Get and Set map the
 * value onto that field, and MarkRun sets SavefidelityLastRun for the integer-variable base.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SAVEFIDELITY: annotative fidelity on save (0–1), kept in <see cref="DraftingSettings.SavefidelityEnabled"/>.</summary>
public sealed class SavefidelityCommand : IntSysvarCommandBase
{
    public override string Name => "SAVEFIDELITY";
    protected override int Min => 0;
    protected override int Max => 1;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.SavefidelityEnabled;
    protected override void Set(DraftingSettings s, int value) => s.SavefidelityEnabled = value;
    protected override void MarkRun(DraftingSettings s) => s.SavefidelityLastRun = true;
}
