using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKEDITLOCK</c> — giá trị thuần, không vẽ: khóa/cho phép sửa đồ họa của khối — một số nguyên từ <see cref="MinCount"/> đến
/// <see cref="MaxCount"/> (Hỏi "BLOCKEDITLOCK (khóa sửa khối 0=tắt 1=bật, ON/OFF)"). Lần đầu
/// dùng <see cref="DefaultCount"/>. Dòng trống → báo giá trị hiện tại (ReportCurrent) và kết
/// thúc; giữ nguyên giá trị đã nhớ. Trả <see cref="CommandResult.Completed"/> và ghi
/// <c>Settings.BlockeditlockLastRun</c>.
/// </summary>
public sealed class BlockeditlockCommand : CadCommandBase
{
    /// <summary>Mặc định: 0 = tắt, cho sửa khối.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị tối thiểu hiện có.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị tối đa (1 = bật khóa sửa khối); ngoài khoảng nhắc lại và GIỮ giá trị cũ.</summary>
    public const int MaxCount = 1;

    public override string Name => name;
    private const string name = "BLOCKEDITLOCK";

    public override void Start(CommandContext ctx)
    {
        // Prompt and status read through ResolveCount, so an invalid stored value shows as 0
        // without being changed.
        int count = ResolveCount(ctx.Settings);
        this.Prompt = $"BLOCKEDITLOCK (khóa sửa khối 0=tắt 1=bật, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is handled like a blank line: report only, nothing stored.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Accepts ON/OFF in any letter case, or a number from 0 to 1; anything else re-prompts and
        // keeps the stored value.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BLOCKEDITLOCK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditlockCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKEDITLOCK: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại; giá trị thuần, không vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlockeditlockLastRun = true + thông báo + Redraw; trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalises an out-of-range stored value before setting LastRun, so the message and the
        // stored setting agree.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockeditlockLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry-point pure — KHÔNG vẽ. Mặc định giá trị
    /// hiện tại; giá trị hợp lệ thì nhớ + Finish; giá trị ngoài khoảng [MinCount..MaxCount] nhắc và Continue, GIỮ
    /// giá trị cũ.</summary>
    public static CommandResult RunBlockeditlock(CommandContext ctx)
    {
        // With no argument, this re-saves the current value and sets LastRun, even if nothing
        // changed.
        return RunBlockeditlock(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Optional value entry (vd. <c>BLOCKEDITLOCK 0</c>) — cùng khoảng, nhớ rồi Finish. Giá trị ngoài
    /// khoảng nhắc và Continue, GIỮ giá trị cũ, KHÔNG nhớ.</summary>
    public static CommandResult RunBlockeditlock(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKEDITLOCK: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditlockCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes DefaultCount back only when the stored value is outside 0..1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditlockCount))
        {
            settings.BlockeditlockCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditlockCount))
        {
            return DefaultCount;
        }

        return settings.BlockeditlockCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // On a false return, count is not usable: a failed TryParse sets it to 0, and an
        // out-of-range number stays in it.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        // Exact "1"/"0" and case-insensitive ON/OFF are checked before numeric parsing; " +1"
        // after trimming still reaches the parser and maps to 1.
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

        // Invariant culture comes first; the current culture is a fallback for locale-specific
        // sign formats.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Numbers outside 0..1, e.g. 2, are rejected here.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKEDITLOCK hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockeditlockLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKEDITLOCK = {ResolveCount(settings)}.";
}
