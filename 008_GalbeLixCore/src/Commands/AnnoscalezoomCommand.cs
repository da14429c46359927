/*
 * Shows or sets AnnoscalezoomCount, an integer limited to 0–1 with a default of 1. Start prompts
 * with the resolved value and prints the status line. Typed text passes TryParseCount and is
 * stored, then Finish sets the last-run flag, echoes the value and redraws. Enter or blank input
 * reports the status and completes, first replacing an out-of-range stored value with the default.
 * Text that does not parse keeps the command open and shows the allowed range.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnoscalezoomCommand : CadCommandBase
{
    /// <summary>
    /// Every check goes through IsValidCount using MinCount and MaxCount, and the same bounds
    /// appear in the prompt and in the error messages.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ANNOSCALEZOOM";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ANNOSCALEZOOM (annoscalezoom {MinCount}-{MaxCount}) <{current}>:";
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
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg($"ANNOSCALEZOOM: annoscalezoom phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked count, so the value is stored directly.
        ctx.Settings.AnnoscalezoomCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANNOSCALEZOOM: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.AnnoscalezoomCount"/>, đánh dấu đã chạy.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The repair comes first, so the value echoed and redrawn is always within 0–1.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AnnoscalezoomLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Resolves the stored count and sends it through the checking overload, so an out-of-range
    /// stored value ends up written back as 1.
    /// </summary>
    public static CommandResult RunAnnoscalezoom(CommandContext ctx)
    {
        return RunAnnoscalezoom(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAnnoscalezoom(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"ANNOSCALEZOOM: annoscalezoom phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoscalezoomCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AnnoscalezoomCount))
            settings.AnnoscalezoomCount = DefaultCount;
    }

    /// <summary>
    /// Resolves without writing. A stored 5 displays as 1, but the setting keeps 5 until
    /// EnsureDefaults runs.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.AnnoscalezoomCount)
            ? settings.AnnoscalezoomCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The Integer style allows surrounding whitespace and a leading sign, so "+1" gives 1. The
        // current-culture try also covers cultures whose sign symbols differ.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A well-formed number outside 0–1, such as "2", still makes this return false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"ANNOSCALEZOOM hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AnnoscalezoomLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ANNOSCALEZOOM = {ResolveCount(settings)}.";
    }
}
