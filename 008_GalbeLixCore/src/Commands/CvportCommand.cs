/*
 * Views or sets a current viewport id in the drafting settings, accepting any integer of 1 or more
 * and defaulting to 2. Text is parsed by TryParseCount. A valid id is stored, and Finish
 * normalises settings, sets the last-run flag, reports and redraws. Blank input or Enter only
 * reports, and a rejected entry keeps the command prompting.
 */
namespace GalbeLix.Core.Commands;

public sealed class CvportCommand : CadCommandBase
{
    public const int DefaultCount = 2;

    public override string Name => "CVPORT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CVPORT current viewport id <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        // Parsing includes the range check, so "0" or "-3" is refused here while "7" is stored as
        // is.
        if (!TryParseCount(line, out var count))
        {
            ctx.Msg("CVPORT: id viewport hiện tại phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CvportCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CVPORT: đã hủy.");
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
        ctx.Settings.CvportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Pushes the resolved id back through validation and Finish, which marks the command as run
    /// and redraws.
    /// </summary>
    public static CommandResult RunCvport(CommandContext ctx) =>
        RunCvport(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCvport(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CVPORT: id viewport hiện tại phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CvportCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// A stored 0 or negative id is replaced with 2 here, whereas ResolveCount only substitutes 2
    /// when reading.
    /// </summary>
    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.CvportCount))
            settings.CvportCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings) =>
        IsValidCount(settings.CvportCount) ? settings.CvportCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // Invariant culture is tried first, then the current culture. Text outside the int range,
        // such as "99999999999", fails both and is refused.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// There is only a lower bound, so large ids such as 1000 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CVPORT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CvportLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CVPORT = {ResolveCount(settings)}.";
}
