namespace GalbeLix.Aec.Commands;

/// <summary>Cách gộp dòng bảng khối lượng.</summary>
public enum KieuGopKhoiLuong
{
    Tang,
    MacBeTong,
    TietDien,
    DuongKinhThep,
}
