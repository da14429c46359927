/*
 * Stores the CMDNAMES text value in ctx.Settings.CmdnamesPath. Typed text goes through
 * SetCmdnamesPath, which normalizes it with SaveAsCommand.NormalizePath and rejects a blank
 * result. Otherwise it stores the value and calls Finish to mark the setting as run, report and
 * redraw. Enter, blank text and the one-argument RunCmdnames only report the current value.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CmdnamesCommand : CadCommandBase
{
    /// <summary>
    /// The default is empty, so until a value is stored the status shows the "(trống)" placeholder
    /// from FormatPathDisplay.
    /// </summary>
    public const string DefaultPath = "";

    public override string Name => "CMDNAMES";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CMDNAMES command names <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        return SetCmdnamesPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMDNAMES: đã hủy.");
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
        // LastRun turns true only here, after a value has been stored, and never from a plain
        // report.
        ctx.Settings.CmdnamesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCmdnamesPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The blank check runs on the normalized string, so what counts as blank depends on
        // SaveAsCommand.NormalizePath. A blank result returns Continue and the prompt stays open.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CMDNAMES: cần tên lệnh.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmdnamesPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunCmdnames(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCmdnames(string rawPath, CommandContext ctx) =>
        SetCmdnamesPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and surrounding spaces read as empty without changing the stored value.
        // EnsureDefaults only replaces null, so a whitespace value stays in place.
        var p = (settings.CmdnamesPath ?? "").Trim();
        return string.IsNullOrEmpty(p) ? "" : p;
    }

    public static void EnsureDefaults(DraftingSettings settings) =>
        settings.CmdnamesPath ??= "";

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMDNAMES hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CmdnamesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMDNAMES = {FormatPathDisplay(ResolvePath(settings))}.";
}
