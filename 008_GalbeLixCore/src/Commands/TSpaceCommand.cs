/*
 * Implements the TSPACE command, which stores a positive line-spacing factor in the shared
 * drafting settings and records an undo step for each change. Start shows the current value,
 * OnText parses the typed text and hands the number to SetTSpaceFactor, and the static helpers
 * resolve, parse and format the factor.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>TSPACE — ghi hệ số khoảng cách dòng mặc định khi tạo multiline text.</summary>
public sealed class TSpaceCommand : CadCommandBase
{
    public const double DefaultTSpaceFactor = 1.0;

    public override string Name => "TSPACE";

    public override void Start(CommandContext ctx)
    {
        // The prompt is built from the resolved factor, so a stored zero, negative or NaN value
        // shows as the default 1.
        double cur = ResolveTSpaceFactor(ctx.Settings);
        Prompt = $"TSPACE (hệ số khoảng dòng MTEXT > 0) <{FormatTSpaceFactor(cur)}>:";
        ctx.Msg($"TSPACE hiện tại: {FormatTSpaceFactor(cur)} (1.0 = single)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;
        // Text that parses but is not positive gets the specific message, and anything that does
        // not parse gets the generic one; both keep the prompt open.
        if (!TryParseTSpaceFactor(t, out double factor))
        {
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
                || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
            {
                if (parsed <= 0)
                {
                    ctx.Msg("TSPACE: hệ số khoảng dòng phải > 0.");
                    return CommandResult.Continue;
                }
            }
            ctx.Msg("TSPACE: nhập số hệ số khoảng dòng (> 0).");
            return CommandResult.Continue;
        }

        return SetTSpaceFactor(factor, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult SetTSpaceFactor(double factor, CommandContext ctx)
    {
        // This static method can be called directly, so it repeats the positive, finite check.
        if (factor <= 0 || double.IsNaN(factor) || double.IsInfinity(factor))
        {
            ctx.Msg("TSPACE: hệ số khoảng dòng phải > 0.");
            return CommandResult.Continue;
        }

        DraftingSettings settings = ctx.Settings;
        // The undo step restores the resolved value: a stored 0 gives before = 1.0, so undoing a
        // change to 1.5 writes 1.0, not 0.
        double before = ResolveTSpaceFactor(settings);
        // A value within 1e-12 of the current one reports and completes without pushing an undo
        // step.
        if (Math.Abs(before - factor) < 1e-12)
        {
            ctx.Msg($"TSPACE: {FormatTSpaceFactor(factor)}");
            return CommandResult.Completed;
        }

        settings.TSpaceFactor = factor;
        // The setting is written first; the undo entry's lambdas capture settings, before and
        // factor, swap the value back and forth, and redraw.
        ctx.Undo.Push(new LambdaUndo("TSPACE", () =>
        {
            settings.TSpaceFactor = before;
            ctx.Redraw();
        }, () =>
        {
            settings.TSpaceFactor = factor;
            ctx.Redraw();
        }));

        ctx.Msg($"TSPACE = {FormatTSpaceFactor(factor)} (MTEXT chưa đọc hệ số giãn dòng này).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static double ResolveTSpaceFactor(DraftingSettings settings)
        => settings.TSpaceFactor > 0 ? settings.TSpaceFactor : DefaultTSpaceFactor;

    public static bool TryParseTSpaceFactor(string input, out double factor)
    {
        factor = 0;
        // The invariant culture is tried first; under a culture with a comma decimal separator,
        // "1,5" fails it and then parses as 1.5.
        if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor)
            && !double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out factor))
            return false;
        return factor > 0 && !double.IsNaN(factor) && !double.IsInfinity(factor);
    }

    /// <summary>
    /// Up to four decimals with a dot: 1.0 shows as 1 and 1.23456 as 1.2346.
    /// </summary>
    public static string FormatTSpaceFactor(double factor)
        => factor.ToString("0.####", CultureInfo.InvariantCulture);
}
