namespace GalbeLix.Core.Data;

/// <summary>Trạng thái một lần cập nhật liên kết bảng tính; chỉ ThanhCong là đã thay nội dung bảng.</summary>
public enum TrangThaiLienKet
{
    ThanhCong,
    KhongCoLienKet,
    ThieuDuongDanBanVe,
    MatTep,
    LoiDoc,
    TepRong,
    LechKhuonMau,
}
