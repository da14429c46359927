/*
 * Edits the SAVEFILE path kept in DraftingSettings.SavefilePath, either through a text prompt or
 * through the static Run and Set entry points. Typed text is trimmed and normalised by
 * SaveAsCommand.NormalizePath. A lone "." clears the stored path, blank input only reports the
 * current value, and any other non-blank string is stored. A successful write goes through Finish,
 * which sets SavefileLastRun, echoes the recorded value and redraws, while ReportCurrent only
 * echoes. ResolvePath and the format helpers all read the same settings field, so prompts and
 * messages show either the trimmed stored path or an empty-path placeholder.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVEFILE system variable.
/// <list type="bullet">
///   <item>Prompt: <c>SAVEFILE save file path &lt;current&gt;:</c>.</item>
///   <item>Type a string path → trimmed, stored and echoed.</item>
///   <item><c>.</c> → clears the path to empty.</item>
///   <item>Enter → reports the current value without changing it.</item>
///   <item>ESC → cancel; path unchanged.</item>
/// </list>
/// </summary>
public sealed class SavefileCommand : CadCommandBase
{
    public override string Name => "SAVEFILE";

    public const string DefaultPath = "";
    public const string ClearToken = ".";

    /// <summary>
    /// The prompt shows the resolved path, or a placeholder when it is empty, and the status line
    /// also shows whether a set has been recorded.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        string currentPath = ResolvePath(ctx.Settings);
        this.Prompt = $"SAVEFILE save file path <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    // Enter reports the current value without writing settings.
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reaches OnEnter and only reports instead of failing
        // in Trim.
        string t = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(t))
            return this.OnEnter(ctx);

        return SetSavefilePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SAVEFILE: đã hủy.");
        base.OnCancel(ctx);
    }

    // Read-only: does not set SavefileLastRun or redraw.
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every successful write ends here. EnsureDefaults replaces a null path with the empty default
    /// before the flag is set and the value is echoed.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SavefileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSavefilePath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);

        // "." clears the path to empty. Other strings are stored without validation.
        if (path == ".")
        {
            ctx.Settings.SavefilePath = "";
            return Finish(ctx);
        }

        // Reached when normalisation leaves nothing; the command stays open and reprompts.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SAVEFILE: cần đường dẫn save file (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.SavefilePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunSavefile(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunSavefile(string rawPath, CommandContext ctx)
        => SetSavefilePath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? string.Empty);

    /// <summary>
    /// A whitespace-only stored value resolves to DefaultPath. For example, "  out.dwg  " resolves
    /// to "out.dwg".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        string trimmed = (settings.SavefilePath ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return trimmed;

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SavefilePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => !string.IsNullOrEmpty(path) ? path : "(trống)";

    public static string FormatStatus(DraftingSettings settings)
        => $"SAVEFILE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.SavefileLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SAVEFILE = {FormatPathDisplay(ResolvePath(settings))}.";
}
