/*
 * Reads, checks and stores the shared polygon side count in the drafting settings, where POLYGON
 * takes its default from. Typed text is parsed by TryParseCount (3..1024, invariant culture first,
 * then current culture). A valid value is stored before Finish marks the setting as run, reports
 * it and redraws. Enter only reports. ResolveCount substitutes the default 4 for an out-of-range
 * stored value without writing it, while EnsureDefaults writes that default back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// POLYSIDES: configure the regular-polygon side count used by POLYGON.
/// </summary>
public sealed class PolysidesCommand : CadCommandBase
{
    public const int DefaultCount = 4;
    public const int MinCount = 3;
    public const int MaxCount = 1024;

    public override string Name => "POLYSIDES";

    public override void Start(CommandContext ctx)
    {
        // The resolved count is shown rather than the raw one, so an out-of-range stored value
        // appears as 4.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"POLYSIDES (so canh polygon 3-1024) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);
        // Invalid text keeps the command open with Continue so the user can type again.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("POLYSIDES: so canh polygon phải là số nguyên từ 3 đến 1024.");
            return CommandResult.Continue;
        }

        ctx.Settings.PolysidesCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("POLYSIDES: đã hủy.");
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
        // Set on every completed store, including the RunPolysides entry points.
        ctx.Settings.PolysidesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the current resolved count again, so an out-of-range stored value becomes 4 and is
    /// marked as run.
    /// </summary>
    public static CommandResult RunPolysides(CommandContext ctx) =>
        RunPolysides(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPolysides(int count, CommandContext ctx)
    {
        // An invalid count returns Continue, not Cancelled, and leaves the settings untouched.
        if (!IsValidCount(count))
        {
            ctx.Msg("POLYSIDES: so canh polygon phải là số nguyên từ 3 đến 1024.");
            return CommandResult.Continue;
        }

        ctx.Settings.PolysidesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PolysidesCount))
            settings.PolysidesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PolysidesCount)) return DefaultCount;
        return settings.PolysidesCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        // "5" parses under the invariant culture; text that only the current culture accepts is
        // tried second; "2" or "1025" parse but then fail IsValidCount.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"POLYSIDES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PolysidesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"POLYSIDES = {ResolveCount(settings)} (POLYGON dùng).";
}
