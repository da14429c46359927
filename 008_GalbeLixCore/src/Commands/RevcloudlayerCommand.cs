/*
 * Stores one path-or-name string for REVCLOUD in the drafting settings and reports it. Typed text
 * is passed through SaveAsCommand.NormalizePath. A "." clears the value, an empty result is
 * refused, and anything else is saved. Saving also sets RevcloudlayerLastRun, prints the new value
 * and redraws. Enter or blank text only reports the current state, and the static Run overloads do
 * the same work without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>REVCLOUDLAYER — đường dẫn / tên layer cho REVCLOUD.</summary>
public sealed class RevcloudlayerCommand : CadCommandBase
{
    public override string Name => "REVCLOUDLAYER";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        // The prompt shows the current value, or (trống) when none is set.
        Prompt = "REVCLOUDLAYER (revcloudlayer) <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the current value and completes without changing it.
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        return SetRevcloudlayerPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REVCLOUDLAYER: đã hủy.");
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
        // Marks that a value was recorded through this command; FormatStatus reports the flag.
        ctx.Settings.RevcloudlayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetRevcloudlayerPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The test uses the normalized text; "." stores an empty string rather than null.
        if (path == ".")
        {
            ctx.Settings.RevcloudlayerPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("REVCLOUDLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            // An empty value keeps the command running so the user can type again.
            return CommandResult.Continue;
        }

        ctx.Settings.RevcloudlayerPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunRevcloudlayer(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunRevcloudlayer(string rawPath, CommandContext ctx) =>
        SetRevcloudlayerPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A null setting reads as empty, and surrounding spaces are trimmed for prompts and messages.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.RevcloudlayerPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null setting is replaced; an existing value is kept.
        settings.RevcloudlayerPath ??= "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"REVCLOUDLAYER hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, "
        + $"lastRun={(settings.RevcloudlayerLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"REVCLOUDLAYER = {FormatPathDisplay(ResolvePath(settings))}.";
}
