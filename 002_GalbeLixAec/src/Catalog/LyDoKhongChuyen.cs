namespace GalbeLix.Aec.Catalog;

/// <summary>Vì sao một ký hiệu không chuyển được thành đối tượng MEP.</summary>
public enum LyDoKhongChuyen
{
    Khong,
    ChuaRoLoai,
    DienNhe,
    HaTang,
}
