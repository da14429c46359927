using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Nhật ký / điều khiển <c>luprec</c> (0–8): số chữ số thập phân cho <strong>mọi số đo tuyến tính trên màn hình</strong>
/// (DIST, MEASUREGEOM, ID, AREA, và các thanh toạ độ dock).
///
/// Phạm vi (P1): chỉ <c>luprec</c> + cờ <em>đã chạy</em> / <em>đã ghi nhận</em>. Không đụng bản in,
/// <c>LTSCALE</c>, <c>LWEIGHT</c>, <c>LWDISPLAY</c>, hay bất kỳ mô hình dash chi tiết.
/// </summary>
public sealed class LuprecCommand : CadCommandBase
{
    /// <summary>
    /// Range is 0–8 decimal places with default 4.
    /// </summary>
    public const int DefaultCount = 4;
    public const int MinCount = 0;
    public const int MaxCount = 8;

    public override string Name => "LUPREC";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"LUPREC (độ chính xác đơn vị tuyến tính 0–8) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input acts as Enter: it reports and completes without setting
        // LuprecLastRun.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        if (!TryParseCount(raw, out var parsed))
        {
            ctx.Msg("LUPREC: độ chính xác đơn vị tuyến tính phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.LuprecCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LUPREC: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo luprec + cờ lastRun hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Enter can write settings, because an out-of-range stored value becomes 4 before it is
        // printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất và đánh dấu cờ <c>LuprecLastRun</c>; ghi nhận lời nhắc ảnh hưởng tạo lớp hiển thị.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // This covers direct callers; OnText and RunLuprec store only validated values.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LuprecLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Chạy không qua lab: dùng giá trị hiện tại của <c>luprec</c>.</summary>
    public static CommandResult RunLuprec(CommandContext ctx) =>
        RunLuprec(ResolveCount(ctx.Settings), ctx);

    /// <summary>DEC / MEASUREGEOM / ID / AREA / khung toạ độ: <see cref="UnitFormatter"/>.</summary>
    public static string DinhDangDoDai(double giaTri, DraftingSettings settings)
        => UnitFormatter.FormatLength(giaTri, settings, UnitText.Report);

    /// <summary>DIST: distance &lt; polar angle; góc dùng <see cref="DraftingSettings.AuprecCount"/>.</summary>
    public static string DinhDangKhoangCachGoc(double khoangCach, double gocDo, DraftingSettings settings, bool tienToPolar = false)
    {
        // The distance is formatted by UnitFormatter from these settings, while the angle uses
        // AuprecCount, not LuprecCount.
        string dist = DinhDangDoDai(khoangCach, settings);
        string ang  = DinhDangGocDo(gocDo, settings);
        // With distance text D, angle 30 and AuprecCount 1, this gives "D < 30.0°", or "Polar: D <
        // 30.0°" when tienToPolar is true.
        return (tienToPolar ? "Polar: " : "") + dist + " < " + ang + "°";
    }

    public static string DinhDangGocDo(double gocDo, DraftingSettings settings)
    {
        // AuprecCount is clamped, not rejected: 12 formats as F8 and -1 as F0, so 45.678 becomes
        // "46".
        int p = Math.Clamp(settings.AuprecCount, 0, 8);
        // The invariant culture keeps a dot as separator on any system; 45.5 at precision 2 gives
        // "45.50".
        return gocDo.ToString("F" + p.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An invalid value leaves LuprecCount unchanged and returns Continue.
    /// </summary>
    public static CommandResult RunLuprec(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LUPREC: độ chính xác đơn vị tuyến tính phải là số nguyên từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.LuprecCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LuprecCount))
            settings.LuprecCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LuprecCount))
            return DefaultCount;
        return settings.LuprecCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string raw = input.Trim();
        // The invariant culture is tried first, then the current culture. "9" parses but fails the
        // range check, so the method returns false.
        bool ok = int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                  || int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        return ok && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LUPREC hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LuprecLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LUPREC = {ResolveCount(settings)} (áp cho số đo ở DIST, ID, AREA, MEASUREGEOM và thanh toạ độ).";
}
