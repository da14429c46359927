/*
 * Stores the PEDIT accept setting, 0 or 1 with a default of 0, in ctx.Settings.PeditacceptCount.
 * Typed input goes through TryParseCount, and programmatic calls go through RunPeditaccept(int)
 * with IsValidCount. After a value is stored, Finish sets PeditacceptLastRun, prints the value and
 * redraws. ResolveCount reads with a fallback to 0 for out-of-range values, and ReportCurrent and
 * Finish write that fallback back through EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PEDIT accept prompt (0/1).</summary>
public sealed class PeditacceptCommand : CadCommandBase
{
    /// <summary>
    /// The default is off: an invalid stored value such as 4 reads as 0 and is rewritten as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "PEDITACCEPT";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"PEDITACCEPT (chấp nhận PEDIT 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Empty or null input reports the current value and completes without stamping the
        // last-run flag.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("PEDITACCEPT: chấp nhận PEDIT phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Reached only when TryParseCount returned true, so the stored value is always 0 or 1.
        ctx.Settings.PeditacceptCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PEDITACCEPT: đã hủy.");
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
        ctx.Settings.PeditacceptLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the current resolved value again. ResolveCount returns only 0 or 1, so this path
    /// always completes and stamps the flag.
    /// </summary>
    public static CommandResult RunPeditaccept(CommandContext ctx) =>
        RunPeditaccept(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunPeditaccept(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("PEDITACCEPT: chấp nhận PEDIT phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PeditacceptCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Called by ReportCurrent and Finish, so merely reporting can repair an invalid stored value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PeditacceptCount))
            settings.PeditacceptCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.PeditacceptCount))
            return DefaultCount;

        return settings.PeditacceptCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // Starts at the default, 0. A successful parse replaces it, and an out-of-range parse such
        // as "2" leaves count at 2 with a false result.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// The bounds are inclusive: 0 and 1 pass and every other value fails.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PEDITACCEPT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.PeditacceptLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PEDITACCEPT = {ResolveCount(settings)}.";
}
