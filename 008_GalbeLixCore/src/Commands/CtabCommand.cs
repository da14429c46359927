/*
 * Handles the CTAB prompt, which reads or sets the CtabPath value kept in the shared
 * DraftingSettings. Start puts the resolved value in the prompt and prints a status line. Enter or
 * blank text only reports that value. Other text goes through SaveAsCommand.NormalizePath and is
 * stored, then Finish sets CtabLastRun, prints the recorded value and redraws. The static RunCtab
 * overloads give callers outside the prompt loop the same two routes.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CtabCommand : CadCommandBase
{
    public const string DefaultPath = "Model";

    public override string Name => "CTAB";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CTAB current tab name <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank or null input is handled like Enter: nothing is written and the current value is
        // reported.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCtabPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CTAB: đã hủy.");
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
        ctx.Settings.CtabLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCtabPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Input that normalizes to blank is refused without touching CtabPath, and the result is
        // Continue instead of Completed.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CTAB: cần tên tab hiện tại.");
            return CommandResult.Continue;
        }

        // The setting is written before Finish runs, so the recorded message already shows the new
        // value.
        ctx.Settings.CtabPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunCtab(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCtab(string rawPath, CommandContext ctx)
        => SetCtabPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Falls back to Model in two cases: when CtabPath is null, and when it holds only
        // whitespace, because "  " trims to empty. So this never returns an empty string.
        var text = (settings.CtabPath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(text) ? DefaultPath : text;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null. A stored empty or blank string is kept and is still shown as Model
        // through ResolvePath.
        settings.CtabPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"CTAB hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CtabLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CTAB = {FormatPathDisplay(ResolvePath(settings))} (LAYOUT, LAYOUTMERGE, PSPACE dùng).";
}
