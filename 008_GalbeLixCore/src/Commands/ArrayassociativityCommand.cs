/*
 * Reads, validates and stores ArrayassociativityCount, an integer from 0 to 1, in
 * DraftingSettings. Typed text is parsed by TryParseCount and stored through Finish, which repairs
 * an invalid stored value, sets ArrayassociativityLastRun and redraws. Enter only reports.
 * ResolveCount reads with a default of 1, while EnsureDefaults writes that default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ArrayassociativityCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored count lies outside MinCount..MaxCount.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ARRAYASSOCIATIVITY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ARRAYASSOCIATIVITY (arrayassociativity 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter leaves the count unchanged and completes after printing status.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A parse or range failure returns Continue, so the prompt stays open.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ARRAYASSOCIATIVITY: arrayassociativity phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ArrayassociativityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ARRAYASSOCIATIVITY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Does not set LastRun; only Finish records a run.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ArrayassociativityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved count, turning an invalid value into 1, and records a run.
    /// </summary>
    public static CommandResult RunArrayassociativity(CommandContext ctx) =>
        RunArrayassociativity(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunArrayassociativity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ARRAYASSOCIATIVITY: arrayassociativity phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ArrayassociativityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ArrayassociativityCount))
            settings.ArrayassociativityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ArrayassociativityCount) ? settings.ArrayassociativityCount : DefaultCount;

    /// <summary>
    /// Invariant culture is tried before current culture, and a parsed value must still pass the
    /// range check: "2" returns false with count set to 2.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive range: 0 and 1 pass, while -1 and 2 do not.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an invalid stored value displays as 1.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"ARRAYASSOCIATIVITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ArrayassociativityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ARRAYASSOCIATIVITY = {ResolveCount(settings)} (ARRAY dùng).";
}
