namespace GalbeLix.Core.Script;

/// <summary>Loại lỗi của kịch bản; <see cref="LoiKichBan.TieuDe"/> đặt tiêu đề cho từng loại.</summary>
public enum LoaiLoi
{
    CuPhap,
    TenChuaBiet,
    KhongGoiDuoc,
    SaiSoThamSo,
    SaiKieu,
    ChiaCho0,
    TranSo,
    NgoaiKhoang,
    VuotHanMuc,
    DungCoBao,
    NoiBo
}
