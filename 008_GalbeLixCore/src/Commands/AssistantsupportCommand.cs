/*
 * Holds the assistant-support setting, an integer kept within MinCount..MaxCount (0..1) with
 * DefaultCount 1, and lets the user view or change it. A typed value is parsed, stored, then
 * passed through Finish, which repairs invalid values, sets the last-run flag, reports and
 * redraws. Enter just reports. RunAssistantsupport lets callers set or re-apply the value without
 * prompting. Every read uses ResolveCount, which substitutes DefaultCount for an out-of-range
 * stored value.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>ASSISTANTSUPPORT — trang thai assistant support (0 hoac 1), luu xuyen phien.</summary>
public sealed class AssistantsupportCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "ASSISTANTSUPPORT";

    public override void Start(CommandContext ctx)
    {
        // Reads without repairing, so the stored value can still be invalid while the prompt shows
        // 1.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"ASSISTANTSUPPORT (assistantsupport 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank input falls through to Enter, which reports the value without changing it.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("ASSISTANTSUPPORT: assistantsupport phải là số nguyên từ 0 đến 1.");
            // Returning Continue keeps the command waiting for valid input.
            return CommandResult.Continue;
        }

        ctx.Settings.AssistantsupportCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ASSISTANTSUPPORT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter replaces an out-of-range stored value with DefaultCount but leaves the last-run
        // flag as it was.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Repeats the range repair because Finish is public and may be reached without a validated
        // write.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AssistantsupportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAssistantsupport(CommandContext ctx)
        => RunAssistantsupport(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAssistantsupport(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ASSISTANTSUPPORT: assistantsupport phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AssistantsupportCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssistantsupportCount))
            settings.AssistantsupportCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.AssistantsupportCount))
            return DefaultCount;
        return settings.AssistantsupportCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var t = input.Trim();
        // Parses with the invariant culture first, then the current culture. Leading or trailing
        // spaces and a sign are allowed, so " -0 " passes.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // Parsing may succeed with an out-of-range number. Then this returns false, but count
        // still holds that number.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings)
        => $"ASSISTANTSUPPORT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AssistantsupportLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings)
        => $"ASSISTANTSUPPORT = {ResolveCount(settings)}.";
}
