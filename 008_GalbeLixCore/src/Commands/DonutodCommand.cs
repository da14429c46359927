using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DONUTOD — đặt đường kính ngoài mặc định cho các lệnh tạo donut.
///
/// DONUTOD là lệnh thiết lập cấu hình: không vẽ mà chỉ ghi giá trị
/// <see cref="DraftingSettings.DonutodValue"/> để lệnh DONUT dùng sau này.
///
/// Prompt AutoCAD:
///   DONUTOD đường kính ngoài donut <giá trị hiện tại>:
///
/// Ví dụ:
///   DONUTOD
///   0
///   hoặc: DONUTOD 0    (Enter để xác nhận)
///
/// Nhận gì:
///   - Số thực ≥ 0 (đường kính ngoài).
///   - Invariant: 5, 5.25. Locale hiện tại: 5,25 cũng OK.
///   - Enter trống: giữ giá trị hiện tại (không đổi).
///
/// Validation:
///   - value < 0 → reject.
///   - value == 0 cho phép ⇒ donut điểm.
/// </summary>
public sealed class DonutodCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored diameter is NaN, infinite or negative, so the prompt and the
    /// reports always show a usable number.
    /// </summary>
    public const double DefaultValue = 1.0;

    public override string Name => "DONUTOD";

    public override void Start(CommandContext ctx)
    {
        // This reads the fallback value without writing it to settings. Settings are only repaired
        // later, in ReportCurrent or Finish.
        double current = ResolveValue(ctx.Settings);
        Prompt = $"DONUTOD đường kính ngoài donut <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter trống → giữ giá trị hiện tại và report.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null is treated like an empty string, so a bare Enter and a null both end in
        // ReportCurrent and leave the value unchanged.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // An invalid entry keeps the command open (Continue) so the user can type again. Settings
        // stay untouched.
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("DONUTOD: đường kính ngoài phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        return SetDonutod(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DONUTOD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Hiển thị giá trị hiện tại (Enter trống). Không đổi settings.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Ghi nhận giá trị đã đặt vào settings + report + redraw.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful write, never by ReportCurrent. The status line can
        // therefore tell whether a value was ever recorded.
        ctx.Settings.DonutodLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Áp dụng đường kính ngoài mới.
    /// </summary>
    public static CommandResult SetDonutod(double value, CommandContext ctx)
    {
        // Checked again here because callers can pass a value that never went through
        // TryParseValue.
        if (!IsValidValue(value))
        {
            ctx.Msg("DONUTOD: đường kính ngoài phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        ctx.Settings.DonutodValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Entry cấp cao: áp dụng giá trị đã lưu trong settings.
    /// </summary>
    public static CommandResult RunDonutod(CommandContext ctx)
        => RunDonutod(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunDonutod(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DONUTOD: đường kính ngoài phải là số ≥ 0.");
            return CommandResult.Continue;
        }
        ctx.Settings.DonutodValue = value;
        return Finish(ctx);
    }

    // ── Parsing / validation helpers ────────────────────────────────

    /// <summary>
    /// Parse a donut outer-diameter token (raw) into a real ≥ 0.
    /// Accepts invariant ("5.25") and current-culture ("5,25") float input.
    /// </summary>
    public static bool TryParseValue(string? input, out double value)
    {
        // The out value must be assigned before any early return. If the value is out of range it
        // may still hold the parsed number, such as -2, while the method returns false.
        value = 0.0;
        if (!TryParseDouble(input, out value)) return false;
        return IsValidValue(value);
    }

    /// <summary>
    /// Accepts culture-invariant ("5.25") AND current-culture ("5,25")
    /// decimal input:
    ///   1. TryParse(InvariantCulture).
    ///   2. TryParse(CurrentCulture).
    /// Infallible: never throws.
    /// </summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        // Null, empty or whitespace fails at once, without trying either culture.
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string t = input.Trim();
        // The invariant culture is tried first, so "5.25" always parses. NumberStyles.Float has no
        // thousands separator, so "5,25" fails here and parses only if the current culture uses a
        // comma as its decimal separator. "1e3" is accepted as 1000.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Valid donut diameter: real ≥ 0 (NaN/Infinity
    /// rejected; ≥ 0 allowed because 0 = point donut).
    /// </summary>
    public static bool IsValidValue(double value)
    {
        // NaN fails the >= test anyway. The explicit checks also reject positive infinity, which
        // would otherwise pass as >= 0.
        return value >= 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Resolved donut diameter from settings (falls back to default 1).
    /// </summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        return IsValidValue(settings.DonutodValue) ? settings.DonutodValue : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs the stored field itself, unlike ResolveValue, so later reads see the default.
        if (!IsValidValue(settings.DonutodValue))
            settings.DonutodValue = DefaultValue;
    }

    /// <summary>
    /// This only formats for display, with at most four decimals: 5.123456 shows as "5.1235" while
    /// the full value stays stored. The invariant culture keeps the separator a '.' in every
    /// locale.
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => $"DONUTOD hiện tại: value={FormatNumber(ResolveValue(settings))}" +
           $", lastRun={(settings.DonutodLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DONUTOD = {FormatNumber(ResolveValue(settings))} (DONUT dùng).";
}
