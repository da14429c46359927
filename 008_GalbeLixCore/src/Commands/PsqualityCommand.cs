/*
 * Reads and sets the PS quality value, an integer kept between 0 and 75 in the drafting settings.
 * Typed text is parsed by TryParseCount and stored, then Finish repairs any out-of-range value,
 * sets lastRun, reports and redraws; Enter only reports. Reading goes through ResolveCount, which
 * shows 75 for an out-of-range stored value, while EnsureDefaults writes that default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSQUALITY typed command: chất lượng PS (số nguyên 0–75).</summary>
public sealed class PsqualityCommand : CadCommandBase
{
    /// <summary>
    /// Serves as both the default and the upper bound, so an invalid stored value falls back to the
    /// top of the range.
    /// </summary>
    public const int DefaultCount = 75;
    public const int MinCount = 0;
    public const int MaxCount = 75;

    public override string Name => "PSQUALITY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PSQUALITY (chat luong PS 0-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg($"PSQUALITY: chat luong PS phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PsqualityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PSQUALITY: đã hủy.");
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
        ctx.Settings.PsqualityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value, which marks lastRun and redraws even though nothing
    /// was typed; a stored 200 would be saved as 75.
    /// </summary>
    public static CommandResult RunPsquality(CommandContext ctx) =>
        RunPsquality(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Validates before storing, so an out-of-range value leaves the setting as it was and returns
    /// Continue.
    /// </summary>
    public static CommandResult RunPsquality(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"PSQUALITY: chat luong PS phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.PsqualityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PsqualityCount))
            settings.PsqualityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.PsqualityCount) ? settings.PsqualityCount : DefaultCount;

    /// <summary>
    /// NumberStyles.Integer allows surrounding spaces and a sign, so "-1" parses and then fails the
    /// range check, while "12.5" fails to parse at all.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();

        // Try invariant first, then current culture.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // count keeps the parsed number even when this returns false, for example 80, so callers
        // must go by the result, not by count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PSQUALITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PsqualityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PSQUALITY = {ResolveCount(settings)}.";
}
