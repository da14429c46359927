/*
 * Keeps the axis display mode as a whole-number setting limited to 0 or 1, with a prompt to show
 * or change it. Enter or blank text reports the resolved value and completes. Other text must pass
 * TryParseCount; it is then stored, and Finish marks the last run, reports and redraws. Rejected
 * text prints the allowed range and returns Continue. RunAxismode gives callers that skip the
 * prompt the same check and store path.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AXISMODE — axis display mode (0-1). Count stub (GalbeLix-specific). Default 0.</summary>
public sealed class AxismodeCommand : CadCommandBase
{
    /// <summary>
    /// Also the value reported and written back whenever the stored mode lies outside MinCount to
    /// MaxCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AXISMODE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AXISMODE (che do axis 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("AXISMODE: che do axis phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AxismodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AXISMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes 0 back if the stored mode is out of range, so the status printed next matches
        // what is stored.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AxismodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved mode, which is always in range, so this overload always completes.
    /// </summary>
    public static CommandResult RunAxismode(CommandContext ctx)
        => RunAxismode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAxismode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AXISMODE: che do axis phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AxismodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AxismodeCount))
        {
            settings.AxismodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.AxismodeCount) ? settings.AxismodeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Example: "1" parses and is kept. "2" parses but fails the 0–1 range, so false is
        // returned. "x" fails both the invariant and current-culture parses.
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
        => $"AXISMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AxismodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AXISMODE = {ResolveCount(settings)}.";
}
