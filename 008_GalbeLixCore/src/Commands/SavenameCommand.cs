/*
 * Edits the save name in DraftingSettings.SavenamePath with the same prompt, report and record
 * flow as the path commands. Input is trimmed, normalised through SaveAsCommand.NormalizePath, and
 * stored if anything non-blank remains. After a store, Finish sets SavenameLastRun, echoes the
 * value and redraws. Blank input, Enter and the no-argument RunSavename only report through
 * ReportCurrent. ResolvePath trims whatever is stored and returns the empty DefaultPath when
 * nothing remains, which messages show as a placeholder.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVENAME system variable.
/// <list type="bullet">
///   <item>Prompt: <c>SAVENAME save name &lt;current&gt;:</c>.</item>
///   <item>Type a string → trimmed, stored and echoed.</item>
///   <item>Enter → reports the current value without changing it.</item>
///   <item>ESC → cancel; name unchanged.</item>
/// </list>
/// </summary>
public sealed class SavenameCommand : CadCommandBase
{
    public override string Name => "SAVENAME";

    /// <summary>
    /// The empty default; Start and the status messages display it through FormatPathDisplay as a
    /// placeholder rather than a blank.
    /// </summary>
    public const string DefaultPath = "";

    public override void Start(CommandContext ctx)
    {
        string currentPath = ResolvePath(ctx.Settings);
        this.Prompt = $"SAVENAME save name <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    // Enter reports the current value without writing settings.
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty and is routed to OnEnter instead of failing in Trim.
        string t = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(t))
            return this.OnEnter(ctx);

        return SetSavenamePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SAVENAME: đã hủy.");
        base.OnCancel(ctx);
    }

    // Read-only: does not set SavenameLastRun or redraw.
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Only successful sets come here, so LastRun marks that a name has been recorded at least
    /// once.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SavenameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSavenamePath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);

        // Any non-blank string is accepted.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SAVENAME: cần tên lưu.");
            return CommandResult.Continue;
        }

        ctx.Settings.SavenamePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunSavename(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunSavename(string rawPath, CommandContext ctx)
        => SetSavenamePath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? string.Empty);

    public static string ResolvePath(DraftingSettings settings)
    {
        string trimmed = (settings.SavenamePath ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return trimmed;

        return DefaultPath;
    }

    /// <summary>
    /// Replaces only null; an empty or whitespace name is left as stored and handled by
    /// ResolvePath.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SavenamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => !string.IsNullOrEmpty(path) ? path : "(trống)";

    /// <summary>
    /// Status reads through ResolvePath, so a stored "  a  " is shown as "a".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"SAVENAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.SavenameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SAVENAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
