/*
 * Reads and sets the snap/grid rotation angle in degrees, stored as SnapAngDeg in the shared
 * settings. Start echoes the current angle, and any number that parses is accepted without a range
 * check, then written, echoed and redrawn.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class SnapAngCommand : CadCommandBase
{
    public override string Name => "SNAPANG";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.SnapAngDeg;
        Prompt = "SNAPANG (góc xoay snap/lưới, độ):";
        ctx.Msg("SNAPANG hiện tại: " + FormatSnapAng(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank text keeps the prompt open, whereas an Enter event ends the command through
        // OnEnter with no change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseSnapAng(trimmed, out var value))
        {
            ctx.Msg("SNAPANG: nhập góc theo độ (số).");
            return CommandResult.Continue;
        }

        ctx.Settings.SnapAngDeg = value;
        ctx.Msg("SNAPANG: " + FormatSnapAng(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseSnapAng(string input, out double snapAngDeg)
    {
        snapAngDeg = 0d;
        // Invariant parsing comes first, so "1.5" is 1.5 everywhere; the current culture is the
        // fallback, e.g. "1,5" in a culture with a comma decimal separator.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out snapAngDeg)
            || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out snapAngDeg);
    }

    /// <summary>
    /// Shows at most four decimals with trailing zeros dropped: 30 gives "30°" and 12.345678 gives
    /// "12.3457°".
    /// </summary>
    public static string FormatSnapAng(double snapAngDeg) => $"{snapAngDeg:0.####}°";
}
