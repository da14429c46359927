namespace GalbeLix.App;

/// <summary>Lối ra của hộp thoại cập nhật bắt buộc (<see cref="EpCapNhatWindow"/>).</summary>
public enum QuyetDinhEpCapNhat
{
    /// <summary>Đóng app, không cập nhật.</summary>
    Thoat,
    /// <summary>Cập nhật ngay.</summary>
    CapNhat,
    /// <summary>Lưu bản vẽ rồi cập nhật.</summary>
    LuuRoiCapNhat,
    /// <summary>Tải lỗi: tạm bỏ lượt ép, lần mở sau hỏi lại.</summary>
    HayThuSau,
}
