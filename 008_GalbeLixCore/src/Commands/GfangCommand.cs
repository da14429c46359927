/*
 * Keeps the GFANG gradient angle as a double in DraftingSettings and echoes it; nothing is drawn.
 * Start shows the current value, text input is parsed and handed to SetGfang, and every successful
 * write goes through Finish, which repairs the stored value, sets GfangLastRun, messages and
 * redraws. The only rule on a value is that it be finite: NaN and infinity are rejected on input
 * and, if already stored, read back as DefaultValue by ResolveValue or overwritten by
 * EnsureDefaults. RunGfang offers the same write path to callers that have no prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-compatible <c>GFANG</c>.
/// <para>
/// <c>Gfang</c> is a REAL system variable storing the
/// gradient-fill angle, default <c>0</c>.
/// </para>
/// <para>
/// This MVP only stores and restores the value through
/// <see cref="DraftingSettings.GfangValue"/>; no fill geometry,
/// preview, or rotation is computed.
/// </para>
/// </summary>
public sealed class GfangCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored angle is NaN or infinite.
    /// </summary>
    public const double DefaultValue = 0;

    public override string Name => "GFANG";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        // The default shown in angle brackets is formatted with up to four decimals in invariant
        // culture.
        Prompt = "GFANG góc gradient <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Empty or null input acts like Enter and only reports the current value.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        // A parse failure or a non-finite number keeps the command active for another attempt.
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("GFANG: góc gradient phải là số.");
            return CommandResult.Continue;
        }
        // The value passes the finiteness check twice, once in TryParseValue and again in
        // SetGfang.
        return SetGfang(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GFANG: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Any non-finite stored value is reset to 0 before it is reported.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set even when the new value equals the old one.
        ctx.Settings.GfangLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Performs the same validate, store and Finish sequence as RunGfang(double, ctx).
    /// </summary>
    public static CommandResult SetGfang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("GFANG: góc gradient phải là số.");
            return CommandResult.Continue;
        }
        ctx.Settings.GfangValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Rewrites the current resolved value; a non-finite stored value is thereby replaced by 0.
    /// </summary>
    public static CommandResult RunGfang(CommandContext ctx)
        => RunGfang(ResolveValue(ctx.Settings), ctx);

    /// <summary>
    /// Applies a GFANG write without prompting.
    /// </summary>
    public static CommandResult RunGfang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("GFANG: góc gradient phải là số.");
            return CommandResult.Continue;
        }
        ctx.Settings.GfangValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        // TryParseDouble may yield NaN or infinity, so the finiteness check follows.
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        string trimmed = input.Trim();
        // Float style allows a sign, a decimal point and an exponent but no thousands separators,
        // so with a comma-decimal current culture "1,5" fails the invariant parse and succeeds as
        // 1.5 on the fallback.
        return double.TryParse(trimmed,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value)
            || double.TryParse(trimmed,
            NumberStyles.Float,
            CultureInfo.CurrentCulture,
            out value);
    }

    /// <summary>
    /// Any finite double is accepted, with no range limit on the angle.
    /// </summary>
    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.GfangValue))
            return DefaultValue;
        return settings.GfangValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.GfangValue))
            settings.GfangValue = DefaultValue;
    }

    /// <summary>
    /// Rounds to at most four decimals and drops trailing zeros: 12.345678 prints as "12.3457" and
    /// 30.0 as "30".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// LastRun is printed as lowercase true or false, not through bool.ToString.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => "GFANG hiện tại: value=" + FormatNumber(ResolveValue(settings))
            + ", lastRun=" + (settings.GfangLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "GFANG = " + FormatNumber(ResolveValue(settings)) + ".";
}
