/*
 * Reads and sets the DiastatCount drafting setting, an integer from 0 to 1 with default 0, and
 * sets DiastatLastRun once a value is committed. Typed input and the static RunDiastat overloads
 * follow the same path: validate with IsValidCount, write the count, then call Finish. Finish
 * repairs an out-of-range value, sets the flag, reports and redraws. ResolveCount reads the
 * setting without changing it, while EnsureDefaults writes the default back into the settings.
 */
using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Sets <see cref="DraftingSettings.DiastatCount"/> (0-1; default 0).
/// </summary>
public sealed class DiastatCommand : CadCommandBase
{
    public const int DefaultCount = 0;

    public const int MinCount = 0;

    public const int MaxCount = 1;

    public override string Name => "DIASTAT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DIASTAT (trạng thái hộp thoại {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports the current state; it does not set the last-run flag.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        // A blank or null line is handled exactly like Enter.
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        // A parse or range failure keeps the command open so the user can type again.
        if (!TryParseCount(line, out var count))
        {
            ctx.Msg($"DIASTAT: trạng thái hộp thoại phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DiastatCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIASTAT: đã hủy.");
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
        ctx.Settings.DiastatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Commits the resolved current value again; e.g. a stored 4 resolves to 0, so 0 is written and
    /// the flag is set.
    /// </summary>
    public static CommandResult RunDiastat(CommandContext ctx) =>
        RunDiastat(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDiastat(int count, CommandContext ctx)
    {
        // An out-of-range count returns Continue, not Completed, so callers can tell that nothing
        // was stored.
        if (!IsValidCount(count))
        {
            ctx.Msg($"DIASTAT: trạng thái hộp thoại phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DiastatCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only an out-of-range value is overwritten, with 0; a valid 1 is kept.
        if (!IsValidCount(settings.DiastatCount))
            settings.DiastatCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.DiastatCount) ? settings.DiastatCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture first, then the current culture; the number must also be in range, so
        // '-1' parses but the method returns false.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Shows the resolved count, so an invalid stored value is reported as count=0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DIASTAT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DiastatLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DIASTAT = {ResolveCount(settings)}.";
}
