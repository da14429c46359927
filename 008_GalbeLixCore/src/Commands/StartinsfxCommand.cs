/*
 * Stores a start-in SFX path string in the shared DraftingSettings and lets the user view, replace
 * or clear it at a prompt. Typed text is normalized through SaveAsCommand.NormalizePath. A result
 * equal to ClearToken resets the path to DefaultPath, a blank result keeps the prompt open with
 * Continue, and anything else is stored. Each change ends in Finish, which marks the last run,
 * prints the path and requests a redraw. An empty path is shown as "(trống)", and a null stored
 * path is replaced with DefaultPath on each report or finish.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartinsfxCommand : CadCommandBase
{
    public const string DefaultPath = "";
    /// <summary>
    /// A reply that normalizes to exactly this token clears the path to DefaultPath instead of
    /// being stored.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "STARTINSFX";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"STARTINSFX start-in SFX <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return SetStartinsfxPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTINSFX: đã hủy.");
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
        ctx.Settings.StartinsfxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetStartinsfxPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The token is compared after normalization, so it matches only if the normalized text is
        // exactly "."; the test comes before the blank check so that clearing still runs Finish.
        if (normalized == ClearToken)
        {
            ctx.Settings.StartinsfxPath = DefaultPath;
            return Finish(ctx);
        }

        // A blank normalized result stores nothing and keeps the prompt open; the message points
        // the user to "." for clearing.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("STARTINSFX: cần đường dẫn start-in SFX (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.StartinsfxPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The overload without a path only reports the current value.
    /// </summary>
    public static CommandResult RunStartinsfx(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunStartinsfx(string rawPath, CommandContext ctx) =>
        SetStartinsfxPath(rawPath, ctx);

    /// <summary>
    /// Null becomes an empty string before the call, so the shared normalizer never receives null.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var value = (settings.StartinsfxPath ?? "").Trim();
        // Trimming here affects only the returned value; the stored string keeps any surrounding
        // spaces.
        return string.IsNullOrEmpty(value) ? DefaultPath : value;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced, so a path cleared to empty stays empty.
        settings.StartinsfxPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var last = settings.StartinsfxLastRun ? "true" : "false";
        return $"STARTINSFX hiện tại: path={path}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STARTINSFX = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
