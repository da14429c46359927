/*
 * Reads and stores one integer setting limited to 0–1, taken either from typed text or from the
 * static RunDrawingstatusbar entry points. An out-of-range stored value is never shown as it is:
 * ResolveCount substitutes the default of 1 when reading, and EnsureDefaults writes that default
 * back before reporting or finishing. A successful set marks the last-run flag, prints the
 * recorded value and requests a redraw.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DRAWINGSTATUSBAR — Persist AutoCAD-style drawing status bar count (0–1).
/// Stored on <see cref="DraftingSettings.DrawingstatusbarCount"/>.
/// </summary>
public sealed class DrawingstatusbarCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DRAWINGSTATUSBAR";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an invalid stored number appears there as 1.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"DRAWINGSTATUSBAR (drawing status bar 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Unparsable or out-of-range input returns Continue, which keeps the command open for
        // another try.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"DRAWINGSTATUSBAR: drawing status bar phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DrawingstatusbarCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DRAWINGSTATUSBAR: đã hủy.");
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
        ctx.Settings.DrawingstatusbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The no-argument form stores the current resolved value again and finishes, which also sets
    /// the last-run flag and repairs an invalid stored number to 1.
    /// </summary>
    public static CommandResult RunDrawingstatusbar(CommandContext ctx)
        => RunDrawingstatusbar(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDrawingstatusbar(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"DRAWINGSTATUSBAR: drawing status bar phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.DrawingstatusbarCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This repairs the stored value in place, whereas ResolveCount only hides a bad value
        // without writing it back.
        if (!IsValidCount(settings.DrawingstatusbarCount))
            settings.DrawingstatusbarCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DrawingstatusbarCount))
            return DefaultCount;
        return settings.DrawingstatusbarCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried before current culture; for example '1' and '+1' are
        // accepted, '2' parses but fails the range check, and 'abc' fails both parses.
        var ok = int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            || int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        if (!ok)
            return false;

        return IsValidCount(count);
    }

    /// <summary>Kiểm tra giá trị 0-1.</summary>
    public static bool IsValidCount(int count)
        => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        // lastRun remains false until Finish has run at least once.
        var last = settings.DrawingstatusbarLastRun ? "true" : "false";
        return $"DRAWINGSTATUSBAR hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"DRAWINGSTATUSBAR = {count}.";
    }
}
