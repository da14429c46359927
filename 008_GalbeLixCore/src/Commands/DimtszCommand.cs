/*
 * Sets DIMTSZ and applies it to the current dimension style. A value above zero turns the style's
 * arrowheads into ticks of that size. Zero or a negative value switches them back to closed filled
 * arrows with tick size 0. OnText and the static SetDimtsz and RunDimtsz all store the value in
 * ctx.Settings.DimtszValue and then call Finish. Finish marks DimtszLastRun and updates the style,
 * pushing an undo step only when the style actually changes. NaN or infinite values are refused
 * everywhere, and ResolveValue maps an invalid stored value to 0.
 */
using System.Globalization;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD-style DIMTSZ: kích thước gạch chéo (tick) ở đầu mút kích thước. Empty Enter reports the current DIMTSZ value;
/// a value &gt; 0 switches the current dimension style to ticks, 0 switches back to closed filled arrows.
/// </summary>
public sealed class DimtszCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "DIMTSZ";

    public override void Start(CommandContext ctx)
    {
        // ResolveValue keeps the prompt default finite even if the stored value is NaN or
        // infinite.
        double currentValue = ResolveValue(ctx.Settings);
        Prompt = "DIMTSZ tick size <" + FormatNumber(currentValue) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports the value and completes. It does not set DimtszLastRun or touch the
    /// style.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank text is treated like Enter, so it reports and completes, unlike commands that
            // answer Continue.
            return OnEnter(ctx);
        }

        // TryParseValue also refuses "NaN" and infinite values, which double.TryParse itself
        // accepts.
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("DIMTSZ: kích thước tick phải là số.");
            return CommandResult.Continue;
        }

        return SetDimtsz(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMTSZ: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Applies the stored value. EnsureDefaults first replaces an invalid stored value with 0, so
    /// newTick is always finite.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimtszLastRun = true;
        double newTick = ResolveValue(ctx.Settings);

        DimStyleDefinition style = ctx.Document.DimStyles.EnsureCurrent();
        DimArrowheadKind oldKind = style.ArrowheadKind;
        double oldTick = style.TickSizeMm;
        // Examples: value 1.5 → Tick with size 1.5, value 0 → ClosedFilled with size 0, value -2 →
        // ClosedFilled with size 0, while Settings keeps -2.
        DimArrowheadKind newKind = newTick > 0.0 ? DimArrowheadKind.Tick : DimArrowheadKind.ClosedFilled;
        double mmTick = newTick > 0.0 ? newTick : 0.0;

        // The 1e-9 tolerance stops float noise from counting as a change. When kind and size
        // already match, no style write and no undo step happen, but the message and redraw still
        // run.
        if (oldKind != newKind || Math.Abs(oldTick - mmTick) > 1e-9)
        {
            style.ArrowheadKind = newKind;
            style.TickSizeMm = mmTick;
            // The lambdas hold the style object taken from EnsureCurrent. Undo and redo switch
            // only its ArrowheadKind and TickSizeMm, and leave Settings alone.
            ctx.Undo.Push(new Undo.LambdaUndo(
                "DIMTSZ",
                () =>
                {
                    style.ArrowheadKind = oldKind;
                    style.TickSizeMm = oldTick;
                },
                () =>
                {
                    style.ArrowheadKind = newKind;
                    style.TickSizeMm = mmTick;
                }));
        }

        // The message shows the stored settings value, e.g. "-2", not the clamped style size.
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Applies a command-line entry.</summary>
    public static CommandResult SetDimtsz(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DIMTSZ: kích thước tick phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtszValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Routes DIMTSZ commands to the current stored value without creating a fake instance.
    /// </summary>
    public static CommandResult RunDimtsz(CommandContext ctx)
    {
        // Re-applies the stored value, or 0 when it is invalid, through the same path as an
        // explicit value.
        return RunDimtsz(ResolveValue(ctx.Settings), ctx);
    }

    /// <summary>
    /// Has the same body as SetDimtsz.
    /// </summary>
    public static CommandResult RunDimtsz(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DIMTSZ: kích thước tick phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimtszValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0.0;
        if (!TryParseDouble(input, out value))
        {
            return false;
        }

        return IsValidValue(value);
    }

    /// <summary>
    /// Trims again itself, so it is safe for callers that have not trimmed. Blank or whitespace
    /// input returns false with value 0.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Reads without writing. EnsureDefaults is the version that corrects the stored value.
    /// </summary>
    public static double ResolveValue(Drafting.DraftingSettings settings)
    {
        return IsValidValue(settings.DimtszValue)
            ? settings.DimtszValue
            : DefaultValue;
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidValue(settings.DimtszValue))
        {
            settings.DimtszValue = DefaultValue;
        }
    }

    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses ResolveValue, so an invalid stored value is shown as 0.
    /// </summary>
    public static string FormatStatus(Drafting.DraftingSettings settings)
        => "DIMTSZ hiện tại: value=" + FormatNumber(ResolveValue(settings))
           + ", lastRun=" + (settings.DimtszLastRun ? "true" : "false");

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => "DIMTSZ = " + FormatNumber(ResolveValue(settings))
           + " (đổi đầu mút của kiểu kích thước hiện hành sang gạch chéo (0 = mũi tên đặc)).";
}
