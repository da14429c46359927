/*
 * Reads and sets the 0/1 switch DraftingSettings.MacrotraceCount. Start prompts with the effective
 * value. OnText validates input with TryParseCount and hands a good value to Finish, which
 * normalizes the setting, sets MacrotraceLastRun, reports and redraws. Enter or empty text goes to
 * ReportCurrent, which repairs an out-of-range stored value to DefaultCount before printing it.
 * RunMacrotrace lets other code apply a value without going through the prompt.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// MACROTRACE - toggle the registered system-variable setting `macrotrace
/// <0 to 1>`. Enter alone reports the current value.
/// </summary>
public sealed class MacrotraceCommand : CadCommandBase
{
    /// <summary>
    /// The default is 0 here, so an invalid stored value such as -4 is treated as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "MACROTRACE";

    public override void Start(CommandContext ctx)
    {
        int cur = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value; the stored setting is not repaired at this point,
        // only when reporting or finishing.
        Prompt = $"MACROTRACE (theo dõi macro 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // A parse or range failure keeps the command running with Continue so the user can type
        // again.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("MACROTRACE: theo dõi macro phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MacrotraceCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MACROTRACE: đã hủy.");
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
        // Marks that the command has completed a set, whether or not the value changed.
        ctx.Settings.MacrotraceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no explicit value, the effective current value is stored again and reported, which also
    /// sets MacrotraceLastRun.
    /// </summary>
    public static CommandResult RunMacrotrace(CommandContext ctx)
        => RunMacrotrace(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMacrotrace(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MACROTRACE: theo dõi macro phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MacrotraceCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.MacrotraceCount))
            settings.MacrotraceCount = DefaultCount;
    }

    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
        => IsValidCount(settings.MacrotraceCount) ? settings.MacrotraceCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Both parses overwrite count, so when both fail it holds 0 but false is returned.
        // Invariant culture is tried before current culture. A parsed value such as 5 is still
        // rejected by IsValidCount.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Inclusive pattern: with MinCount 0 and MaxCount 1, only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MACROTRACE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.MacrotraceLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MACROTRACE = {ResolveCount(settings)}.";
}
