/*
 * Keeps the integer setting DynpiformatCount within 0 to 1 and sets DynpiformatLastRun to true
 * whenever a value is recorded. At the prompt, empty text or Enter takes the ReportCurrent path,
 * which repairs an out-of-range stored value and reports it. A valid typed value is written and
 * then passed through Finish, which repairs, flags, reports and redraws. The RunDynpiformat
 * overloads run the same store-and-Finish path with no prompt. Input that fails parsing or the
 * range check returns Continue, so the prompt stays open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Setting DYNPIFORMAT: polar (0) or cartesian (1) format for dynamic input pointer coordinates. Mirrors <see cref="DynpivisCommand"/>.</summary>
public sealed class DynpiformatCommand : CadCommandBase
{
    /// <summary>
    /// MinCount and MaxCount are the bounds used by IsValidCount; DefaultCount is the value written
    /// or returned whenever the stored setting falls outside them.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DYNPIFORMAT";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"DYNPIFORMAT (định dạng pointer input 0=polar, 1=cartesian) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter does not pick a new value, but EnsureDefaults inside ReportCurrent can still rewrite
    /// an out-of-range stored value to DefaultCount.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is handled the same way as an empty one, so it leads to the report path and
        // not to an error.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("DYNPIFORMAT: định dạng pointer input phải là số nguyên từ 0 đến 1 (0=polar, 1=cartesian).");
            return CommandResult.Continue;
        }

        ctx.Settings.DynpiformatCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNPIFORMAT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs before the flag is set and the message is built, so the recorded message
    /// always shows an in-range value.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DynpiformatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value. For example, a stored 5 resolves to 0, so 0 is
    /// written back and lastRun becomes true.
    /// </summary>
    public static CommandResult RunDynpiformat(CommandContext ctx)
        => RunDynpiformat(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDynpiformat(int count, CommandContext ctx)
    {
        // Returns Continue rather than Completed on a bad value, the same result OnText gives for
        // bad input.
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNPIFORMAT: định dạng pointer input phải là số nguyên từ 0 đến 1 (0=polar, 1=cartesian).");
            return CommandResult.Continue;
        }

        ctx.Settings.DynpiformatCount = count;
        return Finish(ctx);
    }

    /// <summary>Ensures the value is in-range; defaults to <see cref="DefaultCount"/>.</summary>
    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.DynpiformatCount))
            settings.DynpiformatCount = DefaultCount;
    }

    /// <summary>Returns the current count from settings; falls back to <see cref="DefaultCount"/> if out-of-range.</summary>
    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Read-only fallback: unlike EnsureDefaults, it never writes the repaired value back to
        // settings.
        if (!IsValidCount(settings.DynpiformatCount))
            return DefaultCount;
        return settings.DynpiformatCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // If the number parses but lies outside the range, count keeps the parsed value (for
        // example 7) while the method returns false, so callers must check the return value.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNPIFORMAT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DynpiformatLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"DYNPIFORMAT = {ResolveCount(settings)}.";
}
