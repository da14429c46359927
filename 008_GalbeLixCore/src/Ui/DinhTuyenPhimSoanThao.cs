namespace GalbeLix.Core.Ui;

/// <summary>
/// Ctrl+V/C/X/A thuộc về ô chữ đang giữ tiêu điểm hay về bản vẽ. Ô chữ chỉ giữ phím khi phím có
/// việc để làm trên chữ của nó: dán vào ô sửa được đang có chữ, chép/cắt vùng đang bôi, chọn hết
/// khi ô có chữ. Ô lệnh trống thì các phím này vẫn chép/dán/chọn đối tượng bản vẽ.
/// </summary>
public static class DinhTuyenPhimSoanThao
{
    public static bool ThuocVeOChu(PhimSoanThao phim, bool suaDuoc, int doDaiVungChon, int doDaiChu) => phim switch
    {
        PhimSoanThao.Dan => suaDuoc && doDaiChu > 0,
        PhimSoanThao.Chep => doDaiVungChon > 0,
        PhimSoanThao.Cat => suaDuoc && doDaiVungChon > 0,
        PhimSoanThao.ChonTatCa => doDaiChu > 0,
        _ => false,
    };
}
