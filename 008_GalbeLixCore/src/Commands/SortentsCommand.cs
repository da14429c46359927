/*
 * Keeps an integer from 0 to 127 in ctx.Settings.SortentsCount, which the prompt describes as
 * object-sorting bitflags. The default of 127 is used whenever the stored value is out of range.
 * Typed integers are range-checked, stored and passed to Finish, which sets SortentsLastRun,
 * echoes the value and redraws; the static RunSortents path does the same without prompting. Enter
 * or blank text only reports, and on the way resets an invalid stored value to 127. Display goes
 * through ResolveCount, which shows the default without saving it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SortentsCommand : CadCommandBase
{
    /// <summary>
    /// 127 is the top of the range, the value with all seven low bits set.
    /// </summary>
    public const int DefaultCount = 127;
    public const int MinCount = 0;
    public const int MaxCount = 127;

    public override string Name => "SORTENTS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SORTENTS (bitflags sắp xếp đối tượng 0–127) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("SORTENTS: bitflags sắp xếp đối tượng phải là số nguyên từ 0 đến 127.");
            return CommandResult.Continue;
        }

        // TryParseCount has already limited count to 0..127, so it can be stored without another
        // check.
        ctx.Settings.SortentsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SORTENTS: đã hủy.");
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
        ctx.Settings.SortentsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run-command path: validate count, persist into settings, report (no prompt).</summary>
    public static CommandResult RunSortents(CommandContext ctx)
    {
        // Re-saves the value in effect, so a stored 300 becomes 127 and lastRun becomes true.
        return RunSortents(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunSortents(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SORTENTS: bitflags sắp xếp đối tượng phải là số nguyên từ 0 đến 127.");
            return CommandResult.Continue;
        }

        ctx.Settings.SortentsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SortentsCount))
        {
            settings.SortentsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SortentsCount)
            ? settings.SortentsCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // The invariant culture is tried first, with the current culture as a fallback.
        // NumberStyles.Integer allows a sign and surrounding spaces but no thousands separator, so
        // "1,000" is rejected.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but lies outside 0..127, such as -1 or 128, returns false while
        // count keeps that number.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Shows the value in effect rather than the raw stored one, so an invalid stored value
        // prints as 127.
        return $"SORTENTS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SortentsLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"SORTENTS = {ResolveCount(settings)}.";
    }
}
