/*
 * Keeps the integer setting GeomapmodeCount within 0..3 (default 0) in the drafting settings.
 * Input from OnText or the static Run overloads is range-checked, stored and passed to Finish.
 * Finish repairs any out-of-range stored value, sets GeomapmodeLastRun, prints the value and
 * requests a redraw. Enter or blank text goes to ReportCurrent, which normalizes and prints only.
 */
namespace GalbeLix.Core.Commands;

using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

/// <summary>
/// GEOMAPMODE — configuration command for geomap mode 0–3 (default 0).
/// Persists to <see cref="DraftingSettings.GeomapmodeCount"/> per L3.70 (GEOMAPMODE).
/// Never mutates documents or affects export (editor only).
/// </summary>
public sealed class GeomapmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "GEOMAPMODE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not write, so a stored 9 is displayed as 0 while remaining in
        // settings.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GEOMAPMODE (chế độ geomap 0-3) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Mapping null to empty makes null and whitespace-only text follow the Enter path.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // Invalid text keeps the command running with settings unchanged.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("GEOMAPMODE: chế độ geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        // The value has passed TryParseCount's range check, so Finish stores it unchanged.
        ctx.Settings.GeomapmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMAPMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ------------------------------------------------------------------
    // Shared execution helpers (used by tests + command line dispatch)
    // ------------------------------------------------------------------

    /// <summary>Reports the current <see cref="DraftingSettings.GeomapmodeCount"/>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records the current geomapmode value and marks last-run success.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only after a successful store; ReportCurrent never sets it.
        ctx.Settings.GeomapmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs GEOMAPMODE from a command-line either an explicit count (0–3) or
    /// a plain Enter / empty string to report the current value.
    /// </summary>
    public static CommandResult RunGeomapmode(CommandContext ctx)
        => RunGeomapmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The parameterless overload feeds ResolveCount's value in here, so it writes back the current
    /// or default value and marks LastRun.
    /// </summary>
    public static CommandResult RunGeomapmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMAPMODE: chế độ geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomapmodeCount = count;
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Settings helpers
    // ------------------------------------------------------------------

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Anything outside 0..3, such as -1 or 4, is replaced with 0.
        if (!IsValidCount(settings.GeomapmodeCount))
            settings.GeomapmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GeomapmodeCount) ? settings.GeomapmodeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // Parsing tries the invariant culture, then the current culture. Integer style accepts
        // whitespace and a sign but no decimal point, so "2" and "+3" pass and "2.0" fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // "4" parses but is rejected here with count left at 4, so count should be ignored when
        // the result is false.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 3 are accepted.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMAPMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomapmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMAPMODE = {ResolveCount(settings)}.";
}
