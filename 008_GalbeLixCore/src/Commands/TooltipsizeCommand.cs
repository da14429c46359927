using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TOOLTIPSIZE — kích thước tooltip trong bản vẽ kỹ thuật.
/// THUẦN UI/annotation: TOOLTIPSIZE chỉ ghi nhận kích thước tooltip trên
/// <see cref="DraftingSettings.TooltipsizeCount"/> —
/// <b>không sửa entity / layer</b>, không tạo hình học. Count hợp lệ: số
/// nguyên <b>0..6</b> (0 = tắt / mặc định; 1..6 = kích thước tooltip khi hiển
/// thị). Giá trị ngoài khoảng → từ chối, giữ count cũ. Lần chạy được đánh dấu
/// trong <see cref="DraftingSettings.TooltipsizeLastRun"/>; Enter trống chỉ báo
/// giá trị hiện tại.
/// </summary>
public sealed class TooltipsizeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 6;

    public override string Name => "TOOLTIPSIZE";

    public override void Start(CommandContext ctx)
    {
        // Falls back to DefaultCount when the stored value is out of range, so the prompt never
        // shows an invalid size.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"TOOLTIPSIZE (kích thước tooltip 0–6) <{current}>:";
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
        // Blank or whitespace-only text behaves exactly like a bare Enter and only reports the
        // current value.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // A rejected token keeps the old count and returns Continue, so the user can type again
        // without restarting the command.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TOOLTIPSIZE: kích thước tooltip phải là số nguyên từ 0 đến 6.");
            return CommandResult.Continue;
        }

        ctx.Settings.TooltipsizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TOOLTIPSIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---------------- Pure helpers ----------------

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an out-of-range stored count before reporting, so a corrupt value is reset to 0
        // as a side effect of just viewing it.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful write, never by a bare Enter or a cancel.
        ctx.Settings.TooltipsizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy TOOLTIPSIZE theo tham số hiện tại trong settings
    /// <i>không</i> đi qua phần tham số dòng lệnh.</summary>
    public static CommandResult RunTooltipsize(CommandContext ctx)
        => RunTooltipsize(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy TOOLTIPSIZE theo tham số tường minh (số nguyên 0–6).</summary>
    public static CommandResult RunTooltipsize(int count, CommandContext ctx)
    {
        // Out-of-range explicit values leave the stored count untouched and return Continue rather
        // than Completed.
        if (!IsValidCount(count))
        {
            ctx.Msg("TOOLTIPSIZE: kích thước tooltip phải là số nguyên từ 0 đến 6.");
            return CommandResult.Continue;
        }

        ctx.Settings.TooltipsizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only invalid values are overwritten; a valid count, including 0, is left as it is.
        if (!IsValidCount(settings.TooltipsizeCount))
            settings.TooltipsizeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TooltipsizeCount)) return DefaultCount;
        return settings.TooltipsizeCount;
    }

    /// <summary>Parse token dòng lệnh ra số nguyên 0..6.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first so "3" and "-0" parse the same everywhere; current
        // culture is a fallback for locale-specific sign or digit forms.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A number that parses but lies outside 0..6, such as 7, still returns false, and count
        // then holds the parsed 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        // ResolveCount is used instead of the raw field, so the text shows 0 for an invalid stored
        // value without modifying settings.
        int c = ResolveCount(settings);
        bool lr = settings.TooltipsizeLastRun;
        return $"TOOLTIPSIZE hiện tại: count={c}, lastRun={(lr ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int c = ResolveCount(settings);
        return $"TOOLTIPSIZE = {c}.";
    }
}
