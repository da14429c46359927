/*
 * Sets the integer DraftingSettings.Frame to a value from 0 to 3 and redraws, with FormatFrame
 * supplying the label for each mode in messages.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FRAME — toggles the display of frames (0–3).
/// </summary>
public sealed class FrameCommand : CadCommandBase
{
    public override string Name => "FRAME";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.Frame;
        Prompt = "FRAME (0=hide all, 1=display+plot, 2=display not plot, 3=individual settings):";
        ctx.Msg($"FRAME hiện tại: {FormatFrame(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = text.Trim();
        // Blank text keeps the prompt open; only Enter finishes without changing the setting.
        if (string.IsNullOrEmpty(raw))
            return CommandResult.Continue;

        // Invariant culture is tried first, then the current culture. Either way the number must
        // then pass IsValidFrame, so '4' parses but is rejected.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            !int.TryParse(raw, out value))
        {
            ctx.Msg("FRAME: nhập số nguyên (0–3).");
            return CommandResult.Continue;
        }

        if (!IsValidFrame(value))
        {
            ctx.Msg("FRAME: giá trị phải từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.Frame = value;
        ctx.Msg($"FRAME: {FormatFrame(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidFrame(int frame) => frame is >= 0 and <= 3;

    /// <summary>Human-readable label for frame mode.</summary>
    public static string FormatFrame(int frame)
        => frame switch
        {
            0 => "0 (hide all frames)",
            1 => "1 (display and plot)",
            2 => "2 (display not plot)",
            3 => "3 (individual settings)",
            _ => frame.ToString(CultureInfo.InvariantCulture),
        };
}
