/*
 * Reads and updates DraftingSettings.DyndigripCount, an integer limited to 0–31, and sets
 * DyndigripLastRun once a value is applied. Typed text is parsed by TryParseCount and then handed
 * to Finish. The static RunDyndigrip overloads validate an already numeric value and follow the
 * same path. Enter or blank input only reports the status. ResolveCount maps an out-of-range
 * stored value to 31 for display without writing it. EnsureDefaults, called before every report or
 * finish, writes 31 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DYNDIGRIP updates <see cref="DraftingSettings.DyndigripCount"/> and
/// <see cref="DraftingSettings.DyndigripLastRun"/>.
/// </summary>
public sealed class DyndigripCommand : CadCommandBase
{
    /// <summary>
    /// The default equals MaxCount, so an invalid stored value is replaced by 31, the value
    /// FormatCount labels "all".
    /// </summary>
    public const int DefaultCount = 31;
    public const int MinCount = 0;
    public const int MaxCount = 31;

    public override string Name => "DYNDIGRIP";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DYNDIGRIP dynamic grip flags (0–31) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reaches OnEnter and only reports the status.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("DYNDIGRIP: giá trị phải là số nguyên từ 0 đến 31.");
            return CommandResult.Continue;
        }

        // The value has already passed the 0–31 check inside TryParseCount.
        ctx.Settings.DyndigripCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DYNDIGRIP: đã hủy.");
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
        // LastRun is set only when a value is applied, never by ReportCurrent.
        ctx.Settings.DyndigripLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the effective value. For example, a stored 40 resolves to 31, which is stored and
    /// marks LastRun.
    /// </summary>
    public static CommandResult RunDyndigrip(CommandContext ctx) =>
        RunDyndigrip(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDyndigrip(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DYNDIGRIP: giá trị phải là số nguyên từ 0 đến 31.");
            return CommandResult.Continue;
        }

        ctx.Settings.DyndigripCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyndigripCount))
            settings.DyndigripCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DyndigripCount))
            return DefaultCount;
        return settings.DyndigripCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture first, current culture second. If both fail, count is left at 0 and
        // the method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A value that parses but is out of range, such as "32", returns false even though count
        // holds 32.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Only the two ends of the range get labels. For example, 5 prints as "5".
    /// </summary>
    public static string FormatCount(int count) =>
        count switch
        {
            0 => "0 (none)",
            31 => "31 (all)",
            _ => count.ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>
    /// Both the number and its label come from the resolved value. For example, a stored 99 prints
    /// "count=31 (31 (all))".
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DYNDIGRIP hiện tại: count={ResolveCount(settings)} ({FormatCount(ResolveCount(settings))}), lastRun={(settings.DyndigripLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DYNDIGRIP = {ResolveCount(settings)}.";
}
