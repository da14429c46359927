using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKCREATEMODE</c> — giá trị thuần, không vẽ: một số nguyên từ <see cref="MinCount"/> đến
/// <see cref="MaxCount"/>. Lần đầu dùng <see cref="DefaultCount"/>. Dòng trống báo giá trị hiện tại; trả
/// <see cref="CommandResult.Completed"/> và ghi <c>Settings.BlockcreatemodeLastRun</c>.
/// </summary>
public sealed class BlockcreatemodeCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định lần đầu.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị blockcreatemode tối thiểu hiện có.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị blockcreatemode tối đa hiện có.</summary>
    public const int MaxCount = 2;

    public override string Name => name;
    private const string name = "BLOCKCREATEMODE";

    /// <summary>
    /// Prompt and status use ResolveCount, so an out-of-range stored value shows as the default
    /// without being written back.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        this.Prompt = $"BLOCKCREATEMODE (blockcreatemode {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null line is treated like a blank one and only reports the current value.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // A parse failure or a value outside 0..2 keeps the stored value and returns Continue, so
        // the same prompt asks again.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BLOCKCREATEMODE: blockcreatemode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // Store first, then Finish, so FormatRecorded reports the new value.
        ctx.Settings.BlockcreatemodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKCREATEMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại (BlockcreatemodeCount + BlockcreatemodeLastRun); giá trị
    /// thuần, không vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlockcreatemodeLastRun = true + thông báo + Redraw; trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Repairs an out-of-range stored value before LastRun is set, so the recorded message
        // never shows an invalid count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockcreatemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry-point pure — KHÔNG vẽ. Giá trị thuần: mặc định giá trị hiện tại; số nguyên hợp lệ
    /// thì nhớ + Finish; giá trị ngoài khoảng [0,2] nhắc và Continue, GIỮ giá trị cũ.</summary>
    public static CommandResult RunBlockcreatemode(CommandContext ctx)
    {
        // With no argument, this re-stores the current value (or the default) and still marks
        // LastRun.
        return RunBlockcreatemode(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Optional value entry (vd. <c>BLOCKCREATEMODE 0</c>) — cùng khoảng <see cref="MinCount"/>-<see cref="MaxCount"/>,
    /// nhớ rồi Finish. Giá trị ngoài khoảng nhắc và Continue, GIỮ giá trị cũ, KHÔNG nhớ.</summary>
    public static CommandResult RunBlockcreatemode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKCREATEMODE: blockcreatemode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockcreatemodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the default back when the stored value is out of range; ResolveCount only reads.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockcreatemodeCount))
        {
            settings.BlockcreatemodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockcreatemodeCount))
        {
            return DefaultCount;
        }

        return settings.BlockcreatemodeCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // When this returns false, count is meaningless: a failed TryParse resets it to 0, and an
        // out-of-range parse leaves the parsed number in it.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        // Invariant culture is tried first, so "2" works under any locale; the current culture is
        // only a fallback for locale-specific signs.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Numbers that parse but fall outside the range, e.g. 3 or -1, still fail.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKCREATEMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockcreatemodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKCREATEMODE = {ResolveCount(settings)}.";
}
