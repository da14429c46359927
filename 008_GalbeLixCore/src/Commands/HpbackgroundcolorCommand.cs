using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>HPBACKGROUNDCOLOR</c> — tham số HATCH lưu cục bộ (settings) ("màu nền hatch"):
/// ACI index 0 (None) .. 255 mặc định 0 (không nền).
/// </summary>
public sealed class HpbackgroundcolorCommand : CadCommandBase
{
    /// <summary>
    /// HPBACKGROUNDCOLOR holds an ACI index 0..255, where 0 means no background; the Count naming
    /// matches the other integer commands.
    /// </summary>
    public override string Name => "HPBACKGROUNDCOLOR";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 255;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, so a stored value out of range appears as 0 here
        // while settings are not yet repaired.
        Prompt = $"HPBACKGROUNDCOLOR (màu nền hatch ACI 0–255, 0=None) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter = in giá trị hiện tại.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>ACI index nguyên 0..255.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // Values such as 256 or -1 parse as integers but fail the 0..255 range check, so the user
        // is asked again.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("HPBACKGROUNDCOLOR: chỉ số màu nền hatch phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        // Only values in 0..255 reach this assignment; Finish then marks lastRun and redraws.
        ctx.Settings.HpbackgroundcolorCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPBACKGROUNDCOLOR: đã hủy.");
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
        ctx.Settings.HpbackgroundcolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Thực thi có tham số (số nguyên 0..255).</summary>
    public static CommandResult RunHpbackgroundcolor(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunHpbackgroundcolor(count, ctx);
    }

    /// <summary>Thực thi với số nguyên 0..255 tường minh.</summary>
    public static CommandResult RunHpbackgroundcolor(int count, CommandContext ctx)
    {
        // The range check is repeated for programmatic callers that pass an int directly.
        if (!IsValidCount(count))
        {
            ctx.Msg("HPBACKGROUNDCOLOR: chỉ số màu nền hatch phải là số nguyên từ 0 đến 255.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpbackgroundcolorCount = count;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo các setting ở giá trị hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any out-of-range stored value is reset to 0, which means no background, not the nearest
        // bound.
        if (!IsValidCount(settings.HpbackgroundcolorCount))
        {
            settings.HpbackgroundcolorCount = DefaultCount;
        }
    }

    /// <summary>Số hiện tại ∈ [0..255]; giá trị cũ ngoài dải thì trả mặc định 0.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        var count = settings.HpbackgroundcolorCount;
        return IsValidCount(count) ? count : DefaultCount;
    }

    /// <summary>Phân tích chuỗi người dùng → số nguyên 0..255 (invariant/current culture).</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // On a false result count may hold an integer that parsed but is out of range, such as
        // 300, and must not be used.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // Invariant parsing comes first; the current culture is only a fallback when the invariant
        // parse fails.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>HPBACKGROUNDCOLOR hợp lệ — ACI index trong [0..255].</summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>Dòng trạng thái ghi CommandLine.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HPBACKGROUNDCOLOR hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.HpbackgroundcolorLastRun ? "true" : "false")}";

    /// <summary>Câu xác nhận sau khi thực thi/Enter.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPBACKGROUNDCOLOR = {ResolveCount(settings)}.";
}
