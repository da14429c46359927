/*
 * Stores the drawing's lower-left limit in DraftingSettings as a canonical "x,y" string,
 * defaulting to "0,0". The value comes from typed text or a picked point. Typed text is parsed by
 * TryParseOrigin and then rebuilt by FormatPath, so stored values always use the invariant decimal
 * point and at most four decimals. Every successful set ends in Finish, which repairs the stored
 * value through EnsureDefaults, marks the last-run flag, reports and redraws. ResolvePath gives
 * the display value without touching settings.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LIMMIN — giới hạn dưới bên trái (lower-left) của bản vẽ, định dạng GalbeLix <c>x,y</c> (hai số).
/// <para>
/// <see cref="DraftingSettings.LimminPath"/> lưu chuỗi <c>"x,y"</c>. <see cref="DraftingSettings.LimminLastRun"/> là dấu
/// "true" / "false". Lệnh chỉ ghi cấu hình.
/// </para>
/// </summary>
public sealed class LimminCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for a null or unparsable stored value. It is already in canonical form, so
    /// reformatting leaves it as "0,0".
    /// </summary>
    public const string DefaultPath = "0,0";

    public override string Name => "LIMMIN";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        // Shows the resolved limit, so an invalid stored string appears here as "0,0" instead of
        // its raw text.
        Prompt = $"LIMMIN lower-left limit <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input acts like Enter: the current value is reported and the command completes
        // without changes.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetLimminPath(t, ctx);
    }

    public override CommandResult OnPoint(Geometry.Vec2 point, CommandContext ctx)
        => RunLimmin(point.X, point.Y, ctx);

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LIMMIN: đã hủy.");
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
        ctx.Settings.LimminLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt điểm giới hạn dưới bên trái theo chuỗi nhập.
    /// </summary>
    public static CommandResult SetLimminPath(string rawPath, CommandContext ctx)
    {
        // Bad input returns Continue, which keeps the command waiting for a new value; the stored
        // limit is left as it was.
        if (!TryParseOrigin(rawPath, out var x, out var y))
        {
            ctx.Msg("LIMMIN: dùng điểm giới hạn dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.LimminPath = FormatPath(x, y);
        return Finish(ctx);
    }

    public static CommandResult RunLimmin(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunLimmin(string rawPath, CommandContext ctx)
        => SetLimminPath(rawPath, ctx);

    public static CommandResult RunLimmin(double x, double y, CommandContext ctx)
    {
        // The picked-point path checks only finiteness, because the coordinates arrive already as
        // numbers.
        if (!IsFinite(x) || !IsFinite(y))
        {
            ctx.Msg("LIMMIN: dùng điểm giới hạn dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.LimminPath = FormatPath(x, y);
        return Finish(ctx);
    }

    public static bool TryParseOrigin(string? input, out double x, out double y)
    {
        x = y = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = NormalizeRaw(input);
        if (string.IsNullOrWhiteSpace(raw))
            return false;

        // "3,4" splits on the comma into "3" and "4". "3 4" has no comma and is split on
        // whitespace with empty pieces removed. A trailing comma as in "3," leaves an empty second
        // part, and TryParseDouble then rejects it.
        var parts = raw.Contains(',')
            ? raw.Split(',')
            : raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2)
            return false;

        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y))
            return false;

        // Refuses NaN or infinity, which double.TryParse can still return, for example for a
        // number too large for a double.
        return IsFinite(x) && IsFinite(y);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        var s = (input ?? "").Trim();
        if (s.Length == 0)
            return false;

        // The invariant culture goes first, so "-1.5" is read the same on every machine, and the
        // current culture is tried only if that fails. An exponent such as "2e1" is accepted and
        // gives 20.
        return double.TryParse(
                   s,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(
                   s,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    public static bool IsValidPath(string? path)
        => TryParseOrigin(path ?? "", out _, out _);

    public static string FormatPath(double x, double y)
        => $"{FormatNum(x)},{FormatNum(y)}";

    /// <summary>
    /// Values are rounded to four decimals with trailing zeros removed, so 0.123456 is stored as
    /// "0.1235" and 5.0 as "5".
    /// </summary>
    public static string FormatNum(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string NormalizeRaw(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.LimminPath ?? DefaultPath).Trim();
        // The stored text is parsed twice, once to validate and once to reformat. Invalid text
        // resolves to DefaultPath, and settings stay untouched.
        return IsValidPath(path) ? FormatPathFromStored(path) : DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Null becomes the default first, and invalid text is reset. Valid text is rewritten into
        // canonical form, so a later read shows exactly what is stored.
        settings.LimminPath ??= DefaultPath;
        if (!IsValidPath(settings.LimminPath))
        {
            settings.LimminPath = DefaultPath;
            return;
        }

        if (TryParseOrigin(settings.LimminPath, out var x, out var y))
            settings.LimminPath = FormatPath(x, y);
    }

    /// <summary>
    /// The placeholder is reached only for empty text from outside callers, since ResolvePath
    /// always returns a non-empty string.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"LIMMIN hiện tại: path=" + $"{FormatPathDisplay(path)}, lastRun=" +
            $"{(settings.LimminLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"LIMMIN = " + $"{FormatPathDisplay(path)}.";
    }

    private static string FormatPathFromStored(string path)
    {
        if (!TryParseOrigin(path, out var x, out var y))
            return DefaultPath;

        return FormatPath(x, y);
    }

    private static bool IsFinite(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);
}
