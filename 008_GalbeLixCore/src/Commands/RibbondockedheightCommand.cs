namespace GalbeLix.Core.Commands;

/// <summary>
/// RIBBONDOCKEDHEIGHT — chiều cao của ribbon khi docked.
/// Giá trị là số nguyên 0–500, mặc định 100. Lưu vào DraftingSettings.RibbondockedheightCount.
/// </summary>
public sealed class RibbondockedheightCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định = 100.</summary>
    public const int DefaultCount = 100;

    /// <summary>
    /// Zero is an allowed height; the range check never rejects it.
    /// </summary>
    public const int MinCount = 0;

    /// <summary>
    /// Values above 500 are replaced by DefaultCount (100) when read or finished.
    /// </summary>
    public const int MaxCount = 500;

    public override string Name => "RIBBONDOCKEDHEIGHT";

    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value shows as 100 in the prompt but is not written back here.
        int current = ResolveCount(ctx.Settings);
Prompt = $"RIBBONDOCKEDHEIGHT (chiều cao ribbon dock 0-500) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null and whitespace-only input both count as Enter and only report the current value.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // Both non-numeric and out-of-range input are rejected here, leaving the setting as it was
        // and the command waiting.
        if (!TryParseCount(input, out int parsed))
        {
            ctx.Msg("RIBBONDOCKEDHEIGHT: chiều cao ribbon dock phải là số nguyên từ 0 đến 500.");
            return CommandResult.Continue;
        }
        // The value must be stored before Finish, which reads it back for the confirmation
        // message.
        ctx.Settings.RibbondockedheightCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONDOCKEDHEIGHT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo giá trị hiện hành. Enter (Completed).</summary>
public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A plain report can overwrite an invalid stored height with the default.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Chốt lại: báo, set LastRun — dùng chung cho OnText/RunRibbondockedheight.</summary>
public static CommandResult Finish(CommandContext ctx)
    {
        // Finish validates again because RunRibbondockedheight and OnText both reach it after
        // writing the value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.RibbondockedheightLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    #region Pure helpers (testable without UI)

    /// <summary>Chạy với giá trị đang lưu (qua ResolveCount).</summary>
public static CommandResult RunRibbondockedheight(CommandContext ctx)
        => RunRibbondockedheight(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy với count cho trước. Set lastRun=true.</summary>
public static CommandResult RunRibbondockedheight(int count, CommandContext ctx)
    {
        // A rejected count returns Continue and leaves both the height and LastRun unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("RIBBONDOCKEDHEIGHT: chiều cao ribbon dock phải là số nguyên từ 0 đến 500.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibbondockedheightCount = count;
        return Finish(ctx);
    }

    /// <summary>Set default nếu giá trị đang lưu nằm ngoài range.</summary>
public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibbondockedheightCount))
            settings.RibbondockedheightCount = DefaultCount;
    }

    /// <summary>Trả count đang lưu trong settings, fallback <see cref="DefaultCount"/>.</summary>
public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibbondockedheightCount)) return DefaultCount;
        return settings.RibbondockedheightCount;
    }

    /// <summary>
    /// Parse input thành <see cref="int"/> trong range [<see cref="MinCount"/>, <see cref="MaxCount"/>]
    /// (0-500 inclusive). Trả <c>false</c> nếu không phải số nguyên hoặc out-of-range.
    /// </summary>
public static bool TryParseCount(string input, out int count)
    {
        // The out value is zero whenever the method returns false, even after a successful parse
        // such as "600".
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Số nguyên không dấu thập phân — giới hạn count là integer từ 0 đến 500.
        bool ok = int.TryParse(trimmed,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out count)
               || int.TryParse(trimmed,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out count);
        if (!ok) return false;

        // Parsing does not bound the value; this check is what limits it to 0–500.
        return IsValidCount(count);
    }

    /// <summary>Kiểm tra count nằm trong range [0, 500].</summary>
public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>Chuỗi trạng thái: count hiện hành + lastRun flag.</summary>
public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"RIBBONDOCKEDHEIGHT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibbondockedheightLastRun ? "true" : "false")}";

    /// <summary>Chuỗi message xác nhận sau khi set: "RIBBONDOCKEDHEIGHT = N."</summary>
public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"RIBBONDOCKEDHEIGHT = {ResolveCount(settings)}.";

    #endregion
}
