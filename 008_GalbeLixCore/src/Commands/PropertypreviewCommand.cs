/*
 * Lets the user view or set an integer from 0 to 1 kept in DraftingSettings.PropertypreviewCount,
 * which defaults to 1. Start shows the resolved value without changing it. Typed text goes through
 * TryParseCount, and an accepted number is stored and then passed to Finish. Enter or blank text
 * only reports the value, repairing an out-of-range stored value first. The static
 * RunPropertypreview overloads repeat the validate, store and finish steps for callers outside the
 * prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class PropertypreviewCommand : CadCommandBase
{
    /// <summary>
    /// The repair value and the value displayed in place of an invalid one; a stored 3 reads as 1
    /// through ResolveCount and is overwritten with 1 by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PROPERTYPREVIEW";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PROPERTYPREVIEW (propertypreview 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Null or blank text is handled as Enter. A parse failure returns Continue, which keeps the
    /// command waiting for input rather than ending it.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("PROPERTYPREVIEW: propertypreview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // This is written before Finish runs, so Finish's range repair leaves it alone and the
        // recorded message shows the new number.
        ctx.Settings.PropertypreviewCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROPERTYPREVIEW: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Finish always returns Completed. It repairs the setting, flags lastRun, reports the value
    /// and then redraws.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PropertypreviewLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Passes the resolved current value, which is always in range, so this call never fails
    /// validation and always sets lastRun.
    /// </summary>
    public static CommandResult RunPropertypreview(CommandContext ctx)
        => RunPropertypreview(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPropertypreview(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROPERTYPREVIEW: propertypreview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PropertypreviewCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PropertypreviewCount))
            settings.PropertypreviewCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PropertypreviewCount)
            ? settings.PropertypreviewCount
            : DefaultCount;

    /// <summary>
    /// Parses with the invariant culture and then the current culture, both allowing surrounding
    /// whitespace and a sign. A number outside 0–1 returns false, yet the out value holds it ("2"
    /// gives count 2).
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// ResolveCount here keeps an invalid stored value from showing, without writing the default.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROPERTYPREVIEW hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PropertypreviewLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROPERTYPREVIEW = {ResolveCount(settings)}.";
}
