namespace GalbeLix.Core.Entities;

/// <summary>
/// Điểm gắn chữ của đường dẫn, theo thứ tự hàng 1..5 của hộp thoại; 0 (mặc định) không dịch neo.
/// </summary>
public enum DiemGanChuDuongDan
{
    DinhDongDau = 1,
    GiuaDongDau = 2,
    GiuaKhoiChu = 3,
    GiuaDongCuoi = 4,
    DayDongCuoi = 5,

    TrenNganDau = DinhDongDau,
    VanBan = DayDongCuoi,
}
