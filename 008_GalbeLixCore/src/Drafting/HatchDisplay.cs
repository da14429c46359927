using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Cách hiển thị vùng tô dùng chung cho màn hình, in và hộp thoại: hai màu chuyển sắc, trục chuyển sắc,
/// màu nền dưới hoạ tiết, độ đục mặc định theo HPTRANSPARENCY, và lớp phủ mật độ khi hoạ tiết quá dày.
/// </summary>
public static class HatchDisplay
{
    /// <summary>Độ đục mặc định: vùng tô thường nửa đục, chuyển sắc đục hẳn.</summary>
    private const byte DucMacDinhTo = 128, DucMacDinhChuyenSac = 255;

    /// <summary>Khoảng cách đường hoạ tiết trên màn hình (px) dưới mức này thì thay bằng lớp phủ mật độ.</summary>
    private const double KhoangPxToiThieu = 3.0;

    /// <summary>Hai màu RGB của chuyển sắc; một màu thì màu hai là màu một pha trắng (GradientTint → 1) hoặc đen (→ 0).</summary>
    public static ((byte, byte, byte), (byte, byte, byte)) HaiMauChuyenSac(CadHatch hatch, Func<int, (byte, byte, byte)> aciRgb)
    {
        var mot = aciRgb(hatch.GradientColorStart);
        if (!hatch.GradientOneColor) return (mot, aciRgb(hatch.GradientColorEnd));
        double t = Math.Clamp(double.IsFinite(hatch.GradientTint) ? hatch.GradientTint : 1, 0, 1);
        byte Pha(byte c) => (byte)Math.Round(t >= 0.5 ? c + (255 - c) * (t - 0.5) * 2 : c * t * 2);
        return (mot, (Pha(mot.Item1), Pha(mot.Item2), Pha(mot.Item3)));
    }

    /// <summary>Hai đầu trục chuyển sắc thẳng: qua tâm hộp bao, theo góc, phủ hết hình chiếu của biên lên trục.</summary>
    public static (Vec2 From, Vec2 To) TrucChuyenSac(IReadOnlyList<Vec2> boundary, double angleDeg, bool centered)
    {
        if (boundary.Count == 0) return (Vec2.Zero, new Vec2(1, 0));
        var tam = new Vec2((boundary.Min(p => p.X) + boundary.Max(p => p.X)) / 2, (boundary.Min(p => p.Y) + boundary.Max(p => p.Y)) / 2);
        double g = (double.IsFinite(angleDeg) ? angleDeg : 0) * Math.PI / 180;
        var u = new Vec2(Math.Cos(g), Math.Sin(g));
        double lo = boundary.Min(p => Vec2.Dot(p - tam, u)), hi = boundary.Max(p => Vec2.Dot(p - tam, u));
        if (centered) { hi = Math.Max(Math.Abs(lo), Math.Abs(hi)); lo = -hi; }
        if (hi - lo < 1e-9) hi = lo + 1;
        return (tam + u * lo, tam + u * hi);
    }

    /// <summary>Màu nền (ACI) vẽ dưới hoạ tiết; null khi không đặt hoặc là vùng tô đặc/chuyển sắc.</summary>
    public static int? NenMauDuoiHoaTiet(CadHatch hatch) =>
        hatch.BackgroundColorIndex is > 0 and <= 256 && !hatch.IsGradient && !hatch.IsWipeout
        && !string.Equals(hatch.Pattern, "SOLID", StringComparison.OrdinalIgnoreCase)
            ? hatch.BackgroundColorIndex : null;

    /// <summary>HPLINETYPE khác 0: hoạ tiết vẽ theo kiểu nét của vùng tô.</summary>
    public static bool ShowsPatternLinetype(DraftingSettings settings) => settings.HplinetypeCount != 0;

    private static byte TuHpTransparency(DraftingSettings s, byte macDinh)
    {
        if (HptransparencyCommand.ResolveKind(s) != 0) return macDinh;
        int pt = HptransparencyCommand.ResolveCount(s);
        return pt > 0 ? (byte)(255 - Math.Round(255.0 * pt / 100)) : macDinh;
    }

    public static byte ResolveFillOpacity(DraftingSettings s) => TuHpTransparency(s, DucMacDinhTo);

    public static byte ResolveGradientOpacity(DraftingSettings s) => TuHpTransparency(s, DucMacDinhChuyenSac);

    /// <summary>
    /// Khi mọi họ đường đều dày hơn <see cref="KhoangPxToiThieu"/> px trên màn hình thì trả độ đục (0..1) của lớp
    /// phủ thay cho từng nét: tổng phủ của các họ (tỉ lệ mực × bề rộng nét px ÷ khoảng px); null thì vẽ nét.
    /// </summary>
    public static double? LodFillAlpha(IReadOnlyList<(double, double)> families, double cameraScale, double beRongNetPx)
    {
        if (families.Count == 0 || !(cameraScale > 0)) return null;
        double trong = 1;
        foreach (var (buoc, muc) in families)
        {
            double px = Math.Abs(buoc) / cameraScale;
            if (!double.IsFinite(px) || px >= KhoangPxToiThieu) return null;
            trong *= 1 - Math.Clamp(muc * beRongNetPx / Math.Max(px, 1e-9), 0, 1);
        }
        return Math.Clamp(1 - trong, 0.05, 1);
    }
}
