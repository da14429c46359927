/*
 * Reads, validates and records VIEWSIZE in ctx.Settings.ViewsizeValue, requiring a finite number
 * greater than zero. Typed input passes through TryParseValue to SetViewsize. SetViewsize and both
 * RunViewsize overloads store the value and call Finish, which reapplies the default if needed,
 * sets ViewsizeLastRun and redraws. ResolveValue reads with a fallback to DefaultValue without
 * changing settings, whereas EnsureDefaults writes that fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>VIEWSIZE — chiều cao phần nhìn thấy trong view hiện tại (phải &gt; 0). Ghi/hiển thị system variable.</summary>
public sealed class ViewsizeCommand : CadCommandBase
{
    public const double DefaultValue = 1;

    public override string Name => "VIEWSIZE";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        Prompt = $"VIEWSIZE view size <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports; unlike RunViewsize(ctx), it does not set ViewsizeLastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line)) return OnEnter(ctx);

        // Non-numeric text and numbers of zero or below get the same message, and both keep the
        // command open.
        if (!TryParseValue(line, out var value))
        {
            ctx.Msg("VIEWSIZE: kích thước view phải là số > 0.");
            return CommandResult.Continue;
        }

        return SetViewsize(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VIEWSIZE: đã hủy.");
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
        ctx.Settings.ViewsizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetViewsize(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("VIEWSIZE: kích thước view phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.ViewsizeValue = value;
        return Finish(ctx);
    }

    /// <summary>Cách gọi operator: <c>VIEWSIZE</c> — ghi lại giá trị hiện tại.</summary>
    public static CommandResult RunViewsize(CommandContext ctx) =>
        RunViewsize(ResolveValue(ctx.Settings), ctx);

    /// <summary>Cách gọi test: <c>VIEWSIZE x</c> — ghi lại nếu hợp lệ. Giá trị ≤ 0 → báo lỗi.</summary>
    public static CommandResult RunViewsize(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("VIEWSIZE: kích thước view phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.ViewsizeValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        // Parsing and range are checked separately. "0" or "-2" parse but fail IsValidValue, and
        // "1e3" is accepted as 1000 because NumberStyles.Float allows exponents.
        if (!TryParseDouble(input, out value)) return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var normalized = input.Trim();
        // Invariant culture comes first, then current culture, so "2.5" always parses and a
        // culture's own decimal separator is also accepted.
        return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Only finite positive numbers pass; 0, negatives, NaN and infinity all fail.
    /// </summary>
    public static bool IsValidValue(double value) =>
        value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// A stored 0, negative or NaN is shown as 1 in prompts and status, while settings are left
    /// unchanged.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings) =>
        IsValidValue(settings.ViewsizeValue) ? settings.ViewsizeValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.ViewsizeValue))
            settings.ViewsizeValue = DefaultValue;
    }

    /// <summary>
    /// Uses at most four decimals and invariant culture, so 0.333333 shows as "0.3333".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"VIEWSIZE hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.ViewsizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VIEWSIZE = {FormatNumber(ResolveValue(settings))}.";
}
