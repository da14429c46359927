using System.Globalization;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Tùy chọn in nhiều khung: khổ giấy, hướng, tỉ lệ (mẫu số), căn giữa hoặc lệch tay.
/// </summary>
public sealed record TuyChonInNhieuKhung
{
    /// <summary>Khổ giấy; mặc định A3.</summary>
    public string KhoGiay { get; init; } = "A3";
    public HuongGiayKhung Huong { get; init; }
    /// <summary>Mẫu số tỉ lệ. <b>Null = vừa khổ</b>.</summary>
    public double? TiLe { get; init; }
    public bool CanGiua { get; init; } = true;
    public double LechXMm { get; init; }
    public double LechYMm { get; init; }
    /// <summary>Bảng nét in; mặc định "Đơn sắc".</summary>
    public string BangNet { get; init; } = "Đơn sắc";
}

/// <summary>Một trang in cho một khung.</summary>
public sealed record TrangKhung(
    int SoThuTu, KhungIn Khung, string KhoGiay, bool Ngang,
    double GiayRongMm, double GiayCaoMm, double MauSo, bool VuaKho,
    double PadX, double PadY)
{
    /// <summary>Kích thước trang theo đơn vị bản vẽ.</summary>
    public double PageW => GiayRongMm * MauSo;
    /// <summary>
    /// Example: a 420 mm side at 1:100 is 42000 drawing units.
    /// </summary>
    public double PageH => GiayCaoMm * MauSo;
    /// <summary>
    /// A pen of 0.125 mm on paper scaled to drawing units, e.g. 12.5 at 1:100.
    /// </summary>
    public double Pen => MauSo * 0.125;

    /// <summary>
    /// 72 points per inch over 25.4 mm per inch, divided by the scale, e.g. about 0.0283 pt per
    /// unit at 1:100.
    /// </summary>
    public double PointsPerPageUnit => 72.0 / 25.4 / MauSo;
    public double PagePointsWidth => GiayRongMm * 72.0 / 25.4;
    public double PagePointsHeight => GiayCaoMm * 72.0 / 25.4;

    /// <summary>
    /// Khung (cộng phần đệm) nằm gọn trong giấy sau khi trừ mép in của khổ giấy
    /// (mặc định 10 mm nếu không biết khổ).
    /// </summary>
    public bool VuaVungIn
    {
        get
        {
            // The paper margin in mm is scaled to drawing units, e.g. 10 mm at 1:50 becomes 500.
            var le = (PlotPageGeometry.TryGetPaper(KhoGiay, out PlotPaper giay) ? giay.LeMm : 10.0) * MauSo;
            // The tolerance is relative to page size, so float rounding at large scales does not
            // reject a frame that fits exactly.
            double bien = 1e-6 * Math.Max(PageW, PageH);
            return PadX >= le - bien && PadY >= le - bien
                && PadX + Khung.Rong <= PageW - le + bien
                && PadY + Khung.Cao <= PageH - le + bien;
        }
    }

    public string MoTa()
        => string.Create(CultureInfo.InvariantCulture,
            $"{SoThuTu}. {Khung.Nguon}{(Khung.SoTo is { Length: > 0 } ? " [" + Khung.SoTo + "]" : "")} — {Khung.Rong:0.#}×{Khung.Cao:0.#} — {KhoGiay} {(Ngang ? "ngang" : "đứng")}, 1:{MauSo:0.###}{(VuaKho ? " (vừa khổ)" : "")}");
}
