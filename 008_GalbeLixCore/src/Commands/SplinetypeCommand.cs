/*
 * Command and helpers that keep DraftingSettings.SplinetypeCount within the inclusive range 5 to
 * 6. Typed text parsed by TryParseCount, and the RunSplinetype overloads, store an accepted value
 * and end in Finish. Finish first resets an out-of-range stored value to 6, then marks
 * SplinetypeLastRun, reports and redraws. Enter or blank input only reports, but ReportCurrent can
 * still rewrite an out-of-range stored value with the default.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SPLINETYPE count (AutoCAD SPLINETYPE; kiểu spline 5 = quadratic, 6 = cubic).</summary>
public sealed class SplinetypeCommand : CadCommandBase
{
    /// <summary>
    /// Lies within MinCount..MaxCount, so ResolveCount and EnsureDefaults always produce a value
    /// that IsValidCount accepts.
    /// </summary>
    public const int DefaultCount = 6;
    public const int MinCount = 5;
    public const int MaxCount = 6;

    public override string Name => "SPLINETYPE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SPLINETYPE (kiểu spline 5–6; 5=quadratic, 6=cubic) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "4" and "7" parse as integers but fail the range check, so the stored type is kept and
        // Continue is returned.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SPLINETYPE: kiểu spline phải là số nguyên từ 5 đến 6 (5=quadratic, 6=cubic).");
            return CommandResult.Continue;
        }

        ctx.Settings.SplinetypeCount = n;
        return Finish(ctx);
    }

    /// <summary>
    /// Prints the cancel message before handing over to the base class's cancel handling.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SPLINETYPE: đã hủy.");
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
        // Runs before the flag and the message so that a stored value outside 5–6 is saved as 6,
        // not just displayed as 6.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SplinetypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved type: a stored 9 resolves to 6, which is then stored and recorded.
    /// </summary>
    public static CommandResult RunSplinetype(CommandContext ctx) => RunSplinetype(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSplinetype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SPLINETYPE: kiểu spline phải là số nguyên từ 5 đến 6 (5=quadratic, 6=cubic).");
            return CommandResult.Continue;
        }

        ctx.Settings.SplinetypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SplinetypeCount))
        {
            settings.SplinetypeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SplinetypeCount)
            ? settings.SplinetypeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Falls back to the current culture only when invariant parsing fails.
        // NumberStyles.Integer allows surrounding whitespace and a leading sign.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 5 and 6 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SPLINETYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SplinetypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SPLINETYPE = {ResolveCount(settings)}.";
}
