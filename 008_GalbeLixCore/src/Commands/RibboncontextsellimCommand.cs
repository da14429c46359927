namespace GalbeLix.Core.Commands;

/// <summary>
/// RIBBONCONTEXTSELLIM — giới hạn số entity tối đa được chọn trong ngữ cảnh ribbon.
/// Giá trị là số nguyên <em>0 – 32767</em>, mặc định 2500.
/// Lưu vào DraftingSettings.RibboncontextsellimCount.
/// </summary>
public sealed class RibboncontextsellimCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định = 2500.</summary>
    public const int DefaultCount = 2500;

    /// <summary>
    /// Lower bound is inclusive, so zero is accepted as a stored limit rather than treated as
    /// unset.
    /// </summary>
    public const int MinCount = 0;

    /// <summary>
    /// Upper bound is inclusive; any stored value above it is replaced by DefaultCount when read or
    /// finished.
    /// </summary>
    public const int MaxCount = 32767;

    public override string Name => "RIBBONCONTEXTSELLIM";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows the default in the prompt when the stored value is out of range,
        // without writing that default back.
        int current = ResolveCount(ctx.Settings);
Prompt = $"RIBBONCONTEXTSELLIM (giới hạn chọn ngữ cảnh ribbon 0-32767) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null argument is treated as empty, so a bare Enter and a null text both fall through
        // to reporting the current value.
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // Out-of-range numbers fail here as well as non-numbers, so a rejected entry leaves the
        // stored value untouched and keeps the command open.
        if (!TryParseCount(input, out int parsed))
        {
            ctx.Msg("RIBBONCONTEXTSELLIM: giới hạn chọn ngữ cảnh ribbon phải là số nguyên từ 0 đến 32767.");
            return CommandResult.Continue;
        }
        // The value is stored before Finish, because Finish reads it back to set the flag and
        // format the confirmation.
        ctx.Settings.RibboncontextsellimCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONCONTEXTSELLIM: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo giá trị hiện hành. Enter (Completed).</summary>
public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs an out-of-range stored value, so even a plain Enter can change
        // settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Chốt lại: báo, set LastRun — dùng chung cho OnText/RunRibboncontextsellim.</summary>
public static CommandResult Finish(CommandContext ctx)
    {
        // Validation is repeated here because Finish is also reachable from callers that set the
        // value themselves.
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful set, never by a plain report or a cancel.
        ctx.Settings.RibboncontextsellimLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    #region Pure helpers (testable without UI)

    /// <summary>Chạy với giá trị đang lưu (qua ResolveCount).</summary>
public static CommandResult RunRibboncontextsellim(CommandContext ctx)
        => RunRibboncontextsellim(ResolveCount(ctx.Settings), ctx);

    /// <summary>Chạy với count cho trước. Set lastRun=true.</summary>
public static CommandResult RunRibboncontextsellim(int count, CommandContext ctx)
    {
        // Invalid counts return Continue, not Completed, so a caller can tell a rejected value
        // from an applied one.
        if (!IsValidCount(count))
        {
            ctx.Msg("RIBBONCONTEXTSELLIM: giới hạn chọn ngữ cảnh ribbon phải là số nguyên từ 0 đến 32767.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibboncontextsellimCount = count;
        return Finish(ctx);
    }

    /// <summary>Set default nếu giá trị đang lưu nằm ngoài range.</summary>
public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibboncontextsellimCount))
            settings.RibboncontextsellimCount = DefaultCount;
    }

    /// <summary>Trả count đang lưu trong settings, fallback <see cref="DefaultCount"/>.</summary>
public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibboncontextsellimCount)) return DefaultCount;
        return settings.RibboncontextsellimCount;
    }

    /// <summary>
    /// Parse input thành <see cref="int"/> trong range [<see cref="MinCount"/>, <see cref="MaxCount"/>]
    /// (0-32767 inclusive). Trả <c>false</c> nếu không phải số nguyên hoặc out-of-range.
    /// </summary>
public static bool TryParseCount(string input, out int count)
    {
        // The out value is zero on every false return, including a parse that succeeded but fell
        // out of range.
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Số nguyên không dấu thập phân — giới hạn count là integer từ 0 đến 32767.
        bool ok = int.TryParse(trimmed,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out count)
               || int.TryParse(trimmed,
                   System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.CurrentCulture, out count);
        if (!ok) return false;

        // A parsed value like 40000 is still rejected here, since parsing alone does not enforce
        // the range.
        return IsValidCount(count);
    }

    /// <summary>Kiểm tra count nằm trong range [0, 32767].</summary>
public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    /// <summary>Chuỗi trạng thái: count hiện hành + lastRun flag.</summary>
public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"RIBBONCONTEXTSELLIM hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibboncontextsellimLastRun ? "true" : "false")}";

    /// <summary>Chuỗi message xác nhận sau khi set: "RIBBONCONTEXTSELLIM = N."</summary>
public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"RIBBONCONTEXTSELLIM = {ResolveCount(settings)}.";

    #endregion
}
