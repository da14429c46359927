/*
 * Keeps a stylesheet path in the drafting settings through a single text prompt. Start shows the
 * current path as the prompt default and prints the status. Enter only reports and ends; any other
 * text goes through SetStylesheetPath, which normalizes it, treats "." as clear, stores it, and
 * calls Finish to set StylesheetLastRun, print and redraw. The static RunStylesheet overloads give
 * the same two outcomes without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD STYLESHEET as a plain path-entry command, modeled on SAVEAS:
/// its only effect is recording the stylesheet path in the drafting settings.
/// The value is entered at a text prompt.
/// </summary>
public sealed class StylesheetCommand : CadCommandBase
{
    public override string Name => "STYLESHEET";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"STYLESHEET (stylesheet) <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports like Enter.
        var v = (text ?? "").Trim();
        if (string.IsNullOrEmpty(v)) return OnEnter(ctx);
        return SetStylesheetPath(v, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STYLESHEET: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults replaces a null path with an empty one before the status is formatted.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a path is stored or cleared, not when the status is merely
        // reported.
        ctx.Settings.StylesheetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Set the stylesheet path; "." clears it.
    /// </summary>
    public static CommandResult SetStylesheetPath(string rawPath, CommandContext ctx)
    {
        // Normalization runs before both checks, so the "." and empty tests see its output.
        var path = NormalizePath(rawPath);
        if (path == ".")
        {
            ctx.Settings.StylesheetPath = "";
            return Finish(ctx);
        }
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("STYLESHEET: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            // An empty result keeps the prompt open for another entry.
            return CommandResult.Continue;
        }

        ctx.Settings.StylesheetPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunStylesheet(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunStylesheet(string rawPath, CommandContext ctx)
        => SetStylesheetPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
        => (settings.StylesheetPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.StylesheetPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"STYLESHEET hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, "
            + $"lastRun={(settings.StylesheetLastRun
                ? "true"
                : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"STYLESHEET = {FormatPathDisplay(ResolvePath(settings))}.";
}
