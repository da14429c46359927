/*
 * Implements an interactive command that keeps an integer ribbon background-load setting on the
 * drafting settings, limited to MinCount through MaxCount with default 1. Enter reports the
 * current value, while typed text must parse as an in-range integer; it is then stored, and Finish
 * marks the setting as run and redraws. Reads go through ResolveCount, which substitutes 1 for an
 * out-of-range stored value, and EnsureDefaults writes that fallback back before any report.
 * Unlike the on/off commands, no ON or OFF keywords are accepted, only digits.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CAD-style numeric setting for the ribbon background load (0–1, default 1),
/// stored on DraftingSettings.
/// </summary>
public sealed class RibbonbgloadCommand : CadCommandBase
{
    /// <summary>
    /// The fallback is 1, not 0, so a corrupted value such as -3 reports and repairs to 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    /// <summary>
    /// These bounds feed both the validity check and the prompt and error texts, so changing them
    /// updates the messages too.
    /// </summary>
    public const int MaxCount = 1;

    public override string Name => "RIBBONBGLOAD";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"RIBBONBGLOAD (tải nền ribbon 0-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // TryParseCount already applies the range check, so "2" fails here and leaves the prompt
        // open.
        if (!TryParseCount(t, out int value))
        {
            ctx.Msg($"RIBBONBGLOAD: tải nền ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibbonbgloadCount = value;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RIBBONBGLOAD: đã hủy.");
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
        ctx.Settings.RibbonbgloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunRibbonbgload(CommandContext ctx)
        => RunRibbonbgload(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRibbonbgload(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"RIBBONBGLOAD: tải nền ribbon phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }
        ctx.Settings.RibbonbgloadCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RibbonbgloadCount)) settings.RibbonbgloadCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.RibbonbgloadCount) ? settings.RibbonbgloadCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        // Invariant parsing is tried before the current culture; input such as "1.0" fails both
        // integer parses.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"RIBBONBGLOAD hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RibbonbgloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RIBBONBGLOAD = {ResolveCount(settings)}.";
}
