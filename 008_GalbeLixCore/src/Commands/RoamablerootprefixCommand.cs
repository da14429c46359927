/*
 * Shows and sets the roamable root prefix, stored in DraftingSettings.RoamablerootprefixPath. It
 * follows the same flow as the roamable root command, with its own setting and flag. Start shows
 * the current value in the prompt. Enter or blank input reports the status. Non-blank input is
 * normalized with SaveAsCommand.NormalizePath and, if still non-blank, stored by
 * SetRoamablerootprefixPath. Finish then sets the last-run flag, prints the recorded value and
 * redraws. The static RunRoamablerootprefix overloads expose reporting and setting to other
 * callers.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class RoamablerootprefixCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "ROAMABLEROOTPREFIX";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"ROAMABLEROOTPREFIX roamable root prefix <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            // Blank text behaves exactly like Enter: it reports without changing anything and
            // completes.
            return OnEnter(ctx);
        }

        return SetRoamablerootprefixPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ROAMABLEROOTPREFIX: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The last-run flag is set only on a successful assignment, not when the command only reports.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.RoamablerootprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetRoamablerootprefixPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ROAMABLEROOTPREFIX: cần đường dẫn hoặc tiền tố roamable root.");
            // Continue leaves the prompt active so a usable path can be entered without
            // restarting.
            return CommandResult.Continue;
        }

        ctx.Settings.RoamablerootprefixPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunRoamablerootprefix(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunRoamablerootprefix(string rawPath, CommandContext ctx)
        => SetRoamablerootprefixPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null or whitespace-only stored value resolves to DefaultPath, so callers never get
        // null.
        var value = (settings.RoamablerootprefixPath ?? "").Trim();
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null value is replaced; a stored whitespace string is left as is.
        settings.RoamablerootprefixPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"ROAMABLEROOTPREFIX hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.RoamablerootprefixLastRun ? "true" : "false")}";

    /// <summary>
    /// Goes through ResolvePath, so the message shows the trimmed value, not the raw stored string.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"ROAMABLEROOTPREFIX = {FormatPathDisplay(ResolvePath(settings))}.";
}
