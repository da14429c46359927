/*
 * Lets the user view or set an integer from 0 to 1 kept in
 * DraftingSettings.PropertiespalettestateCount, which defaults to 0. Start reads the value through
 * ResolveCount, which never writes, and prints the status. Typed text is parsed by TryParseCount,
 * and a valid number is stored and passed to Finish. Enter or blank text only reports the value,
 * after EnsureDefaults has written the default over any out-of-range stored value. The static
 * RunPropertiespalettestate overloads give callers outside the prompt the same store-and-finish
 * path.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class PropertiespalettestateCommand : CadCommandBase
{
    /// <summary>
    /// Serves both as the repair value and as the value shown in place of an invalid one; it lies
    /// inside MinCount..MaxCount, so EnsureDefaults always leaves a valid setting.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PROPERTIESPALETTESTATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PROPERTIESPALETTESTATE (trạng thái palette Properties 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Blank or null text is treated as Enter. A rejected entry returns Continue, so the prompt
    /// stays open for another try; only an accepted value completes the command.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("PROPERTIESPALETTESTATE: trạng thái palette Properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value is stored before Finish, so Finish's EnsureDefaults sees a valid value and
        // FormatRecorded echoes what the user typed.
        ctx.Settings.PropertiespalettestateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROPERTIESPALETTESTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every successful set ends here, in this order: repair, mark lastRun, message, redraw. It
    /// always returns Completed.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PropertiespalettestateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value. ResolveCount only yields valid numbers, so this path always
    /// reaches Finish, which repairs a bad stored value to 0 and sets lastRun.
    /// </summary>
    public static CommandResult RunPropertiespalettestate(CommandContext ctx)
        => RunPropertiespalettestate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPropertiespalettestate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROPERTIESPALETTESTATE: trạng thái palette Properties phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PropertiespalettestateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PropertiespalettestateCount))
            settings.PropertiespalettestateCount = DefaultCount;
    }

    /// <summary>
    /// Read-only counterpart of EnsureDefaults: a stored 7 gives 0 here, while the setting itself
    /// stays 7.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PropertiespalettestateCount)
            ? settings.PropertiespalettestateCount
            : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, then the current culture. NumberStyles.Integer
        // allows surrounding spaces and a leading sign, so "+1" and "-0" are accepted but "1.0" is
        // not.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // An out-of-range number returns false, but count keeps the parsed value ("5" leaves count
        // at 5), so callers must ignore count when the result is false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Prints the resolved value, so an invalid stored count shows as the default without being
    /// written back.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROPERTIESPALETTESTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PropertiespalettestateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROPERTIESPALETTESTATE = {ResolveCount(settings)}.";
}
