/*
 * Stores the block action bar mode as a whole number that must be 0 or 1, defaulting to 1, and
 * lets the user read or set it at the prompt. Input flows from OnText through TryParseCount into
 * settings and then to Finish. Finish repairs out-of-range values, sets the last-run flag, reports
 * and redraws. Enter or blank input only reports and completes. RunBactionbarmode offers the same
 * path for code that already holds a value.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BACTIONBARMODE — block action bar mode (0-1). Settings-only stub. Default 1.
/// </summary>
public sealed class BactionbarmodeCommand : CadCommandBase
{
    /// <summary>
    /// Used by ResolveCount and EnsureDefaults for any stored value outside 0–1; for example, -1
    /// becomes 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BACTIONBARMODE";

    public override void Start(CommandContext ctx)
    {
        // Shown in the prompt as the value left in place if the user presses Enter; ResolveCount
        // does not modify settings.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"BACTIONBARMODE (thanh hành động khối 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("BACTIONBARMODE: thanh hành động khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BactionbarmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BACTIONBARMODE: đã hủy.");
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
        // Runs after the new value is stored. For values from OnText or RunBactionbarmode it
        // changes nothing, since they were range-checked, but it repairs any other out-of-range
        // stored value.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BactionbarmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved mode, which is always 0 or 1, so this call always completes and
    /// marks the last run.
    /// </summary>
    public static CommandResult RunBactionbarmode(CommandContext ctx)
        => RunBactionbarmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunBactionbarmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BACTIONBARMODE: thanh hành động khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BactionbarmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BactionbarmodeCount))
        {
            settings.BactionbarmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.BactionbarmodeCount) ? settings.BactionbarmodeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // " 1 " is accepted because of trimming, while "1.0" is rejected because
        // NumberStyles.Integer allows no decimal point.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BACTIONBARMODE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.BactionbarmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BACTIONBARMODE = {ResolveCount(settings)}.";
}
