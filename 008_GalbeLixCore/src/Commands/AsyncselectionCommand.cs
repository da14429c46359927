/*
 * Maintains the async selection setting, an integer clamped to MinCount..MaxCount (0..1) with
 * DefaultCount 1. OnText parses and stores a typed value, then Finish repairs invalid values, sets
 * the last-run flag, prints the recorded value and redraws. Enter only prints the status. The
 * RunAsyncselection overloads let other code set or re-apply the value without the prompt. Reads
 * always go through ResolveCount, so an out-of-range stored value is reported as DefaultCount.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>ASYNCSELECTION — trang thai async selection (0 hoac 1), luu xuyen phien.</summary>
public sealed class AsyncselectionCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ASYNCSELECTION";

    public override void Start(CommandContext ctx)
    {
        // Reading only: an invalid stored value is displayed as DefaultCount but not corrected
        // here.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ASYNCSELECTION (asyncselection 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A failed parse or an out-of-range number returns Continue, so settings stay unchanged
        // and the user can retype.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ASYNCSELECTION: asyncselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AsyncselectionCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ASYNCSELECTION: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter repairs an out-of-range value to DefaultCount but neither changes a valid value
        // nor sets the last-run flag.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish validates the range again because it is public and can be called without a prior
        // checked write.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AsyncselectionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAsyncselection(CommandContext ctx)
        => RunAsyncselection(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAsyncselection(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ASYNCSELECTION: asyncselection phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AsyncselectionCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AsyncselectionCount))
            settings.AsyncselectionCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AsyncselectionCount))
            return DefaultCount;
        return settings.AsyncselectionCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Invariant culture is tried first, then the current culture. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign, so " +1" parses.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parsed but out-of-range number, such as 9, makes this return false with count still 9.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"ASYNCSELECTION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AsyncselectionLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"ASYNCSELECTION = {ResolveCount(settings)}.";
}
