/*
 * Gives the command line read and write access to one finite double stored in the shared drafting
 * settings. Text typed at the prompt is trimmed, validated and written through SetUserr5. Finish
 * then sets the last-run flag, prints the new value and asks for a redraw. Anything that does not
 * parse to a finite number keeps the command running with an error message, and the settings do
 * not change.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// USERR5 — user real value 5 (double). AutoCAD-compatible: USERR5 system variable.
/// </summary>
public sealed class Userr5Command : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "USERR5";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        Prompt = $"USERR5 real value <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>
    /// The empty check must come before parsing, so a bare Enter reports the value instead of
    /// producing the parse-error message.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseValue(trimmed, out var parsed))
        {
            ctx.Msg("USERR5: giá trị phải là số thực hữu hạn.");
            return CommandResult.Continue;
        }

        return SetUserr5(parsed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("USERR5: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.Userr5LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The finiteness guard repeats here for direct callers. Input from OnText has already passed
    /// it in TryParseValue.
    /// </summary>
    public static CommandResult SetUserr5(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("USERR5: giá trị phải là số thực hữu hạn.");
            return CommandResult.Continue;
        }

        ctx.Settings.Userr5Value = value;
        return Finish(ctx);
    }

    public static CommandResult RunUserr5(CommandContext ctx) =>
        RunUserr5(ResolveValue(ctx.Settings), ctx);

    /// <summary>
    /// Behaves like SetUserr5: a non-finite value returns Continue, and any finite one is stored
    /// and finished.
    /// </summary>
    public static CommandResult RunUserr5(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("USERR5: giá trị phải là số thực hữu hạn.");
            return CommandResult.Continue;
        }

        ctx.Settings.Userr5Value = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    /// <summary>
    /// Whenever the invariant parse succeeds, the current culture is never consulted. For example,
    /// "1.000" becomes 1 on the first attempt.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Every display path uses this, so NaN or infinity in the settings always shows as 0.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.Userr5Value))
            return 0;

        return settings.Userr5Value;
    }

    /// <summary>
    /// Writes 0 only when the stored value is not finite. A valid value, including a negative one,
    /// is left as is.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.Userr5Value))
            settings.Userr5Value = 0;
    }

    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"USERR5 hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.Userr5LastRun ? "true" : "false")}";

    /// <summary>
    /// With 12.3 stored, this produces "USERR5 = 12.3."
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"USERR5 = {FormatNumber(ResolveValue(settings))}.";
}
