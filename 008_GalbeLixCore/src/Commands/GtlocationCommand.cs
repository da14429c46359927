/*
 * Runs the GTLOCATION prompt, which takes a whole number from 0 to 1 and stores it in
 * DraftingSettings.GtlocationCount. Typed text goes through TryParseCount. A valid value is
 * written and passed to Finish, which sets GtlocationLastRun, prints the value and redraws. Blank
 * input only reports the current state. The static helpers also work without a live prompt, and
 * every reader falls back to DefaultCount (0) when the stored value is out of range.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GTLOCATION grip tool position setting.
/// Count-only: inclusive range 0–1; default 0.
/// Records the validated value and the last-run flag in the drafting settings.
/// </summary>
public sealed class GtlocationCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GTLOCATION";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads the setting. A stored 5 is shown as <0> here but stays in
        // settings until EnsureDefaults or a valid entry replaces it.
        var initial = ResolveCount(ctx.Settings);
        Prompt = $"GTLOCATION (vị trí grip tool 0-1) <{initial}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Null or blank text acts like Enter: the state is reported and GtlocationLastRun is left
        // as it was.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // Out-of-range numbers also fail here, so "2" prints the message, returns Continue and
        // leaves settings untouched.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("GTLOCATION: vị trí grip tool phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GtlocationCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GTLOCATION: đã hủy.");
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
        ctx.Settings.GtlocationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunGtlocation(CommandContext ctx)
    {
        // ResolveCount always yields 0 or 1, so this overload always reaches Finish; a stored 5 is
        // written back as 0 and marked as run.
        var count = ResolveCount(ctx.Settings);
        return RunGtlocation(count, ctx);
    }

    public static CommandResult RunGtlocation(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GTLOCATION: vị trí grip tool phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GtlocationCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GtlocationCount))
            settings.GtlocationCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GtlocationCount))
            return DefaultCount;
        return settings.GtlocationCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first and current culture only if that fails.
        // NumberStyles.Integer allows surrounding spaces and a sign, so "+1" gives 1 while "1.5"
        // fails both; overflowing input fails both and leaves count at 0.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed but out-of-range number returns false with that number still in count, e.g. "7"
        // gives false and 7.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"GTLOCATION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GtlocationLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GTLOCATION = {ResolveCount(settings)}.";
}
