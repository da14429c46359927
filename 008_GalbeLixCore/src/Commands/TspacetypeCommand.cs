/*
 * Implements TSPACETYPE, which stores an integer line-spacing type limited to 1 or 2 in the
 * drafting settings and flags that the command has run. Parsed text, or a value passed to
 * RunTspacetype, is range-checked, stored and passed to Finish, which repairs an out-of-range
 * value, sets the flag, prints and redraws. Enter or blank text only reports, after EnsureDefaults
 * has replaced an out-of-range stored value with 1.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>TSPACETYPE — ghi số kiểu khoảng dòng (int 1..2) của multiline text + báo lastRun.</summary>
public sealed class TspacetypeCommand : CadCommandBase
{
    /// <summary>
    /// Every read goes through ResolveCount, so a stored value outside 1..2 reads as this default.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 1;
    public const int MaxCount = 2;

    public override string Name => "TSPACETYPE";

    public override void Start(CommandContext ctx)
    {
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"TSPACETYPE (kiểu khoảng dòng 1-2) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("TSPACETYPE: kiểu khoảng dòng phải là số nguyên từ 1 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TspacetypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TSPACETYPE: đã hủy.");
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
        ctx.Settings.TspacetypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so a stored 0 is written as 1, and lastRun is set.
    /// </summary>
    public static CommandResult RunTspacetype(CommandContext ctx)
        => RunTspacetype(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTspacetype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TSPACETYPE: kiểu khoảng dòng phải là số nguyên từ 1 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.TspacetypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TspacetypeCount))
            settings.TspacetypeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.TspacetypeCount) ? settings.TspacetypeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Integer style allows a sign but no decimal point, so "1.0" fails; "3" parses but fails
        // the range check and gets the same message as non-numeric text.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// The check is inclusive on both ends: 1 and 2 pass, 0 and 3 fail.
    /// </summary>
    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TSPACETYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TspacetypeLastRun ? "true" : "false")}";

    /// <summary>
    /// Shows the resolved type, which after Finish equals the stored one.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"TSPACETYPE = {ResolveCount(settings)}.";
}
