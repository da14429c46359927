/*
 * Holds and reports a single integer setting restricted to 0 or 1, stored in
 * DraftingSettings.QplocationCount. Typed values are parsed and range-checked, then written and
 * passed to Finish, which also sets QplocationLastRun. Enter or blank text only reports the
 * current state. Any stored value outside the range reads as DefaultCount, and EnsureDefaults
 * writes that default back.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>QPLOCATION — điều khiển vị trí quick properties nhanh (0-1).</summary>
public sealed class QplocationCommand : CadCommandBase
{
    public override string Name => "QPLOCATION";

    /// <summary>
    /// Used when the stored value is out of range or cannot be used.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"QPLOCATION (vị trí quick properties 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Reports and completes without writing the count or setting the last-run flag.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A value such as "2" parses as an integer but fails the range check, so the command stays
        // open for another try.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("QPLOCATION: vị trí quick properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QplocationCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("QPLOCATION: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets the last-run flag even when the value written is the same as the one already stored.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.QplocationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so a stored out-of-range count is replaced by DefaultCount
    /// and marked as run.
    /// </summary>
    public static CommandResult RunQplocation(CommandContext ctx)
        => RunQplocation(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunQplocation(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("QPLOCATION: vị trí quick properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.QplocationCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QplocationCount))
            settings.QplocationCount = DefaultCount;
    }

    /// <summary>
    /// Unlike EnsureDefaults, this leaves settings untouched and only substitutes the default in
    /// what it returns.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.QplocationCount))
            return DefaultCount;

        return settings.QplocationCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, and the current culture only when that parse
        // fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"QPLOCATION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.QplocationLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"QPLOCATION = {ResolveCount(settings)}.";
}
