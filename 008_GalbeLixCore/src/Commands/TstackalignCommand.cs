/*
 * Implements TSTACKALIGN, which stores an integer stacked-text alignment from 0 to 2 in the
 * drafting settings and flags that the command has run. OnText and RunTstackalign range-check a
 * value, store it and call Finish, which repairs an out-of-range value, sets the flag, prints and
 * redraws. Enter or blank text only reports. ResolveCount supplies the default 1 for display
 * whenever the stored value is outside 0..2.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>TSTACKALIGN — ghi kiểu căn chồng chữ số nguyên (0/1/2) + báo lastRun.</summary>
public sealed class TstackalignCommand : CadCommandBase
{
    /// <summary>
    /// Because 0 is inside the range, a stored 0 is kept rather than replaced by this default of 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "TSTACKALIGN";

    public override void Start(CommandContext ctx)
    {
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"TSTACKALIGN (căn chồng chữ 0-2) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        // A failed parse keeps the prompt open so another value can be typed.
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TSTACKALIGN: căn chồng chữ phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TstackalignCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TSTACKALIGN: đã hủy.");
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
        ctx.Settings.TstackalignLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value; a stored 5 is written as 1, and lastRun is set.
    /// </summary>
    public static CommandResult RunTstackalign(CommandContext ctx)
        => RunTstackalign(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTstackalign(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TSTACKALIGN: căn chồng chữ phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TstackalignCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Writes the default back, unlike ResolveCount, which only substitutes it on read.
        if (!IsValidCount(settings.TstackalignCount))
            settings.TstackalignCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.TstackalignCount) ? settings.TstackalignCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Integer parsing rejects "1.5" and values beyond the int range; "3" parses but fails the
        // 0..2 check.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TSTACKALIGN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TstackalignLastRun ? "true" : "false")}";

    /// <summary>
    /// Prints the resolved alignment, which after Finish equals the stored one.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"TSTACKALIGN = {ResolveCount(settings)}.";
}
