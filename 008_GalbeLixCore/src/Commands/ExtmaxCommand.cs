/*
 * Stores an extents point as normalised "x,y" text in DraftingSettings.ExtmaxPath and reports it
 * together with the ExtmaxLastRun flag. The point comes either from typed text or from a picked
 * point. Typed text goes through NormalizeRaw and TryParseOrigin, while picked points only need
 * finite coordinates. Every successful set ends in Finish, which re-normalises the stored value,
 * sets ExtmaxLastRun and redraws. Stored text that no longer parses is shown as DefaultPath by
 * ResolvePath and overwritten with it by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>EXTMAX — set DraftingSettings.ExtmaxPath (extents point "x,y").</summary>
public sealed class ExtmaxCommand : CadCommandBase
{
    public override string Name => "EXTMAX";

    /// <summary>Default extents target path (parsed "x,y").</summary>
    public const string DefaultPath = "0,0";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "EXTMAX extents point <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports the current value; it neither changes the point nor sets ExtmaxLastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetExtmaxPath(t, ctx);
    }

    /// <summary>
    /// A picked point skips text parsing and goes straight to the finite-coordinate check.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        RunExtmax(point.X, point.Y, ctx);

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("EXTMAX: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---------- Core (headless testable) ----------

    /// <summary>Report the current extents target and last-run flag.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark the stored target as run and report it.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Every successful set turns this flag on; nothing in this command turns it off.
        ctx.Settings.ExtmaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Set extents target path from "x,y" text.</summary>
    public static CommandResult SetExtmaxPath(string rawPath, CommandContext ctx)
    {
        if (!TryParseOrigin(rawPath, out var ox, out var oy))
        {
            ctx.Msg("EXTMAX: dùng điểm extents dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        // The value is stored in reformatted form, so input "1.50000, 2" is saved as "1.5,2".
        ctx.Settings.ExtmaxPath = FormatPath(ox, oy);
        return Finish(ctx);
    }

    /// <summary>Run EXTMAX with free text / empty line (show current path).</summary>
    public static CommandResult RunExtmax(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Run EXTMAX with parsed command line ("x,y").</summary>
    public static CommandResult RunExtmax(string rawPath, CommandContext ctx) =>
        SetExtmaxPath(rawPath, ctx);

    /// <summary>Run EXTMAX with a picked point (x,y).</summary>
    public static CommandResult RunExtmax(double x, double y, CommandContext ctx)
    {
        if (!IsFinite(x) || !IsFinite(y))
        {
            ctx.Msg("EXTMAX: dùng điểm extents dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.ExtmaxPath = FormatPath(x, y);
        return Finish(ctx);
    }

    public static bool TryParseOrigin(string input, out double x, out double y)
    {
        // Both outputs are zeroed first so callers get defined values when parsing fails.
        x = y = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = NormalizeRaw(input);
        if (string.IsNullOrWhiteSpace(t))
            return false;

        string[] parts;
        // A comma takes priority and empty parts are kept, so "3,4" passes while "3,,4" and
        // "3,4,5" fail the two-part check. Without a comma, whitespace separates the values, so "3
        // 4" also works.
        if (t.Contains(','))
            parts = t.Split(',', StringSplitOptions.None);
        else
            parts = t.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2)
            return false;

        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y))
            return false;

        // Text such as "NaN" or "Infinity" parses as a double, so non-finite results are rejected
        // here.
        return IsFinite(x) && IsFinite(y);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        var t = (input ?? "").Trim();
        if (t.Length == 0)
            return false;

        // Invariant culture is tried first, so "1.5" reads as 1.5 in every locale; the current
        // culture is only a fallback.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidPath(string? path) =>
        TryParseOrigin(path ?? "", out _, out _);

    public static string FormatPath(double x, double y) =>
        FormatNum(x) + "," + FormatNum(y);

    /// <summary>
    /// Keeps up to four decimals with no trailing zeros: 1.23456 becomes "1.2346" and 2.0 becomes
    /// "2".
    /// </summary>
    public static string FormatNum(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Raw input passes through SaveAsCommand.NormalizePath before it is split.
    /// </summary>
    public static string NormalizeRaw(string? raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null setting falls back to DefaultPath; an invalid one is shown as DefaultPath but
        // left unchanged in settings.
        var raw = (settings.ExtmaxPath ?? DefaultPath).Trim();
        if (!IsValidPath(raw))
            return DefaultPath;
        return FormatPathFromStored(raw);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Null becomes the default, an unparsable value is replaced by the default, and a valid
        // one is rewritten in canonical form.
        settings.ExtmaxPath ??= DefaultPath;
        if (!IsValidPath(settings.ExtmaxPath))
            settings.ExtmaxPath = DefaultPath;
        else if (TryParseOrigin(settings.ExtmaxPath, out var ox, out var oy))
            settings.ExtmaxPath = FormatPath(ox, oy);
    }

    /// <summary>
    /// An empty path is shown as a placeholder word rather than nothing.
    /// </summary>
    public static string FormatPathDisplay(string? path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        "EXTMAX hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
        ", lastRun=" + (settings.ExtmaxLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "EXTMAX = " + FormatPathDisplay(ResolvePath(settings)) + ".";

    private static string FormatPathFromStored(string path)
    {
        if (!TryParseOrigin(path, out var x, out var y))
            return DefaultPath;
        return FormatPath(x, y);
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
