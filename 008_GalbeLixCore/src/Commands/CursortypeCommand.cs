/*
 * Views or sets the cursor type, where 0 means crosshair and 1 means pointer, defaulting to 0 in
 * the shared drafting settings. Text input is parsed and range-checked by TryParseCount. A valid
 * value is stored, and Finish normalises the settings, marks the command as run, reports and
 * redraws. Enter or blank input reports the state unchanged, and invalid input leaves the command
 * prompting again.
 */
namespace GalbeLix.Core.Commands;

public sealed class CursortypeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CURSORTYPE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount reads without writing, so the prompt shows 0 even when the stored value is
        // out of range, for example 3.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CURSORTYPE (kiểu con trỏ 0=crosshair, 1=pointer) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        if (!TryParseCount(line, out var count))
        {
            ctx.Msg("CURSORTYPE: kiểu con trỏ phải là số nguyên từ 0 đến 1 (0=crosshair, 1=pointer).");
            return CommandResult.Continue;
        }

        ctx.Settings.CursortypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CURSORTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Calls EnsureDefaults before reporting, so viewing the state can overwrite an invalid stored
    /// value with 0. It never sets the last-run flag.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CursortypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunCursortype(CommandContext ctx) =>
        RunCursortype(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Returns Continue rather than Cancelled on a bad value such as -1, matching what OnText does
    /// with unparsable text.
    /// </summary>
    public static CommandResult RunCursortype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CURSORTYPE: kiểu con trỏ phải là số nguyên từ 0 đến 1 (0=crosshair, 1=pointer).");
            return CommandResult.Continue;
        }

        ctx.Settings.CursortypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.CursortypeCount))
            settings.CursortypeCount = DefaultCount;
    }

    public static int ResolveCount(Drafting.DraftingSettings settings) =>
        IsValidCount(settings.CursortypeCount) ? settings.CursortypeCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // NumberStyles.Integer accepts a leading sign, so "+1" parses to 1. Invariant culture is
        // tried before the current one, and the result must still fall in 0–1.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"CURSORTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CursortypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"CURSORTYPE = {ResolveCount(settings)}.";
}
