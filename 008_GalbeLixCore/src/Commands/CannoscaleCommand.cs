/*
 * Sets the current annotation scale in the settings from typed text, either a plain number or a
 * ratio a:b, which is read as b divided by a. Text that does not parse, or that gives a value that
 * is not finite and above zero, leaves the command waiting. A valid value is stored and the
 * drawing is redrawn, while Enter ends without changes.
 */
namespace GalbeLix.Core.Commands;

/// <summary>CANNOSCALE — đặt annotation scale hiện hành.</summary>
public sealed class CannoscaleCommand : CadCommandBase
{
    public override string Name => "CANNOSCALE";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.AnnotationScale;
        Prompt = "CANNOSCALE (annotation scale > 0):";
        ctx.Msg($"CANNOSCALE hiện tại: {AnnoUpdateCommand.FormatAnnotationScale(cur)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank text keeps prompting rather than ending the command as Enter does.
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        if (!TryParseScale(t, out var scale))
        {
            ctx.Msg("CANNOSCALE: nhập số annotation scale (> 0).");
            return CommandResult.Continue;
        }

        // Zero and negatives fail the first test, and 'NaN' or 'Infinity' typed as a plain number
        // fail IsFinite; the -1 from a ratio with a side of zero or less also lands here, so '0:5'
        // gets the range message rather than the format message.
        if (scale <= 0 || !double.IsFinite(scale))
        {
            ctx.Msg("CANNOSCALE: annotation scale phải > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnotationScale = scale;
        ctx.Msg($"CANNOSCALE: {AnnoUpdateCommand.FormatAnnotationScale(scale)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary><c>0.5</c> hoặc <c>1:20</c> → annotation scale = mẫu / tử (1:20 → 20).</summary>
    internal static bool TryParseScale(string input, out double scale)
    {
        scale = 0;
        var colon = input.IndexOf(':');
        if (colon >= 0)
        {
            if (!double.TryParse(input[..colon].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var lhs)
                || !double.TryParse(input[(colon + 1)..].Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var rhs)
                || !double.IsFinite(lhs) || !double.IsFinite(rhs))
                return false;

            // Returns the ratio as rhs/lhs: 1:20 gives 20 and 2:1 gives 0.5.
            scale = lhs > 0 && rhs > 0 ? rhs / lhs : -1;
            return true;
        }

        // A plain number may use the current culture's decimal separator, but ratio parts are read
        // with the invariant culture only.
        return double.TryParse(input, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out scale)
            || double.TryParse(input, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.CurrentCulture, out scale);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }
}
