/*
 * Reads and sets the hatch draw-order level in DraftingSettings.HpdraworderCount, an integer from
 * 0 to 4 with 3 as the fallback. Start puts the resolved level in the prompt and prints a status
 * line. Enter only reports, while typed text is parsed, stored and handed to Finish. Finish
 * repairs an invalid stored level, sets HpdraworderLastRun, prints the new label and calls Redraw,
 * and both the typed path and RunHpdraworder end there. ResolveCount reads without writing,
 * whereas EnsureDefaults writes the default back into settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpdraworderCommand : CadCommandBase
{
    public const int DefaultCount = 3;
    public const int MinCount = 0;
    public const int MaxCount = 4;

    public override string Name => "HPDRAWORDER";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows ResolveCount's value, so a stored 9 appears as <3> while settings still
        // hold 9 until a report or Finish repairs it.
        int display = ResolveCount(ctx.Settings);
        Prompt = $"HPDRAWORDER hatch draw order <{display}> (0=None, 1=SendBehind, 2=BringInFront, 3=SendBehindBoundary, 4=BringInFrontOfBoundary):";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank or whitespace input, including null text, behaves like Enter: it reports and
        // completes without changing the level.
        if (trimmed.Length == 0) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var parsed))
        {
            ctx.Msg("HPDRAWORDER: mức hatch draw order phải là số nguyên từ 0 đến 4.");
            // Rejected text returns Continue rather than Completed and leaves HpdraworderCount
            // untouched.
            return CommandResult.Continue;
        }

        ctx.Settings.HpdraworderCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPDRAWORDER: đã hủy.");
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
        ctx.Settings.HpdraworderLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunHpdraworder(CommandContext ctx)
        => RunHpdraworder(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunHpdraworder(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HPDRAWORDER: mức hatch draw order phải là số nguyên từ 0 đến 4.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpdraworderCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HpdraworderCount))
            settings.HpdraworderCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.HpdraworderCount) ? settings.HpdraworderCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture is tried first and the current culture second. NumberStyles.Integer
        // allows surrounding spaces and a leading sign but no decimals, so "2.0" fails and "+2"
        // gives 2. A number beyond int range fails both parses.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Values outside 0 to 4 fall through to the bare number, but FormatStatus and FormatRecorded
    /// pass a resolved level, so only the named labels reach output from them.
    /// </summary>
    public static string FormatHpdraworderLabel(int count)
        => count switch
        {
            0 => "0 (None)",
            1 => "1 (SendBehind)",
            2 => "2 (BringInFront)",
            3 => "3 (SendBehindBoundary)",
            4 => "4 (BringInFrontOfBoundary)",
            _ => count.ToString(CultureInfo.InvariantCulture)
        };

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // With level 3 this prints count=3 followed by the label "3 (SendBehindBoundary)", so the
        // number appears twice.
        return $"HPDRAWORDER hiện tại: count={count} {FormatHpdraworderLabel(count)}, lastRun={(settings.HpdraworderLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        return "HPDRAWORDER = " + FormatHpdraworderLabel(count) + ".";
    }
}
