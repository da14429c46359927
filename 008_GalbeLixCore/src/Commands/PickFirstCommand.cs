using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKFIRST: select objects before starting a command (ON/OFF), kept in <see cref="DraftingSettings.PickFirst"/>.</summary>
public sealed class PickFirstCommand : OnOffSysvarCommandBase
{
    public override string Name => "PICKFIRST";
    protected override bool Get(DraftingSettings s) => s.PickFirst;
    protected override void Set(DraftingSettings s, bool value) => s.PickFirst = value;
}
