using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// `ACADLSPIRENAME` — nhập số nguyên 0/1.
/// </summary>
public sealed class AcadlspirenameCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is 0..1 and out-of-range values fall back to 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ACADLSPIRENAME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ACADLSPIRENAME (đổi tên LSP 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    // ---- nhập: continuation một bước và gõ luôn trên một dòng ----

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Out-of-range numbers are rejected together with non-numbers, and the prompt stays for
        // another try.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ACADLSPIRENAME: đổi tên LSP phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.AcadlspirenameCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACADLSPIRENAME: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---- hành vi ----

    /// <summary>Chỉ report trạng thái hiện tại — KHÔNG đổi settings, không redraw.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi số hiện tại là lần chạy cuối (<see cref="DraftingSettings.AcadlspirenameLastRun"/>) và kết thúc – chung cho chạy thẳng lẫn qua prompt.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a valid value has been stored.
        ctx.Settings.AcadlspirenameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy lại với giá trị hiện tại.</summary>
    public static CommandResult RunAcadlspirename(CommandContext ctx) =>
        RunAcadlspirename(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt số đổi tên LSP mới (0, 1); ngoài khoảng 0..1 thì báo lỗi và giữ nguyên.</summary>
    public static CommandResult RunAcadlspirename(int count, CommandContext ctx)
    {
        // Direct calls are range-checked the same way as typed input.
        if (!IsValidCount(count))
        {
            ctx.Msg("ACADLSPIRENAME: đổi tên LSP phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.AcadlspirenameCount = count;
        return Finish(ctx);
    }

    /// <summary>Giá trị ngoài khoảng hợp lệ thì đưa về 0, nếu không giữ nguyên.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A stored value outside 0..1 is reset to 0 here.
        if (!IsValidCount(settings.AcadlspirenameCount))
            settings.AcadlspirenameCount = DefaultCount;
    }

    /// <summary>Giá trị hợp lệ hiện tại, mặc định 0.</summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.AcadlspirenameCount) ? settings.AcadlspirenameCount : DefaultCount;

    /// <summary>Parse số nguyên (invariant trước, rồi culture hiện tại), chỉ nhận 0..1.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // count holds 0 before parsing, so a blank input returns false with count = 0.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Invariant parsing is tried first, and current culture only when that fails.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed value outside the range returns false while count keeps that value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>Trạng thái hiện tại — dùng cho Start và report.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"ACADLSPIRENAME hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AcadlspirenameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ACADLSPIRENAME = {ResolveCount(settings)}.";
}
