/*
 * Keeps the ANNOAUTOSCALE value in DraftingSettings as an integer from 0 to 4, with default 1.
 * Typed text is parsed by TryParseCount; a valid value is stored and passed to Finish, which sets
 * AnnoautoscaleLastRun, prints the recorded value and requests a redraw. Enter or blank text only
 * reports. ResolveCount shows an out-of-range stored value as 1 without writing it, while
 * EnsureDefaults writes the default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnoautoscaleCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    /// <summary>
    /// The range is checked as a plain interval, so any integer from 0 to 4, such as 3, is
    /// accepted, and 5 or -1 is rejected.
    /// </summary>
    public const int MaxCount = 4;

    public override string Name => "ANNOAUTOSCALE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"ANNOAUTOSCALE (bitmask tự động annotation scale 0–4) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("ANNOAUTOSCALE: bitmask tự động annotation scale phải là số nguyên từ 0 đến 4.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked the value, so it is stored without another
        // check.
        ctx.Settings.AnnoautoscaleCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANNOAUTOSCALE: đã hủy.");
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
        // Repairs the stored value only if it is out of range; for example, a stored 9 becomes 1
        // before the message prints.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AnnoautoscaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAnnoautoscale(CommandContext ctx)
        => RunAnnoautoscale(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAnnoautoscale(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ANNOAUTOSCALE: bitmask tự động annotation scale phải là số nguyên từ 0 đến 4.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoautoscaleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AnnoautoscaleCount))
            settings.AnnoautoscaleCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.AnnoautoscaleCount) ? settings.AnnoautoscaleCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // On failure, count may still hold a parsed out-of-range number, for example "7" returns
        // false with count = 7.
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Invariant culture is tried before the current culture, and a leading sign is allowed, so
        // "+2" parses as 2.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"ANNOAUTOSCALE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AnnoautoscaleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ANNOAUTOSCALE = {ResolveCount(settings)}.";
}
