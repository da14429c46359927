/*
 * Stores a help path or prefix string in DraftingSettings.HelpprefixPath. Typed text is normalized
 * by SaveAsCommand.NormalizePath. A result that is blank after normalization is rejected and the
 * prompt stays open; otherwise the text is stored and Finish sets HelpprefixLastRun, echoes the
 * value and redraws. Enter and the one-argument RunHelpprefix only report the current value. A
 * null stored path displays as "(trống)", and EnsureDefaults replaces it with an empty string.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HelpprefixCommand : CadCommandBase
{
    public override string Name => "HELPPREFIX";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        // An empty stored path is shown in the prompt as the placeholder instead of empty angle
        // brackets.
        Prompt = "HELPPREFIX path/folder <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return SetHelpprefixPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HELPPREFIX: đã hủy.");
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
        ctx.Settings.HelpprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHelpprefixPath(string rawPath, CommandContext ctx)
    {
        // The blank check runs on the normalized result, so raw text that normalizes to whitespace
        // is rejected with Continue and the setting is left unchanged.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("HELPPREFIX: cần đường dẫn hoặc tiền tố help.");
            return CommandResult.Continue;
        }

        ctx.Settings.HelpprefixPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunHelpprefix(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunHelpprefix(string rawPath, CommandContext ctx) =>
        SetHelpprefixPath(rawPath, ctx);

    /// <summary>
    /// Null is turned into an empty string before delegating, so SaveAsCommand.NormalizePath never
    /// receives null from here.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Returns a trimmed copy for prompts and messages. The stored field itself is not trimmed by
    /// this method.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.HelpprefixPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace-only stored path is left as it is and resolves to
        // empty when displayed.
        if (settings.HelpprefixPath == null)
            settings.HelpprefixPath = "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"HELPPREFIX hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.HelpprefixLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HELPPREFIX = {FormatPathDisplay(ResolvePath(settings))}.";
}
