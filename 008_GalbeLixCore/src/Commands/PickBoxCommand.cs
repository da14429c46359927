/*
 * Exposes PICKBOX as an integer setting through IntSysvarCommandBase, limited to 0–50 with default
 * 3 and stored in DraftingSettings.PickBox.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PICKBOX: cỡ ô chọn (pixel, 0–50), kept in <see cref="DraftingSettings.PickBox"/>.</summary>
public sealed class PickBoxCommand : IntSysvarCommandBase
{
    public override string Name => "PICKBOX";
    protected override int Min => 0;
    protected override int Max => 50;
    protected override int Default => 3;
    protected override int Get(DraftingSettings s) => s.PickBox;
    protected override void Set(DraftingSettings s, int value) => s.PickBox = value;

    /// <summary>
    /// Invariant culture keeps the number's text the same whatever the locale.
    /// </summary>
    public static string FormatPickBox(int pickBox) => pickBox.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
