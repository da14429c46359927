using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>HPANG</c> — tham số HATCH lưu cục bộ (settings) ("góc hatch"): số thực (độ),
/// mặc định 0.
/// </summary>
public sealed class HpangCommand : CadCommandBase
{
    /// <summary>
    /// HPANG accepts any finite angle in degrees, with no wrap to 0..360, so values such as 450 or
    /// -30 are stored as typed.
    /// </summary>
    public override string Name => "HPANG";

    public const double DefaultValue = 0.0;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = "HPANG hatch angle (degrees) <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter = in giá trị hiện tại.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Số thực, degrees.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        if (!TryParseValue(t, out var value))
        {
            // Parsing fails both for text that is not a number and for NaN or infinity, since
            // TryParseValue also applies IsValidValue.
            ctx.Msg("HPANG: góc hatch phải là số (độ).");
            return CommandResult.Continue;
        }

        // Text input goes through SetHpang so its validation matches the programmatic path.
        return SetHpang(value, ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPANG: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>In giá trị hiện tại mà KHÔNG đổi (Enter / giá trị rỗng).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu lastRun + in kết quả + Redraw.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpangLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gán giá trị góc HATCH (degrees) rồi kết thúc.</summary>
    public static CommandResult SetHpang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPANG: góc hatch phải là số (độ).");
            return CommandResult.Continue;
        }

        // Only finite values get this far; ResolveValue and EnsureDefaults replace a stored NaN or
        // infinity with 0.
        ctx.Settings.HpangValue = value;
        return Finish(ctx);
    }

    /// <summary>Thực thi có tham số (giá trị hiện tại).</summary>
    public static CommandResult RunHpang(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        return RunHpang(value, ctx);
    }

    /// <summary>Thực thi với giá trị HATCH tường minh.</summary>
    public static CommandResult RunHpang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPANG: góc hatch phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.HpangValue = value;
        return Finish(ctx);
    }

    /// <summary>Phân tích chuỗi người dùng → số thực (ưu tiên invariant).</summary>
    public static bool TryParseValue(string? input, out double value)
    {
        // value can hold NaN or infinity when the result is false, because double.TryParse accepts
        // "NaN" and "Infinity".
        value = 0d;
        if (!TryParseDouble(input, out value))
        {
            return false;
        }

        return IsValidValue(value);
    }

    /// <summary>Parse số thực: invariant trước, fallback current culture.</summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0d;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant parsing comes first, so "1.5" means 1.5 in any locale; under a culture with a
        // decimal comma, "1,5" fails the invariant parse because commas are not allowed in
        // NumberStyles.Float, then parses as 1.5 in the current culture.
        return double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
            || double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out value);
    }

    /// <summary>HPANG hợp lệ — số thực hữu hạn.</summary>
    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Số hiện tại; giá trị cũ lỗi thì trả mặc định.</summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        var value = settings.HpangValue;
        return IsValidValue(value) ? value : DefaultValue;
    }

    /// <summary>Đảm bảo các setting ở giá trị hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.HpangValue))
        {
            settings.HpangValue = DefaultValue;
        }
    }

    /// <summary>Định dạng số theo invariant, gọn 4 chữ số thập phân.</summary>
    public static string FormatNumber(double value)
    {
        // This format rounds to at most 4 decimals and drops trailing zeros, e.g. 12.345678 gives
        // "12.3457" and 45.0 gives "45"; only the display is rounded, not the stored value.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>Dòng trạng thái ghi CommandLine.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        "HPANG hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
        ", lastRun=" + (settings.HpangLastRun ? "true" : "false");

    /// <summary>Câu xác nhận sau khi thực thi/Enter.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        "HPANG = " + FormatNumber(ResolveValue(settings)) + " (HATCH dùng).";
}
