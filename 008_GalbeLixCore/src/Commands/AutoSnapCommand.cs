/*
 * Lets the user view and change the AUTOSNAP bit-flag value in ctx.Settings.AutoSnap. Start shows
 * the current value. OnText parses the new value, checks its range, stores it and redraws. Empty
 * text keeps the prompt open, and OnEnter ends the command without changing anything.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOSNAP command stub — autosnap mode (0–63 bit flags).</summary>
public sealed class AutoSnapCommand : CadCommandBase
{
    public override string Name => "AUTOSNAP";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.AutoSnap;
        Prompt = "AUTOSNAP (0–63, bit flags: 1=endpoint, 2=midpoint, 4=center, 8=node, 16=quadrant, 32=intersection):";
        ctx.Msg("AUTOSNAP hiện tại: " + FormatAutoSnap(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
            return CommandResult.Continue;

        // Tries the invariant culture first, then the current culture. A failed parse leaves the
        // command active so the user can type again.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            !int.TryParse(raw, out value))
        {
            ctx.Msg("AUTOSNAP: nhập số nguyên (0–63).");
            return CommandResult.Continue;
        }

        // Numbers such as 64 or -1 parse fine but are rejected here, so the stored value stays as
        // it was.
        if (!IsValidAutoSnap(value))
        {
            ctx.Msg("AUTOSNAP: giá trị phải từ 0 đến 63.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutoSnap = value;
        ctx.Msg("AUTOSNAP: " + FormatAutoSnap(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    public static bool IsValidAutoSnap(int autoSnap)
        => autoSnap >= 0 && autoSnap <= 63;

    /// <summary>
    /// Only the cumulative values built from the lowest flags get a label. Any other value, such as
    /// 5 (endpoint plus center), is shown as a bare number.
    /// </summary>
    public static string FormatAutoSnap(int autoSnap)
        => autoSnap switch
        {
            0 => "0 (off)",
            1 => "1 (endpoint)",
            3 => "3 (endpoint + midpoint)",
            7 => "7 (endpoint + midpoint + center)",
            15 => "15 (endpoint + midpoint + center + node)",
            31 => "31 (endpoint + midpoint + center + node + quadrant)",
            63 => "63 (all markers)",
            _ => autoSnap.ToString(CultureInfo.InvariantCulture),
        };
}
