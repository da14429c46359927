using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TOOLTIPTRANSPARENCY — độ trong suốt tooltip.
/// THUẦN UI/annotation: TOOLTIPTRANSPARENCY chỉ ghi nhận độ trong suốt tooltip
/// trên <see cref="DraftingSettings.TooltiptransparencyCount"/> —
/// <b>không sửa entity / layer</b>, không tạo hình học. Count hợp lệ: số
/// nguyên <b>0..100</b> (0 = tắt / mặc định; 1..100 = độ trong suốt % khi hiển
/// thị tooltip). Giá trị ngoài khoảng → từ chối, giữ count cũ. Lần chạy được
/// đánh dấu trong <see cref="DraftingSettings.TooltiptransparencyLastRun"/>;
/// Enter trống chỉ báo giá trị hiện tại.
/// </summary>
public sealed class TooltiptransparencyCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "TOOLTIPTRANSPARENCY";

    public override void Start(CommandContext ctx)
    {
        // Out-of-range stored values show as the default 0 in the prompt without being written
        // back.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TOOLTIPTRANSPARENCY (độ trong suốt tooltip 0–100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter thẳng không nhập → hiện tại (không ghi nhận/đổi gì).
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Empty input after trimming is treated as Enter: report only, nothing recorded.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // Parse failures and values outside 0..100 give the same message and keep the old
        // transparency.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TOOLTIPTRANSPARENCY: độ trong suốt tooltip phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.TooltiptransparencyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TOOLTIPTRANSPARENCY: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---------------- Pure helpers ----------------

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Viewing the status also resets an invalid stored transparency to 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun marks only successful writes; Enter and cancel leave it unchanged.
        ctx.Settings.TooltiptransparencyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy TOOLTIPTRANSPARENCY theo tham số hiện tại trong settings
    /// <i>không</i> đi qua phần tham số dòng lệnh.</summary>
    public static CommandResult RunTooltiptransparency(CommandContext ctx)
        => RunTooltiptransparency(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy TOOLTIPTRANSPARENCY theo tham số tường minh (số nguyên
    /// 0–100).</summary>
    public static CommandResult RunTooltiptransparency(int count, CommandContext ctx)
    {
        // An explicit value such as 101 or -1 is rejected with Continue and nothing is written.
        if (!IsValidCount(count))
        {
            ctx.Msg("TOOLTIPTRANSPARENCY: độ trong suốt tooltip phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.TooltiptransparencyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Resets only out-of-range values; 0 is valid and stays.
        if (!IsValidCount(settings.TooltiptransparencyCount))
            settings.TooltiptransparencyCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TooltiptransparencyCount)) return DefaultCount;
        return settings.TooltiptransparencyCount;
    }

    /// <summary>Parse token dòng lệnh ra số nguyên 0..100.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture first, then current culture as fallback; the first success wins.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Range check after parsing: "150" parses but returns false, with count left at 150.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // Uses the resolved value so a corrupt field is displayed as 0 without being changed here.
        int c = ResolveCount(settings);
        bool lr = settings.TooltiptransparencyLastRun;
        return $"TOOLTIPTRANSPARENCY hiện tại: count={c}, lastRun={(lr ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int c = ResolveCount(settings);
        return $"TOOLTIPTRANSPARENCY = {c}.";
    }
}
