/*
 * Reads, validates and records the VIEWCTR view centre as a normalised "x,y" string in
 * ctx.Settings.ViewctrPath. Typed text goes through SetViewctrPath and TryParseOrigin, and a
 * picked point goes through RunViewctr(x, y). Both end in Finish, which normalises the stored
 * value, sets ViewctrLastRun and redraws. ResolvePath only reads the setting and falls back to
 * DefaultPath, while EnsureDefaults writes the same correction back into settings.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>VIEWCTR — tâm view hiện tại dạng <c>x,y</c>; <see cref="DefaultPath"/> = <c>0,0</c>.</summary>
public sealed class ViewctrCommand : CadCommandBase
{
    public const string DefaultPath = "0,0";

    public override string Name => "VIEWCTR";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"VIEWCTR view center <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter reports the current centre and completes without setting ViewctrLastRun.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line)) return OnEnter(ctx);
        return SetViewctrPath(line, ctx);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        RunViewctr(point.X, point.Y, ctx);

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VIEWCTR: đã hủy.");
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
        ctx.Settings.ViewctrLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetViewctrPath(string rawPath, CommandContext ctx)
    {
        // Text that does not parse keeps the command running, so the operator can type again or
        // pick a point instead.
        if (!TryParseOrigin(rawPath, out var x, out var y))
        {
            ctx.Msg("VIEWCTR: dùng điểm tâm view dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        // Storing through FormatPath rounds to at most four decimals: FormatPath(1.23456, -2)
        // gives "1.2346,-2".
        ctx.Settings.ViewctrPath = FormatPath(x, y);
        return Finish(ctx);
    }

    /// <summary>Cách gọi operator: <c>VIEWCTR</c> — báo giá trị hiện tại.</summary>
    public static CommandResult RunViewctr(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Cách gọi test: <c>VIEWCTR x,y</c> — ghi lại nếu hợp lệ, không thì báo lỗi.</summary>
    public static CommandResult RunViewctr(string? rawPath, CommandContext ctx) =>
        SetViewctrPath(rawPath ?? "", ctx);

    /// <summary>Chuột pick điểm tâm view (ghi lại system variable).</summary>
    public static CommandResult RunViewctr(double x, double y, CommandContext ctx)
    {
        // Picked points do not pass through TryParseOrigin, so NaN or infinite coordinates are
        // refused here.
        if (!IsFinite(x) || !IsFinite(y))
        {
            ctx.Msg("VIEWCTR: dùng điểm tâm view dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.ViewctrPath = FormatPath(x, y);
        return Finish(ctx);
    }

    /// <summary>Phân tích <c>"x,y"</c> hoặc <c>"x y"</c> thành hai số thực.</summary>
    public static bool TryParseOrigin(string? input, out double x, out double y)
    {
        x = y = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var compact = NormalizeRaw(input!);
        if (string.IsNullOrWhiteSpace(compact)) return false;

        string[] parts;
        // When a comma is present it is the only separator, so "3,4" gives two parts while "1,2,3"
        // or ",4" fails below. Without a comma the text is split on whitespace with empty entries
        // dropped, so "3   4" works.
        if (compact.Contains(','))
            parts = compact.Split(',');
        else
            parts = compact.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        // Exactly two coordinates are required; "5" or "1 2 3" return false with x and y still 0.
        if (parts.Length != 2) return false;
        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y))
            return false;

        // Values the parser accepts as infinity or NaN are refused, so only finite coordinates
        // reach settings.
        return IsFinite(x) && IsFinite(y);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        var normalized = (input ?? "").Trim();
        if (normalized.Length == 0) return false;
        // Invariant culture is tried first, then current culture. TryParseOrigin has already split
        // on commas, so a comma never reaches this parser as a decimal separator from there.
        return double.TryParse(normalized,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(normalized,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    public static bool IsValidPath(string? path) =>
        TryParseOrigin(path ?? "", out _, out _);

    public static string FormatPath(double x, double y) =>
        $"{FormatNum(x)},{FormatNum(y)}";

    public static string FormatNum(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string NormalizeRaw(string? raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var raw = (settings.ViewctrPath ?? DefaultPath).Trim();
        // A stored string that no longer parses, such as an empty one, is shown as "0,0". A valid
        // one is reformatted through FormatPath rather than returned as stored.
        return IsValidPath(raw) ? FormatPathFromStored(raw) : DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ViewctrPath ??= DefaultPath;
        // Unlike ResolvePath, this changes settings: null or invalid becomes "0,0", and a valid
        // value is rewritten in FormatPath form.
        if (!IsValidPath(settings.ViewctrPath))
            settings.ViewctrPath = DefaultPath;
        else if (TryParseOrigin(settings.ViewctrPath, out var x, out var y))
            settings.ViewctrPath = FormatPath(x, y);
    }

    /// <summary>
    /// Shows "(trống)" for null or empty, so the prompt never shows empty angle brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VIEWCTR hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ViewctrLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VIEWCTR = {FormatPathDisplay(ResolvePath(settings))}.";

    private static string FormatPathFromStored(string path)
    {
        if (!TryParseOrigin(path, out var x, out var y))
            return DefaultPath;
        return FormatPath(x, y);
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
