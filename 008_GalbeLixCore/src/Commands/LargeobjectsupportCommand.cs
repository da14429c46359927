using GalbeLix.Core.Drafting;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD <c>LARGEOBJECTSUPPORT</c> — hỗ trợ đối tượng lớn.
/// </summary>
public sealed class LargeobjectsupportCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is 0 (off) to 1 (on); the default is 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LARGEOBJECTSUPPORT";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount is used so that an out-of-range stored value appears as 0 in the prompt
        // without being written back.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"LARGEOBJECTSUPPORT (hỗ trợ đối tượng lớn {MinCount}=tắt {MaxCount}=bật) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // An empty entry only reports; it writes nothing and leaves LastRun as it is.
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"LARGEOBJECTSUPPORT: hỗ trợ đối tượng lớn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue leaves the command waiting for new input.
            return CommandResult.Continue;
        }

        // The range was already checked by TryParseCount.
        ctx.Settings.LargeobjectsupportCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LARGEOBJECTSUPPORT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại (phiên chung + số nguyên), không ghi <c>LastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // An out-of-range stored value is reset to 0 here, so a report can change settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu phiên chung đã chạy và báo giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful write.
        ctx.Settings.LargeobjectsupportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy LARGEOBJECTSUPPORT với giá trị đã lưu.</summary>
    public static CommandResult RunLargeobjectsupport(CommandContext ctx) => RunLargeobjectsupport(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy LARGEOBJECTSUPPORT: ghi giá trị đã xác thực, đánh dấu phiên chung đã chạy.</summary>
    public static CommandResult RunLargeobjectsupport(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"LARGEOBJECTSUPPORT: hỗ trợ đối tượng lớn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.LargeobjectsupportCount = count;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo giá trị của thiết lập phiên luôn là một số nguyên nằm trong khoảng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LargeobjectsupportCount))
        {
            settings.LargeobjectsupportCount = DefaultCount;
        }
    }

    /// <summary>Giá trị hiện tại; nếu nằm ngoài khoảng thì dùng mặc định.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LargeobjectsupportCount))
        {
            return DefaultCount;
        }

        return settings.LargeobjectsupportCount;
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
        // Invariant culture is tried first, then the current culture; whitespace and a sign are
        // allowed.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When parsing succeeds but the value is out of range, for example 2, the method returns
        // false while count keeps 2.
        return IsValidCount(count);
    }

    /// <summary>Khoảng giá trị của hỗ trợ đối tượng lớn.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Chuỗi trạng thái dùng chung cho Start/OnEnter.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LARGEOBJECTSUPPORT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LargeobjectsupportLastRun ? "true" : "false")}";

    /// <summary>Chuỗi sau khi gán thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LARGEOBJECTSUPPORT = {ResolveCount(settings)}.";
}
