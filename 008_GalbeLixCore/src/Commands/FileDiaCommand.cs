using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>FILEDIA: file dialogs instead of command-line prompts (ON/OFF), kept in <see cref="DraftingSettings.FileDia"/>.</summary>
public sealed class FileDiaCommand : OnOffSysvarCommandBase
{
    public override string Name => "FILEDIA";
    protected override bool Get(DraftingSettings s) => s.FileDia;
    protected override void Set(DraftingSettings s, bool value) => s.FileDia = value;
}
