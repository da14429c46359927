/*
 * Holds the OPM state number in DraftingSettings.OpmstateCount and sets OpmstateLastRun whenever a
 * value is recorded. The interactive path runs from Start (prompt) to OnText (parse and store) to
 * Finish (mark, echo, redraw). A blank Enter goes through ReportCurrent instead. The static
 * RunOpmstate overloads let callers record a value without the prompt, and they use the same range
 * check and Finish. ResolveCount is the read path everywhere, so the shown value is always within
 * 0–3 even when storage is not.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

// OPMSTATE: Object Property Management state. The command is a
// recordable boundary for the OPM palette state. A numeric count in
// [0..3] is accepted; invalid stored values fall back to the default 0.
public sealed class OpmstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "OPMSTATE";

    public override void Start(CommandContext ctx)
    {
        // Reads without writing: a stored 9 shows as <0> here and is left unchanged until
        // ReportCurrent or Finish runs.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"OPMSTATE (trạng thái OPM {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Enter on a cleared buffer just reports the current value.
            return OnEnter(ctx);
        }

        // Rejects "4", "-1" and "x" alike with the range message and returns Continue, so the user
        // can retype without restarting the command.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("OPMSTATE: trạng thái OPM phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OpmstateCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OPMSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // The report writes the default back when the stored value is out of range, so even a
        // plain Enter can change settings, for example 9 becomes 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // The repair runs before FormatRecorded, so the echoed value and the stored value match.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.OpmstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunOpmstate(CommandContext ctx)
    {
        // With no argument, the current resolved value is re-recorded. LastRun is set and the view
        // is redrawn, and only an invalid stored value is actually changed (to 0).
        return RunOpmstate(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunOpmstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("OPMSTATE: trạng thái OPM phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OpmstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.OpmstateCount))
        {
            settings.OpmstateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.OpmstateCount) ? settings.OpmstateCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // The current-culture attempt runs only if the invariant parse fails. Both attempts accept
        // only an optional sign and white space, so "2.0" is refused.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A false result can leave count holding the out-of-range number, for example "7" gives
        // count=7 and false, so callers must check the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // lastRun is printed as lowercase true/false rather than through bool.ToString, which
        // would give "True"/"False".
        return $"OPMSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OpmstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"OPMSTATE = {ResolveCount(settings)}.";
    }
}
