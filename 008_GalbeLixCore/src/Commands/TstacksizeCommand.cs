/*
 * Implements TSTACKSIZE, which stores an integer stacked-text size from 1 to 399, with a default
 * of 70, in the drafting settings and flags that the command has run. Typed text, or a value
 * passed to RunTstacksize, is range-checked, stored and handed to Finish, which repairs an
 * out-of-range value, sets the flag, prints and redraws. Enter or blank text only reports the
 * resolved size and flag.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>TSTACKSIZE — ghi cỡ chồng chữ số nguyên (1..399, mặc định 70) + báo lastRun.</summary>
public sealed class TstacksizeCommand : CadCommandBase
{
    /// <summary>
    /// This default is used whenever the stored size is outside 1..399, for example 0 or 400.
    /// </summary>
    public const int DefaultCount = 70;
    public const int MinCount = 1;
    public const int MaxCount = 399;

    public override string Name => "TSTACKSIZE";

    public override void Start(CommandContext ctx)
    {
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"TSTACKSIZE (cỡ chồng chữ 1-399) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TSTACKSIZE: cỡ chồng chữ phải là số nguyên từ 1 đến 399.");
            return CommandResult.Continue;
        }

        ctx.Settings.TstacksizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TSTACKSIZE: đã hủy.");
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
        ctx.Settings.TstacksizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved size, so a stored 0 becomes 70, and lastRun is set.
    /// </summary>
    public static CommandResult RunTstacksize(CommandContext ctx)
        => RunTstacksize(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTstacksize(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TSTACKSIZE: cỡ chồng chữ phải là số nguyên từ 1 đến 399.");
            return CommandResult.Continue;
        }

        ctx.Settings.TstacksizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the default into settings, so later reads see 70 rather than the invalid value.
        if (!IsValidCount(settings.TstacksizeCount))
            settings.TstacksizeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.TstacksizeCount) ? settings.TstacksizeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Integer style accepts a leading sign and surrounding spaces but no decimals, so "70.5"
        // fails; "-5" and "400" parse but fail the range check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Bounds are inclusive: 1 and 399 pass, 0 and 400 fail.
    /// </summary>
    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TSTACKSIZE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TstacksizeLastRun ? "true" : "false")}";

    /// <summary>
    /// Prints the resolved size, which after Finish equals the stored one.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"TSTACKSIZE = {ResolveCount(settings)}.";
}
