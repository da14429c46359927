/*
 * Records a 0–1 value in DraftingSettings.OpenpartialCount from the command line and sets
 * OpenpartialLastRun once a value is recorded. Start shows the resolved value in the prompt. Typed
 * text goes through TryParseCount, is stored, and then Finish sets the marker, echoes the value
 * and redraws. A blank Enter only reports, through ReportCurrent. The static RunOpenpartial
 * overloads take the same store-and-finish path without prompting. All reads go through
 * ResolveCount, so an out-of-range stored value shows as 0 until EnsureDefaults writes 0 back.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

public sealed class OpenpartialCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "OPENPARTIAL";

    public override void Start(CommandContext ctx)
    {
        // Start only reads, through ResolveCount, and never writes, so a stored 5 appears as <0>
        // in the prompt but stays 5 in settings.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"OPENPARTIAL (mo mot phan {MinCount}-{MaxCount}) <{current}>:";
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

        // A non-number and an out-of-range number both fail here, so "abc" and "2" get the same
        // message and the command keeps waiting for input.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("OPENPARTIAL: mo mot phan phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OpenpartialCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OPENPARTIAL: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike Start, reporting repairs storage: an invalid stored value is overwritten with 0
        // before the status line is built.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.OpenpartialLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunOpenpartial(CommandContext ctx)
    {
        // Re-records the current value. A valid stored 1 stays 1 and an invalid stored value
        // becomes 0; either way LastRun is set and the view is redrawn.
        return RunOpenpartial(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunOpenpartial(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("OPENPARTIAL: mo mot phan phải là số nguyên từ " + MinCount + " đến " + MaxCount + ".");
            return CommandResult.Continue;
        }

        ctx.Settings.OpenpartialCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.OpenpartialCount))
        {
            settings.OpenpartialCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.OpenpartialCount) ? settings.OpenpartialCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Invariant culture is tried first, and the current culture gives a second chance where
        // sign symbols differ. NumberStyles.Integer allows only a sign and surrounding white
        // space, so "1.0" fails both attempts.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A number that parses but is out of range returns false and leaves count at that number,
        // for example "3" gives count=3. A failed parse leaves count at 0.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"OPENPARTIAL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.OpenpartialLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"OPENPARTIAL = {ResolveCount(settings)}.";
    }
}
