/*
 * Stores the assist state as an integer restricted to MinCount..MaxCount (0..1), defaulting to
 * DefaultCount 1. Typed input is parsed by TryParseCount and written, then Finish repairs invalid
 * values, sets the last-run flag, prints the result and redraws. Pressing Enter only prints the
 * current status. RunAssiststate applies a value, or re-applies the current one, without
 * prompting. ResolveCount shields every read from an out-of-range stored value by returning
 * DefaultCount.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>ASSISTSTATE — trang thai assist (0 hoac 1), luu xuyen phien.</summary>
public sealed class AssiststateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ASSISTSTATE";

    public override void Start(CommandContext ctx)
    {
        // Start does not call EnsureDefaults, so an invalid stored value is displayed as 1 but
        // stays in settings.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ASSISTSTATE (trang thai assist 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Failed parsing, or a parsed number outside 0..1, keeps the prompt open and leaves
        // settings unchanged.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ASSISTSTATE: trang thai assist phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AssiststateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ASSISTSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Report-only path: apart from repairing an out-of-range value, nothing is written and the
        // last-run flag is not set.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish repairs the range itself because external callers may invoke it without a
        // validated write.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AssiststateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAssiststate(CommandContext ctx)
        => RunAssiststate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAssiststate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ASSISTSTATE: trang thai assist phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AssiststateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssiststateCount))
            settings.AssiststateCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssiststateCount))
            return DefaultCount;
        return settings.AssiststateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Invariant culture is tried before the current culture. Whitespace and a leading sign are
        // accepted, so "+0" counts as 0.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // When parsing succeeds with a number out of range, this returns false while count keeps
        // that number.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"ASSISTSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AssiststateLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"ASSISTSTATE = {ResolveCount(settings)}.";
}
