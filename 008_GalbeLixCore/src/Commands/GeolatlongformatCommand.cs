/*
 * Keeps one integer setting, GeolatlongformatCount, within 0..1 in the editor's drafting settings.
 * Typed input reaches OnText, is checked by TryParseCount and written to settings. Finish then
 * repairs any out-of-range value through EnsureDefaults, sets GeolatlongformatLastRun, prints the
 * recorded value and requests a redraw. Enter or a blank line goes to ReportCurrent instead, which
 * only normalizes and prints. The static Run overloads follow the same write-then-Finish path
 * without the prompt loop.
 */
namespace GalbeLix.Core.Commands;

using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

/// <summary>
/// GEOLATLONGFORMAT — configuration command for latitude/longitude geographic
/// coordinate display format (<c>0</c>–<c>1</c>).
/// Persists to <see cref="DraftingSettings.GeolatlongformatCount"/> per L3.70 (GEOLATLONGFORMAT).
/// Never mutates documents or affects export (editor only).
/// </summary>
public sealed class GeolatlongformatCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GEOLATLONGFORMAT";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so a stored out-of-range value such as 5 shows as 0 in the
        // prompt but stays in settings until EnsureDefaults runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GEOLATLONGFORMAT (định dạng lat/long 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes empty here, so a null or whitespace-only line is handled exactly like
        // Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // A rejected value returns Continue so the user can retype, and settings are left
        // untouched.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("GEOLATLONGFORMAT: định dạng lat/long phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already limited count to 0..1, so the EnsureDefaults call inside
        // Finish leaves it unchanged.
        ctx.Settings.GeolatlongformatCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOLATLONGFORMAT: đã hủy.");
        base.OnCancel(ctx);
    }

    // ------------------------------------------------------------------
    // Shared execution helpers (used by tests + command line dispatch)
    // ------------------------------------------------------------------

    /// <summary>Reports the current <see cref="DraftingSettings.GeolatlongformatCount"/>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records the current geolatlongformat value and marks last-run success.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on this success path; ReportCurrent and rejected input never change
        // it.
        ctx.Settings.GeolatlongformatLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs GEOLATLONGFORMAT from a command-line either an explicit count (0 or 1) or
    /// a plain Enter / empty string to report the current value.
    /// </summary>
    public static CommandResult RunGeolatlongformat(CommandContext ctx)
        => RunGeolatlongformat(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The parameterless overload passes ResolveCount's value here, so it writes back the current
    /// or defaulted value and still sets LastRun through Finish.
    /// </summary>
    public static CommandResult RunGeolatlongformat(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOLATLONGFORMAT: định dạng lat/long phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeolatlongformatCount = count;
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Settings helpers
    // ------------------------------------------------------------------

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only values outside 0..1 are replaced, so -1 or 2 become 0 while 0 and 1 stay as they
        // are.
        if (!IsValidCount(settings.GeolatlongformatCount))
            settings.GeolatlongformatCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GeolatlongformatCount) ? settings.GeolatlongformatCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. NumberStyles.Integer allows
        // surrounding whitespace and a leading sign, so "+1" gives 1, while "1.0" fails both
        // attempts.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // The range check comes after parsing, so "2" parses but returns false with count left at
        // 2; callers must ignore count whenever the result is false.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"GEOLATLONGFORMAT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeolatlongformatLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOLATLONGFORMAT = {ResolveCount(settings)}.";
}
