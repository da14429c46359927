/*
 * Keeps the INSNAME setting, a default insert name or path held in DraftingSettings.InsnamePath,
 * and reports it. Typed text is normalized through SaveAsCommand.NormalizePath and stored by
 * SetInsnamePath, which then calls Finish to set InsnameLastRun, print the recorded value and
 * redraw. Enter or blank input only reports the current state.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Stores and reports the default insert block name/path for <c>INSERT</c>; writes
/// <see cref="DraftingSettings.InsnamePath"/> / <see cref="DraftingSettings.InsnameLastRun"/> after every save.
/// </summary>
public sealed class InsnameCommand : CadCommandBase
{
    /// <summary>
    /// An empty default means no name is set: ResolvePath falls back to it, and FormatPathDisplay
    /// shows a placeholder instead of empty brackets.
    /// </summary>
    public const string DefaultPath = "";

    public override string Name => "INSNAME";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"INSNAME insert name <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        // Null and whitespace-only text both count as no input and go to OnEnter, which reports
        // without changing anything.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetInsnamePath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("INSNAME: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only a null path is replaced here; a whitespace path stays stored, and ResolvePath trims
        // it to the empty default when read.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a successful store, so a plain report or a rejected entry
        // leaves it as it was.
        ctx.Settings.InsnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set the default insert name/path and <see cref="DraftingSettings.InsnamePath"/>.</summary>
    public static CommandResult SetInsnamePath(string? rawPath, CommandContext ctx)
    {
        // The normalized value, not the raw text, is checked and stored; if normalization leaves
        // only blanks, Continue keeps the prompt open for another entry.
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("INSNAME: cần tên insert.");
            return CommandResult.Continue;
        }

        ctx.Settings.InsnamePath = path;
        return Finish(ctx);
    }

    /// <summary>Report current INSNAME (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsname(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Set path without prompting (AutoCAD-style two-arg wrapper).</summary>
    public static CommandResult RunInsname(string? rawPath, CommandContext ctx)
        => SetInsnamePath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var p = (settings.InsnamePath ?? "").Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.InsnamePath ??= DefaultPath;
    }

    /// <summary>Empty path prints as <c>(trống)</c> in prompts and status lines.</summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"INSNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.InsnameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"INSNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
