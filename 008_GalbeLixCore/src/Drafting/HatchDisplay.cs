using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Quy tắc hiển thị vùng tô dùng chung cho màn hình, bản in và hộp thoại: độ đục mặc định, nền dưới hoạ tiết,
/// hai màu và trục chuyển sắc, mẫu quá dày thì tô phẳng, nét mẫu theo linetype (HPLINETYPE).
/// </summary>
public static class HatchDisplay
{
    /// <summary>Độ đục vùng tô mới theo HPTRANSPARENCY: giá trị riêng 0–90 % → 255·(100−t)/100; theo lớp / khối hoặc 0 → 128.</summary>
    public static byte ResolveFillOpacity(DraftingSettings s) => DoDuc(s, 128);

    /// <summary>Như <see cref="ResolveFillOpacity"/> cho vùng chuyển sắc; mặc định đục hẳn (255).</summary>
    public static byte ResolveGradientOpacity(DraftingSettings s) => DoDuc(s, 255);

    private static byte DoDuc(DraftingSettings s, byte macDinh)
    {
        if (HptransparencyCommand.ResolveKind(s) != 0) return macDinh;
        int t = HptransparencyCommand.ResolveCount(s);
        return t <= 0 ? macDinh : (byte)Math.Clamp((int)Math.Round(255.0 * (100 - t) / 100.0, MidpointRounding.AwayFromZero), 0, 255);
    }

    /// <summary>Màu nền (ACI 1–255) tô dưới hoạ tiết; null với tô đặc, chuyển sắc, wipeout hoặc không đặt nền.</summary>
    public static int? NenMauDuoiHoaTiet(CadHatch h)
        => h.IsWipeout || h.IsGradientFill || h.IsSolidFill || h.BackgroundColorIndex is < 1 or > 255 ? null : h.BackgroundColorIndex;

    /// <summary>
    /// Hai màu của vùng chuyển sắc (RGB). Một màu: màu thứ hai là màu thứ nhất pha về trắng theo sắc độ
    /// (<see cref="CadHatch.GradientTint"/> 0 = tối, 1 = sáng).
    /// </summary>
    public static ((byte, byte, byte), (byte, byte, byte)) HaiMauChuyenSac(CadHatch h, Func<int, (byte, byte, byte)> aciRgb)
    {
        var mau1 = aciRgb(h.GradientColorStart);
        if (!h.GradientOneColor) return (mau1, aciRgb(h.GradientColorEnd));
        double t = Math.Clamp(h.GradientTint, 0, 1);
        byte Pha(byte c) => (byte)Math.Round(t >= 0.5 ? c + (255 - c) * (t - 0.5) * 2 : c * t * 2);
        return (mau1, (Pha(mau1.Item1), Pha(mau1.Item2), Pha(mau1.Item3)));
    }

    /// <summary>
    /// Trục chuyển sắc tuyến tính qua khung bao của biên theo góc (độ): giữa → ngang qua tâm; không giữa → dời
    /// một phần tư về phía đầu, như AutoCAD.
    /// </summary>
    public static (Vec2 From, Vec2 To) TrucChuyenSac(IReadOnlyList<Vec2> bien, double gocDo, bool giua)
    {
        if (bien.Count == 0) return (Vec2.Zero, new Vec2(1, 0));
        var huong = new Vec2(1, 0).Rotate(gocDo * Math.PI / 180);
        var tam = new Vec2((bien.Min(p => p.X) + bien.Max(p => p.X)) / 2, (bien.Min(p => p.Y) + bien.Max(p => p.Y)) / 2);
        double lo = bien.Min(p => Vec2.Dot(p - tam, huong)), hi = bien.Max(p => Vec2.Dot(p - tam, huong));
        if (hi - lo < 1e-9) hi = lo + 1;
        var from = tam + huong * lo;
        var to = tam + huong * hi;
        if (!giua)
        {
            var lech = huong * ((hi - lo) / 4);
            from -= lech;
            to -= lech;
        }
        return (from, to);
    }

    /// <summary>
    /// Mẫu dày quá (khoảng cách đường nhỏ hơn 3 px ở tỉ lệ hiện tại): trả độ phủ 0–1 để tô phẳng thay cho vẽ từng
    /// đường; null khi mẫu đủ thưa để vẽ thật.
    /// </summary>
    public static double? LodFillAlpha(IReadOnlyList<(double Buoc, double Muc)> hoDuong, double tiLeCamera, double netPx)
    {
        if (hoDuong.Count == 0 || !(tiLeCamera > 0)) return null;
        double phu = 0;
        foreach (var (buoc, muc) in hoDuong)
        {
            double px = buoc / tiLeCamera;
            if (!(px > 0) || px >= 3) return null;
            phu += Math.Clamp(muc, 0, 1) * netPx / px;
        }
        return Math.Clamp(phu, 0.05, 1);
    }

    /// <summary>Nét hoạ tiết vẽ theo linetype của vùng tô khi HPLINETYPE = 1.</summary>
    public static bool ShowsPatternLinetype(DraftingSettings s) => HplinetypeCommand.ResolveCount(s) == 1;
}
