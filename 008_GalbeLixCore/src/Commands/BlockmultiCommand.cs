using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKMULTI</c> — giá trị thuần, không vẽ: bật chế độ khối đa (0/1) — một số nguyên từ <see cref="MinCount"/> đến
/// <see cref="MaxCount"/> (Hỏi "BLOCKMULTI (khối đa 0-1)"). Lần đầu dùng
/// <see cref="DefaultCount"/>. Dòng trống → báo giá trị hiện tại (ReportCurrent) và kết thúc;
/// giữ nguyên giá trị đã nhớ. Trả <see cref="CommandResult.Completed"/> và ghi
/// <c>Settings.BlockmultiLastRun</c>.
/// </summary>
public sealed class BlockmultiCommand : CadCommandBase
{
    /// <summary>Mặc định: 0 = tắt.</summary>
    public const int DefaultCount = 0;

    /// <summary>Giá trị tối thiểu hiện có.</summary>
    public const int MinCount = 0;

    /// <summary>Giá trị tối đa (1 = bật khối đa); ngoài khoảng nhắc lại và GIỮ giá trị cũ.</summary>
    public const int MaxCount = 1;

    public override string Name => name;
    private const string name = "BLOCKMULTI";

    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value is displayed as 0 and left unchanged until EnsureDefaults
        // runs.
        int count = ResolveCount(ctx.Settings);
        this.Prompt = $"BLOCKMULTI (khối đa 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null line counts as blank: report only.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        // Only integers 0..1 are accepted; there are no ON/OFF words for this setting.
        if (!TryParseCount(input, out int count))
        {
            ctx.Msg("BLOCKMULTI: khối đa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockmultiCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKMULTI: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại; giá trị thuần, không vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlockmultiLastRun = true + thông báo + Redraw; trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Normalises an invalid stored value before marking LastRun, so the recorded message is
        // valid.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockmultiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Entry-point pure — KHÔNG vẽ. Mặc định giá trị
    /// hiện tại; giá trị hợp lệ thì nhớ + Finish; giá trị ngoài khoảng [MinCount..MaxCount] nhắc và Continue, GIỮ
    /// giá trị cũ.</summary>
    public static CommandResult RunBlockmulti(CommandContext ctx)
    {
        // With no argument, this re-stores the resolved current value and sets LastRun.
        return RunBlockmulti(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Optional value entry (vd. <c>BLOCKMULTI 0</c>) — cùng khoảng, nhớ rồi Finish. Giá trị ngoài
    /// khoảng nhắc và Continue, GIỮ giá trị cũ, KHÔNG nhớ.</summary>
    public static CommandResult RunBlockmulti(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKMULTI: khối đa phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockmultiCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes 0 back only when the stored value is outside 0..1.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockmultiCount))
        {
            settings.BlockmultiCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockmultiCount))
        {
            return DefaultCount;
        }

        return settings.BlockmultiCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // If this returns false, count is either 0 from a failed parse or the out-of-range number;
        // callers must ignore it.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var text = input.Trim();
        // Tries invariant culture before the current culture.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Numbers that parse but are out of range, e.g. -1, return false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKMULTI hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockmultiLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKMULTI = {ResolveCount(settings)}.";
}
