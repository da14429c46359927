/*
 * Lets the user set the PDF underlay frame mode stored in ctx.Settings.PdfFrame. Start shows the
 * current value and the prompt. OnText then parses the text, range-checks it, stores it and
 * redraws; bad input returns Continue so the command waits for another try.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>PDF underlay frame visibility (0=off, 1=on, 2=on but not plotted).</summary>
public sealed class PdfFrameCommand : CadCommandBase
{
    public override string Name => "PDFFRAME";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.PdfFrame;
        Prompt = "PDFFRAME (0=off, 1=on, 2=on but not plotted):";
        ctx.Msg($"PDFFRAME hiện tại: {FormatPdfFrame(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Invariant culture is tried first and the current culture second, so plain digits such as
        // "2" parse either way; if both fail the command stays open.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && !int.TryParse(trimmed, out value))
        {
            ctx.Msg("PDFFRAME: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }

        // A number that parses but lies outside 0..2, such as 3, is rejected here and nothing is
        // stored.
        if (!IsValidPdfFrame(value))
        {
            ctx.Msg("PDFFRAME: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // The setting changes only after both checks pass, and Redraw follows so the view shows
        // the new value.
        ctx.Settings.PdfFrame = value;
        ctx.Msg($"PDFFRAME: {FormatPdfFrame(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command with no message and no change to the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        CommandResult.Completed;

    public static bool IsValidPdfFrame(int pdfFrame) => pdfFrame is >= 0 and <= 2;

    /// <summary>
    /// Values outside 0..2 fall through to their plain digits, so 7 shows as "7".
    /// </summary>
    public static string FormatPdfFrame(int pdfFrame) => pdfFrame switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        2 => "2 (on but not plotted)",
        _ => pdfFrame.ToString(CultureInfo.InvariantCulture)
    };
}
