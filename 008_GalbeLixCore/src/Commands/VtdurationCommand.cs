/*
 * Keeps a view-transition duration in milliseconds in DraftingSettings.VtdurationCount. Any
 * integer of 1 or more is valid, and 750 is the fallback. Start prompts with the resolved value,
 * OnText parses typed text and stores it through Finish, and Enter only reports. RunVtduration
 * gives callers that already hold a number the same store-and-finish path. Finish repairs an
 * invalid stored value, sets the last-run flag, prints the result with its ms unit and redraws.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class VtdurationCommand : CadCommandBase
{
    public override string Name => "VTDURATION";

    public const int DefaultCount = 750;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"VTDURATION view transition duration ms <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        // Rejected input, such as "0", "-5" or "abc", leaves the duration unchanged and returns
        // Continue after the hint.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg("VTDURATION: thời lượng chuyển view phải là số nguyên ≥ 1 (ms).");
            return CommandResult.Continue;
        }

        ctx.Settings.VtdurationCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VTDURATION: đã hủy.");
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
        ctx.Settings.VtdurationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVtduration(CommandContext ctx) =>
        RunVtduration(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunVtduration(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("VTDURATION: thời lượng chuyển view phải là số nguyên ≥ 1 (ms).");
            return CommandResult.Continue;
        }

        ctx.Settings.VtdurationCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VtdurationCount))
            settings.VtdurationCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VtdurationCount))
            return DefaultCount;
        return settings.VtdurationCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // A value beyond int's range, such as "99999999999", fails both parses and returns false.
        // "2500" parses under the invariant culture and passes the range check.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// There is no upper bound, so int.MaxValue is accepted as a duration.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VTDURATION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VtdurationLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VTDURATION = {ResolveCount(settings)} ms.";
}
