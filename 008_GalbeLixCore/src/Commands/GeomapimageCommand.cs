/*
 * Keeps the integer setting GeomapimageCount within 0..1 in the drafting settings. OnText checks
 * typed input with TryParseCount, stores it and calls Finish. Finish repairs any out-of-range
 * value, sets GeomapimageLastRun, prints the result and redraws. Enter or a blank line reaches
 * ReportCurrent, which normalizes and prints without setting LastRun.
 */
namespace GalbeLix.Core.Commands;

using System;
using System.Globalization;

using GalbeLix.Core.Drafting;

/// <summary>
/// GEOMAPIMAGE — configuration command for geomap image display (<c>0</c>–<c>1</c>).
/// Persists to <see cref="DraftingSettings.GeomapimageCount"/> per L3.70 (GEOMAPIMAGE).
/// Never mutates documents or affects export (editor only).
/// </summary>
public sealed class GeomapimageCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GEOMAPIMAGE";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows ResolveCount's view: a stored 7 appears as 0 but is not written back
        // here.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"GEOMAPIMAGE (ảnh geomap 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is turned into empty, so null and whitespace-only text both behave like Enter.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // On rejection the command stays active and settings are not modified.
        if (!TryParseCount(raw, out var count))
        {
            ctx.Msg("GEOMAPIMAGE: ảnh geomap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The parsed value is already in range, so EnsureDefaults in Finish keeps it as typed.
        ctx.Settings.GeomapimageCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMAPIMAGE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ------------------------------------------------------------------
    // Shared execution helpers (used by tests + command line dispatch)
    // ------------------------------------------------------------------

    /// <summary>Reports the current <see cref="DraftingSettings.GeomapimageCount"/>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records the current geomapimage value and marks last-run success.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // This is the only place LastRun becomes true; reporting and rejected input leave it
        // unchanged.
        ctx.Settings.GeomapimageLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Runs GEOMAPIMAGE from a command-line either an explicit count (0 or 1) or
    /// a plain Enter / empty string to report the current value.
    /// </summary>
    public static CommandResult RunGeomapimage(CommandContext ctx)
        => RunGeomapimage(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Called with ResolveCount's value by the parameterless overload, which therefore re-records
    /// the current or defaulted value and marks LastRun.
    /// </summary>
    public static CommandResult RunGeomapimage(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMAPIMAGE: ảnh geomap phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomapimageCount = count;
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Settings helpers
    // ------------------------------------------------------------------

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Values outside 0..1, such as -3 or 2, are reset to 0; valid values are untouched.
        if (!IsValidCount(settings.GeomapimageCount))
            settings.GeomapimageCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.GeomapimageCount) ? settings.GeomapimageCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // The invariant culture comes first and the current culture second. Integer style allows
        // whitespace and a sign, so " +1 " is accepted and "0.5" is not.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // "5" parses but fails here, leaving count at 5 with a false result, so count is
        // meaningful only on true.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMAPIMAGE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomapimageLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMAPIMAGE = {ResolveCount(settings)}.";
}
