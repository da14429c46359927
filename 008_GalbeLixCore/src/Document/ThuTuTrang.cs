namespace GalbeLix.Core.Document;

/// <summary>Thứ tự trang khi in nhiều khung: theo thứ tự vẽ, trái sang phải từng hàng, trên xuống dưới từng cột.</summary>
public enum ThuTuTrang
{
    TheoThuTuVe,
    TraiSangPhai,
    TrenXuongDuoi,

    ThuTuVe = TheoThuTuVe,
    TraiPhaiTungHang = TraiSangPhai,
    TrenDuoiTungCot = TrenXuongDuoi,
}
