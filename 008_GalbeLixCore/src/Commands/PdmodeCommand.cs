/*
 * Sets the point marker style code in ctx.Settings.PdMode. Start shows the current code with its
 * description from PointDisplay. OnText parses an integer and asks PointDisplay.IsValidPdMode
 * whether the code is accepted. It then stores the code and redraws so that points use the new
 * marker.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD PDMODE — point marker style for visible Point (POINT) entities.</summary>
public sealed class PdmodeCommand : CadCommandBase
{
    public override string Name => "PDMODE";

    public override void Start(CommandContext ctx)
    {
        int pdMode = ctx.Settings.PdMode;
        // Set before the prompt appears, marking this prompt as one that expects numeric text.
        ExpectsNumericText = true;
        Prompt = $"PDMODE (0=chấm 1=không 2=chữ thập 3=X 4=gạch đứng; +32 vòng tròn, +64 ô vuông) <{pdMode}>:";
        ctx.Msg(
            $"PDMODE hiện tại: {PointDisplay.FormatPdMode(pdMode)} ({pdMode})");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank input completes through OnEnter and keeps the current code.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            && !int.TryParse(trimmed, out value))
        {
            ctx.Msg("PDMODE: nhập số nguyên (0–4, 32–36, 64–68 hoặc 96–100).");
            return CommandResult.Continue;
        }

        // A code that parses but is rejected keeps the command open with Continue and leaves the
        // setting unchanged.
        if (!PointDisplay.IsValidPdMode(value))
        {
            ctx.Msg("PDMODE: mã hợp lệ là 0–4 (hình cơ sở), cộng 32 (vòng tròn) hoặc 64 (ô vuông) hoặc 96 (cả hai).");
            return CommandResult.Continue;
        }

        ctx.Settings.PdMode = value;
        ctx.Msg($"PDMODE: {PointDisplay.FormatPdMode(value)} ({value}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
