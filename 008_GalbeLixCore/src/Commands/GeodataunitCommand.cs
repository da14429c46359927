/*
 * Keeps an integer in the range 0..2 in DraftingSettings.GeodataunitCount and reports it. Typed
 * text is parsed and range-checked by TryParseCount, stored, and then finished. Finish calls
 * EnsureDefaults, sets GeodataunitLastRun, echoes the value and redraws. Enter or blank text only
 * reports. Stored values outside MinCount..MaxCount are read as DefaultCount, 0, and are
 * overwritten with it by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GEODATAUNIT — geospatial drawing unit (0-2). Stores
/// <see cref="DraftingSettings.GeodataunitCount"/> (default 0). Persist +
/// echo only.
/// </summary>
public sealed class GeodataunitCommand : CadCommandBase
{
    /// <summary>
    /// Unlike the 0-or-1 settings, the fallback here is 0, and it sits at the low end of a
    /// three-value range.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "GEODATAUNIT";

    public override void Start(CommandContext ctx)
    {
        // Resolved before display, so a stored 5 is offered as <0>.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEODATAUNIT (don vi geodata 0-2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);
        // Accepts 0, 1 or 2; anything else keeps the previous value and the prompt open.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEODATAUNIT: don vi geodata phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.GeodataunitCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEODATAUNIT: đã hủy.");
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
        // Set only on a successful store, never by a plain report.
        ctx.Settings.GeodataunitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGeodataunit(CommandContext ctx) =>
        RunGeodataunit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGeodataunit(int count, CommandContext ctx)
    {
        // An explicit count of 3 is refused with the range message, and nothing is stored.
        if (!IsValidCount(count))
        {
            ctx.Msg("GEODATAUNIT: don vi geodata phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.GeodataunitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeodataunitCount))
            settings.GeodataunitCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeodataunitCount)
            ? settings.GeodataunitCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Invariant culture first, then the current culture. "2" parses and passes, "3" parses but
        // fails the range check, and "" is rejected before parsing by the whitespace test.
        if (!int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer,
                CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive bounds give exactly three valid values: 0, 1 and 2.
    /// </summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Always reports the resolved count, never the raw out-of-range field.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"GEODATAUNIT hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.GeodataunitLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"GEODATAUNIT = {ResolveCount(settings)}.";
}
