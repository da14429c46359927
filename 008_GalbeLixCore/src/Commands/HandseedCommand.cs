/*
 * Runs the HANDSEED prompt, which stores a text value in DraftingSettings.HandseedPath, where an
 * empty value means unset. Typed text is normalized by SaveAsCommand.NormalizePath. A non-blank
 * result is stored and passed to Finish, which sets HandseedLastRun, prints the value and redraws.
 * Enter and the no-argument RunHandseed only report. Display goes through ResolvePath and
 * FormatPathDisplay, which show an empty value as a placeholder.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HANDSEED handle seed prompt.
/// Path-only (empty = unset default).
/// Records the normalized value and the last-run flag in the drafting settings.
/// </summary>
public sealed class HandseedCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "HANDSEED";

    public override void Start(CommandContext ctx)
    {
        var initialPath = ResolvePath(ctx.Settings);
        Prompt = $"HANDSEED handle seed <{FormatPathDisplay(initialPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Blank input reports rather than clearing the seed, so the prompt cannot set HandseedPath
        // back to empty.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        return SetHandseedPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HANDSEED: đã hủy.");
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
        ctx.Settings.HandseedLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHandseedPath(string? rawPath, CommandContext ctx)
    {
        // Null is turned into "" before delegating. If normalization yields null or blank text,
        // the method returns Continue and stores nothing.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("HANDSEED: cần hạt giống handle.");
            return CommandResult.Continue;
        }

        ctx.Settings.HandseedPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike the count commands' no-argument Run methods, this one does not set HandseedLastRun.
    /// </summary>
    public static CommandResult RunHandseed(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunHandseed(string? rawPath, CommandContext ctx)
    {
        return SetHandseedPath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // The stored value is trimmed for reading only, so null or all-space text resolves to
        // DefaultPath.
        var path = (settings.HandseedPath ?? "").Trim();
        if (!string.IsNullOrEmpty(path)) return path;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace-only string stays stored but still displays as empty
        // through ResolvePath.
        settings.HandseedPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"HANDSEED hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.HandseedLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"HANDSEED = {FormatPathDisplay(ResolvePath(settings))}.";
}
