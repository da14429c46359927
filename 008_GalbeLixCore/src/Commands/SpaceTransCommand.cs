/*
 * Converts a typed length between model and paper units and prints the result, without changing
 * settings or entities. Input goes through two steps tracked in _step: first a direction (M or P,
 * with Enter meaning M), then a positive length. Finish then resolves a model-to-paper factor,
 * multiplies or divides the length by it, and echoes the result with its 1:n ratio. The factor
 * comes from the document's active viewport scale, otherwise from settings.AnnotationScale, and
 * otherwise from a 1:100 default. The static helpers work without the interactive steps.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

public sealed class SpaceTransCommand : CadCommandBase
{
    /// <summary>
    /// Denominator used when neither the viewport nor the annotation scale gives a usable factor;
    /// it corresponds to a factor of 0.01.
    /// </summary>
    public const double DefaultScaleDenominator = 100.0;

    private enum Step
    {
        Direction,
        Length,
    }

    private Step _step;
    /// <summary>
    /// Direction chosen in the first step, where true means multiply by the factor. Start resets it
    /// so one run's choice does not carry into the next.
    /// </summary>
    private bool _modelToPaper = true;

    public override string Name => "SPACETRANS";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Direction;
        _modelToPaper = true;
        Prompt = "Chuyển đổi [M=Model→Paper/P=Paper→Model] <M>:";
        ctx.Msg("SPACETRANS — đổi chiều dài model/paper theo tỷ lệ viewport");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Direction)
        {
            _modelToPaper = true;
            BeginLength(ctx);
            return CommandResult.Continue;
        }

        // In the length step Enter has no default and only repeats the request.
        ctx.Msg("SPACETRANS: nhập chiều dài (> 0).");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        switch (_step)
        {
            case Step.Direction:
                if (string.IsNullOrEmpty(trimmed))
                {
                    _modelToPaper = true;
                    BeginLength(ctx);
                    return CommandResult.Continue;
                }

                if (!TryParseDirection(trimmed, out var modelToPaper))
                {
                    ctx.Msg("SPACETRANS: nhập M (Model→Paper) hoặc P (Paper→Model).");
                    return CommandResult.Continue;
                }

                _modelToPaper = modelToPaper;
                BeginLength(ctx);
                return CommandResult.Continue;

            case Step.Length:
                if (string.IsNullOrEmpty(trimmed))
                {
                    ctx.Msg("SPACETRANS: nhập chiều dài (> 0).");
                    return CommandResult.Continue;
                }

                if (!TryParseLength(trimmed, out var length))
                {
                    ctx.Msg("SPACETRANS: chiều dài phải là số > 0.");
                    return CommandResult.Continue;
                }

                // Here the length is already known to be positive and finite.
                return Finish(ctx, length, _modelToPaper);

            default:
                return CommandResult.Continue;
        }
    }

    private void BeginLength(CommandContext ctx)
    {
        _step = Step.Length;
        var side = _modelToPaper ? "model" : "paper";
        Prompt = $"Chiều dài {side} (> 0):";
    }

    public static CommandResult Finish(CommandContext ctx, double length, bool modelToPaper)
    {
        // Nothing is stored and no redraw happens: this command only reports.
        var factor = ResolveModelToPaperFactor(ctx.Document, ctx.Settings);
        var output = ConvertLength(length, modelToPaper, factor);
        var denominator = ScaleDenominatorFromFactor(factor);
        ctx.Msg(FormatEcho(length, output, modelToPaper, denominator));
        return CommandResult.Completed;
    }

    /// <summary>Positive model→paper factor: active viewport, else AnnotationScale (1:n or 0–1).</summary>
    public static double ResolveModelToPaperFactor(ProjectDocument doc, DraftingSettings settings)
    {
        var viewport = doc.ActiveViewportScale;
        // A null, zero or negative viewport scale falls through to the annotation scale.
        if (viewport is > 0)
        {
            return viewport.Value;
        }

        var annotation = settings.AnnotationScale;
        // Values ≥ 1 are read as n in 1:n, and smaller positive values as the factor itself: 50
        // gives 0.02, while 0.25 stays 0.25. An annotation scale of exactly 1 (within 1e-12), zero
        // or a negative value falls through to the 1:100 default rather than 1:1.
        if (annotation > 0 && Math.Abs(annotation - 1.0) > 1e-12)
        {
            // Both branches return a positive factor, so the default and every branch above give
            // ConvertLength a non-zero divisor.
            return annotation >= 1.0 ? 1.0 / annotation : annotation;
        }

        return 1.0 / DefaultScaleDenominator;
    }

    public static double ScaleDenominatorFromFactor(double modelToPaperFactor)
    {
        // The denominator is the inverse of the factor: 0.02 gives 50, printed as "1:50". The
        // default branch applies only to a factor that is not positive.
        return modelToPaperFactor > 0 ? 1.0 / modelToPaperFactor : DefaultScaleDenominator;
    }

    /// <summary>model→paper multiplies by factor; paper→model divides.</summary>
    public static double ConvertLength(double length, bool modelToPaper, double modelToPaperFactor)
    {
        // With a factor of 0.01, a model length of 250 becomes 2.5 on paper, and a paper length of
        // 2.5 becomes 250 in the model.
        return modelToPaper
            ? length * modelToPaperFactor
            : length / modelToPaperFactor;
    }

    public static bool TryParseDirection(string input, out bool modelToPaper)
    {
        modelToPaper = true;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Only whole words match, ignoring case, so anything else, such as "MOD", is rejected and
        // the direction is asked for again.
        if (trimmed.Equals("M", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("MODEL", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("MODELSPACE", StringComparison.OrdinalIgnoreCase))
        {
            modelToPaper = true;
            return true;
        }

        if (trimmed.Equals("P", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PAPER", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("PAPERSPACE", StringComparison.OrdinalIgnoreCase))
        {
            modelToPaper = false;
            return true;
        }

        return false;
    }

    public static bool TryParseLength(string input, out double length)
    {
        length = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out length)
            && !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out length))
        {
            return false;
        }

        // Rejects zero, negatives, NaN and both infinities; for example "1e400" parses to infinity
        // and fails here.
        return length > 0 && double.IsFinite(length);
    }

    public static string FormatNumber(double value)
    {
        // Prints up to four decimals in the invariant culture, so 1/3 shows as 0.3333 and whole
        // numbers show with no decimal point.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatScaleRatio(double denominator)
    {
        return "1:" + FormatNumber(denominator);
    }

    public static string FormatEcho(double inputLength, double outputLength, bool modelToPaper, double denominator)
    {
        var ratio = FormatScaleRatio(denominator);
        return modelToPaper
            ? $"SPACETRANS: {FormatNumber(inputLength)} model → {FormatNumber(outputLength)} paper ({ratio})"
            : $"SPACETRANS: {FormatNumber(inputLength)} paper → {FormatNumber(outputLength)} model ({ratio})";
    }
}
