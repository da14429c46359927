using GalbeLix.Core.Drafting;
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD <c>LASTPOINT</c> — điểm cuối.
/// </summary>
public sealed class LastpointCommand : CadCommandBase
{
    public const string DefaultPath = "0,0,0";

    public override string Name => "LASTPOINT";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"LASTPOINT last point <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // The trimmed text goes to SetLastpointPath, which normalises it again.
        return SetLastpointPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LASTPOINT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại (phiên chung + chuỗi), không ghi <c>LastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu phiên chung đã chạy và báo giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LastpointLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Xác thực <paramref name="rawPath"/> rồi ghi vào thiết lập phiên (điểm ghi chung cho <see cref="OnText"/>).</summary>
    public static CommandResult SetLastpointPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LASTPOINT: cần điểm cuối.");
            return CommandResult.Continue;
        }

        // Input that parses as three numbers is stored in canonical form, for example "1 2 3"
        // becomes "1,2,3". Any other non-blank text is stored as normalised, without being
        // rejected.
        ctx.Settings.LastpointPath = TryParseOrigin(normalized, out var x, out var y, out var z)
            ? FormatPath(x, y, z)
            : normalized;
        return Finish(ctx);
    }

    /// <summary>Chạy LASTPOINT: báo giá trị đã lưu.</summary>
    public static CommandResult RunLastpoint(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Chạy LASTPOINT: ghi điểm dạng chuỗi, đánh dấu phiên chung đã chạy.</summary>
    public static CommandResult RunLastpoint(string rawPath, CommandContext ctx) => SetLastpointPath(rawPath, ctx);

    /// <summary>Chạy LASTPOINT theo ba số <paramref name="x"/>, <paramref name="y"/> và <paramref name="z"/>.</summary>
    public static CommandResult RunLastpoint(double x, double y, double z, CommandContext ctx)
    {
        // Non-finite coordinates are refused here because FormatPath would otherwise write them
        // into the string.
        if (!IsFinite(x) || !IsFinite(y) || !IsFinite(z))
        {
            ctx.Msg("LASTPOINT: dùng điểm cuối dạng x,y,z (ba số).");
            return CommandResult.Continue;
        }

        ctx.Settings.LastpointPath = FormatPath(x, y, z);
        return Finish(ctx);
    }

    /// <summary>Đọc <paramref name="input"/> thành một điểm 3D nếu đúng dạng x,y,z hoặc <c>x y z</c>; giá trị NaN/Infinity bị từ chối.</summary>
    public static bool TryParseOrigin(string? input, out double x, out double y, out double z)
    {
        x = y = z = 0d;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var normalized = NormalizePath(input);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        // If a comma is present, the input is split only on commas and empty parts are kept.
        // "1,,2" then gives an empty part that fails to parse, and "1,5 2 3" gives two parts and
        // is not a point.
        var parts = normalized.Contains(',')
            ? normalized.Split(',')
            : normalized.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3)
        {
            return false;
        }

        // Each part is read in invariant culture first, then in the current culture.
        if (!TryParseDouble(parts[0], out x) || !TryParseDouble(parts[1], out y) || !TryParseDouble(parts[2], out z))
        {
            return false;
        }

        return IsFinite(x) && IsFinite(y) && IsFinite(z);
    }

    /// <summary>Đọc một thành phần; chấp nhận cả định dạng invariant và văn hoá hiện tại.</summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0d;
        var text = (input ?? "").Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // Parsing may return NaN or Infinity; TryParseOrigin filters them out afterwards.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>Chuỗi khác rỗng/khoảng trắng.</summary>
    public static bool IsValidPath(string? path) => !string.IsNullOrWhiteSpace(path);

    /// <summary>Dựng lại dạng chuẩn <c>x,y,z</c> từ ba số; dùng khi nhận vào dạng khoảng-trắng cũng như dạng phẩy.</summary>
    public static string FormatPath(double x, double y, double z)
        => $"{FormatNum(x)},{FormatNum(y)},{FormatNum(z)}";

    /// <summary>Định dạng một số: không có phần thập phân thừa, luôn dùng invariant.</summary>
    public static string FormatNum(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Chuẩn hoá chuỗi người dùng nhập (xem <see cref="SaveAsCommand.NormalizePath(string)"/>).</summary>
    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Giá trị hiện tại; nếu chưa có gì thì dùng <see cref="DefaultPath"/>.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace-only values both resolve to "0,0,0".
        var raw = (settings.LastpointPath ?? DefaultPath).Trim();
        if (!string.IsNullOrEmpty(raw))
        {
            return raw;
        }

        return DefaultPath;
    }

    /// <summary>Đảm bảo <see cref="DraftingSettings.LastpointPath"/> luôn không null (thiết lập phiên cũ).</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an empty string is kept, and ResolvePath maps it to the default.
        settings.LastpointPath ??= DefaultPath;
    }

    /// <summary>Hiển thị điểm cho prompt.</summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Chuỗi trạng thái dùng chung cho Start/OnEnter.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LASTPOINT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.LastpointLastRun ? "true" : "false")}";

    /// <summary>Chuỗi sau khi gán thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LASTPOINT = {FormatPathDisplay(ResolvePath(settings))}.";

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
