using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKADD: new picks add to the selection (OFF: they replace it) (ON/OFF), kept in <see cref="DraftingSettings.PickAdd"/>.</summary>
public sealed class PickAddCommand : OnOffSysvarCommandBase
{
    public override string Name => "PICKADD";
    protected override bool Get(DraftingSettings s) => s.PickAdd;
    protected override void Set(DraftingSettings s, bool value) => s.PickAdd = value;

    /// <summary>ON/OFF/TOGGLE or 1/0; TOGGLE flips <paramref name="current"/>.</summary>
    public static bool TryParseInput(string input, bool current, out bool pickAdd) => TryParseOnOff(input, current, out pickAdd);

    public static string FormatPickAdd(bool pickAdd) => FormatOnOff(pickAdd);
}
