/*
 * Stores a start-in folder path string in the shared DraftingSettings and lets the user view or
 * replace it at a prompt. Typed text goes through NormalizePath, which hands off to
 * SaveAsCommand.NormalizePath. A blank result keeps the prompt open with Continue; any other
 * result is stored, and Finish marks the last run, prints the value and requests a redraw. An
 * empty path is shown as "(trống)". A null stored path is read as empty and is replaced with
 * DefaultPath by EnsureDefaults on each report or finish.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartinfolderCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "STARTINFOLDER";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"STARTINFOLDER start-in folder <{FormatPathDisplay(path)}>:";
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

        // SetStartinfolderPath checks the normalized form again, because that form, not the
        // trimmed input, is what gets stored.
        return SetStartinfolderPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTINFOLDER: đã hủy.");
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
        ctx.Settings.StartinfolderLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetStartinfolderPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Rejects a normalized result that is null, empty or whitespace, so through this method
        // the stored path is never set to a blank value.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("STARTINFOLDER: cần đường dẫn start-in folder.");
            return CommandResult.Continue;
        }

        ctx.Settings.StartinfolderPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The overload without a path only reports; apart from the null reset in EnsureDefaults, it
    /// changes nothing.
    /// </summary>
    public static CommandResult RunStartinfolder(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunStartinfolder(string rawPath, CommandContext ctx) =>
        SetStartinfolderPath(rawPath, ctx);

    /// <summary>
    /// Null becomes an empty string before the call, so the shared normalizer never receives null.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Trims the stored value for reading only; the trimmed form is not written back.
        var value = (settings.StartinfolderPath ?? "").Trim();
        return string.IsNullOrEmpty(value) ? DefaultPath : value;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. An empty or whitespace-only path is left as it is.
        settings.StartinfolderPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var last = settings.StartinfolderLastRun ? "true" : "false";
        return $"STARTINFOLDER hiện tại: path={path}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STARTINFOLDER = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
