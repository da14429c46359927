/*
 * Stores a path string in DraftingSettings.FullnamePath after passing it through
 * SaveAsCommand.NormalizePath. It then marks the last run, echoes the stored path and redraws.
 * Blank input, Enter and the no-argument RunFullname only report the current path. ResolvePath
 * trims stored values for display, and a null or empty path is shown as a placeholder rather than
 * as nothing.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FULLNAME — full drawing path/name (persisted path string). Stores
/// <see cref="DraftingSettings.FullnamePath"/> (default empty); the path is
/// normalized the same way as in <see cref="SaveAsCommand"/>. Persist + echo
/// only.
/// </summary>
public sealed class FullnameCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "FULLNAME";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "FULLNAME full name <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty, so it reaches the report path instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        return SetFullnamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FULLNAME: đã hủy.");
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
        ctx.Settings.FullnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetFullnamePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A result that is empty or only whitespace after normalization is refused and the command
        // keeps prompting. The previous path stays stored.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("FULLNAME: cần họ tên đầy đủ.");
            return CommandResult.Continue;
        }
        // The normalized value is stored as it is; trimming happens only when ResolvePath reads it
        // back.
        ctx.Settings.FullnamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunFullname(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunFullname(string rawPath, CommandContext ctx) =>
        SetFullnamePath(rawPath, ctx);

    /// <summary>
    /// Null is replaced by an empty string before delegating, so SaveAsCommand.NormalizePath never
    /// receives null from here.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.FullnamePath ?? "").Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null path is repaired. There is no range to enforce, so stored text that is only
        // whitespace is left in place.
        settings.FullnamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Uses the trimmed, placeholder-substituted form, so a stored "  " is shown the same way as a
    /// missing path.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"FULLNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
        $"lastRun={(settings.FullnameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FULLNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
