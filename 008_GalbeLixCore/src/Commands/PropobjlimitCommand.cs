/*
 * Lets the user view or set an integer limit from 0 to 100000 kept in
 * DraftingSettings.PropobjlimitCount, which defaults to 25000. Start prompts with the resolved
 * value and prints the status. An accepted typed number is stored and passed to Finish, which
 * repairs an out-of-range value, sets PropobjlimitLastRun, prints the result and redraws. Enter or
 * blank text only reports the value. The RunPropobjlimit overloads give the same checked path to
 * callers outside the prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class PropobjlimitCommand : CadCommandBase
{
    /// <summary>
    /// Used when the stored limit falls outside 0–100000; for example, a stored -1 reads as 25000
    /// and is written back as 25000 by EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 25000;
    public const int MinCount = 0;
    public const int MaxCount = 100000;

    public override string Name => "PROPOBJLIMIT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"PROPOBJLIMIT (properties object limit 0-100000) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// An empty entry is handled as Enter. A rejected entry returns Continue, so the user can
    /// retype without restarting the command.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("PROPOBJLIMIT: properties object limit phải là số nguyên từ 0 đến 100000.");
            return CommandResult.Continue;
        }

        // This is assigned before Finish, so Finish's repair step keeps it and FormatRecorded
        // reports it.
        ctx.Settings.PropobjlimitCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PROPOBJLIMIT: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Every successful path ends here with Completed, after the repair, the lastRun flag, the
    /// message and the redraw.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PropobjlimitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current limit. That value is always in range, so the call always
    /// completes and sets lastRun.
    /// </summary>
    public static CommandResult RunPropobjlimit(CommandContext ctx)
        => RunPropobjlimit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPropobjlimit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PROPOBJLIMIT: properties object limit phải là số nguyên từ 0 đến 100000.");
            return CommandResult.Continue;
        }

        ctx.Settings.PropobjlimitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PropobjlimitCount))
            settings.PropobjlimitCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.PropobjlimitCount)
            ? settings.PropobjlimitCount
            : DefaultCount;

    /// <summary>
    /// The invariant culture is tried before the current culture. "100001" parses but fails the
    /// range check and returns false with count 100001. Text beyond the int range fails to parse,
    /// which also gives false.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Both ends are inclusive, so 0 and 100000 are accepted.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Prints the resolved value, so an invalid stored limit shows as 25000 while the setting is
    /// left unchanged.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PROPOBJLIMIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PropobjlimitLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PROPOBJLIMIT = {ResolveCount(settings)}.";
}
