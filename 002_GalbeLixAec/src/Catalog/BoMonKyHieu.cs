namespace GalbeLix.Aec.Catalog;

/// <summary>Bộ môn của một khối ký hiệu khi chuyển thành đối tượng MEP.</summary>
public enum BoMonKyHieu
{
    KhongRo,
    Dien,
    Nuoc,
    Khac = KhongRo,
}
