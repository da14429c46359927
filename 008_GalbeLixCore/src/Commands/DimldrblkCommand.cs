/*
 * Stores the DIMLDRBLK leader-end block name in DraftingSettings.DimldrblkPath. It follows the
 * same prompt, normalize and Finish flow as DIMLAYER, but has no clear token. Blank input only
 * reports, and a name that normalizes to blank is rejected. Because of this, the command itself
 * only ever stores non-empty names. ResolvePath returns the trimmed stored name or the empty
 * DefaultPath, and every display string goes through FormatPathDisplay, which shows an empty value
 * as "(trống)".
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>DIMLDRBLK</c>: name of a block to display at a leader endpoint
/// instead of a standard arrowhead. <see cref="DefaultPath"/> is empty (default arrow). Storage lives on
/// <see cref="DraftingSettings.DimldrblkPath"/>.
/// </summary>
public sealed class DimldrblkCommand : CadCommandBase
{
    public override string Name => "DIMLDRBLK";

    /// <summary>Default value - empty (standard arrow).</summary>
    public const string DefaultPath = "";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = "DIMLDRBLK leader block <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Empty input is sent to OnEnter, so it reports the current value and does not reset it to
        // the default arrow.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetDimldrblkPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMLDRBLK: đã hủy.");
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
        ctx.Settings.DimldrblkLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDimldrblkPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // Whitespace-only text after normalization keeps the prompt open with Continue, and
        // nothing is stored.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DIMLDRBLK: cần tên block leader.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimldrblkPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Headless test-friendly entry.</summary>
    public static CommandResult RunDimldrblk(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunDimldrblk(string rawPath, CommandContext ctx) =>
        SetDimldrblkPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // A stored value of only spaces trims to empty and falls back to DefaultPath.
        string priv = (settings.DimldrblkPath ?? "").Trim();
        if (!string.IsNullOrEmpty(priv))
            return priv;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null value is replaced; an existing name is never overwritten here.
        settings.DimldrblkPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "DIMLDRBLK hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
               ", lastRun=" + (settings.DimldrblkLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "DIMLDRBLK = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
