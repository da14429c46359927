/*
 * Shows or stores an integer count in DraftingSettings, limited to 0 or 1. Typed text is parsed
 * with the invariant culture, then the current culture, and range-checked. A valid value goes into
 * AecobuildingstatusbarCount, and Finish sets LastRun, reports and redraws. Enter or blank input
 * only reports the value. ResolveCount reads an out-of-range stored count as DefaultCount, and
 * EnsureDefaults writes that default back, so the displayed count stays within 0–1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD AECOBUILDINGSTATUSBAR — thanh trạng thái AECO building (0–1), lưu count.</summary>
public sealed class AecobuildingstatusbarCommand : CadCommandBase
{
    /// <summary>
    /// The valid range is MinCount..MaxCount inclusive, checked by IsValidCount. DefaultCount
    /// stands in for anything outside it.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "AECOBUILDINGSTATUSBAR";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AECOBUILDINGSTATUSBAR (thanh trạng thái AECO building 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input acts like Enter: the current value is reported and the command ends.
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // Unparsable or out-of-range input returns Continue, so the prompt stays open for another
        // try.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("AECOBUILDINGSTATUSBAR: thanh trạng thái AECO building phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AecobuildingstatusbarCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AECOBUILDINGSTATUSBAR: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// This is the shared last step for typed and programmatic values. It sets LastRun even when
    /// the count is unchanged.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AecobuildingstatusbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count. A stored value outside 0–1 is therefore replaced by
    /// DefaultCount and recorded.
    /// </summary>
    public static CommandResult RunAecobuildingstatusbar(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunAecobuildingstatusbar(count, ctx);
    }

    public static CommandResult RunAecobuildingstatusbar(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AECOBUILDINGSTATUSBAR: thanh trạng thái AECO building phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AecobuildingstatusbarCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Unlike ResolveCount, which only substitutes the default when reading, this overwrites the
    /// stored value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AecobuildingstatusbarCount))
        {
            settings.AecobuildingstatusbarCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AecobuildingstatusbarCount))
        {
            return DefaultCount;
        }

        return settings.AecobuildingstatusbarCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // The invariant culture is tried first and the current culture second. count keeps the
        // parsed number even when the range check fails, so "5" returns false with count 5. Input
        // too large for int fails both parses.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var lastRun = settings.AecobuildingstatusbarLastRun ? "true" : "false";
        return $"AECOBUILDINGSTATUSBAR hiện tại: count={count}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"AECOBUILDINGSTATUSBAR = {count}.";
    }
}
