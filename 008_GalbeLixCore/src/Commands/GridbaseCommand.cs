/*
 * Records one grid-base name or path string in DraftingSettings.GridbasePath, together with a
 * last-run flag. Typed text, or the RunGridbase argument, is normalized with
 * SaveAsCommand.NormalizePath. A result of "." clears the stored value, and an empty result keeps
 * the prompt open. Anything else is stored, and then Finish marks the run and redraws. Enter or
 * empty text only reports the current value.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GRIDBASE — lưu tên/đường dẫn grid base.
/// </summary>
public sealed class GridbaseCommand : CadCommandBase
{
    public override string Name => "GRIDBASE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = "GRIDBASE (goc luoi) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
        {
            return OnEnter(ctx);
        }

        return SetGridbasePath(s, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIDBASE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GridbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetGridbasePath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // "." is the explicit way to clear the path, since empty text is taken as Enter and only
        // reports.
        if (string.Equals(path, ".", StringComparison.Ordinal))
        {
            ctx.Settings.GridbasePath = "";
            return Finish(ctx);
        }

        // Checked after the "." case, so normalization that leaves only whitespace or nothing is
        // rejected without changing the setting.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("GRIDBASE: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.GridbasePath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// The no-argument overload only reports; it does not set GridbaseLastRun.
    /// </summary>
    public static CommandResult RunGridbase(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunGridbase(string rawPath, CommandContext ctx) =>
        SetGridbasePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null is read as empty and surrounding whitespace is dropped, so a stored "  " is shown as
    /// empty.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.GridbasePath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a non-null value, even whitespace, is kept as it is.
        settings.GridbasePath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty path is shown with a placeholder, so the prompt and status never show a blank
        // value.
        if (string.IsNullOrEmpty(path))
        {
            return "(trống)";
        }

        return path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return "GRIDBASE hiện tại: path=" + FormatPathDisplay(path) + ", lastRun=" + (settings.GridbaseLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return "GRIDBASE = " + FormatPathDisplay(path) + ".";
    }
}
