namespace GalbeLix.Aec.Commands;

/// <summary>Cột giá trị của bảng khối lượng (thứ tự cột CSV).</summary>
public enum CotKhoiLuong
{
    BeTongM3,
    KhoiXayM3,
    ThepKg,
    DienTichM2,
    ChieuDaiM,
    DayM,
    OngM,
    ThietBiCai,
    MachLo,
    OngNuocM,
    ThietBiVeSinhCai,
    MangCapM,
    PhuKienMangCapCai,
}
