/*
 * Interactive command and static helpers that read, validate and store the spline segment count in
 * DraftingSettings.SplinesegsCount. Start puts the current value in the prompt. Typed text goes
 * through TryParseCount, and an accepted value ends in Finish, as on the RunSplinesegs path.
 * Finish repairs an invalid stored count, sets SplinesegsLastRun, reports the value and redraws.
 * Blank input only reports. Any integer of at least 1 is accepted, with no upper limit.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SPLINESEGS count (AutoCAD SPLINESEGS; số đoạn polyline xấp xỉ spline).</summary>
public sealed class SplinesegsCommand : CadCommandBase
{
    /// <summary>
    /// Fallback whenever the stored count is below 1. ResolveCount only displays it, while
    /// EnsureDefaults writes it back into settings.
    /// </summary>
    public const int DefaultCount = 8;

    public override string Name => "SPLINESEGS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // Start only reads, so an invalid stored count is shown as 8 here but stays in settings
        // until ReportCurrent or Finish runs EnsureDefaults.
        Prompt = $"SPLINESEGS spline segments <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Null or blank input acts like Enter: it reports the value and completes without setting
        // SplinesegsLastRun.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SPLINESEGS: số đoạn spline phải là số nguyên ≥ 1.");
            // Unparsable or out-of-range text, such as "0" or "-3", leaves the setting unchanged
            // and returns Continue instead of Completed.
            return CommandResult.Continue;
        }

        ctx.Settings.SplinesegsCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SPLINESEGS: đã hủy.");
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
        ctx.Settings.SplinesegsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ResolveCount always yields a count of at least 1, so this overload always passes the check
    /// and re-stores the current or default value through Finish.
    /// </summary>
    public static CommandResult RunSplinesegs(CommandContext ctx) => RunSplinesegs(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSplinesegs(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SPLINESEGS: số đoạn spline phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SplinesegsCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SplinesegsCount))
        {
            settings.SplinesegsCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SplinesegsCount)
            ? settings.SplinesegsCount
            : DefaultCount;
    }

    /// <summary>
    /// Tries the invariant culture first, then the current one, and a number that overflows int
    /// fails both. A number that parses but is below 1 also returns false, though count still holds
    /// it: "0" gives false with count 0.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
        => $"SPLINESEGS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SplinesegsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SPLINESEGS = {ResolveCount(settings)} (áp cho spline cả lúc vẽ ra màn hình lẫn lúc in).";
}
