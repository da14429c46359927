using GalbeLix.Core.Document;

namespace GalbeLix.Core.Drafting;

// MauNetXemTruoc (mẫu nét xem trước): bản được dựng nằm ở MauNetXemTruoc.cs.

/// <summary>Nguồn mẫu nét viễn đồ thị xem trước đã dùng.</summary>
public enum NguonMauNet
{
    /// <summary>Kiểu nét liền.</summary>
    Lien,
    /// <summary>Mẫu từ định nghĩa LTYPE trong bản vẽ.</summary>
    DinhNghiaBanVe,
    /// <summary>Mẫu từ kho đường kiểu dựng sẵn.</summary>
    KhoDungSan,
    /// <summary>Mẫu dự phòng chỉ dùng trên viễn đồ thị xem trước.</summary>
    PhanLoaiManHinh
}

/// <summary>
/// Tính mẫu nét co giãn phục vụ xem trước viễn đồ thị.
/// </summary>
public static class XemTruocKieuNet
{
    private static readonly MauNetXemTruoc NetLien = new(
        true,
        Array.Empty<double>(),
        NguonMauNet.Lien);

    /// <summary>Bề rộng viễn đồ thị xem trước mặc định.</summary>
    public const double BeRongMacDinh = 60;
    /// <summary>Đoạn có độ dài nhỏ hơn giá trị này dùng làm chấm có kích thước nhìn thấy được.</summary>
    public const double DoanNhoNhatPx = 2;
    /// <summary>Độ dài chấm hiển thị dùng làm đơn vị trong mẫu nét có chấm.</summary>
    public const double DoDaiChamPx = 2;
    /// <summary>Số chu kỳ tối thiểu của nét cho mỗi lần xuất hiện trong viễn đồ thị.</summary>
    public const double SoChuKyToiThieu = 2;
    private const double DonViTrenBeRong = 72;

    /// <summary>Tính chiều dài nét và nét trống xem trước với mẫu được dựng theo tỉ lệ.</summary>
    public static MauNetXemTruoc Tinh(
        string? ten,
        LinetypeLibrary kho,
        double beRongPx = BeRongMacDinh)
    {
        // A missing, zero, negative, NaN or infinite width falls back to the 60 px default, so
        // later scaling never divides by or multiplies with an unusable width.
        var w = double.IsFinite(beRongPx) && beRongPx > 0 ? beRongPx : BeRongMacDinh;
        var tenChuan = (ten ?? "").Trim();
        var loai = LinetypeDisplay.PhanLoai(tenChuan);
        // Solid and by-layer line types never reach the pattern lookup; they always preview as a
        // solid line.
        if (loai is KieuNet.Lien or KieuNet.TheoLop)
            return NetLien;

        // Lookup order is the drawing's own LTYPE, then the built-in catalog, then a screen-only
        // fallback. A definition that exists but cannot be scaled falls through to the next
        // source.
        var dinhNghia = TimTrongKho(kho, tenChuan);
        if (dinhNghia != null &&
            TryCoGian(dinhNghia.Pattern, w, NguonMauNet.DinhNghiaBanVe, out var doan))
            return doan;

        if (LinetypeCatalog.TryGet(tenChuan, out var dungSan) &&
            TryCoGian(dungSan.Pattern, w, NguonMauNet.KhoDungSan, out var dungSanDoan))
            return dungSanDoan;

        // The screen pattern holds plain lengths. Odd positions are negated so they read as gaps,
        // matching the sign convention TryCoGian expects: positive for a dash, negative for a gap,
        // zero for a dot.
        var mauManHinh = LinetypeDisplay.MauManHinh(loai)
            .Select((v, i) => i % 2 == 0 ? v : -v)
            .ToList();
        return TryCoGian(mauManHinh, w, NguonMauNet.PhanLoaiManHinh, out var manHinh)
            ? manHinh
            : NetLien;
    }

    private static LinetypeDefinition? TimTrongKho(LinetypeLibrary? kho, string ten)
    {
        if (kho?.Types == null || ten.Length == 0) return null;
        // An exact-case match wins. Otherwise the first case-insensitive key in dictionary
        // enumeration order is used.
        if (kho.Types.TryGetValue(ten, out var d)) return d;
        foreach (var (key, value) in kho.Types)
            if (string.Equals(key, ten, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

    /// <summary>
    /// Co giãn mẫu nét theo bề rộng viễn đồ thị xem trước:
    /// <list type="bullet">
    /// <item><description>Mọi đoạn (nét và hở) nhân cùng một tỉ lệ, mỗi đoạn ít nhất DoanNhoNhatPx; tỉ lệ được
    /// giảm dần (tối đa 8 lần) đến khi tổng ≤ bề rộng ÷ 2.</description></item>
    /// <item><description>Chấm (giá trị 0): nét dài DoanNhoNhatPx.</description></item>
    /// <item><description>Các đoạn cùng loại liền nhau được gộp; mẫu được xoay để bắt đầu bằng nét và
    /// kết thúc bằng hở.</description></item>
    /// </list>
    /// </summary>
    private static bool TryCoGian(
        IReadOnlyList<double> mau,
        double w,
        NguonMauNet nguon,
        out MauNetXemTruoc kq)
    {
        kq = NetLien;
        if (mau == null || mau.Count == 0) return false;
        if (mau.Any(v => !double.IsFinite(v))) return false;
        // A pattern made only of gaps has nothing to draw, so it is rejected and the next source
        // is tried.
        if (!mau.Any(v => v >= 0)) return false;
        // A pattern with no gaps is treated as solid, but the source is still reported.
        if (!mau.Any(v => v < 0))
        {
            kq = NetLien with { Nguon = nguon };
            return true;
        }

        var tongGoc = mau.Sum(Math.Abs);
        // Maps 72 pattern units onto the preview width. For example, w = 60 gives s ≈ 0.833 px per
        // unit.
        var s = w / DonViTrenBeRong;
        var bienDoInToiDa = w / 2;
        // One period is capped at half the width so at least two repeats are visible. For example,
        // a total of 100 units at w = 60 would be 83 px, so s drops to 30 / 100 = 0.3.
        if (tongGoc * s > bienDoInToiDa) s = bienDoInToiDa / tongGoc;

        List<(double Dai, bool LaNet)> px() => mau.Select(v =>
            v == 0 ? (DoanNhoNhatPx, true) :
            v > 0  ? (Math.Max(v * s, DoanNhoNhatPx), true) :
                     (Math.Max(-v * s, DoanNhoNhatPx), false)).ToList();

        var p = px();
        // Clamping short segments up to DoanNhoNhatPx can push the total back over the cap. Each
        // pass shrinks only the segments that are still above the minimum.
        for (var it = 0; it < 8 && p.Sum(d => d.Dai) > bienDoInToiDa + 1e-9; it++)
        {
            var root = 0d;
            var dongNhatMat = 0d;
            for (var i = 0; i < mau.Count; i++)
            {
                var raw = Math.Abs(mau[i]) * s;
                // Dots and clamped segments keep a fixed length, so they count as budget that
                // cannot shrink.
                if (mau[i] == 0 || raw <= DoanNhoNhatPx)
                    root += p[i].Dai;
                else
                    dongNhatMat += raw;
            }
            // If nothing can shrink, or the fixed parts alone fill the cap, the loop stops. The
            // period may then stay wider than half the preview.
            if (dongNhatMat <= 0 || root >= bienDoInToiDa) break;
            s *= (bienDoInToiDa - root) / dongNhatMat;
            p = px();
        }

        var v1 = new List<(double Dai, bool LaNet)>();
        foreach (var doan in p)
        {
            // Adjacent dashes, or adjacent gaps, are joined so the output strictly alternates.
            if (v1.Count > 0 && v1[^1].LaNet == doan.LaNet) v1[^1] = (v1[^1].Dai + doan.Dai, doan.LaNet);
            else v1.Add(doan);
        }

        // A leading gap is moved to the end so the output starts with a dash. If it lands next to
        // a trailing gap, the two are merged.
        if (!v1[0].LaNet)
        {
            v1.Add(v1[0]);
            v1.RemoveAt(0);
            if (v1.Count > 1 && v1[^1].LaNet == v1[^2].LaNet)
            {
                v1[^2] = (v1[^2].Dai + v1[^1].Dai, v1[^2].LaNet);
                v1.RemoveAt(v1.Count - 1);
            }
        }

        // The pattern repeats, so a trailing dash joins the leading dash and the output ends with
        // a gap.
        if (v1.Count > 1 && v1[^1].LaNet)
        {
            v1[0] = (v1[0].Dai + v1[^1].Dai, true);
            v1.RemoveAt(v1.Count - 1);
        }

        // If merging leaves a single segment, there is no visible gap, so the result is solid.
        if (v1.Count < 2)
        {
            kq = NetLien with { Nguon = nguon };
            return true;
        }

        kq = new MauNetXemTruoc(false, Array.AsReadOnly(v1.Select(d => d.Dai).ToArray()), nguon);
        return true;
    }
}
