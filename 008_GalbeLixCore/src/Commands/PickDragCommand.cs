using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKDRAG: drag to draw the selection window (ON/OFF), kept in <see cref="DraftingSettings.PickDrag"/>.</summary>
public sealed class PickDragCommand : OnOffSysvarCommandBase
{
    public override string Name => "PICKDRAG";
    protected override bool Get(DraftingSettings s) => s.PickDrag;
    protected override void Set(DraftingSettings s, bool value) => s.PickDrag = value;
}
