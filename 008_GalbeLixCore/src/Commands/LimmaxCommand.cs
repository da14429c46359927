/*
 * Stores the drawing's upper-right limit as a canonical "x,y" string in the shared
 * DraftingSettings, taking it either as typed text or as a picked point. Typed text goes through
 * TryParseOrigin, which accepts two numbers separated by a comma or by whitespace. FormatPath
 * rewrites every accepted value before it is stored. Finish ends every successful set: it repairs
 * the stored string, marks the last-run flag, reports and redraws. Reads go through ResolvePath,
 * which never changes settings and falls back to "12,9", while EnsureDefaults repairs the stored
 * value in place.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LIMMAX — giới hạn trên bên phải (upper-right) của bản vẽ, định dạng GalbeLix <c>x,y</c> (hai số).
/// <para>
/// <see cref="DraftingSettings.LimmaxPath"/> lưu chuỗi <c>"x,y"</c>. <see cref="DraftingSettings.LimmaxLastRun"/> là dấu
/// "true" / "false". Lệnh chỉ ghi cấu hình.
/// </para>
/// </summary>
public sealed class LimmaxCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value is null or fails to parse. It is already canonical, so
    /// reformatting it gives the same "12,9" back.
    /// </summary>
    public const string DefaultPath = "12,9";

    public override string Name => "LIMMAX";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        // The prompt shows the resolved value rather than the raw stored text, so a corrupt
        // setting appears here as the default.
        Prompt = $"LIMMAX upper limit <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or whitespace-only input is treated like Enter: it only reports the current value
        // and leaves settings unchanged.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetLimmaxPath(t, ctx);
    }

    public override CommandResult OnPoint(Geometry.Vec2 point, CommandContext ctx)
        => RunLimmax(point.X, point.Y, ctx);

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LIMMAX: đã hủy.");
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
        ctx.Settings.LimmaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt góc giới hạn trên bên phải theo chuỗi nhập.
    /// </summary>
    public static CommandResult SetLimmaxPath(string rawPath, CommandContext ctx)
    {
        // On a parse failure the method returns Continue, so the command stays active for another
        // try and nothing is written.
        if (!TryParseOrigin(rawPath, out var x, out var y))
        {
            ctx.Msg("LIMMAX: dùng góc giới hạn trên dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.LimmaxPath = FormatPath(x, y);
        return Finish(ctx);
    }

    public static CommandResult RunLimmax(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunLimmax(string rawPath, CommandContext ctx)
        => SetLimmaxPath(rawPath, ctx);

    public static CommandResult RunLimmax(double x, double y, CommandContext ctx)
    {
        // A picked point skips text parsing, but NaN or infinite coordinates are still refused
        // before anything is stored.
        if (!IsFinite(x) || !IsFinite(y))
        {
            ctx.Msg("LIMMAX: dùng góc giới hạn trên dạng x,y (hai số).");
            return CommandResult.Continue;
        }

        ctx.Settings.LimmaxPath = FormatPath(x, y);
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

        // Text with a comma is split on every comma without dropping empty pieces, so "12,9" gives
        // two parts while "1,2,3" or "12,,9" fails the count check. Without a comma, runs of
        // whitespace count as one separator, so "12   9" also gives 12 and 9.
        var parts = raw.Contains(',')
            ? raw.Split(',')
            : raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length != 2)
            return false;

        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y))
            return false;

        // double.TryParse can yield NaN or an infinity, for example from "NaN" or a value too
        // large for a double, so this final check keeps them out of settings.
        return IsFinite(x) && IsFinite(y);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        var s = (input ?? "").Trim();
        if (s.Length == 0)
            return false;

        // The invariant culture is tried first, so "2.5" always means two and a half; the current
        // culture is only a fallback. NumberStyles.Float allows a sign, a decimal point and an
        // exponent such as "1e3", but no thousands separators.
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
    /// Rounds to at most four decimals and drops trailing zeros: 12.0 becomes "12" and 3.14159
    /// becomes "3.1416". The invariant culture keeps a decimal comma out of the stored "x,y" text.
    /// </summary>
    public static string FormatNum(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string NormalizeRaw(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.LimmaxPath ?? DefaultPath).Trim();
        // Valid text is parsed again and reformatted, so a stored "12.50,9" reads back as
        // "12.5,9", and invalid text yields DefaultPath. Settings are never written here.
        return IsValidPath(path) ? FormatPathFromStored(path) : DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolvePath, this writes back. Null or unparsable text becomes DefaultPath, and
        // valid text is replaced by its canonical form.
        settings.LimmaxPath ??= DefaultPath;
        if (!IsValidPath(settings.LimmaxPath))
        {
            settings.LimmaxPath = DefaultPath;
            return;
        }

        if (TryParseOrigin(settings.LimmaxPath, out var x, out var y))
            settings.LimmaxPath = FormatPath(x, y);
    }

    /// <summary>
    /// ResolvePath never returns an empty string, so the placeholder shows only when a caller
    /// passes its own text.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"LIMMAX hiện tại: path=" + $"{FormatPathDisplay(path)}, lastRun=" +
            $"{(settings.LimmaxLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"LIMMAX = " + $"{FormatPathDisplay(path)}.";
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
