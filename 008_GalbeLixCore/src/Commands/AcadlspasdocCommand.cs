using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// `ACADLSPASDOC` — nhập số nguyên 0/1: nạp acad.lsp theo bản vẽ (0=chỉ bản đầu, 1=mọi bản).
/// </summary>
public sealed class AcadlspasdocCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is 0..1 and out-of-range values fall back to 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ACADLSPASDOC";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ACADLSPASDOC (nạp acad.lsp theo bản vẽ 0=chỉ bản đầu 1=mọi bản) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    // ---- nhập: continuation một bước và gõ luôn trên một dòng ----

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx); // Space/Enter trơn: báo giá trị hiện tại

        // TryParseCount also rejects numbers outside 0..1. "2" gets the same message as text that
        // is not a number.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ACADLSPASDOC: nạp acad.lsp theo bản vẽ phải là số nguyên từ 0 đến 1 (0=chỉ bản đầu, 1=mọi bản).");
            return CommandResult.Continue; // giá trị sai: báo lỗi và để prompt đứng nguyên cho người nhập lại
        }
        ctx.Settings.AcadlspasdocCount = count;
        return Finish(ctx);
    }

    // ESC ở prompt: hủy chính command, giữ nguyên giá trị hiện tại.
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACADLSPASDOC: đã hủy.");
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

    /// <summary>Ghi số hiện tại là lần chạy cuối (<see cref="DraftingSettings.AcadlspasdocLastRun"/>) và kết thúc – chung cho chạy thẳng lẫn qua prompt.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a valid value has been stored.
        ctx.Settings.AcadlspasdocLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy lại với giá trị hiện tại.</summary>
    public static CommandResult RunAcadlspasdoc(CommandContext ctx) =>
        RunAcadlspasdoc(ResolveCount(ctx.Settings), ctx);

    /// <summary>Đặt số nạp acad.lsp mới theo bản vẽ (0=bản đầu, 1=mọi bản); ngoài khoảng 0..1 thì báo lỗi.</summary>
    public static CommandResult RunAcadlspasdoc(int count, CommandContext ctx)
    {
        // Values passed in directly go through the same range check as typed input.
        if (!IsValidCount(count))
        {
            ctx.Msg("ACADLSPASDOC: nạp acad.lsp theo bản vẽ phải là số nguyên từ 0 đến 1 (0=chỉ bản đầu, 1=mọi bản).");
            return CommandResult.Continue;
        }
        ctx.Settings.AcadlspasdocCount = count;
        return Finish(ctx);
    }

    /// <summary>Giá trị ngoài khoảng hợp lệ thì đưa về 0, nếu không giữ nguyên.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A stored value outside the range, for example 5, is reset to 0 here.
        if (!IsValidCount(settings.AcadlspasdocCount))
            settings.AcadlspasdocCount = DefaultCount;
    }

    /// <summary>Giá trị hợp lệ hiện tại, mặc định 0.</summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.AcadlspasdocCount) ? settings.AcadlspasdocCount : DefaultCount;

    /// <summary>Parse số nguyên (invariant trước, rồi culture hiện tại), chỉ nhận 0..1.</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // count holds 0 before parsing, so a blank input returns false with count = 0.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Invariant parsing is tried first. Current culture is only a fallback for forms the
        // invariant parse rejects.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        // A number that parses but is out of range returns false, yet count keeps the parsed
        // value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>Trạng thái hiện tại — dùng cho Start và report.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"ACADLSPASDOC hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AcadlspasdocLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ACADLSPASDOC = {ResolveCount(settings)}.";
}
