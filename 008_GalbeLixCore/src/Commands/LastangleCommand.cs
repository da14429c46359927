using GalbeLix.Core.Drafting;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD <c>LASTANGLE</c> — góc của điểm cuối.
/// </summary>
public sealed class LastangleCommand : CadCommandBase
{
    public const double DefaultValue = 0d;

    public override string Name => "LASTANGLE";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        // The default is shown in invariant form, rounded to four decimals.
        Prompt = $"LASTANGLE last angle (degrees) <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // An empty entry reports the current state without writing.
            return OnEnter(ctx);
        }

        // TryParseValue rejects non-numbers and also NaN and Infinity.
        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("LASTANGLE: góc cuối phải là số (độ).");
            return CommandResult.Continue;
        }

        return SetLastangle(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LASTANGLE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại (phiên chung + số), không ghi <c>LastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu phiên chung đã chạy và báo giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LastangleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Xác thực <paramref name="value"/> rồi ghi vào thiết lập phiên (điểm ghi chung cho <see cref="OnText"/>).</summary>
    public static CommandResult SetLastangle(double value, CommandContext ctx)
    {
        // TryParseDouble accepts "NaN" and "Infinity", so this check is what keeps them out. No
        // range is enforced: 370 or -45 are stored as they are.
        if (!IsValidValue(value))
        {
            ctx.Msg("LASTANGLE: góc cuối phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.LastangleValue = value;
        return Finish(ctx);
    }

    /// <summary>Chạy LASTANGLE với giá trị đã lưu.</summary>
    public static CommandResult RunLastangle(CommandContext ctx) => RunLastangle(ResolveValue(ctx.Settings), ctx);

    /// <summary>Chạy LASTANGLE: xác thực và ghi giá trị, đánh dấu phiên chung đã chạy.</summary>
    public static CommandResult RunLastangle(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("LASTANGLE: góc cuối phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.LastangleValue = value;
        return Finish(ctx);
    }

    /// <summary>Đọc chuỗi người dùng thành số thực hữu hạn; chấp nhận định dạng invariant và văn hoá hiện tại.</summary>
    public static bool TryParseValue(string? input, out double value)
    {
        // On failure, value may still hold a parsed non-finite number; callers rely only on the
        // return value.
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
        {
            return false;
        }

        return IsValidValue(value);
    }

    /// <summary>Đọc chuỗi thành số thực (invariant rồi văn hoá hiện tại), không loại NaN/Infinity.</summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first, so "1.5" always means one and a half; the current
        // culture is only a fallback.
        return double.TryParse(
            trimmed,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value)
            || double.TryParse(
                trimmed,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value);
    }

    /// <summary>Loại NaN/Infinity nhưng nhận mọi số hữu hạn (kể cả 0, số âm, lẻ).</summary>
    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Giá trị hiện tại; nếu vô hiệu thì dùng mặc định.</summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.LastangleValue))
        {
            return DefaultValue;
        }

        return settings.LastangleValue;
    }

    /// <summary>Đặt lại giá trị vô hiệu trong thiết lập phiên về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only NaN or Infinity are replaced; any finite angle is kept.
        if (!IsValidValue(settings.LastangleValue))
        {
            settings.LastangleValue = DefaultValue;
        }
    }

    /// <summary>Định dạng số: không có phần thập phân thừa, luôn dùng invariant.</summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Chuỗi trạng thái dùng chung cho Start/OnEnter.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LASTANGLE hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.LastangleLastRun ? "true" : "false")}";

    /// <summary>Chuỗi sau khi gán thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LASTANGLE = {FormatNumber(ResolveValue(settings))}.";
}
