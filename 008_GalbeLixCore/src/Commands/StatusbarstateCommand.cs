/*
 * Keeps the 0–1 STATUSBARSTATE integer in DraftingSettings and lets the user view or set it from a
 * prompt, with the same structure as STARTUPTODAY but its own settings fields. Enter or blank text
 * reports the value. Valid text is stored and passed to Finish, which repairs invalid stored
 * values, sets the last-run flag, echoes the value and requests a redraw. Values outside 0–1 are
 * read as DefaultCount, which is 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StatusbarstateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "STATUSBARSTATE";

    public override void Start(CommandContext ctx)
    {
        // Reading through ResolveCount keeps Start free of side effects; a stored 4 is shown as
        // <1> but left in place.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"STATUSBARSTATE (statusbarstate 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Anything that fails the parse or the range check returns Continue and leaves the setting
        // untouched.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("STATUSBARSTATE: statusbarstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.StatusbarstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STATUSBARSTATE: đã hủy.");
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
        // The repair comes before the flag and the message, so FormatRecorded and the stored field
        // agree even if Finish is called without a valid assignment beforehand.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.StatusbarstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no argument, the resolved value is written back: a stored -1 becomes 1 and is recorded.
    /// </summary>
    public static CommandResult RunStatusbarstate(CommandContext ctx)
        => RunStatusbarstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunStatusbarstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("STATUSBARSTATE: statusbarstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.StatusbarstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.StatusbarstateCount))
        {
            settings.StatusbarstateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.StatusbarstateCount) ? settings.StatusbarstateCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // count is cleared first so it has a defined value when blank input returns false.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried before the current culture; NumberStyles.Integer allows a
        // sign and surrounding spaces, so "+0" is read as 0.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is out of range, such as 3, returns false.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an invalid stored field displays as 1, while lastRun is shown
    /// exactly as stored.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"STATUSBARSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.StatusbarstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"STATUSBARSTATE = {ResolveCount(settings)}.";
}
