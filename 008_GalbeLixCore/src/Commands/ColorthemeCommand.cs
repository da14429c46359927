/*
 * Implements the COLORTHEME command, which stores a count limited to 0 or 1 in the drafting
 * settings and marks that the command has run. Typed text is trimmed and parsed by TryParseCount,
 * and an in-range value is saved before Finish records the run, reports it and redraws. Blank
 * input only reports the current state. RunColortheme takes the same path without typed text.
 * ResolveCount shows DefaultCount in place of an out-of-range stored value, and EnsureDefaults
 * writes that default back into the settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>COLORTHEME — set the color-theme count (0 or 1).</summary>
public sealed class ColorthemeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "COLORTHEME";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The bracketed default is the resolved count, so an out-of-range stored value appears as
        // 1.
        Prompt = $"COLORTHEME (colortheme 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // A bad entry returns Continue, which leaves the prompt active for another try; for
        // example "5" parses as an integer but fails the range check.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("COLORTHEME: colortheme phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ColorthemeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("COLORTHEME: đã hủy.");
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
        // LastRun is set on each successful set, and FormatStatus reports it.
        ctx.Settings.ColorthemeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplies the resolved count, using DefaultCount when the stored value is out of range.
    /// </summary>
    public static CommandResult RunColortheme(CommandContext ctx) => RunColortheme(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunColortheme(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("COLORTHEME: colortheme phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ColorthemeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ColorthemeCount))
            settings.ColorthemeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ColorthemeCount) ? settings.ColorthemeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // The invariant culture is tried first, and the current culture only if that fails; if
        // both fail, count stays 0 and false is returned.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
                return false;

        // A number that parses but lies outside 0 to 1 returns false while count still holds the
        // parsed value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"COLORTHEME hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ColorthemeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"COLORTHEME = {ResolveCount(settings)}.";
}
