/*
 * Shows and sets an integer setting limited to MinCount..MaxCount (0..1), with DefaultCount 1.
 * OnText parses input with TryParseCount, writes it to settings, then calls Finish. Finish repairs
 * any invalid value, sets the last-run flag, prints the recorded value and redraws. Enter only
 * reports the current value. The static RunAssistantstate overloads give other callers the same
 * write path without the prompt. Reads go through ResolveCount, so an out-of-range stored value
 * always shows as DefaultCount.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>ASSISTANTSTATE — trang thai assistant (0 hoac 1), luu xuyen phien.</summary>
public sealed class AssistantstateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ASSISTANTSTATE";

    public override void Start(CommandContext ctx)
    {
        // Start only reads. A bad stored value is shown as DefaultCount but is not written back
        // until Enter or a set runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ASSISTANTSTATE (assistantstate 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ASSISTANTSTATE: assistantstate phải là số nguyên từ 0 đến 1.");
            // An unparsable or out-of-range entry returns Continue, so the prompt stays open for
            // another try.
            return CommandResult.Continue;
        }

        ctx.Settings.AssistantstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ASSISTANTSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter changes nothing except replacing an out-of-range stored value with DefaultCount.
        // The last-run flag is left as it was.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish is public, so it repairs the stored value itself instead of trusting that the
        // caller validated it.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AssistantstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAssistantstate(CommandContext ctx)
        => RunAssistantstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAssistantstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ASSISTANTSTATE: assistantstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AssistantstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssistantstateCount))
            settings.AssistantstateCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssistantstateCount))
            return DefaultCount;
        return settings.AssistantstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Tries the invariant culture, then the current one. NumberStyles.Integer accepts
        // surrounding spaces and a leading sign, so "+1" and "-0" both parse.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Text that parses but is out of range, such as "2", returns false while count holds 2.
        // Callers must check the return value before using count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"ASSISTANTSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AssistantstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"ASSISTANTSTATE = {ResolveCount(settings)}.";
}
