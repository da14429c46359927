/*
 * Records a version string for ACADVER in the AcadverPath setting and lets the command line show
 * or change it. Start prompts with the resolved value, and an empty reply reports through
 * ReportCurrent. Any other reply is normalized, checked for blankness and stored, then Finish
 * confirms it, sets AcadverLastRun and redraws. Although it holds version text, the value is
 * normalized with SaveAsCommand.NormalizePath, just as the path commands do.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ACADVER</c> — chuỗi phiên bản CAD (tương thích AutoCAD; không đổi định dạng save).
/// </summary>
public sealed class AcadverCommand : CadCommandBase
{
    /// <summary>Mặc định: chuỗi trống.</summary>
    public const string DefaultPath = "";

    public override string Name => "ACADVER";

    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = $"ACADVER version <{FormatPathDisplay(cur)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only replies become empty here and only report, leaving the setting alone.
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);
        return SetAcadverPath(line, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACADVER: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại — không đổi settings.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs first so the setting is non-null before the flag is raised and the
    /// message is built.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AcadverLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAcadverPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // Rejects input that normalizes to blank, keeping the previous AcadverPath and returning
        // Continue.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ACADVER: cần chuỗi phiên bản.");
            return CommandResult.Continue;
        }

        ctx.Settings.AcadverPath = path;
        return Finish(ctx);
    }

    /// <summary>Không tham số: báo trạng thái.</summary>
    public static CommandResult RunAcadver(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>
    /// Passes the raw string on untrimmed, so the only blank check happens after normalization.
    /// </summary>
    public static CommandResult RunAcadver(
        string rawPath,
        CommandContext ctx) =>
        SetAcadverPath(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Trimmed read with null mapped to empty. The two returns give the same result as a plain
        // trim.
        var v = (settings.AcadverPath ?? "").Trim();
        if (!string.IsNullOrEmpty(v))
            return v;
        return "";
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Fills in DefaultPath only when the setting is null.
        settings.AcadverPath ??= DefaultPath;
    }

    /// <summary>
    /// An empty value is shown as (trống), so the prompt reads &lt;(trống)&gt; instead of empty
    /// brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        var last = settings.AcadverLastRun ? "true" : "false";
        return $"ACADVER hiện tại: path={FormatPathDisplay(cur)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        return $"ACADVER = {FormatPathDisplay(cur)}.";
    }
}
