/*
 * Command that shows the effective overall dimension scale and writes a new value both to the
 * document's dimension styles, under the key DIMSCALE, and to DraftingSettings.DimScale, so the
 * two hold the same value after each successful entry.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi hệ số DIMSCALE của kiểu kích thước và <see cref="DraftingSettings.DimScale"/> (AutoCAD DIMSCALE).</summary>
public sealed class DimScaleCommand : CadCommandBase
{
    public const double DefaultDimScale = 1.0;

    public override string Name => "DIMSCALE";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Document.DimStyles.GetEffectiveOverallScale(DefaultDimScale);
        ExpectsNumericText = true;
        Prompt = "DIMSCALE — hệ số tỉ lệ tổng thể của kiểu kích thước, giá trị mới <" + FormatDimScale(cur) + ">:";
        ctx.Msg("DIMSCALE hiện tại: " + FormatDimScale(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        if (string.IsNullOrEmpty(t))
        {
            return CommandResult.Continue;
        }

        // Invariant culture is tried before the current culture, so a dot decimal always parses.
        if (!double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)
            && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            ctx.Msg("DIMSCALE: nhập số hệ số tỉ lệ (>= 0).");
            return CommandResult.Continue;
        }

        // Zero is accepted; negatives, NaN and infinities, which double.TryParse can return for
        // inputs like "-1", "NaN" or an overflowing number, are refused and the prompt stays open.
        if (parsed < 0 || double.IsNaN(parsed) || double.IsInfinity(parsed))
        {
            ctx.Msg("DIMSCALE: hệ số tỉ lệ phải >= 0 (0 = lấy theo khung nhìn).");
            return CommandResult.Continue;
        }

        ctx.Document.DimStyles.DatDe("DIMSCALE", parsed);
        ctx.Settings.DimScale = parsed;
        ctx.Msg("DIMSCALE: " + FormatDimScale(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter with no text completes and leaves the scale unchanged.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static string FormatDimScale(double scale) =>
        scale.ToString("0.####", CultureInfo.InvariantCulture);
}
