/*
 * Reads and writes MillisecsCount, an integer in 0–86400000 that the prompt describes as
 * milliseconds since midnight, and sets MillisecsLastRun when a value is stored. The value comes
 * only from typed input or a RunMillisecs caller; nothing here reads a clock. OnText validates via
 * TryParseCount, then stores and calls Finish, while Enter only reports. ResolveCount falls back
 * to DefaultCount for an out-of-range stored value, and EnsureDefaults writes that fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MILLISECS command — read/write <see cref="DraftingSettings.MillisecsCount"/> (0–86400000).
/// </summary>
public sealed class MillisecsCommand : CadCommandBase
{
    public const int DefaultCount = 0;

    public const int MinCount = 0;

    /// <summary>
    /// 86400000 is 24 × 60 × 60 × 1000, one day of milliseconds, and fits well within int.
    /// </summary>
    public const int MaxCount = 86400000;

    public override string Name => "MILLISECS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"MILLISECS (mili giây từ nửa đêm {MinCount}–{MaxCount}) <{current}>:";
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
            ctx.Msg($"MILLISECS: mili giây từ nửa đêm phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MillisecsCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MILLISECS: đã hủy.");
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
        ctx.Settings.MillisecsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-storing the resolved value records a run and turns an out-of-range stored count, such as
    /// -5, into 0.
    /// </summary>
    public static CommandResult RunMillisecs(CommandContext ctx)
        => RunMillisecs(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMillisecs(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"MILLISECS: mili giây từ nửa đêm phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.MillisecsCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Runs before every report and finish, so the stored count is back in range after either.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MillisecsCount))
            settings.MillisecsCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MillisecsCount))
            return DefaultCount;
        return settings.MillisecsCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var text = input.Trim();
        // NumberStyles.Integer allows surrounding spaces and a leading sign but no group
        // separators, so "1,000" fails in both cultures. "-1" parses but fails the range check,
        // and "86400001" is rejected the same way.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"MILLISECS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MillisecsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MILLISECS = {ResolveCount(settings)}.";
}
