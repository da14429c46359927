namespace GalbeLix.Core.Script;

/// <summary>
/// Creates <see cref="LoiKichBanException"/> instances of each kind for built-in functions.
/// </summary>
public static class LoiTao
{
    /// <summary>Value of the wrong type.</summary>
    public static Exception SaiKieu(string thongDiep, ViTri vi) =>
        new LoiKichBanException(LoaiLoi.SaiKieu, thongDiep, vi);

    /// <summary>Value out of range.</summary>
    public static Exception NgoaiKhoang(string thongDiep, ViTri vi) =>
        new LoiKichBanException(LoaiLoi.NgoaiKhoang, thongDiep, vi);

    /// <summary>Arithmetic error such as division by zero.</summary>
    public static Exception PhepTinh(string thongDiep, ViTri vi) =>
        new LoiKichBanException(LoaiLoi.ChiaCho0, thongDiep, vi);

    /// <summary>A value that is not a function was called.</summary>
    public static Exception KhongGoiDuoc(string thongDiep, ViTri vi) =>
        new LoiKichBanException(LoaiLoi.KhongGoiDuoc, thongDiep, vi);

    /// <summary>Wrong number of arguments.</summary>
    public static Exception SaiSoThamSo(string thongDiep, ViTri vi) =>
        new LoiKichBanException(LoaiLoi.SaiSoThamSo, thongDiep, vi);
}
