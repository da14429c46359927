using GalbeLix.Core.Drafting;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD <c>LARGEICONS</c> — hiển thị biểu tượng lớn.
/// </summary>
public sealed class LargeiconsCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is 0 to 1 inclusive; the default is 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LARGEICONS";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount is used so that an out-of-range stored value appears as the default in the
        // prompt without being written back.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"LARGEICONS (biểu tượng lớn {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // An empty entry only reports the current state; it neither writes the value nor sets
        // LastRun.
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"LARGEICONS: biểu tượng lớn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the command open so the user can try again.
            return CommandResult.Continue;
        }

        // TryParseCount has already enforced the range, so the value can be stored directly.
        ctx.Settings.LargeiconsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LARGEICONS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại (phiên chung + số nguyên), không ghi <c>LastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes the default back, so even a report can change an out-of-range
        // stored value.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu phiên chung đã chạy và báo giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful write, never by a report.
        ctx.Settings.LargeiconsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy LARGEICONS với giá trị đã lưu.</summary>
    public static CommandResult RunLargeicons(CommandContext ctx) => RunLargeicons(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy LARGEICONS: ghi giá trị đã xác thực, đánh dấu phiên chung đã chạy.</summary>
    public static CommandResult RunLargeicons(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"LARGEICONS: biểu tượng lớn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.LargeiconsCount = count;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo giá trị của thiết lập phiên luôn là một số nguyên nằm trong khoảng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LargeiconsCount))
        {
            settings.LargeiconsCount = DefaultCount;
        }
    }

    /// <summary>Giá trị hiện tại; nếu nằm ngoài khoảng thì dùng mặc định.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LargeiconsCount))
        {
            return DefaultCount;
        }

        return settings.LargeiconsCount;
    }

    /// <summary>Đọc chuỗi người dùng thành số nguyên theo định dạng invariant hoặc văn hoá hiện tại.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. NumberStyles.Integer allows
        // surrounding whitespace and a sign, so "-0" is read as 0 and is valid.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When parsing succeeds but the value is out of range, the method returns false even
        // though count holds the parsed number, for example 5.
        return IsValidCount(count);
    }

    /// <summary>Khoảng giá trị của biểu tượng lớn.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Chuỗi trạng thái dùng chung cho Start/OnEnter.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LARGEICONS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LargeiconsLastRun ? "true" : "false")}";

    /// <summary>Chuỗi sau khi gán thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LARGEICONS = {ResolveCount(settings)}.";
}
