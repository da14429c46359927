/*
 * Binds RIBBONCONTEXTSELECT, range 0 to 2 with default 1, to RibboncontextselectCount. Get and Set
 * map the value onto that field, and MarkRun sets RibboncontextselectLastRun for the
 * integer-variable base.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>RIBBONCONTEXTSELECT: contextual ribbon tab on selection (0–2), kept in <see cref="DraftingSettings.RibboncontextselectCount"/>.</summary>
public sealed class RibboncontextselectCommand : IntSysvarCommandBase
{
    public override string Name => "RIBBONCONTEXTSELECT";
    protected override int Min => 0;
    protected override int Max => 2;
    protected override int Default => 1;
    protected override int Get(DraftingSettings s) => s.RibboncontextselectCount;
    protected override void Set(DraftingSettings s, int value) => s.RibboncontextselectCount = value;
    protected override void MarkRun(DraftingSettings s) => s.RibboncontextselectLastRun = true;
}
