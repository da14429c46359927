namespace GalbeLix.Core.CapNhat;

/// <summary>Các bước của một lần cập nhật (<see cref="DichVuCapNhat.TrangThai"/>).</summary>
public enum TrangThaiCapNhat
{
    /// <summary>Chưa hỏi máy chủ.</summary>
    KhongKetNoi,
    DangHoi,
    /// <summary>Đang dùng bản mới nhất.</summary>
    DangDung,
    CoBanMoi,
    DangTai,
    /// <summary>Bản mới đã tải và giải nén, chờ khởi động lại để thay tệp.</summary>
    SanSang,
    ChoKhoiDongLai,
    Hong,

    /// <summary>Tên khác của <see cref="Hong"/> mà giao diện dùng.</summary>
    Loi = Hong,
    /// <summary>Tên khác của <see cref="SanSang"/> mà hộp ép cập nhật dùng.</summary>
    SanSangCaiDat = SanSang,
}
