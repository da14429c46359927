/*
 * Reads and sets the XClipFrame setting. Start shows the current value, OnText accepts an integer
 * from 0 to 2 and stores it, and Enter ends the command without a change.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>XCLIPFRAME — xref clip frame (0–2).</summary>
public sealed class XClipFrameCommand : CadCommandBase
{
    public override string Name => "XCLIPFRAME";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.XClipFrame;
        Prompt = "XCLIPFRAME (0=not visible/not plotted, 1=displayed+plotted, 2=displayed not plotted):";
        ctx.Msg("XCLIPFRAME hiện tại: " + FormatXClipFrame(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank input keeps the prompt open rather than ending the command.
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        // Tries invariant culture first, then the current culture; " 3 " is trimmed, parses as 3
        // and then fails the range check.
        if (!int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) &&
            !int.TryParse(input, out value))
        {
            ctx.Msg("XCLIPFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        if (!IsValidXClipFrame(value))
        {
            ctx.Msg("XCLIPFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.XClipFrame = value;
        ctx.Msg("XCLIPFRAME: " + FormatXClipFrame(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter completes with the setting untouched.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidXClipFrame(int xClipFrame) => xClipFrame is >= 0 and <= 2;

    /// <summary>
    /// A stored value outside 0–2 still prints, as the bare number.
    /// </summary>
    public static string FormatXClipFrame(int xClipFrame) =>
        xClipFrame switch
        {
            0 => "0 (not visible/not plotted)",
            1 => "1 (displayed+plotted)",
            2 => "2 (displayed not plotted)",
            _ => xClipFrame.ToString(CultureInfo.InvariantCulture),
        };
}
