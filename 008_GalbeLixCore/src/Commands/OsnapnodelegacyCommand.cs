/*
 * Stores the legacy node snap setting as a 0–1 number in DraftingSettings.OsnapnodelegacyCount and
 * sets OsnapnodelegacyLastRun when a value is recorded. Start prompts with the resolved value.
 * OnText parses with TryParseCount, stores, and calls Finish to mark, echo and redraw. A blank
 * Enter only reports through ReportCurrent. The static RunOsnapnodelegacy overloads accept a value
 * from code and go through the same range check and Finish.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

// OSNAPNODELEGACY: recordable boundary for the legacy OSNAP node toggle.
// A numeric value in [0..1] is accepted; invalid stored values fall back to 0 (off).
public sealed class OsnapnodelegacyCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "OSNAPNODELEGACY";

    public override void Start(CommandContext ctx)
    {
        // Resolving here only affects what is shown; the stored field is not touched until a
        // report or a record.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"OSNAPNODELEGACY (node osnap legacy {MinCount}-{MaxCount}) <{current}>:";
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
            // Enter on a cleared buffer just reports the current value.
            return OnEnter(ctx);
        }

        // Out-of-range numbers such as "2" and non-numbers such as "on" both land here. This
        // command takes digits only, unlike the ON/OFF parsing in the OSNAPCOORD and OSNAPHATCH
        // commands.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("OSNAPNODELEGACY: node osnap legacy phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnapnodelegacyCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OSNAPNODELEGACY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A plain report can modify settings: a stored 4 is replaced with 0 before the status line
        // is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on each successful record, including when the same value is entered again.
        ctx.Settings.OsnapnodelegacyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunOsnapnodelegacy(CommandContext ctx)
    {
        // Records whatever value currently resolves: a valid 1 stays 1 and an invalid stored value
        // becomes 0, with LastRun set and a redraw.
        return RunOsnapnodelegacy(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunOsnapnodelegacy(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("OSNAPNODELEGACY: node osnap legacy phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OsnapnodelegacyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.OsnapnodelegacyCount))
        {
            settings.OsnapnodelegacyCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.OsnapnodelegacyCount) ? settings.OsnapnodelegacyCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // The current culture is tried only after the invariant parse fails. Both accept just an
        // optional sign and surrounding white space, so "1.0" is refused.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // On false, count may still hold the parsed out-of-range number, for example "2" gives
        // count=2, so only the return value says whether count is usable.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // lastRun is written as lowercase text, and count always comes from ResolveCount, so it is
        // 0 or 1 even when storage holds something else.
        return $"OSNAPNODELEGACY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OsnapnodelegacyLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"OSNAPNODELEGACY = {ResolveCount(settings)}.";
    }
}
