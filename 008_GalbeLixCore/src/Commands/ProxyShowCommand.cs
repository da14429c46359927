/*
 * Sets DraftingSettings.ProxyShow to an integer from 0 to 2 typed at the prompt, then prints the
 * value with its label and redraws. Start only reports the current value. Blank text keeps the
 * prompt open, and Enter completes with no change.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ProxyShowCommand : CadCommandBase
{
    public override string Name => "PROXYSHOW";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.ProxyShow;
        Prompt = "PROXYSHOW (0=not shown, 1=graphic images, 2=bounding box):";
        ctx.Msg($"PROXYSHOW hiện tại: {FormatProxyShow(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // The invariant culture is tried first, then int.TryParse's default current-culture parse.
        // A non-number and an out-of-range number get separate messages, and both keep the prompt
        // open.
        if (!int.TryParse(input, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var proxyShow)
            && !int.TryParse(input, out proxyShow))
        {
            ctx.Msg("PROXYSHOW: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidProxyShow(proxyShow))
        {
            ctx.Msg("PROXYSHOW: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.ProxyShow = proxyShow;
        ctx.Msg($"PROXYSHOW: {FormatProxyShow(proxyShow)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    public static bool IsValidProxyShow(int proxyShow)
        => proxyShow is >= 0 and <= 2;

    /// <summary>
    /// A stored value outside 0–2 prints as the bare number, so 7 shows as "7".
    /// </summary>
    public static string FormatProxyShow(int proxyShow)
        => proxyShow switch
        {
            0 => "0 (not shown)",
            1 => "1 (graphic images)",
            2 => "2 (bounding box)",
            _ => proxyShow.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
}
