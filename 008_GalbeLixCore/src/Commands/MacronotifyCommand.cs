/*
 * Lets the user view or set one integer switch stored in DraftingSettings.MacronotifyCount, which
 * only accepts 0 or 1. Start shows the prompt and status. Typed text goes through TryParseCount,
 * and then Finish stores the value, sets MacronotifyLastRun, reports and redraws. Enter or blank
 * text only reports the value. A stored value outside the range is read as DefaultCount by
 * ResolveCount and overwritten with it by EnsureDefaults.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// MACRONOTIFY - toggle the registered system-variable setting `macronotify
/// <0 to 1>`. Enter alone reports the current value.
/// </summary>
public sealed class MacronotifyCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value falls outside MinCount..MaxCount; here it is 1, so a stored 7
    /// resolves and displays as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "MACRONOTIFY";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount is used instead of the raw setting, so an invalid stored value shows as the
        // default in the prompt without being written back.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"MACRONOTIFY (macronotify 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // Rejected input returns Continue, so the command stays active for a retype and settings
        // are left untouched.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("MACRONOTIFY: macronotify phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MacronotifyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MACRONOTIFY: đã hủy.");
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
        // Set on every successful store, even when the value did not change.
        ctx.Settings.MacronotifyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current effective value: a stored 3 resolves to 1, which is then written,
    /// marked as run and reported.
    /// </summary>
    public static CommandResult RunMacronotify(CommandContext ctx)
        => RunMacronotify(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMacronotify(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MACRONOTIFY: macronotify phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MacronotifyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MacronotifyCount))
            settings.MacronotifyCount = DefaultCount;
    }

    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
        => IsValidCount(settings.MacronotifyCount) ? settings.MacronotifyCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first and current culture second. NumberStyles.Integer allows
        // surrounding spaces and a leading sign, so "+1" gives 1. "2" parses but fails the range
        // check, and "1.5" fails both parses.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MACRONOTIFY hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.MacronotifyLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MACRONOTIFY = {ResolveCount(settings)}.";
}
