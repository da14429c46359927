/*
 * Reads and sets ScreenboxCount, an integer setting limited to 0..1, and sets ScreenboxLastRun
 * once a value is written. Typed input arrives through OnText or OnEnter, and scripts call
 * RunScreenbox. Both write paths check the value with IsValidCount and then call Finish, which
 * repairs the stored value, sets the flag, echoes the result and redraws. Reads go through
 * ResolveCount, which never writes, so a stored out-of-range value shows as 0 until EnsureDefaults
 * replaces it.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Option list <c>screenbox</c> (0-1).
///
/// Prompt form: <c>SCREENBOX (hộp màn hình 0-1) &lt;N&gt;:</c> — ENTER keeps;
/// type integer 0..1 then ENTER.
/// </summary>
public sealed class ScreenboxCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "SCREENBOX";

    public override void Start(CommandContext ctx)
    {
        // The bracket shows the resolved value, so a stored value of 7 is shown as 0 and settings
        // are not changed.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (hộp màn hình 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Input that is only whitespace is treated as bare ENTER, so it reports the value instead
        // of being rejected.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("SCREENBOX: hộp màn hình phải là số nguyên từ 0 đến 1.");
            // Continue keeps the prompt open so the user can type again, and settings are left as
            // they were.
            return CommandResult.Continue;
        }

        // Only 0 or 1 reaches this line, because TryParseCount has already checked the range.
        ctx.Settings.ScreenboxCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SCREENBOX: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>ENTER alone — report without changing the stored value.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can still write: a stored out-of-range value is reset to 0 here, but
        // ScreenboxLastRun is not touched.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // This flag is set only on a successful write, so lastRun=true in the status means a value
        // has been recorded.
        ctx.Settings.ScreenboxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run from ScriptRunner: apply profile count (or clamp out-of-range).</summary>
    public static CommandResult RunScreenbox(CommandContext ctx) =>
        RunScreenbox(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Scripted <c>screenbox N</c> — sets count (0-1) and completes.
    /// </summary>
    public static CommandResult RunScreenbox(int count, CommandContext ctx)
    {
        // Uses the same range rule as typed input, so a bad count leaves settings unchanged and
        // the command stays open.
        if (!IsValidCount(count))
        {
            ctx.Msg("SCREENBOX: hộp màn hình phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ScreenboxCount = count;
        return Finish(ctx);
    }

    /// <summary>Seed <see cref="DraftingSettings.ScreenboxCount"/> when unset/out-of-range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ScreenboxCount))
            settings.ScreenboxCount = DefaultCount;
    }

    /// <summary>Current count, clamped into valid range for display and Run-from-script.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ScreenboxCount))
            return DefaultCount;
        return settings.ScreenboxCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // The invariant culture is tried first and the current culture only if that fails. Text
        // too large for int fails both, so the method returns false.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // A number that parses but is out of range, such as "2", still returns false, with count
        // holding 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var run = settings.ScreenboxLastRun ? "true" : "false";
        return $"SCREENBOX hiện tại: count={count}, lastRun={run}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"SCREENBOX = {count}.";
    }
}
