/*
 * Keeps a default viewport scale in the drafting settings, read and changed through one prompt.
 * Start shows the resolved value as the prompt default and prints the status. Typed text must be a
 * finite number of at least zero. It is written to PsvpscaleValue, and Finish then sets
 * PsvpscaleLastRun, echoes the value and requests a redraw. Enter or blank input only reports. An
 * invalid stored value reads as 0 wherever it is shown, and it is written back as 0 when reporting
 * or finishing.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PSVPSCALE — viewport scale trong paper space (1.4.266).
/// Nhớ tỷ lệ viewport mặc định cho lần tạo layout sau. Phi bản vẽ (không đổi
/// dirty flag).
/// </summary>
public sealed class PsvpscaleCommand : CadCommandBase
{
    public const double DefaultValue = 0;

    public override string Name => "PSVPSCALE";

    public override void Start(CommandContext ctx)
    {
        // ResolveValue never returns an invalid number, so the prompt default is a finite value of
        // at least zero even when settings hold NaN or a negative.
        var value = ResolveValue(ctx.Settings);
        Prompt = $"PSVPSCALE tỷ lệ viewport paper space <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so null, empty and all-space input all take the Enter path.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }
        // A parse or range failure returns Continue, which keeps the command open for another try
        // with settings untouched.
        if (!TryParseValue(t, out var value))
        {
            ctx.Msg("PSVPSCALE: tỷ lệ viewport phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        return SetPsvpscale(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PSVPSCALE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the message, so FormatRecorded prints the repaired value.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PsvpscaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPsvpscale(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("PSVPSCALE: tỷ lệ viewport phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        ctx.Settings.PsvpscaleValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-records the resolved value, which is always valid, so this overload always reaches Finish
    /// and marks LastRun.
    /// </summary>
    public static CommandResult RunPsvpscale(CommandContext ctx)
        => RunPsvpscale(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunPsvpscale(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("PSVPSCALE: tỷ lệ viewport phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        ctx.Settings.PsvpscaleValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// The out value comes from the parse, so after a false return it may hold a parsed but
    /// rejected number such as -2.
    /// </summary>
    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
        {
            return false;
        }
        return IsValidValue(value);
    }

    /// <summary>
    /// Invariant culture is tried first, so "1.5" always works. Under a comma-decimal current
    /// culture, "1,5" fails the invariant parse and then parses as 1.5. NumberStyles.Float allows
    /// an exponent but no thousands separators.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        var t = input.Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// NaN fails every comparison, and positive infinity passes value &gt;= 0, so the IsInfinity
    /// test is what rejects it. Zero is accepted.
    /// </summary>
    public static bool IsValidValue(double value)
        => value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.PsvpscaleValue))
        {
            return 0;
        }
        return settings.PsvpscaleValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.PsvpscaleValue))
        {
            settings.PsvpscaleValue = 0;
        }
    }

    /// <summary>
    /// Prints up to four decimals with a dot and drops trailing zeros: 3 gives "3" and 1.23456
    /// gives "1.2346".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
    {
        var v = ResolveValue(settings);
        return "PSVPSCALE hiện tại: value=" + FormatNumber(v)
            + ", lastRun=" + (settings.PsvpscaleLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var v = ResolveValue(settings);
        return "PSVPSCALE = " + FormatNumber(v) + ".";
    }
}
