/*
 * Reads and sets ScreenmodeCount, an integer from 0 to 3, and sets ScreenmodeLastRun once a value
 * has been recorded. Typed input goes through TryParseCount and scripted input through
 * IsValidCount, and both valid paths end in Finish. Finish normalizes settings, sets the flag,
 * echoes the value and redraws. ResolveCount is used for display and for the parameterless script
 * call, and it maps any stored out-of-range value to 0 without writing.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Option list <c>screenmode</c> (0-3).
///
/// Prompt form: <c>SCREENMODE (chế độ màn hình 0-3) &lt;N&gt;:</c> — ENTER keeps;
/// type integer 0..3 then ENTER.
/// </summary>
public sealed class ScreenmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "SCREENMODE";

    public override void Start(CommandContext ctx)
    {
        // The bracket default comes from ResolveCount, so a stored 9 shows as <0> while settings
        // still hold 9.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (chế độ màn hình 0-3) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // After trimming, empty text is treated as ENTER, so a space-only reply reports instead of
        // showing the error.
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("SCREENMODE: chế độ màn hình phải là số nguyên từ 0 đến 3.");
            // Returning Continue leaves the command active, so the next reply is parsed again.
            return CommandResult.Continue;
        }

        // TryParseCount has already limited the value to 0..3.
        ctx.Settings.ScreenmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SCREENMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>ENTER alone — report without changing the stored value.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // This may write: an invalid stored mode is reset to 0. The run flag is left alone.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The flag is set only on a successful write, which tells a recorded value apart from a
        // mere report.
        ctx.Settings.ScreenmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Run from ScriptRunner: apply profile count (or clamp out-of-range).</summary>
    public static CommandResult RunScreenmode(CommandContext ctx) =>
        RunScreenmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Scripted <c>screenmode N</c> — sets count (0-3) and completes.
    /// </summary>
    public static CommandResult RunScreenmode(int count, CommandContext ctx)
    {
        // The same inclusive 0..3 check as typed input, so a scripted 4 leaves settings unchanged.
        if (!IsValidCount(count))
        {
            ctx.Msg("SCREENMODE: chế độ màn hình phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.ScreenmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>Seed <see cref="DraftingSettings.ScreenmodeCount"/> when unset/out-of-range.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A stored value such as -2 or 4 becomes 0, and values 0..3 are kept.
        if (!IsValidCount(settings.ScreenmodeCount))
            settings.ScreenmodeCount = DefaultCount;
    }

    /// <summary>Current count, clamped into valid range for display and Run-from-script.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ScreenmodeCount))
            return DefaultCount;
        return settings.ScreenmodeCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // The invariant culture is tried first and the current culture second. Text that overflows
        // int fails both.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // Parsing can succeed and still be rejected here, for example "5".
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var run = settings.ScreenmodeLastRun ? "true" : "false";
        return $"SCREENMODE hiện tại: count={count}, lastRun={run}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        return $"SCREENMODE = {count}.";
    }
}
