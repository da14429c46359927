namespace GalbeLix.Core.Entities;

/// <summary>
/// Điểm gắn chữ vào đỉnh cuối đường dẫn (QLEADER): mặc định chữ ngồi trên ngạnh, không dời;
/// năm chế độ giữa theo thứ tự hàng trong hộp thoại (1..5).
/// </summary>
public enum DiemGanChuDuongDan
{
    TrenNganDau,
    DinhDongDau,
    GiuaDongDau,
    GiuaKhoiChu,
    GiuaDongCuoi,
    DayDongCuoi,
    VanBan,
}
