using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Option list <c>screensize</c>.
/// Bare ENTER reports the current setting and changes nothing.
///
/// Prompt text: <c>SCREENSIZE screen size &lt;…&gt;:</c>; default coordinate fallback `0.0000,0.0000`.
///
/// Accepted input: ENTER (report), a picked point, or a non-blank value;
/// blank value → retry prompt; `.` → default value.
/// </summary>
public sealed class ScreensizeCommand : CadCommandBase
{
    /// <summary>
    /// Written verbatim when the clear token "." is entered and used whenever the stored path is
    /// null or whitespace.
    /// </summary>
    public const string DefaultPath = "0.0000,0.0000";

    /// <summary>Token that restores the default value.</summary>
    public const string ClearToken = ".";

    public override string Name => "SCREENSIZE";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"{Name} screen size <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank text counts as a bare Enter: report only, no write.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        return SetScreensizePath(t, ctx);
    }

    /// <summary>
    /// A picked point is formatted with four decimals in invariant culture, e.g. (12.5, 3) becomes
    /// "12.5000,3.0000", then stored like typed text.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        SetScreensizePath(
            $"{point.X.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)},{point.Y.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture)}",
            ctx);

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SCREENSIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>ENTER alone — report without changing the stored value.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ScreensizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Write path: trim input (SaveAs-style normalize), persist on
    /// <see cref="DraftingSettings.ScreensizePath"/>. `.` restores <see cref="DefaultPath"/>;
    /// blank value → retry prompt without change.
    /// </summary>
    public static CommandResult SetScreensizePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The clear token is compared after normalization, so " . " also restores the default.
        if (normalized == ClearToken)
        {
            ctx.Settings.ScreensizePath = DefaultPath;
            return Finish(ctx);
        }

        // This is reached only for scripted callers, since OnText already routes blank input to
        // Enter; the command stays open and the stored path is unchanged.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("SCREENSIZE: cần screen size (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        // The text is stored as normalized, with no check on its format.
        ctx.Settings.ScreensizePath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Scripted <c>screensize</c> with no explicit value — report, same as bare ENTER.
    /// </summary>
    public static CommandResult RunScreensize(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Scripted <c>screensize &lt;path&gt;</c> — apply and complete.</summary>
    public static CommandResult RunScreensize(string rawPath, CommandContext ctx) =>
        SetScreensizePath(rawPath, ctx);

    /// <summary>
    /// Same trim policy as <see cref="SaveAsCommand.NormalizePath"/> (shared core normalize).
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Resolved value (settings or <see cref="DefaultPath"/>) — display only.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A whitespace-only stored value trims to empty and is shown as the default, so the
        // "(trống)" branch in FormatPathDisplay is never reached from here.
        var path = (settings.ScreensizePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    /// <summary>
    /// Seeds <see cref="DraftingSettings.ScreensizePath"/> on a fresh profile (default
    /// `0.0000,0.0000`); a whitespace-only stored value also falls back to the default.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Null is replaced first, then a whitespace-only value; both end as DefaultPath.
        settings.ScreensizePath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.ScreensizePath))
            settings.ScreensizePath = DefaultPath;
    }

    /// <summary>Display for the prompt default bracket (empty path → <c>(trống)</c>).</summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SCREENSIZE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ScreensizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SCREENSIZE = {FormatPathDisplay(ResolvePath(settings))}.";
}
