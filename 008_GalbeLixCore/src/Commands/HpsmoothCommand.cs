/*
 * Keeps the HPSMOOTH hatch smoothness count, a positive integer, in DraftingSettings. It is set
 * interactively through Start/OnText or directly through RunHpsmooth. Successful writes go through
 * Finish, which normalizes, sets HpsmoothLastRun, reports and redraws, while empty input only
 * reports. ResolveCount returns DefaultCount for an invalid stored value without writing it, and
 * EnsureDefaults writes it.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPSMOOTH — positive integer hatch smoothness (count ≥ 1). Main-thread DI safe.
/// </summary>
public sealed class HpsmoothCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored count below MinCount, e.g. 0 or a negative value.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 1;

    public override string Name => "HPSMOOTH";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"HPSMOOTH hatch smoothness <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A rejected value such as "0", "1.5" or "abc" leaves HpsmoothCount unchanged and returns
        // Continue.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("HPSMOOTH: độ mượt hatch phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpsmoothCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSMOOTH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Normalizing here means pressing Enter repairs a stored count of 0 or less to 1.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HpsmoothLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Rewrites the resolved count and marks a run, so a stored -3 ends up saved as 1.
    /// </summary>
    public static CommandResult RunHpsmooth(CommandContext ctx) =>
        RunHpsmooth(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpsmooth(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPSMOOTH: độ mượt hatch phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpsmoothCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpsmoothCount))
            settings.HpsmoothCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpsmoothCount))
            return DefaultCount;
        return settings.HpsmoothCount;
    }

    /// <summary>
    /// Accepts integer text only, with an optional sign and surrounding whitespace. "2147483648"
    /// overflows int under both cultures and is rejected, as is anything below 1.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// No upper bound: any int from 1 up to int.MaxValue is accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"HPSMOOTH hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HpsmoothLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPSMOOTH = {ResolveCount(settings)}.";
}
