using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKEDITLOCKMODE</c> — giá trị thuần, không vẽ: chế độ khóa sửa khối (0/1) — một số nguyên từ <see cref="MinCount"/> đến
/// <see cref="MaxCount"/> (prompt "BLOCKEDITLOCKMODE (block edit lock mode 0-1)"). Lần đầu
/// dùng <see cref="DefaultCount"/>. Dòng trống báo giá trị hiện tại; trả <see cref="CommandResult.Completed"/> và
/// ghi <c>Settings.BlockeditlockmodeLastRun</c>.
/// </summary>
public sealed class BlockeditlockmodeCommand : CadCommandBase
{
    /// <summary>Mặc định: 0 = Off.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị blockeditlockmode tối thiểu hiện có.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị blockeditlockmode tối đa hiện có (1).</summary>
    public const int MaxCount = 1;

    public override string Name => name;
    private const string name = "BLOCKEDITLOCKMODE";

    public override void Start(CommandContext ctx)
    {
        // Reads through ResolveCount, so a bad stored value is shown as 0 but is not written back
        // here.
        int count = ResolveCount(ctx.Settings);
        this.Prompt = $"BLOCKEDITLOCKMODE (block edit lock mode 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null line is treated as blank: report the current value and finish without storing.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Only 0 or 1 passes; there are no ON/OFF words here, unlike BLOCKEDITLOCK.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BLOCKEDITLOCKMODE: block edit lock mode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditlockmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKEDITLOCKMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại; giá trị thuần, không vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlockeditlockmodeLastRun = true + thông báo + Redraw; trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs an out-of-range stored value before setting LastRun, so the reported value is
        // valid.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockeditlockmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry-point pure — KHÔNG vẽ. Mặc định giá trị
    /// hiện tại; giá trị hợp lệ thì nhớ + Finish; giá trị ngoài khoảng
    /// [MinCount..MaxCount] nhắc và Continue, GIỮ giá trị cũ.</summary>
    public static CommandResult RunBlockeditlockmode(CommandContext ctx)
    {
        // With no argument, this re-stores the resolved current value and still marks LastRun.
        return RunBlockeditlockmode(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Optional value entry (vd. <c>BLOCKEDITLOCKMODE 1</c>) — cùng khoảng, nhớ rồi Finish. Giá trị ngoài
    /// khoảng nhắc và Continue, GIỮ giá trị cũ, KHÔNG nhớ.</summary>
    public static CommandResult RunBlockeditlockmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKEDITLOCKMODE: block edit lock mode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockeditlockmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes 0 back when the stored value is not 0 or 1; ResolveCount never writes.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditlockmodeCount))
        {
            settings.BlockeditlockmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockeditlockmodeCount))
        {
            return DefaultCount;
        }

        return settings.BlockeditlockmodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // When this returns false, ignore count: it is 0 after a failed parse, or the rejected
        // out-of-range number.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        // The invariant parse runs first; the current culture is tried only if that fails.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is outside 0..1, e.g. 5, returns false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKEDITLOCKMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockeditlockmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKEDITLOCKMODE = {ResolveCount(settings)}.";
}
