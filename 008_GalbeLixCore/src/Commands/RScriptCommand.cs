/*
 * Replays the most recently run script by finding its path and passing it to
 * ScriptCommand.ApplyScript with the flag set to true. The path is looked up first from the
 * command processor and then from settings. Start replays right away and ignores the result. Enter
 * and typed text replay again through Rerun, which returns the script's result so the caller can
 * tell whether the command goes on.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// RSCRIPT — replay the most recently executed script.
/// </summary>
public sealed class RScriptCommand : CadCommandBase
{
    public override string Name => "RSCRIPT";

    public override void Start(CommandContext ctx)
    {
        var last = ResolveLastPath(ctx);
        if (string.IsNullOrWhiteSpace(last))
        {
            ctx.Msg("RSCRIPT: chưa có script nào được chạy.");
            return;
        }

        ctx.Msg($"RSCRIPT: chạy lại '{last}'.");
        ScriptCommand.ApplyScript(ctx, last, true);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // With no path, Enter completes silently instead of printing the no-script message again.
        if (string.IsNullOrWhiteSpace(ResolveLastPath(ctx)))
        {
            return CommandResult.Completed;
        }

        return Rerun(ctx);
    }

    /// <summary>
    /// The typed text itself is ignored; any input just triggers another replay.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
        => Rerun(ctx);

    public static CommandResult Rerun(CommandContext ctx)
    {
        var last = ResolveLastPath(ctx);
        if (string.IsNullOrWhiteSpace(last))
        {
            ctx.Msg("RSCRIPT: chưa có script nào được chạy.");
            return CommandResult.Completed;
        }

        ctx.Msg($"RSCRIPT: chạy lại '{last}'.");
        return ScriptCommand.ApplyScript(ctx, last, true);
    }

    /// <summary>
    /// The processor's value takes priority over settings. Whitespace-only counts as absent, so a
    /// processor value of "  " falls through to settings. Returns null when both are blank.
    /// </summary>
    public static string? ResolveLastPath(CommandContext ctx)
    {
        var fromProcessor = ctx.Commands?.LastScriptPath;
        if (!string.IsNullOrWhiteSpace(fromProcessor))
        {
            return fromProcessor;
        }

        var fromSettings = ctx.Settings.LastScriptPath;
        if (!string.IsNullOrWhiteSpace(fromSettings))
        {
            return fromSettings;
        }

        return null;
    }
}
