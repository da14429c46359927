/*
 * Sets PolarDist in DraftingSettings from typed text, where 0 means unconstrained. A number is
 * accepted only when it parses and is non-negative. It is then stored and echoed, and the view is
 * redrawn. Enter completes without any change.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>POLARDIST — khoảng cách polar 0 nghĩa là không ràng buộc.</summary>
public sealed class PolarDistCommand : CadCommandBase
{
    public override string Name => "POLARDIST";

    public override void Start(CommandContext ctx)
    {
        var d = ctx.Settings.PolarDist;
        Prompt = "POLARDIST (khoảng cách polar, 0 = không ràng buộc):";
        ctx.Msg("POLARDIST hiện tại: " + FormatPolarDist(d));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank text keeps the prompt open rather than finishing, unlike Enter, which completes.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParsePolarDist(trimmed, out var d))
        {
            ctx.Msg("POLARDIST: nhập số không âm.");
            return CommandResult.Continue;
        }

        if (!IsValidPolarDist(d))
        {
            ctx.Msg("POLARDIST: khoảng cách phải là số không âm.");
            return CommandResult.Continue;
        }

        ctx.Settings.PolarDist = d;
        ctx.Msg("POLARDIST: " + FormatPolarDist(d));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// NaN fails this comparison, so a parsed "NaN" is rejected; "-1" parses but is also rejected
    /// here.
    /// </summary>
    public static bool IsValidPolarDist(double polarDist) => polarDist >= 0;

    public static bool TryParsePolarDist(string input, out double polarDist)
        => double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out polarDist)
           || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out polarDist);

    /// <summary>
    /// Exactly 0 gets the unconstrained label; other values show at most three decimals, so 2.12345
    /// prints as 2.123.
    /// </summary>
    public static string FormatPolarDist(double polarDist)
        => polarDist == 0 ? "0 (unconstrained)" : $"{polarDist:0.###}";
}
