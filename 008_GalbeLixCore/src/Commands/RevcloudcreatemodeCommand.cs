/*
 * Reads, checks and stores the REVCLOUDCREATEMODE integer (0 to 2) in
 * DraftingSettings.RevcloudcreatemodeCount. Start shows the current value; Enter reports it
 * unchanged, while typed text goes through TryParseCount and, when valid, is stored and confirmed
 * by Finish, which also sets RevcloudcreatemodeLastRun. The static helpers work without a command
 * run, and ResolveCount and EnsureDefaults both map any out-of-range stored value to DefaultCount.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REVCLOUDCREATEMODE: stores the revision-cloud creation mode (an integer
/// from 0 to 2) in the drafting settings.
/// </summary>
public sealed class RevcloudcreatemodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "REVCLOUDCREATEMODE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows 0 for an out-of-range stored value without writing it back.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"REVCLOUDCREATEMODE (revcloudcreatemode 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }
        // Bad input keeps the command open so the user can type again.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("REVCLOUDCREATEMODE: revcloudcreatemode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.RevcloudcreatemodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REVCLOUDCREATEMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Report the current value without changing it.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can itself rewrite settings: an out-of-range stored value such as 5 becomes 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Finalize with confirmation.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only when a value is confirmed, not when one is merely reported.
        ctx.Settings.RevcloudcreatemodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run using the current value from settings.</summary>
    public static CommandResult RunRevcloudcreatemode(CommandContext ctx)
    {
        // Writing back the resolved value normalises an invalid setting, e.g. stored 7 becomes 0
        // and LastRun is set.
        return RunRevcloudcreatemode(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Run with an explicit count override.</summary>
    public static CommandResult RunRevcloudcreatemode(int count, CommandContext ctx)
    {
        // An out-of-range count returns Continue, not Completed, and leaves settings unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("REVCLOUDCREATEMODE: revcloudcreatemode phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.RevcloudcreatemodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RevcloudcreatemodeCount))
        {
            settings.RevcloudcreatemodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.RevcloudcreatemodeCount)
            ? settings.RevcloudcreatemodeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        string trimmed = input.Trim();
        // Try the invariant culture first, then the current culture.
        if (!int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out count)
            && !int.TryParse(
                trimmed,
                NumberStyles.Integer,
                CultureInfo.CurrentCulture,
                out count))
        {
            return false;
        }
        // A parsed but out-of-range number stays in count while false is returned, so callers must
        // check the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        // Both bounds are inclusive: 0, 1 and 2 are valid.
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int value = ResolveCount(settings);
        string lastRun = settings.RevcloudcreatemodeLastRun ? "true" : "false";
        return $"REVCLOUDCREATEMODE hiện tại: count={value}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"REVCLOUDCREATEMODE = {ResolveCount(settings)}.";
    }
}
