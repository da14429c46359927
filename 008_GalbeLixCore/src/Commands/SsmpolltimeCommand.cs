/*
 * Command and helpers that keep DraftingSettings.SsmpolltimeCount in the inclusive range 20 to
 * 600, defaulting to 60. Interactive text is parsed by TryParseCount, while RunSsmpolltime callers
 * pass an int checked by IsValidCount. Accepted values are stored and then go through Finish,
 * which repairs an out-of-range stored value, flags SsmpolltimeLastRun, reports and redraws. Enter
 * only reports the resolved value.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSMPOLLTIME count (AutoCAD SSMPOLLTIME; thời gian thăm dò sheet set 20–600).</summary>
public sealed class SsmpolltimeCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for any stored value outside 20–600, e.g. a stored 0 resolves and repairs to 60.
    /// </summary>
    public const int DefaultCount = 60;
    public const int MinCount = 20;
    public const int MaxCount = 600;

    public override string Name => "SSMPOLLTIME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // Shows the resolved value without writing it, so a stored 10 appears as 60 but stays 10
        // until EnsureDefaults runs.
        Prompt = $"SSMPOLLTIME (thời gian thăm dò sheet set 20-600) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "10" and "601" parse but fail the range check; "abc" fails parsing. All return Continue
        // with the setting unchanged.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SSMPOLLTIME: thời gian thăm dò sheet set phải là số nguyên từ 20 đến 600.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmpolltimeCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSMPOLLTIME: đã hủy.");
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
        // Repairs before flagging so the stored and recorded values match.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SsmpolltimeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validation always passes here, since ResolveCount yields 20–600.
    /// </summary>
    public static CommandResult RunSsmpolltime(CommandContext ctx) => RunSsmpolltime(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Values from code get the same range check as typed input, e.g. 700 is refused with Continue.
    /// </summary>
    public static CommandResult RunSsmpolltime(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSMPOLLTIME: thời gian thăm dò sheet set phải là số nguyên từ 20 đến 600.");
            return CommandResult.Continue;
        }

        ctx.Settings.SsmpolltimeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SsmpolltimeCount))
        {
            settings.SsmpolltimeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SsmpolltimeCount)
            ? settings.SsmpolltimeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture first, then current culture. A digit string too long for int fails
        // both and returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both ends are inclusive, so 20 and 600 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SSMPOLLTIME hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SsmpolltimeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SSMPOLLTIME = {ResolveCount(settings)}.";
}
