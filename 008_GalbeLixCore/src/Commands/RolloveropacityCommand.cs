/*
 * Manages rollover opacity as an integer percent from 0 to 100, stored in RolloveropacityCount
 * with a default of 50. Start prompts with the resolved value. Enter or blank input reports the
 * status. Typed input is parsed and range-checked in one step by TryParseCount, then stored, after
 * which Finish sets the last-run flag, prints a labelled value and redraws. ResolveCount
 * substitutes the default for an out-of-range value without writing. EnsureDefaults writes that
 * default back. The static RunRolloveropacity overloads apply a value directly.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class RolloveropacityCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count falls outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 50;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "ROLLOVEROPACITY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ROLLOVEROPACITY rollover opacity <{current}> (0=off … 100=max):";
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

        // One message covers both non-numeric text and out-of-range numbers, because TryParseCount
        // rejects both.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("ROLLOVEROPACITY: mức rollover opacity phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.RolloveropacityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ROLLOVEROPACITY: đã hủy.");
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
        ctx.Settings.RolloveropacityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count. A stored 150 becomes 50, is written back and is marked as a
    /// run.
    /// </summary>
    public static CommandResult RunRolloveropacity(CommandContext ctx)
        => RunRolloveropacity(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRolloveropacity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ROLLOVEROPACITY: mức rollover opacity phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.RolloveropacityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // For example -5 or 101 is replaced with 50. A valid value is never touched.
        if (!IsValidCount(settings.RolloveropacityCount))
        {
            settings.RolloveropacityCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RolloveropacityCount))
        {
            return DefaultCount;
        }

        return settings.RolloveropacityCount;
    }

    /// <summary>
    /// Tries an integer parse in the invariant culture, then in the current culture, then checks
    /// the range. "150" parses but returns false with count left at 150. " 35 " is trimmed and
    /// accepted as 35.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var raw = input.Trim();
        if (!int.TryParse(
                raw,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count) &&
            !int.TryParse(
                raw,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 100 are valid.
    /// </summary>
    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// 0 and MaxCount get their own labels. Anything else, for example 35, shows as "35 (rollover
    /// opacity %)".
    /// </summary>
    public static string FormatRolloveropacityLabel(int count)
        => count switch
        {
            0 => "0 (off)",
            MaxCount => $"{MaxCount} (max rollover opacity)",
            _ => count.ToString(CultureInfo.InvariantCulture) + " (rollover opacity %)",
        };

    /// <summary>
    /// Resolves the count twice, once for the number and once for the label, so both reflect the
    /// same fallback.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"ROLLOVEROPACITY hiện tại: count={ResolveCount(settings)} " +
           $"{FormatRolloveropacityLabel(ResolveCount(settings))}, " +
           $"lastRun={(settings.RolloveropacityLastRun ? "true" : "false")}";

    /// <summary>
    /// The recorded line shows only the label, which already starts with the number.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"ROLLOVEROPACITY = {FormatRolloveropacityLabel(ResolveCount(settings))}.";
}
