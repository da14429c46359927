/*
 * Reads and sets ScreenboxesCount, an integer from 0 to 100, and sets ScreenboxesLastRun when a
 * value is written. Typed text passes through TryParseCount, and scripted counts pass through
 * IsValidCount. Both then reach Finish, which re-checks the stored value, sets the flag, prints
 * the recorded value and redraws. ResolveCount returns 0 for any stored out-of-range value without
 * writing it, so display and Run-from-script always see a count in range.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Option list <c>screenboxes</c> (0-100).
///
/// Prompt form: <c>SCREENBOXES (ô màn hình 0-100) &lt;N&gt;:</c> — ENTER keeps;
/// type integer 0..100 then ENTER.
///
/// Bare ENTER reports without changing. Scripted `screenboxes N` sets count only and completes.
/// </summary>
public sealed class ScreenboxesCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "SCREENBOXES";

    public override void Start(CommandContext ctx)
    {
        // This reads the value and never writes it, so opening the command leaves settings as they
        // were, even when the stored value is out of range.
        var count = ResolveCount(ctx.Settings);
        // ASCII body: transcript previews / console shells must not mojibake the prompt.
        Prompt = $"{Name} (o man hinh 0-100) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank or whitespace text takes the same path as bare ENTER and completes without
        // writing.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("SCREENBOXES: o man hinh phải là số nguyên từ 0 đến 100.");
            // A rejected entry such as "250" or "abc" leaves the prompt open for another try.
            return CommandResult.Continue;
        }

        // Here count is already known to be in 0..100.
        ctx.Settings.ScreenboxesCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SCREENBOXES: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>ENTER alone — report without changing the stored value.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored value outside 0..100 is replaced with 0 before the status is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Only the write paths set this, so ReportCurrent alone never turns lastRun to true.
        ctx.Settings.ScreenboxesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Scripted label <c>screenboxes</c> with the current count.</summary>
    public static CommandResult RunScreenboxes(CommandContext ctx) =>
        RunScreenboxes(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Scripted <c>screenboxes N</c> — sets integer 0..100 and completes (count-only).
    /// </summary>
    public static CommandResult RunScreenboxes(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("SCREENBOXES: o man hinh phải là số nguyên từ 0 đến 100.");
            return CommandResult.Continue;
        }

        ctx.Settings.ScreenboxesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // For example, a stored 101 or -1 becomes 0, while 100 is kept.
        if (!IsValidCount(settings.ScreenboxesCount))
            settings.ScreenboxesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ScreenboxesCount))
            return DefaultCount;
        return settings.ScreenboxesCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant parsing comes first, and the current culture is only a fallback. An
        // overflowing value such as "99999999999" fails both.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 100 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var run = settings.ScreenboxesLastRun ? "true" : "false";
        return $"SCREENBOXES hiện tại: count={count}, lastRun={run}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"SCREENBOXES = {count}.";
    }
}
