using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Phân rã đa tuyến có bề rộng tại từng đoạn thành các tứ giác để tô; cung được lấy mẫu thành
/// 8 đoạn thẳng với bề rộng nội suy tuyến tính.
/// </summary>
public static class DaiDaTuyen
{
    /// <summary>Ngưỡng để coi một bề rộng là lớn hơn 0.</summary>
    private const double NguongBeRong = 1e-9;

    /// <summary>Đoạn ngắn hơn ngưỡng này bị bỏ qua.</summary>
    private const double DoanQuaNgan = 1e-9;

    /// <summary>Giới hạn hệ số kéo dài mép tại mối nối vát nhọn.</summary>
    private const double TranMuiNhon = 4.0;

    /// <summary>Đa tuyến có bề rộng (&gt;0) ở ít nhất một chỗ hay không.</summary>
    public static bool CoBeRong(CadPolyline pl)
    {
        // Without per-segment widths only the single overall width matters.
        if (!pl.CoBeRongTungDoan())
            return HopLe(pl.Width) > NguongBeRong;

        for (var i = 0; i < pl.Vertices.Count; i++)
        {
            // A segment counts if either end is wider than the threshold, so a taper from 0 still
            // needs filling.
            var (r0, r1) = pl.WidthAt(i);
            if (HopLe(r0) > NguongBeRong || HopLe(r1) > NguongBeRong)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Các tứ giác tô của đa tuyến có bề rộng, mỗi mẫu đoạn một tứ giác; mẫu có bề rộng 0 ở cả
    /// hai đầu bị bỏ qua. Không có bề rộng thì không trả gì.
    /// </summary>
    public static IEnumerable<IReadOnlyList<Vec2>> Manh(CadPolyline pl)
    {
        if (!CoBeRong(pl))
            yield break;

        var mau = CacMau(pl);
        if (mau.Count == 0)
            yield break;

        // Only a closed loop whose last sample meets the first joins the ends with a mitre;
        // otherwise both ends are square.
        var vong = LaVong(pl, mau);

        for (var k = 0; k < mau.Count; k++)
        {
            var m = mau[k];

            if (m.RongDau <= NguongBeRong && m.RongCuoi <= NguongBeRong)
                continue;

            // Mau is a struct, so the null neighbour is written as Mau? to mean an open end.
            var truoc = k > 0 ? mau[k - 1] : (vong ? mau[^1] : (Mau?)null);
            var sau = k < mau.Count - 1 ? mau[k + 1] : (vong ? mau[0] : (Mau?)null);

            // Mép tại đầu đoạn (nối với mẫu trước) và tại cuối đoạn (nối với mẫu sau).
            var (traiDau, phaiDau) = MepTaiDiem(
                m.A, m.Huong, m.RongDau / 2.0,
                truoc?.Huong, truoc?.RongCuoi,
                laDau: true);

            // The pair is swapped at the end point so the four corners run around the quad in
            // order: left start, right end, left end, right start.
            var (phaiCuoi, traiCuoi) = MepTaiDiem(
                m.B, m.Huong, m.RongCuoi / 2.0,
                sau?.Huong, sau?.RongDau,
                laDau: false);

            yield return [traiDau, phaiCuoi, traiCuoi, phaiDau];
        }
    }

    /// <summary>
    /// Các dãy điểm liên tiếp có bề rộng 0 của đa tuyến có bề rộng theo từng đoạn, để vẽ thành
    /// nét mảnh. Đa tuyến không có bề rộng theo từng đoạn thì không trả gì.
    /// </summary>
    public static IEnumerable<IReadOnlyList<Vec2>> NetManh(CadPolyline pl)
    {
        if (!pl.CoBeRongTungDoan())
            yield break;

        if (!CoBeRong(pl))
            yield break;

        List<Vec2>? day = null;
        foreach (var m in CacMau(pl))
        {
            if (m.RongDau <= NguongBeRong && m.RongCuoi <= NguongBeRong)
            {
                // Zero-width samples are chained into one run starting at the first sample's A;
                // consecutive samples share endpoints, so only B is added.
                day ??= [m.A];
                day.Add(m.B);
            }
            else
            {
                // A wide sample ends the current run; the wide part is drawn by Manh instead.
                if (day != null)
                    yield return day;
                day = null;
            }
        }

        if (day != null)
            yield return day;
    }

    /// <summary>Bề rộng hợp lệ: số hữu hạn dương, ngược lại là 0.</summary>
    private static double HopLe(double w) => double.IsFinite(w) && w > 0.0 ? w : 0.0;

    /// <summary>
    /// Các mẫu đoạn thẳng của đa tuyến kèm bề rộng đầu/cuối và hướng đơn vị; cung được lấy mẫu
    /// 8 đoạn, bề rộng nội suy dọc cung.
    /// </summary>
    private static List<Mau> CacMau(CadPolyline pl)
    {
        static void Them(List<Mau> ds, Vec2 p, Vec2 q, double ra, double rb)
        {
            var v = q - p;
            if (v.Length < DoanQuaNgan)
                return;
            ds.Add(new Mau(p, q, ra, rb, v.Normalized()));
        }

        var ketQua = new List<Mau>();
        var chiSo = 0;
        foreach (var (dau, cuoi, bulge) in pl.Segments())
        {
            var (r0, r1) = pl.WidthAt(chiSo);
            r0 = HopLe(r0);
            r1 = HopLe(r1);
            // The width index follows the segment order of Segments(), one entry per segment,
            // including across arcs.
            chiSo++;

            if (BulgeArc.IsStraight(bulge))
            {
                Them(ketQua, dau, cuoi, r0, r1);
                continue;
            }

            var diem = BulgeArc.Sample(dau, cuoi, bulge, 8).ToList();
            var truoc = dau;
            for (var k = 0; k < diem.Count; k++)
            {
                // Widths are interpolated by sample index, not arc length. Example: r0=0, r1=8, 8
                // samples, sample 2 runs from width 2 to 3.
                var t0 = (double)k / diem.Count;
                var t1 = (double)(k + 1) / diem.Count;
                Them(ketQua, truoc, diem[k], r0 + (r1 - r0) * t0, r0 + (r1 - r0) * t1);
                truoc = diem[k];
            }
        }

        return ketQua;
    }

    /// <summary>Đa tuyến đóng và mẫu cuối nối liền mẫu đầu.</summary>
    private static bool LaVong(CadPolyline pl, List<Mau> mau)
    {
        if (!pl.IsClosed || mau.Count <= 1)
            return false;

        // The wrap must close within DoanQuaNgan; skipped short segments can otherwise leave a
        // gap.
        return (mau[^1].B - mau[0].A).Length < DoanQuaNgan;
    }

    /// <summary>
    /// Hai điểm mép tại <paramref name="p"/>. Khi đoạn kề có cùng bề rộng tại mối nối thì mép
    /// được vát theo đường phân giác (hệ số kéo dài tối đa <see cref="TranMuiNhon"/>); ngược lại
    /// mép vuông góc với <paramref name="huong"/>.
    /// </summary>
    private static (Vec2, Vec2) MepTaiDiem(Vec2 p, Vec2 huong, double nua, Vec2? huongKe, double? rongKe, bool laDau)
    {
        var phap = huong.Perp();
        // A mitre is only used when both sides have the same half-width at the joint; a width
        // change gets a square edge so the two quads meet at their own widths.
        if (huongKe is not { } ke || rongKe is not { } rongK || Math.Abs(rongK / 2.0 - nua) > NguongBeRong)
            return (p + phap * nua, p - phap * nua);

        var vao = laDau ? ke : huong;
        var ra = laDau ? huong : ke;
        var tong = vao + ra;
        // Opposite directions (a 180 degree turn) cancel; the bisector is undefined, so a
        // perpendicular on the incoming side is used.
        if (tong.Length < DoanQuaNgan)
        {
            var vuong = vao.Perp().Normalized();
            return (p + vuong * nua, p - vuong * nua);
        }

        var phanGiac = tong.Normalized().Perp();
        var cos = Vec2.Dot(phanGiac, vao.Perp().Normalized());
        // The mitre is lengthened by 1/cos of half the turn, capped at TranMuiNhon. Example: a 90
        // degree turn gives cos about 0.707, factor about 1.414; a very sharp turn is capped at 4.
        var heSo = Math.Abs(cos) < 1e-6 ? TranMuiNhon : Math.Min(TranMuiNhon, 1.0 / Math.Abs(cos));
        return (p + phanGiac * (nua * heSo), p - phanGiac * (nua * heSo));
    }

    private readonly record struct Mau(Vec2 A, Vec2 B, double RongDau, double RongCuoi, Vec2 Huong);
}
