/*
 * Reads and sets XFadeCtl, a whole-number percentage from 0 to 90. Start reports the current
 * value, OnText validates a new one, stores it and redraws, and Enter finishes without a change.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>XFADECTL — xref fading control (0–90).</summary>
public sealed class XFadeCtlCommand : CadCommandBase
{
    public override string Name => "XFADECTL";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.XFadeCtl;
        Prompt = "XFADECTL (0–90, % làm mờ xref):";
        ctx.Msg("XFADECTL hiện tại: " + FormatXFadeCtl(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Empty input leaves the command waiting for text.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Invariant parse first, current-culture parse as fallback; a non-integer such as 12.5
        // fails both.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            !int.TryParse(input, out value))
        {
            ctx.Msg("XFADECTL: nhập số nguyên (0–90).");
            return CommandResult.Continue;
        }

        if (!IsValidXFadeCtl(value))
        {
            ctx.Msg("XFADECTL: giá trị phải từ 0 đến 90.");
            return CommandResult.Continue;
        }

        ctx.Settings.XFadeCtl = value;
        ctx.Msg("XFADECTL: " + FormatXFadeCtl(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Inclusive bounds: 0 and 90 pass, while 91 and -1 fail.
    /// </summary>
    public static bool IsValidXFadeCtl(int xFadeCtl) => xFadeCtl is >= 0 and <= 90;

    /// <summary>
    /// Only the two ends get labels; 45 prints as 45%, and a stored value outside the range still
    /// prints with a percent sign.
    /// </summary>
    public static string FormatXFadeCtl(int xFadeCtl) =>
        xFadeCtl switch
        {
            0 => "0 (no fade)",
            90 => "90 (maximum fade)",
            _ => xFadeCtl.ToString(CultureInfo.InvariantCulture) + "%",
        };
}
