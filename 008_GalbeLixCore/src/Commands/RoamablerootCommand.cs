/*
 * Shows and sets the roamable root path stored in DraftingSettings.RoamablerootPath. Start puts
 * the current value into the prompt and prints the status. Enter, or text that is blank after
 * trimming, only reports the status. Other text goes through SaveAsCommand.NormalizePath, and a
 * non-blank result is stored. Finish then marks the last-run flag, prints the recorded value and
 * redraws. The static RunRoamableroot overloads give callers outside the prompt loop the same two
 * routes, report or set.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class RoamablerootCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "ROAMABLEROOT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"ROAMABLEROOT roamable root <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        return SetRoamablerootPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ROAMABLEROOT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the message so a null path never reaches formatting. The last-run
    /// flag is set only here, meaning only a successful set records a run.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.RoamablerootLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetRoamablerootPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ROAMABLEROOT: cần đường dẫn roamable root.");
            // Continue keeps the command open for another try when normalization leaves nothing
            // usable.
            return CommandResult.Continue;
        }

        ctx.Settings.RoamablerootPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunRoamableroot(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunRoamableroot(string rawPath, CommandContext ctx)
        => SetRoamablerootPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Trimming makes a stored whitespace-only path resolve the same as an unset one.
        var value = (settings.RoamablerootPath ?? "").Trim();
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace-only value stays stored, though ResolvePath hides
        // it.
        settings.RoamablerootPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Both the path and the flag come from settings, so the status is the same whether it is
    /// called from Start or ReportCurrent.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"ROAMABLEROOT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.RoamablerootLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ROAMABLEROOT = {FormatPathDisplay(ResolvePath(settings))}.";
}
