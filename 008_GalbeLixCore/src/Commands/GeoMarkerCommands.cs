/*
 * Eight console commands each read, check and store one geo-marker setting on the DraftingSettings
 * held by CommandContext. Six keep an integer inside a per-command inclusive range, and two keep
 * free text that passes through SaveAsCommand.NormalizePath. Every command follows the same flow.
 * Start shows the resolved value, Enter reports it without marking a run, and typed input is
 * checked and either rejected with Continue or stored. Finish then repairs defaults, sets that
 * command's LastRun flag, echoes the value and redraws. The static Run overloads send values
 * supplied by code through the same checks and Finish path without the prompt.
 */
using System;
using System.Runtime.CompilerServices;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Keeps GeomapresolutionCount in 0..3 with 1 as the fallback. A stored value outside that range is
/// shown as 1, and it is overwritten with 1 the next time ReportCurrent or Finish runs.
/// </summary>
public sealed class GeomapresolutionCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored count fails IsValidCount. For example, a stored 5 or -1
    /// resolves to 1.
    /// </summary>
    public const int DefaultCount = 1;
    /// <summary>
    /// MinCount and MaxCount are inclusive bounds checked by IsValidCount, so 0, 1, 2 and 3 are
    /// accepted and 4 is rejected.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "GEOMAPRESOLUTION";

    /// <summary>
    /// Builds the prompt from ResolveCount rather than the raw setting, so an out-of-range stored
    /// value shows as the default in the angle brackets. Nothing is written to settings here.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEOMAPRESOLUTION (do phan giai geomap 0-3) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Empty or whitespace-only input goes to OnEnter and completes without changing the count.
    /// Text that fails parsing or the range check returns Continue, which keeps the command open
    /// for another try.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty so that Trim cannot throw.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMAPRESOLUTION: do phan giai geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        // This line is reached only with a count already checked against 0..3, so the
        // EnsureDefaults call inside Finish leaves it alone.
        ctx.Settings.GeomapresolutionCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMAPRESOLUTION: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Repairs an out-of-range count before printing, so the status line and the stored value agree
    /// afterwards. Unlike Finish, it leaves GeomapresolutionLastRun untouched.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared by OnText and the Run overloads. Repair comes before the echo, so the value printed
    /// is the value now stored, and the redraw comes last.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomapresolutionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved count. ResolveCount only returns values inside 0..3, so the
    /// check in the other overload always passes on this path and the call ends in Finish.
    /// </summary>
    public static CommandResult RunGeomapresolution(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomapresolution(count, ctx);
    }

    /// <summary>
    /// Entry point for a value supplied by code. An invalid count such as 4 prints the range
    /// message and returns Continue with settings unchanged.
    /// </summary>
    public static CommandResult RunGeomapresolution(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMAPRESOLUTION: do phan giai geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomapresolutionCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes DefaultCount back only when the stored value is out of range; a valid value is kept
    /// as is.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomapresolutionCount))
            settings.GeomapresolutionCount = DefaultCount;
    }

    /// <summary>
    /// Gives the same answer as EnsureDefaults would leave behind, but never changes settings. For
    /// that reason Start and the Format methods use it.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomapresolutionCount) ? settings.GeomapresolutionCount : DefaultCount;

    /// <summary>
    /// Tries the invariant culture first, then the current culture. NumberStyles.Integer allows
    /// surrounding whitespace and a leading sign but no decimal point or group separator, so "+2"
    /// yields 2 while "1.0" fails both attempts.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        // Seeds the out value. A failed int.TryParse resets it to 0, and an out-of-range parse
        // such as "7" leaves 7 in count while returning false. Callers therefore use count only
        // when the result is true.
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // A successful parse is not enough: the number must also fall within MinCount..MaxCount.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status line pairing the resolved count with the LastRun flag written as lowercase true or
    /// false, rather than the capitalised text bool.ToString gives.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMAPRESOLUTION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomapresolutionLastRun ? "true" : "false")}";

    /// <summary>
    /// Short echo printed by Finish once a value is stored.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMAPRESOLUTION = {ResolveCount(settings)}.";
}

/// <summary>
/// Same flow as the resolution command, but for GeomaptypeCount with range 0..3 and fallback 0. A
/// stored 9 is shown as 0 and repaired to 0.
/// </summary>
public sealed class GeomaptypeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "GEOMAPTYPE";

    /// <summary>
    /// The prompt shows ResolveCount, so the bracketed default is always one of 0..3 even if
    /// settings hold something else.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEOMAPTYPE (loai geomap 0-3) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// A typed "3" is stored and finished. Input such as "4" or "abc" prints the range message for
    /// the type and returns Continue.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMAPTYPE: loai geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        // The count has passed TryParseCount's range check, so it is stored directly.
        ctx.Settings.GeomaptypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMAPTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// GeomaptypeLastRun is set only here, so pressing Enter alone never marks the command as run.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomaptypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores the already-resolved value again; a repaired out-of-range value becomes 0 and LastRun
    /// is set.
    /// </summary>
    public static CommandResult RunGeomaptype(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomaptype(count, ctx);
    }

    /// <summary>
    /// Rejects anything outside 0..3 before touching settings.
    /// </summary>
    public static CommandResult RunGeomaptype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMAPTYPE: loai geomap phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomaptypeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Resets only invalid values to 0.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomaptypeCount))
            settings.GeomaptypeCount = DefaultCount;
    }

    /// <summary>
    /// Non-mutating lookup used by the prompt and the status text.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomaptypeCount) ? settings.GeomaptypeCount : DefaultCount;

    /// <summary>
    /// Example: " 2 " is trimmed, parsed as 2 by the invariant attempt, and accepted. "-1" parses
    /// but fails the range check.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// lastRun is printed in lowercase so the line matches the other commands' status text.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMAPTYPE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomaptypeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMAPTYPE = {ResolveCount(settings)}.";
}

/// <summary>
/// Two-valued setting with range 0..1 and fallback 1. Any stored value other than 0 or 1 resolves
/// to 1.
/// </summary>
public sealed class GeomarkervisibilityCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    /// <summary>
    /// A maximum of 1 means input "2" is rejected even though it parses as an integer.
    /// </summary>
    public const int MaxCount = 1;

    public override string Name => "GEOMARKERVISIBILITY";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEOMARKERVISIBILITY (hien geo marker 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank input reports the current value; only "0" or "1" (after trimming and an optional sign)
    /// are stored.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMARKERVISIBILITY: hien geo marker phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Written only after a successful parse, so the value is always 0 or 1 here.
        ctx.Settings.GeomarkervisibilityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKERVISIBILITY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Marks GeomarkervisibilityLastRun and redraws after the value is stored.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomarkervisibilityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value, so a stored 7 becomes 1 and the command is marked as run.
    /// </summary>
    public static CommandResult RunGeomarkervisibility(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomarkervisibility(count, ctx);
    }

    /// <summary>
    /// A count of 2 from code is refused with the 0-1 message and Continue.
    /// </summary>
    public static CommandResult RunGeomarkervisibility(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMARKERVISIBILITY: hien geo marker phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarkervisibilityCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Repairs an invalid stored value to 1 in place.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomarkervisibilityCount))
            settings.GeomarkervisibilityCount = DefaultCount;
    }

    /// <summary>
    /// Returns the stored value if it is 0 or 1, otherwise 1, and never writes.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomarkervisibilityCount) ? settings.GeomarkervisibilityCount : DefaultCount;

    /// <summary>
    /// The current-culture attempt runs only if the invariant parse fails; both use the same
    /// integer style.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Combines the resolved visibility value with the lowercase LastRun flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMARKERVISIBILITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomarkervisibilityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMARKERVISIBILITY = {ResolveCount(settings)}.";
}

/// <summary>
/// Keeps free text in GeomarklatlongPath with no numeric check. Input can come from typed text or a
/// picked point, and ClearToken resets the stored value to DefaultPath.
/// </summary>
public sealed class GeomarklatlongCommand : CadCommandBase
{
    public const string DefaultPath = "";
    /// <summary>
    /// Compared against the normalized input, so a clear request is recognised after NormalizePath
    /// runs, not on the raw text.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "GEOMARKLATLONG";

    /// <summary>
    /// FormatPathDisplay turns a null or empty resolved value into a placeholder, so the prompt
    /// never shows empty brackets.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "GEOMARKLATLONG lat/long <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank input reports the current value. Everything else goes to SetGeomarklatlongPath, which
    /// chooses between clear, reject and store.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        return SetGeomarklatlongPath(trimmed, ctx);
    }

    /// <summary>
    /// Formats the picked point as X,Y in the invariant culture, so the decimal separator is a dot
    /// and cannot be confused with the comma between the numbers. A point at (10.5, 20.25) becomes
    /// "10.5,20.25".
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var formatted = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{point.X},{point.Y}");

        return SetGeomarklatlongPath(formatted, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKLATLONG: đã hủy.");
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
        ctx.Settings.GeomarklatlongLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ClearToken is tested before the blank check, so "." clears the value. Input that normalizes
    /// to blank text returns Continue, and anything else is stored as normalized.
    /// </summary>
    public static CommandResult SetGeomarklatlongPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (normalized == ClearToken)
        {
            ctx.Settings.GeomarklatlongPath = DefaultPath;
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("GEOMARKLATLONG: cần lat/long (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarklatlongPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// With no value supplied, this overload only reports and does not set GeomarklatlongLastRun.
    /// </summary>
    public static CommandResult RunGeomarklatlong(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Sends code-supplied text through the same clear, reject or store rules as typed input.
    /// </summary>
    public static CommandResult RunGeomarklatlong(string rawPath, CommandContext ctx)
        => SetGeomarklatlongPath(rawPath, ctx);

    /// <summary>
    /// Null becomes an empty string before delegating, so SaveAsCommand.NormalizePath is never
    /// handed null from here.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null, empty or whitespace-only stored text resolves to DefaultPath. The null-forgiving
    /// operator is needed because the compiler cannot see that IsNullOrEmpty already ruled out
    /// null.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var trimmed = settings.GeomarklatlongPath?.Trim();
        return string.IsNullOrEmpty(trimmed) ? DefaultPath : trimmed!;
    }

    /// <summary>
    /// Replaces only null. Whitespace-only text stays stored but still resolves to DefaultPath
    /// through ResolvePath.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.GeomarklatlongPath ??= DefaultPath;
    }

    /// <summary>
    /// Shows a placeholder instead of nothing when the path is null or empty.
    /// </summary>
    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Reports the resolved path, not the raw stored text, so surrounding whitespace in settings
    /// does not appear.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => "GEOMARKLATLONG hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) + ", lastRun=" + (settings.GeomarklatlongLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "GEOMARKLATLONG = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}

/// <summary>
/// Integer setting in 0..3 with fallback 0, using the same prompt, parse, store and Finish flow as
/// the map commands.
/// </summary>
public sealed class GeomarkorientationCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "GEOMARKORIENTATION";

    /// <summary>
    /// The bracketed default is the resolved orientation, 0 whenever the stored value is out of
    /// range.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEOMARKORIENTATION (định hướng geomark 0-3) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// "2" is stored and finished. "3.5" fails both integer parses and returns Continue with the
    /// orientation message.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMARKORIENTATION: định hướng geomark phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        // Stored only after TryParseCount has confirmed 0..3.
        ctx.Settings.GeomarkorientationCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKORIENTATION: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Repairs defaults, marks GeomarkorientationLastRun, echoes and redraws, in that order.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomarkorientationLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved orientation; since it is always valid, this path always reaches
    /// Finish.
    /// </summary>
    public static CommandResult RunGeomarkorientation(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomarkorientation(count, ctx);
    }

    /// <summary>
    /// Out-of-range values from code, such as -2, are refused without changing settings.
    /// </summary>
    public static CommandResult RunGeomarkorientation(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMARKORIENTATION: định hướng geomark phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarkorientationCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Resets an invalid stored orientation to 0.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomarkorientationCount))
            settings.GeomarkorientationCount = DefaultCount;
    }

    /// <summary>
    /// Read-only resolution used by Start and both Format methods.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomarkorientationCount) ? settings.GeomarkorientationCount : DefaultCount;

    /// <summary>
    /// Returns true only for integers 0 through 3 after trimming; count is meaningful only when the
    /// result is true.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status text for the orientation command, built from ResolveCount so a corrupt stored value
    /// shows as 0.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMARKORIENTATION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomarkorientationLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMARKORIENTATION = {ResolveCount(settings)}.";
}

/// <summary>
/// Text setting like the lat/long command, with its own DefaultPath. It does not override OnPoint,
/// so only typed text or the Run overload changes it here.
/// </summary>
public sealed class GeomarkpointCommand : CadCommandBase
{
    /// <summary>
    /// Value restored by ClearToken, and by EnsureDefaults and ResolvePath whenever the stored text
    /// is null or blank.
    /// </summary>
    public const string DefaultPath = "0.0000,0.0000,0.0000";
    public const string ClearToken = ".";

    public override string Name => "GEOMARKPOINT";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "GEOMARKPOINT geographic mark point <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank input reports; other text goes to SetGeomarkpointPath after trimming.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        return SetGeomarkpointPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKPOINT: đã hủy.");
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
        ctx.Settings.GeomarkpointLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Here "." restores DefaultPath, and only text that normalizes to blank is rejected with
    /// Continue.
    /// </summary>
    public static CommandResult SetGeomarkpointPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (normalized == ClearToken)
        {
            ctx.Settings.GeomarkpointPath = DefaultPath;
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("GEOMARKPOINT: cần geographic mark point (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarkpointPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Reporting overload; leaves GeomarkpointLastRun as it was.
    /// </summary>
    public static CommandResult RunGeomarkpoint(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>
    /// Code-supplied text goes through the same rules as typed input.
    /// </summary>
    public static CommandResult RunGeomarkpoint(string rawPath, CommandContext ctx)
        => SetGeomarkpointPath(rawPath, ctx);

    /// <summary>
    /// Null is turned into an empty string before normalization.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// DefaultPath is substituted for null before Trim, so trimming cannot throw. Whitespace-only
    /// text also falls back to DefaultPath.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var trimmed = (settings.GeomarkpointPath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(trimmed) ? DefaultPath : trimmed;
    }

    /// <summary>
    /// Unlike the lat/long version, this also repairs whitespace-only text, so after ReportCurrent
    /// or Finish the stored value matches what ResolvePath shows.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.GeomarkpointPath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.GeomarkpointPath))
            settings.GeomarkpointPath = DefaultPath;
    }

    /// <summary>
    /// ResolvePath never returns an empty string for this command, so status lines show the real
    /// default text.
    /// </summary>
    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Status line for the mark point with the lowercase LastRun flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => "GEOMARKPOINT hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) + ", lastRun=" + (settings.GeomarkpointLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "GEOMARKPOINT = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}

/// <summary>
/// Two-valued setting 0..1 with fallback 0. A stored 1 stays 1, and any other value outside the
/// range resolves to 0.
/// </summary>
public sealed class GeomarkpositionCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "GEOMARKPOSITION";

    /// <summary>
    /// The prompt's bracketed default is 0 or 1 only.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"GEOMARKPOSITION (vị trí geomark 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Blank input reports; "1" is stored; "5" returns Continue with the 0-1 message.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMARKPOSITION: vị trí geomark phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Reached only with 0 or 1.
        ctx.Settings.GeomarkpositionCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKPOSITION: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets GeomarkpositionLastRun after the value is stored, then echoes and redraws.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomarkpositionLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved position; an invalid stored value becomes 0 and is marked as run.
    /// </summary>
    public static CommandResult RunGeomarkposition(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomarkposition(count, ctx);
    }

    /// <summary>
    /// Refuses anything other than 0 or 1 before writing.
    /// </summary>
    public static CommandResult RunGeomarkposition(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMARKPOSITION: vị trí geomark phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarkpositionCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Repairs an invalid stored position to 0.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomarkpositionCount))
            settings.GeomarkpositionCount = DefaultCount;
    }

    /// <summary>
    /// Returns the stored position if it is 0 or 1, otherwise 0, without writing.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomarkpositionCount) ? settings.GeomarkpositionCount : DefaultCount;

    /// <summary>
    /// Accepts "0", "1" or signed forms such as "+1" within range, after trimming.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Status built from the resolved value, so it never shows an out-of-range number.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMARKPOSITION hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomarkpositionLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMARKPOSITION = {ResolveCount(settings)}.";
}

/// <summary>
/// Integer setting with three allowed values, 0..2, and fallback 0.
/// </summary>
public sealed class GeomarkpositionmodeCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    /// <summary>
    /// A maximum of 2 makes "3" a rejected input even though it parses.
    /// </summary>
    public const int MaxCount = 2;

    public override string Name => "GEOMARKPOSITIONMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The bracketed default is the resolved mode, always 0, 1 or 2.
        Prompt = $"GEOMARKPOSITIONMODE (mode vi tri geo mark 0-2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// "2" is stored and finished. Blank input only reports, and invalid input returns Continue.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GEOMARKPOSITIONMODE: mode vi tri geo mark phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // Written only after a successful parse and range check.
        ctx.Settings.GeomarkpositionmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GEOMARKPOSITIONMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Repairs, marks GeomarkpositionmodeLastRun, echoes and redraws.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GeomarkpositionmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved mode; a stored 4 becomes 0 and Finish runs.
    /// </summary>
    public static CommandResult RunGeomarkpositionmode(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunGeomarkpositionmode(count, ctx);
    }

    /// <summary>
    /// An out-of-range mode from code prints the 0-2 message and leaves settings unchanged.
    /// </summary>
    public static CommandResult RunGeomarkpositionmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GEOMARKPOSITIONMODE: mode vi tri geo mark phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.GeomarkpositionmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes 0 back only when the stored mode is outside 0..2.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GeomarkpositionmodeCount))
            settings.GeomarkpositionmodeCount = DefaultCount;
    }

    /// <summary>
    /// Non-mutating lookup shared by the prompt and the Format methods.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.GeomarkpositionmodeCount) ? settings.GeomarkpositionmodeCount : DefaultCount;

    /// <summary>
    /// Invariant parse first, then the current culture; only integers 0..2 make it return true.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = MinCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Reports the resolved mode and whether Finish has run for this command.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"GEOMARKPOSITIONMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GeomarkpositionmodeLastRun ? "true" : "false")}";

    /// <summary>
    /// Echo printed by Finish with the mode just stored.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"GEOMARKPOSITIONMODE = {ResolveCount(settings)}.";
}
