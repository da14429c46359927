/*
 * Keeps a small integer setting, HatchtypeCount, in the shared DraftingSettings and limits it to
 * the inclusive range 0 to 2. Start shows the current value in the prompt. Typed text goes through
 * TryParseCount and then Finish. Enter only reports the value. Any stored value outside the range
 * is read as DefaultCount by ResolveCount and is written back by EnsureDefaults whenever the
 * command reports or finishes. Finish also sets HatchtypeLastRun, echoes the value and requests a
 * redraw, and the RunHatchtype overloads let other code apply a value without the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HatchtypeCommand : CadCommandBase
{
    /// <summary>
    /// MinCount and MaxCount are the inclusive bounds checked by IsValidCount, and DefaultCount
    /// replaces any stored value outside them.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "HATCHTYPE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, so a stored 5 appears as <0> while the settings
        // field itself stays unchanged.
        Prompt = $"HATCHTYPE (loai hatch {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input behaves exactly like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"HATCHTYPE: loai hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the command active so the user can type again. Settings are not
            // touched.
            return CommandResult.Continue;
        }

        // The value is already validated here, so the EnsureDefaults call inside Finish leaves it
        // as it is.
        ctx.Settings.HatchtypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HATCHTYPE: đã hủy.");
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
        ctx.Settings.HatchtypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. For example, a stored 5 resolves to 0, and 0 is then written
    /// back and marked as the last run.
    /// </summary>
    public static CommandResult RunHatchtype(CommandContext ctx) =>
        RunHatchtype(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHatchtype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"HATCHTYPE: loai hatch phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.HatchtypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HatchtypeCount))
            settings.HatchtypeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.HatchtypeCount)
            ? settings.HatchtypeCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        // On a failed parse int.TryParse leaves count at 0. On a parsed but out-of-range number,
        // such as 7, count keeps 7 while the method returns false, so callers may use count only
        // when the result is true.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback.
        // NumberStyles.Integer allows surrounding whitespace and a sign, so "-1" parses but then
        // fails the range check.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Reports the resolved count rather than the raw field, so an invalid stored value shows as
    /// the default.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HATCHTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HatchtypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HATCHTYPE = {ResolveCount(settings)}.";
}
