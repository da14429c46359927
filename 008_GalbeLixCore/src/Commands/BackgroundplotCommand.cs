/*
 * Keeps the plot background setting as a whole number from 0 to 2, defaulting to 2, and offers a
 * prompt to report or change it. Blank input or Enter prints the current value. Accepted text is
 * stored and handed to Finish, which sets the last-run flag, prints the recorded value and
 * redraws. Text that is not an integer, or is outside the range, prints the allowed range and
 * returns Continue. The static RunBackgroundplot overloads apply the same check and store path.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>BACKGROUNDPLOT — plot background count (0–2); GalbeLix-specific stub. Default 2.</summary>
public sealed class BackgroundplotCommand : CadCommandBase
{
    /// <summary>
    /// Equal to MaxCount, so an out-of-range stored value such as 5 is reported and repaired as 2.
    /// </summary>
    public const int DefaultCount = 2;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "BACKGROUNDPLOT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"BACKGROUNDPLOT (plot nền 0–2) <{current}>:";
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
            ctx.Msg("BACKGROUNDPLOT: plot nền phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.BackgroundplotCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BACKGROUNDPLOT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs an out-of-range stored value in place before reporting, so the status matches
        // what is stored afterwards.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BackgroundplotLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunBackgroundplot(CommandContext ctx)
        => RunBackgroundplot(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Example: 3 fails IsValidCount and nothing is stored, while 0 is stored and Finish completes.
    /// </summary>
    public static CommandResult RunBackgroundplot(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BACKGROUNDPLOT: plot nền phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.BackgroundplotCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BackgroundplotCount))
        {
            settings.BackgroundplotCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.BackgroundplotCount) ? settings.BackgroundplotCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // A failed parse leaves count at 0, but false is returned, and callers read count only on
        // true.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0, 1 and 2 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"BACKGROUNDPLOT hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.BackgroundplotLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BACKGROUNDPLOT = {ResolveCount(settings)}.";
}
