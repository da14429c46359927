/*
 * Exposes PICKSTYLE as an integer setting limited to 0–3 with default 1, stored in
 * DraftingSettings.PickStyle; MarkRun is not overridden here.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKSTYLE: group and associative hatch selection (0–3), kept in <see cref="DraftingSettings.PickStyle"/>.</summary>
public sealed class PickStyleCommand : IntSysvarCommandBase
{
    public override string Name => "PICKSTYLE";
    protected override int Min => 0;
    protected override int Max => 3;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.PickStyle;
    protected override void Set(DraftingSettings s, int value) => s.PickStyle = value;
}
