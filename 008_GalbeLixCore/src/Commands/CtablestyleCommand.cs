/*
 * Reads or sets the table style name held in DraftingSettings.CtablestylePath, with Standard as
 * the fallback. Start shows the resolved name in the prompt and prints the status. Enter or blank
 * text reports without changing anything. Other text is normalized by SaveAsCommand.NormalizePath,
 * and a non-blank result is stored before Finish. Finish fills a null path, sets
 * CtablestyleLastRun, prints the recorded name and redraws. RunCtablestyle with and without a name
 * lets other code take the set and report routes directly.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CtablestyleCommand : CadCommandBase
{
    public const string DefaultPath = "Standard";

    public override string Name => "CTABLESTYLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CTABLESTYLE table style <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Empty input after trimming is handled as Enter rather than as an attempt to clear the
        // style.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCtablestylePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CTABLESTYLE: đã hủy.");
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
        ctx.Settings.CtablestyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCtablestylePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A blank normalized name leaves the stored style as it was and returns Continue with a
        // message.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CTABLESTYLE: cần tên style bảng.");
            return CommandResult.Continue;
        }

        ctx.Settings.CtablestylePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunCtablestyle(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Passes rawPath through without trimming it first; only NormalizePath handles it.
    /// </summary>
    public static CommandResult RunCtablestyle(string rawPath, CommandContext ctx)
        => SetCtablestylePath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace-only values both resolve to Standard. For example, a stored " "
        // trims to "" and becomes Standard.
        var text = (settings.CtablestylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(text) ? DefaultPath : text;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced, so an empty stored value survives, even though it displays as
        // Standard.
        settings.CtablestylePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"CTABLESTYLE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CtablestyleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CTABLESTYLE = {FormatPathDisplay(ResolvePath(settings))}.";
}
