using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Dáng tooltip vẽ trên canvas (TOOLTIPSIZE, TOOLTIPTRANSPARENCY, màu nền/chữ ACI, -1 = mặc định).
/// </summary>
public readonly record struct KieuTooltip(double HeSoCo, int DoTrongSuot, int MauNenAci, int MauChuAci)
{
    public static readonly KieuTooltip MacDinh = new(1, 0, -1, -1);

    /// <summary>
    /// Dáng cho ô nhập động (<paramref name="dong"/>) hoặc các tooltip khác; DYNTOOLTIPS = 0 thì dáng
    /// đã chỉnh chỉ áp cho ô nhập động, tooltip khác giữ mặc định.
    /// </summary>
    public static KieuTooltip Tu(DraftingSettings s, bool dong) =>
        !dong && DyntooltipsCommand.ResolveCount(s) == 0
            ? MacDinh
            : new(1 + 0.1 * TooltipsizeCommand.ResolveCount(s), TooltiptransparencyCommand.ResolveCount(s),
                s.TooltipBackAci, s.TooltipTextAci);
}
