/*
 * Stores a map display mode name, one of Aerial, Road or Hybrid, in DraftingSettings.GeomapMode.
 * Typed text is turned into a canonical name by TryParseMode and written by SetGeomap. Finish then
 * normalizes the value through EnsureDefaults, sets GeomapLastRun, prints the recorded mode and
 * redraws. CanonicalMode maps a full name or single letter, in any case and with surrounding
 * spaces, to the three canonical spellings. IsValidMode, ResolveMode and EnsureDefaults all rely
 * on it, so a blank or unknown stored value reads as Aerial.
 */
namespace GalbeLix.Core.Commands;

using System;

using GalbeLix.Core.Drafting;

/// <summary>
/// GEOMAP — set drawing geomap (map provider) mode for geolocated drawings.
/// Persists to <see cref="DraftingSettings.GeomapMode"/> per L3.70 (GEOMAP).
/// Never mutates documents or affects export (editor only).
/// </summary>
public sealed class GeomapCommand : CadCommandBase
{
    public const string DefaultMode = "Aerial";
    public const string ModeAerial = "Aerial";
    public const string ModeRoad = "Road";
    public const string ModeHybrid = "Hybrid";

    public override string Name => "GEOMAP";

    public override void Start(CommandContext ctx)
    {
        // ResolveMode reads without writing, so a stored "road" shows as Road in the prompt and an
        // unknown value shows as Aerial.
        var current = ResolveMode(ctx.Settings);
        Prompt = "GEOMAP [A]erial / [R]oad / [H]ybrid <" + current + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // A null or blank line goes to ReportCurrent. That may rewrite the stored value into
        // canonical form, but it does not set GeomapLastRun.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);

        // Rejected text returns Continue so the prompt stays open, and settings are left
        // untouched.
        if (!TryParseMode(raw, out var mode))
        {
            ctx.Msg("GEOMAP: dùng Aerial, Road, Hybrid (hoặc A / R / H).");
            return CommandResult.Continue;
        }

        return SetGeomap(mode, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMAP: đã hủy.");
        base.OnCancel(ctx);
    }

    // ------------------------------------------------------------------
    // Shared execution helpers (used by tests + command line dispatch)
    // ------------------------------------------------------------------

    /// <summary>Reports the current <see cref="DraftingSettings.GeomapMode"/>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Records the current geomap mode and marks last-run success.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets the geomap mode to <paramref name="mode"/> (Aerial, Road, or Hybrid).
    /// </summary>
    public static CommandResult SetGeomap(string mode, CommandContext ctx)
    {
        if (!IsValidMode(mode))
        {
            ctx.Msg("GEOMAP: dùng Aerial, Road, Hybrid (hoặc A / R / H).");
            return CommandResult.Continue;
        }

        // IsValidMode has just confirmed that CanonicalMode returns non-null, which is what the
        // null-forgiving operator relies on; for example " hybrid " is stored as Hybrid.
        ctx.Settings.GeomapMode = CanonicalMode(mode)!;
        return Finish(ctx);
    }

    /// <summary>
    /// Runs GEOMAP from a command-line either a mode (Aerial, Road, Hybrid)
    /// or a plain Enter / empty string to report the current mode.
    /// </summary>
    public static CommandResult RunGeomap(CommandContext ctx)
        => RunGeomap(ResolveMode(ctx.Settings), ctx);

    /// <summary>
    /// The parameterless overload passes ResolveMode's value, so it writes back the current or
    /// default mode and sets GeomapLastRun through Finish. The body is the same as SetGeomap's.
    /// </summary>
    public static CommandResult RunGeomap(string mode, CommandContext ctx)
    {
        if (!IsValidMode(mode))
        {
            ctx.Msg("GEOMAP: dùng Aerial, Road, Hybrid (hoặc A / R / H).");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomapMode = CanonicalMode(mode)!;
        return Finish(ctx);
    }

    // ------------------------------------------------------------------
    // Settings helpers
    // ------------------------------------------------------------------

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Both branches write: a blank or unknown value becomes Aerial, and a valid one is
        // rewritten in canonical spelling, so "r" becomes Road.
        if (!IsValidMode(settings.GeomapMode))
            settings.GeomapMode = DefaultMode;
        else
            settings.GeomapMode = CanonicalMode(settings.GeomapMode)!;
    }

    public static string ResolveMode(DraftingSettings settings)
        => IsValidMode(settings.GeomapMode)
            ? CanonicalMode(settings.GeomapMode)!
            : DefaultMode;

    /// <summary>
    /// This accepts the same inputs as CanonicalMode; mode is the empty string whenever it returns
    /// false.
    /// </summary>
    public static bool TryParseMode(string input, out string mode)
    {
        mode = "";
        if (string.IsNullOrWhiteSpace(input)) return false;

        var trimmed = input.Trim();
        // OrdinalIgnoreCase already covers every casing, so each group matches its letter or full
        // name in any case.
        if (trimmed.Equals("A", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Aerial", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("AERIAL", StringComparison.OrdinalIgnoreCase))
        {
            mode = ModeAerial;
            return true;
        }

        if (trimmed.Equals("R", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(ModeRoad, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("ROAD", StringComparison.OrdinalIgnoreCase))
        {
            mode = ModeRoad;
            return true;
        }

        if (trimmed.Equals("H", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals(ModeHybrid, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("HYBRID", StringComparison.OrdinalIgnoreCase))
        {
            mode = ModeHybrid;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A mode is valid exactly when CanonicalMode recognises it; null, empty and whitespace fail
    /// early.
    /// </summary>
    public static bool IsValidMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return false;
        return CanonicalMode(mode) is not null;
    }

    public static string? CanonicalMode(string? mode)
    {
        if (string.IsNullOrWhiteSpace(mode)) return null;
        // Trimming lets " Road " match. The comparisons are ordinal and case-insensitive, so the
        // current culture has no effect on them.
        var trimmed = mode.Trim();

        if (trimmed.Equals(ModeAerial, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("A", StringComparison.OrdinalIgnoreCase))
            return ModeAerial;

        if (trimmed.Equals(ModeRoad, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("R", StringComparison.OrdinalIgnoreCase))
            return ModeRoad;

        if (trimmed.Equals(ModeHybrid, StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("H", StringComparison.OrdinalIgnoreCase))
            return ModeHybrid;

        return null;
    }

    /// <summary>
    /// This prints the resolved mode, not the raw stored text, so a stored "h" is shown as Hybrid.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => "GEOMAP hiện tại: mode=" + ResolveMode(settings) + ", lastRun=" + (settings.GeomapLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "GEOMAP = " + ResolveMode(settings) + ".";
}
