/*
 * Records a URL in DraftingSettings and reports it; this code does not launch a browser. OnText
 * hands non-empty replies to SetBrowserUrl, which normalizes them through
 * SaveAsCommand.NormalizePath, rejects a blank result, stores the value and calls Finish to mark
 * the last run. ResolveUrl reads null as empty text, and the display helpers show empty as a
 * placeholder.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// **BROWSER** — URL lưu giữ, không mở trình duyệt (substrate headless).
public sealed class BrowserCommand : CadCommandBase
{
    public override string Name => "BROWSER";

    public override void Start(CommandContext ctx)
    {
        string current = ResolveUrl(ctx.Settings);
        Prompt = $"BROWSER url <{FormatUrlDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetBrowserUrl(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BROWSER: đã hủy.");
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
        ctx.Settings.BrowserLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetBrowserUrl(string rawUrl, CommandContext ctx)
    {
        string normalized = NormalizeUrl(rawUrl);
        // If normalization yields blank text, the command stays open with Continue instead of
        // storing an empty URL.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BROWSER: cần URL.");
            return CommandResult.Continue;
        }

        ctx.Settings.BrowserUrl = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Without an argument this only reports, so the last-run flag is not set.
    /// </summary>
    public static CommandResult RunBrowser(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunBrowser(string rawUrl, CommandContext ctx)
    {
        return SetBrowserUrl(rawUrl, ctx);
    }

    /// <summary>
    /// A null input is turned into an empty string before normalization, which SetBrowserUrl then
    /// rejects as blank.
    /// </summary>
    public static string NormalizeUrl(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolveUrl(DraftingSettings settings)
    {
        // The stored value is trimmed on read, and null reads as empty.
        return (settings.BrowserUrl ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an existing empty or whitespace value is kept as it is.
        settings.BrowserUrl ??= "";
    }

    public static string FormatUrlDisplay(string url) =>
        string.IsNullOrEmpty(url) ? "(trống)" : url;

    public static string FormatStatus(DraftingSettings settings) =>
        $"BROWSER hiện tại: url={FormatUrlDisplay(ResolveUrl(settings))}, lastRun={(settings.BrowserLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"BROWSER = {FormatUrlDisplay(ResolveUrl(settings))} (chưa mở trình duyệt).";
}
