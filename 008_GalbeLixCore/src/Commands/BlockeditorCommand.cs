using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKEDITOR</c> — giá trị thuần, không vẽ: trình sửa khối (0/1) — một số nguyên từ <see cref="MinCount"/> đến
/// <see cref="MaxCount"/> (Hỏi "BLOCKEDITOR (trình sửa khối 0-1, ON/OFF)"). Lần đầu
/// dùng <see cref="DefaultCount"/>. Dòng trống → báo giá trị hiện tại (ReportCurrent) và kết
/// thúc; giữ nguyên giá trị đã nhớ. Trả
/// <see cref="CommandResult.Completed"/> và ghi <c>Settings.BlockeditorLastRun</c>.
/// </summary>
public sealed class BlockeditorCommand : CadCommandBase
{
    /// <summary>Mặc định: 0 = tắt.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị tối thiểu hiện có.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị tối đa (1 = bật); ngoài khoảng nhắc lại và GIỮ giá trị cũ.</summary>
    public const int MaxCount = 1;

    public override string Name => name;
    private const string name = "BLOCKEDITOR";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows 0 for an invalid stored value without changing it.
        int count = ResolveCount(ctx.Settings);
        this.Prompt = $"BLOCKEDITOR (trình sửa khối 0-1, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is handled as a blank line and only reports the value.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Accepts ON/OFF in any case, or 0/1; a rejected entry keeps the old value and re-prompts.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BLOCKEDITOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKEDITOR: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại; giá trị thuần, không vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlockeditorLastRun = true + thông báo + Redraw; trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs an out-of-range stored value before setting LastRun, so the message shows a
        // valid value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockeditorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry-point pure — KHÔNG vẽ. Mặc định giá trị
    /// hiện tại; giá trị hợp lệ thì nhớ + Finish; giá trị ngoài khoảng [MinCount..MaxCount] nhắc và Continue, GIỮ
    /// giá trị cũ.</summary>
    public static CommandResult RunBlockeditor(CommandContext ctx)
    {
        // With no argument, this re-stores the current value and marks LastRun.
        return RunBlockeditor(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Optional value entry (vd. <c>BLOCKEDITOR 0</c>) — cùng khoảng, nhớ rồi Finish. Giá trị ngoài
    /// khoảng nhắc và Continue, GIỮ giá trị cũ, KHÔNG nhớ.</summary>
    public static CommandResult RunBlockeditor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKEDITOR: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditorCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Persists the default only when the stored value is outside 0..1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditorCount))
        {
            settings.BlockeditorCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditorCount))
        {
            return DefaultCount;
        }

        return settings.BlockeditorCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // On a false return, count holds 0 from a failed parse or the rejected number, never a
        // usable value.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        // The literal "1"/"0" and case-insensitive ON/OFF short-circuit before culture-aware
        // parsing.
        if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) || text == "1")
        {
            count = 1;
            return true;
        }

        if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) || text == "0")
        {
            count = 0;
            return true;
        }

        // Invariant culture first; the current culture is a fallback only.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Parsed numbers outside 0..1, e.g. 2, fail here.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKEDITOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockeditorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKEDITOR = {ResolveCount(settings)}.";
}
