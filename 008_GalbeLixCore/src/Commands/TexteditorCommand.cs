/*
 * Stores a text editor path or name string in DraftingSettings.TexteditorPath and reports it; no
 * process is started. Typed input goes through NormalizePath, where "." clears the path and a
 * blank result is rejected. Otherwise the normalized string is stored and Finish sets
 * TexteditorLastRun. Reads go through ResolvePath, which maps null to empty and trims. Enter, and
 * the argument-less RunTexteditor, only report.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>TEXTEDITOR</c>: đặt đường dẫn hoặc tên text editor. Lưu chuỗi vào
/// <see cref="DraftingSettings"/>; không mở process editor thực sự.
/// </summary>
public sealed class TexteditorCommand : CadCommandBase
{
    public override string Name => "TEXTEDITOR";

    public override void Start(CommandContext ctx)
    {
        var settings = ctx.Settings;
        var current = ResolvePath(settings);
        // An empty path is shown as the "(trống)" placeholder so the brackets are never empty.
        Prompt = "TEXTEDITOR (text editor path) <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            // Blank input reports the current path and stores nothing. Clearing needs ".".
            return OnEnter(ctx);
        }

        // The already-trimmed text is passed on and normalized again inside.
        return SetTexteditorPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TEXTEDITOR: đã hủy.");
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
        // Only a successful store or clear reaches this line, so reporting never sets LastRun.
        ctx.Settings.TexteditorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Áp dụng path mới vào Settings. "." xoá về empty.</summary>
    public static CommandResult SetTexteditorPath(string rawPath, CommandContext ctx)
    {
        // The checks below apply to the normalized string, not to the raw input.
        var normalized = NormalizePath(rawPath);

        // The "." check comes before the blank check, so "." clears the path instead of being
        // stored.
        if (normalized == ".")
        {
            ctx.Settings.TexteditorPath = "";
            return Finish(ctx);
        }

        // Normalization can produce an empty string, so this case is still reachable after the
        // OnText trim.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("TEXTEDITOR: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        // The normalized form is stored as is. ResolvePath trims it again on read.
        ctx.Settings.TexteditorPath = normalized;
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Test helpers
    // ------------------------------------------------------------------

    public static CommandResult RunTexteditor(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Unlike the numeric settings commands, the argument-less overload only reports, and this
    /// overload is the one that stores.
    /// </summary>
    public static CommandResult RunTexteditor(string rawPath, CommandContext ctx)
        => SetTexteditorPath(rawPath, ctx);

    /// <summary>
    /// Null is turned into an empty string before delegating, so the delegate always receives a
    /// string.
    /// </summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding whitespace both resolve to the trimmed value, or to empty.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.TexteditorPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A non-null value is neither trimmed nor validated here.
        settings.TexteditorPath ??= "";
    }

    /// <summary>
    /// A null or empty path both show the placeholder.
    /// </summary>
    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        return "TEXTEDITOR hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
            + ", lastRun=" + (settings.TexteditorLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "TEXTEDITOR = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
