using System;
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>AUPREC</c> — số chữ số thập phân khi hiện góc (0–8, mặc định 0).
///
/// Chỉ ảnh hưởng cách hiển thị góc, không ảnh hưởng độ chính xác tính toán.
/// Kiểu đơn vị góc do AUNITS chọn; ANGBASE/ANGDIR hiệu chỉnh hướng gốc và
/// chiều đo.
/// </summary>
public sealed class AuprecCommand : CadCommandBase
{
    /// <summary>
    /// This changes only how many decimals are shown; stored angles and calculations are
    /// unaffected.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 8;

    public override string Name => "AUPREC";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        // An invalid stored value shows in the prompt as the default 0 without being written back.
        Prompt = $"AUPREC (độ chính xác đơn vị góc 0–{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out int count))
        {
            ctx.Msg($"AUPREC: độ chính xác đơn vị góc phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // The value has already been checked by TryParseCount to be within 0 to 8.
        ctx.Settings.AuprecCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUPREC: đã hủy.");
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
        // Finish sets any bad stored value back to the default and marks the setting as run.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AuprecLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunAuprec(CommandContext ctx)
    {
        return RunAuprec(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunAuprec(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"AUPREC: độ chính xác đơn vị góc phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.AuprecCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AuprecCount))
            settings.AuprecCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AuprecCount))
            return DefaultCount;
        return settings.AuprecCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // A number is accepted if either the invariant culture or the current culture can parse
        // it.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count is >= MinCount and <= MaxCount;
    }

    /// <summary>
    /// Bộ định dạng góc dùng chung cho mọi chỗ hiện góc: theo AUNITS, AUPREC,
    /// ANGBASE và ANGDIR. Nhận <see cref="DraftingSettings"/> thay vì
    /// <see cref="CommandContext"/>; <c>settings</c> null → dùng mặc định.
    /// </summary>
    public static string DinhDangGoc(double gocToanHocDo, DraftingSettings? settings)
    {
        // A null settings object falls back to 0 decimals and decimal degrees, and ANGBASE/ANGDIR
        // are not applied.
        int n = settings == null ? DefaultCount : ResolveCount(settings);
        int kieu = settings == null ? AunitsCommand.DefaultCount : AunitsCommand.ResolveCount(settings);

        // Surveyor có định dạng riêng: phần tư N/S và E/W, không áp
        // ANGBASE/ANGDIR.
        if (kieu == 4)
            return PhuongVi(gocToanHocDo, n);

        double g = gocToanHocDo;
        if (settings != null)
        {
            // With ANGDIR 1 the angle is measured clockwise from ANGBASE; for example ANGBASE 90
            // and input 0 gives 90.
            g = AngdirCommand.ResolveCount(settings) == 1
                ? settings.AngbaseValue - g
                : g - settings.AngbaseValue;
        }
        // C# % keeps the sign, so a negative result is moved up; -30 becomes 330, which keeps it
        // in 0 to 360.
        g %= 360d;
        if (g < 0) g += 360d;

        return kieu switch
        {
            1 => DoPhutGiay(g, n),                                  // độ/phút/giây
            2 => So(g / 0.9, n) + "g",                              // grad = 360/400
            3 => So(g * Math.PI / 180d, n) + "r",                   // radian
            _ => So(g, n) + "°",                                    // 0: độ thập phân
        };
    }

    private static string So(double v, int n)
        => v.ToString("F" + n.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Độ/phút/giây: N = 0 chỉ độ, N ≤ 2 độ và phút, N &gt; 2 thêm giây với
    /// N − 4 chữ số thập phân (tối thiểu 0); phút/giây không vượt 60 sau
    /// làm tròn.
    /// </summary>
    private static string DoPhutGiay(double gocDo, int n)
    {
        int D = (int)Math.Floor(gocDo);
        double t = (gocDo - D) * 60d;

        // Whole degrees round half away from zero, and 359.6 gives 360, which wraps to 0°.
        if (n == 0) { int dv = (int)Math.Round(gocDo, MidpointRounding.AwayFromZero); if (dv >= 360) dv -= 360; return $"{dv}°"; }
        if (n <= 2)
        {
            // For example 10.999° gives 59.94 minutes, which rounds to 60 and carries to 11°0'.
            int ph = (int)Math.Round(t, MidpointRounding.AwayFromZero);
            if (ph >= 60) { ph -= 60; D++; }
            if (D >= 360) D -= 360;
            return $"{D}°{ph}'";
        }

        int P = (int)Math.Floor(t);
        double gi = (t - P) * 60d;
        // The seconds get n − 4 decimals with a minimum of 0, so n = 3 or 4 shows whole seconds
        // and n = 6 shows two decimals.
        int du = Math.Max(0, n - 4);
        double gv = Math.Round(gi, du, MidpointRounding.AwayFromZero);
        // Each rounding carry moves up a field: seconds to minutes, minutes to degrees, and 360
        // degrees wraps to 0.
        if (gv >= 60d) { gv -= 60d; P++; }
        if (P >= 60) { P -= 60; D++; }
        if (D >= 360) D -= 360;
        return $"{D}°{P}'{So(gv, du)}\"";
    }

    /// <summary>
    /// Góc kiểu surveyor: chữ phần tư <c>N/S</c>, góc lệch khỏi trục, chữ
    /// <c>d</c>, rồi <c>E/W</c>. Góc lệch làm tròn về 0 hoặc 90 thì chỉ trả
    /// chữ hướng.
    /// </summary>
    private static string PhuongVi(double gocToanHocDo, int n)
    {
        UnitFormatter.GocPhanTu(gocToanHocDo, out string ns, out string ew, out double ngoaiTruc);
        double muoi = Math.Round(ngoaiTruc, n, MidpointRounding.AwayFromZero);
        // The rounded offset decides whether only a direction letter is returned; otherwise the
        // number is formatted from the unrounded offset with n decimals.
        if (muoi == 0) return ns;
        if (muoi >= 90) return ew;
        return ns + So(ngoaiTruc, n) + "d" + ew;
    }

    /// <summary>
    /// Góc toán học từ a tới b theo độ: 0° = phía Đông, CCW dương.
    /// </summary>
    public static double GocToanHoc(Vec2 a, Vec2 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // Atan2 gives −180 to 180, so westward-south directions come out negative; DinhDangGoc
        // then normalizes them.
        return Math.Atan2(dy, dx) * 180d / Math.PI;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"AUPREC hiện tại: count={ResolveCount(settings)}, lastRun={(settings.AuprecLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"AUPREC = {ResolveCount(settings)} (áp cho góc hiện ra ở DIST, MEASUREGEOM và thanh toạ độ, cùng ANGBASE và ANGDIR).";
    }
}
