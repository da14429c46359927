/*
 * Reads and records the LAYERMANAGERSTATE value, an integer of 0 or 1 with a default of 0, held in
 * DraftingSettings.LayermanagerstateCount. Start prompts with the resolved value. OnText stores a
 * parsed value, and OnEnter or blank text only reports it. The static Run overloads store a value
 * directly. Stored values flow through Finish, which resets anything out of range to 0, sets
 * LayermanagerstateLastRun and redraws. The default equals the lower bound, so every invalid
 * stored value resolves to 0.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYERMANAGERSTATE — Layer Manager state. Default 0.
/// Accepts 0 or 1; records into DraftingSettings.LayermanagerstateCount.
/// </summary>
public sealed class LayermanagerstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LAYERMANAGERSTATE";

    public override void Start(CommandContext ctx)
    {
        // The prompt uses the resolved value, which is 0 for an out-of-range stored value, and
        // this path writes nothing back.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"LAYERMANAGERSTATE (trạng thái Layer Manager 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Whitespace-only input counts as Enter and only reports, leaving LayermanagerstateLastRun
        // as it was.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // A value outside 0..1, or text that is not an integer, returns Continue, and the setting
        // keeps its old value.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("LAYERMANAGERSTATE: trạng thái Layer Manager phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayermanagerstateCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYERMANAGERSTATE: đã hủy.");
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
        // Any accepted value marks the last-run flag true, including a value identical to the one
        // already stored.
        ctx.Settings.LayermanagerstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLayermanagerstate(CommandContext ctx)
    {
        // Re-applies the resolved current value, which already lies in 0..1, so the validity
        // branch below is not taken from this path.
        return RunLayermanagerstate(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayermanagerstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYERMANAGERSTATE: trạng thái Layer Manager phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayermanagerstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This is the writing counterpart of ResolveCount: a stored 4 is replaced with 0 here.
        if (!IsValidCount(settings.LayermanagerstateCount))
            settings.LayermanagerstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LayermanagerstateCount)
            ? settings.LayermanagerstateCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        // Parsing tries the invariant culture and then the current culture, and
        // NumberStyles.Integer accepts surrounding spaces and a leading sign. " -0 " yields 0 and
        // true, and "7" parses but returns false after the range check.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LAYERMANAGERSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LayermanagerstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LAYERMANAGERSTATE = {ResolveCount(settings)}.";
}
