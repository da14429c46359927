/*
 * Lets the user view and set MENUECHO, a 0–7 bit-flag value kept on ctx.Settings. Start prints the
 * current value, and OnText parses, range-checks, stores and redraws. FormatMenuEcho turns a value
 * into flag names for both messages.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENUECHO command — menu echo and prompt control bit flags (0–7).
/// </summary>
public sealed class MenuEchoCommand : CadCommandBase
{
    public override string Name => "MENUECHO";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.MenuEcho;
        Prompt = "MENUECHO (0–7, bit flags: 1=suppress menu echo, 2=suppress prompts, 4=disable ^P toggle):";
        ctx.Msg($"MENUECHO hiện tại: {FormatMenuEcho(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Parsing tries the invariant culture first and then the current culture. If both fail, an
        // error is printed and Continue is returned with the setting unchanged.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && !int.TryParse(trimmed, out value))
        {
            ctx.Msg("MENUECHO: nhập số nguyên (0–7).");
            return CommandResult.Continue;
        }

        if (!IsValidMenuEcho(value))
        {
            ctx.Msg("MENUECHO: giá trị phải từ 0 đến 7.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenuEcho = value;
        ctx.Msg($"MENUECHO: {FormatMenuEcho(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command without changing MenuEcho, while blank text in OnText returns
    /// Continue instead.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidMenuEcho(int menuEcho) => menuEcho is >= 0 and <= 7;

    public static string FormatMenuEcho(int menuEcho)
    {
        if (menuEcho == 0)
            return "0 (default)";

        // Each set bit adds its name, joined with " + ", so 5 (1+4) gives "5 (suppress menu echo +
        // disable ^P toggle)". A value with none of bits 1, 2 or 4 set, such as 8, falls to the
        // plain number.
        var parts = new List<string>();
        if ((menuEcho & 1) != 0) parts.Add("suppress menu echo");
        if ((menuEcho & 2) != 0) parts.Add("suppress prompts");
        if ((menuEcho & 4) != 0) parts.Add("disable ^P toggle");
        return parts.Count > 0
            ? $"{menuEcho} ({string.Join(" + ", parts)})"
            : menuEcho.ToString(CultureInfo.InvariantCulture);
    }
}
