/*
 * Sets the point marker size in ctx.Settings.PdSize from a typed number and redraws. The number is
 * stored as typed, with no range check here, so positive, negative and zero values all reach the
 * setting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD PDSIZE — point marker size (+absolute units, −% of view height, 0 = 5%).</summary>
public sealed class PdsizeCommand : CadCommandBase
{
    public override string Name => "PDSIZE";

    public override void Start(CommandContext ctx)
    {
        Prompt = "PDSIZE (+mm absolute, -% of view height, 0 = 5%):";
        ctx.Msg($"PDSIZE: {PointDisplay.FormatPdSize(ctx.Settings.PdSize)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Unlike PDMODE, blank input returns Continue and keeps waiting; only Enter ends the
        // command without a change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // Invariant parsing comes first, then the current culture. With a comma-decimal culture,
        // "1,5" fails the first try and becomes 1.5 on the second.
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
        {
            ctx.Msg("PDSIZE: nhập số (+mm, -px, hoặc 0).");
            return CommandResult.Continue;
        }

        ctx.Settings.PdSize = value;
        ctx.Msg($"PDSIZE: {PointDisplay.FormatPdSize(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
