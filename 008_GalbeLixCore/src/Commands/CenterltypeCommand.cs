using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CENTERLTYPE</c> system command.
///
/// Mirrors AutoCAD <c>CENTERLTYPE</c>: cấu hình tên kiểu tuyến tâm mặc định
/// (<see cref="DraftingSettings.CenterltypePath"/>, mặc định <c>CENTER2</c>).
///
/// Hai cực được giữ tách biệt:
///   - <c>DefaultPath</c> / <c>ResolvePath</c> chỉ định nghĩa cấu hình mặc định;
///   - <c>SetCenterltypePath</c> / <c>Finish</c> mới thay đổi <see cref="CommandContext.Settings"/>.
/// Nhập <c>.</c> khôi phục giá trị mặc định <c>CENTER2</c>. Rỗng/whitespace không ghi đè
/// giá trị đang dùng (giữ nguyên path cũ).
/// </summary>
public sealed class CenterltypeCommand : CadCommandBase
{
    /// <summary>
    /// Written back by the "." input and by EnsureDefaults whenever the stored path is null or
    /// whitespace, so Settings never keeps a blank center linetype.
    /// </summary>
    public const string DefaultPath = "CENTER2";
    /// <summary>
    /// Compared after NormalizePath, so the match depends on what SaveAsCommand.NormalizePath does
    /// to a lone dot.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "CENTERLTYPE";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = "CENTERLTYPE center linetype <" + FormatPathDisplay(currentPath) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only text is treated like Enter: it reports the current value and leaves the
        // stored path unchanged.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCenterltypePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERLTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured center-line linetype path (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults can replace a null or blank path with CENTER2, so a report may still
        // write Settings despite being described as view-only.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after the caller has written the path, so the status line always
        // shows the new value.
        ctx.Settings.CenterltypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets center-line linetype from raw input text: a non-empty non-dot value updates path and sets LastRun.
    /// Blank/whitespace input keeps the existing configured path; dot input restores <see cref="DefaultPath"/>.
    /// </summary>
    public static CommandResult SetCenterltypePath(string? rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The dot restores CENTER2 instead of clearing, which differs from CENTERLTYPEFILE and
        // CEPSNID.
        if (normalized == ClearToken)
        {
            ctx.Settings.CenterltypePath = DefaultPath;
            return Finish(ctx);
        }

        // Only reachable when normalization turns non-blank input into blank; Continue keeps the
        // prompt open for another try.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CENTERLTYPE: cần tên linetype tâm (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltypePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Public, testable invocation (no path arg).</summary>
    public static CommandResult RunCenterltype(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Public, testable wrapper that writes the given center-line linetype path into the context.</summary>
    public static CommandResult RunCenterltype(string? rawPath, CommandContext ctx) => SetCenterltypePath(rawPath, ctx);

    /// <summary>Reuses <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Current configured center linetype, falling back to DefaultPath (CENTER2)
    /// when unset. Used for prompt defaults and status display.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Trimmed here for display only, so a stored " CENTER2 " shows as "CENTER2" but is not
        // rewritten.
        var current = (settings.CenterltypePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    /// <summary>Ensures CenterltypePath is never null/empty; backward-compat for loaded states.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Null is handled first so the whitespace check below sees a string; together they give "
        // " becoming CENTER2.
        settings.CenterltypePath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.CenterltypePath))
        {
            settings.CenterltypePath = DefaultPath;
        }
    }

    /// <summary>Display helper: shows "(trống)" when path is empty, else the path raw.</summary>
    public static string FormatPathDisplay(string? path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERLTYPE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CenterltypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERLTYPE = {FormatPathDisplay(ResolvePath(settings))}.";
}
