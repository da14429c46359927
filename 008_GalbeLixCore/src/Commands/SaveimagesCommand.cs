/*
 * Stores the SAVEIMAGES flag as an integer count in DraftingSettings.SaveimagesCount, limited to
 * the range MinCount..MaxCount (0..1). Typed text goes through TryParseCount and, if valid, is
 * written and confirmed by Finish, which also sets SaveimagesLastRun and redraws. Blank input or
 * Enter only reports. Out-of-range stored values are read as DefaultCount by ResolveCount and
 * overwritten with it by EnsureDefaults, so reports and prompts never show a value outside the
 * range.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SAVEIMAGES system variable: <c>0</c> (off) or <c>1</c> (on).
/// Range enforced: integer 0-1.
/// </summary>
public sealed class SaveimagesCommand : CadCommandBase
{
    public override string Name => "SAVEIMAGES";

    /// <summary>
    /// Used whenever the stored count falls outside 0..1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int defaultCount = ResolveCount(ctx.Settings);
        this.Prompt = $"SAVEIMAGES (luu anh preview 0-1) <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(t))
            return this.OnEnter(ctx);

        // For example, "2" parses as an integer but fails the range check, so the command
        // reprompts without touching settings.
        if (!TryParseCount(t, out int newCount))
        {
            ctx.Msg("SAVEIMAGES: luu anh preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Only a value already checked by TryParseCount reaches here, so EnsureDefaults inside
        // Finish leaves it as it is.
        ctx.Settings.SaveimagesCount = newCount;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SAVEIMAGES: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Unlike the path commands, this can write: a stored 5 is reset to DefaultCount 1 before
        // being reported.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.SaveimagesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved count. A valid stored value is written back unchanged and an invalid
    /// one becomes 1; either way, LastRun is set.
    /// </summary>
    public static CommandResult RunSaveimages(CommandContext ctx)
        => RunSaveimages(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSaveimages(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SAVEIMAGES: luu anh preview phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.SaveimagesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SaveimagesCount))
            settings.SaveimagesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SaveimagesCount))
            return DefaultCount;

        return settings.SaveimagesCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Integer parse (InvariantCulture then CurrentCulture), then range check
        // against the 0..1 band.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // A successful parse of an out-of-range number still returns false, with count holding the
        // parsed value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"SAVEIMAGES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SaveimagesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"SAVEIMAGES = {ResolveCount(settings)}.";
}
