/*
 * Edits a save path held in DraftingSettings.SavefilepathPath, which is separate from the SAVEFILE
 * value, using the same flow as the SAVEFILE command. Text input is trimmed and normalised by
 * SaveAsCommand.NormalizePath, and blank input only reports the current value. Any non-blank
 * result is stored through Finish, which sets SavefilepathLastRun, echoes and redraws. There is no
 * clear token here, so once set, the path can only be replaced through this command by another
 * non-blank string. ResolvePath trims the stored value and falls back to the empty DefaultPath,
 * which messages show as a placeholder.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVEFILEPATH system variable.
/// <list type="bullet">
///   <item>Prompt: <c>SAVEFILEPATH save file path &lt;current&gt;:</c>.</item>
///   <item>Type a string path → trimmed, stored and echoed.</item>
///   <item>Stored separately from SAVEFILE.</item>
///   <item>Enter → reports the current value without changing it.</item>
///   <item>ESC → cancel; path unchanged.</item>
/// </list>
/// </summary>
public sealed class SavefilepathCommand : CadCommandBase
{
    public override string Name => "SAVEFILEPATH";

    public const string DefaultPath = "";

    public override void Start(CommandContext ctx)
    {
        string currentPath = ResolvePath(ctx.Settings);
        this.Prompt = $"SAVEFILEPATH save file path <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is coerced to empty, so it takes the Enter path and reports rather than writing.
        string t = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(t))
            return this.OnEnter(ctx);

        return SetSavefilepathPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SAVEFILEPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    // Read-only: does not set SavefilepathLastRun or redraw.
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults can write: a null path is replaced with the empty default even though
        // nothing else changes.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SavefilepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSavefilepathPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // Whitespace left after normalisation leaves settings untouched and keeps the command
        // prompting.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SAVEFILEPATH: cần đường dẫn save file.");
            return CommandResult.Continue;
        }

        ctx.Settings.SavefilepathPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// The static entry points mirror the prompt: with no path they report, and with a path they go
    /// through the same validation as typed text.
    /// </summary>
    public static CommandResult RunSavefilepath(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunSavefilepath(string rawPath, CommandContext ctx)
        => SetSavefilepathPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? string.Empty);

    /// <summary>
    /// Falls back to DefaultPath when the stored value is null or only whitespace.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        string trimmed = (settings.SavefilepathPath ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return trimmed;

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SavefilepathPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => !string.IsNullOrEmpty(path) ? path : "(trống)";

    public static string FormatStatus(DraftingSettings settings)
        => $"SAVEFILEPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.SavefilepathLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SAVEFILEPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
