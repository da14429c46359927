using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKAUTO: automatic selection window at the prompt (ON/OFF), kept in <see cref="DraftingSettings.PickAuto"/>.</summary>
public sealed class PickAutoCommand : OnOffSysvarCommandBase
{
    public override string Name => "PICKAUTO";
    protected override bool Get(DraftingSettings s) => s.PickAuto;
    protected override void Set(DraftingSettings s, bool value) => s.PickAuto = value;
}
