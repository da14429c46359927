/*
 * Command and helpers that keep DraftingSettings.SslocateCount at 0 or 1, defaulting to 1. Start
 * shows the resolved value; typed text is parsed and range-checked by TryParseCount before being
 * stored. The RunSslocate overloads validate the same way. Every successful change goes through
 * Finish, which repairs an invalid stored value, marks SslocateLastRun, reports and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSLOCATE count (AutoCAD SSLOCATE; định vị vị trí sheet set 0 = off, 1 = on).</summary>
public sealed class SslocateCommand : CadCommandBase
{
    /// <summary>
    /// An out-of-range stored value such as 5 reads and repairs to 1, not 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SSLOCATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"SSLOCATE (định vị sheet set 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        // "2" parses but fails IsValidCount, and non-numeric text fails both culture attempts. In
        // either case Continue is returned with no change.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("SSLOCATE: định vị sheet set phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SslocateCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSLOCATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting is not read-only: EnsureDefaults may overwrite an invalid stored value with 1
        // before it is shown.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set after the repair; nothing in this class sets it back to false.
        ctx.Settings.SslocateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Always valid after ResolveCount, so this overload simply re-stores the current or default
    /// value and finishes.
    /// </summary>
    public static CommandResult RunSslocate(CommandContext ctx) => RunSslocate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSslocate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SSLOCATE: định vị sheet set phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SslocateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SslocateCount))
        {
            settings.SslocateCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.SslocateCount)
            ? settings.SslocateCount
            : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant parsing is tried first; the current culture is only a fallback.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive range, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SSLOCATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SslocateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SSLOCATE = {ResolveCount(settings)}.";
}
