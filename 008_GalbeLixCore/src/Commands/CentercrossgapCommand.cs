/*
 * Reads and stores the integer CentercrossgapCount setting, kept within 0 to 100 with 0 as the
 * fallback. Start prompts with the resolved current value, and Enter or empty text only reports
 * it. Typed text is parsed and, if valid, stored and passed to Finish, which marks
 * CentercrossgapLastRun, echoes the value and redraws. Invalid input returns Continue, so the
 * prompt stays open for another try. The static Run overloads offer the same store-and-finish path
 * without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTERCROSSGAP / CENTERCROSSGAP — khoảng hở crossing tại tâm.</summary>
public sealed class CentercrossgapCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CENTERCROSSGAP";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CENTERCROSSGAP (center cross gap 0-100) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the current value instead of failing.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("CENTERCROSSGAP: center cross gap phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentercrossgapCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERCROSSGAP: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Writes the default 0 back into the settings only when the stored count is out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CentercrossgapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCentercrossgap(CommandContext ctx)
    {
        // Re-applies the current resolved value, which still sets the last-run flag and redraws.
        return RunCentercrossgap(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunCentercrossgap(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CENTERCROSSGAP: center cross gap phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.CentercrossgapCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CentercrossgapCount))
            settings.CentercrossgapCount = DefaultCount;
    }

    /// <summary>
    /// Unlike EnsureDefaults, this does not write to the settings: a stored 250 reads as 0 here but
    /// stays stored.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CentercrossgapCount))
            return DefaultCount;

        return settings.CentercrossgapCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // The invariant culture is tried first, then the current one. Example: " 42 " trims to 42
        // and passes, while "101" parses but fails the range check, returning false with count
        // left at 101.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERCROSSGAP hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CentercrossgapLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERCROSSGAP = {ResolveCount(settings)}.";
}
