/*
 * Keeps a 0-or-1 integer in DraftingSettings.FullplothatchCount and reports it. Entered text is
 * parsed and range-checked by TryParseCount, stored, and then handed to Finish. Finish normalizes
 * the setting with EnsureDefaults, sets FullplothatchLastRun, echoes the value and redraws. Enter
 * and blank text report without storing. Any stored value outside MinCount..MaxCount is read as
 * DefaultCount, 1, by ResolveCount and is overwritten with it by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FULLPLOTHATCH — full plot hatching flag (0 = no, 1 = yes). Stores
/// <see cref="DraftingSettings.FullplothatchCount"/> (default 1). Persist +
/// echo only.
/// </summary>
public sealed class FullplothatchCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FULLPLOTHATCH";

    public override void Start(CommandContext ctx)
    {
        // The prompt's default comes from ResolveCount, so a stored -3 is offered as <1>.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"FULLPLOTHATCH (full plot hatch 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input counts as blank, so it reports instead of failing.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("FULLPLOTHATCH: full plot hatch phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // Stored only after TryParseCount has confirmed the range, so this path writes just 0 or
        // 1.
        ctx.Settings.FullplothatchCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FULLPLOTHATCH: đã hủy.");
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
        // Set on every successful store, including a repeat of the same value; ReportCurrent never
        // touches it.
        ctx.Settings.FullplothatchLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFullplothatch(CommandContext ctx) =>
        RunFullplothatch(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFullplothatch(int count, CommandContext ctx)
    {
        // Keeps the same rule as typed input. A caller passing 2 gets the error message and
        // Continue, and nothing is stored.
        if (!IsValidCount(count))
        {
            ctx.Msg("FULLPLOTHATCH: full plot hatch phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FullplothatchCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FullplothatchCount))
            settings.FullplothatchCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FullplothatchCount)
            ? settings.FullplothatchCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // The out value is overwritten by each parse attempt, but it matters only when true is
        // returned. " 0 " is trimmed and gives 0, while "1.0" fails both integer parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count rather than the raw field, so it never prints an out-of-range
    /// number.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"FULLPLOTHATCH hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.FullplothatchLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FULLPLOTHATCH = {ResolveCount(settings)}.";
}
