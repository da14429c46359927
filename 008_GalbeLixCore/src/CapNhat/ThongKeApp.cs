namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Thông tin ẩn danh gửi kèm khi hỏi bản cập nhật: số phiên bản, mã máy ngẫu nhiên (<see cref="MaMay"/>)
/// và cờ bản cài mới. Không có tên người dùng, tên máy hay nội dung bản vẽ.
/// </summary>
public static class ThongKeApp
{
    /// <summary>Số phiên bản dạng "x.y.z" (bỏ hậu tố); không đúng dạng thì null.</summary>
    public static string? SoPhienBan(string? phienBan)
        => BanTinCapNhat.PhanTichPhienBan(phienBan) is var (maj, min, patch) ? $"{maj}.{min}.{patch}" : null;

    /// <summary>Chuỗi User-Agent của ứng dụng: "ZalleTia/x.y.z".</summary>
    public static string UserAgent(string? phienBan)
        => ProductInfo.ProductName + "/" + (SoPhienBan(phienBan) ?? "0.0.0");

    /// <summary>
    /// Địa chỉ bản tin cập nhật kèm phiên bản, mã máy và cờ máy mới; <paramref name="goc"/> null thì
    /// dùng <see cref="DichVuCapNhat.DiaChiBanTinMacDinh"/>.
    /// </summary>
    public static string DiaChiHoi(string phienBan, string maMay, bool maMoi, string? goc)
    {
        string dc = goc ?? DichVuCapNhat.DiaChiBanTinMacDinh;
        string noi = dc.Contains('?') ? "&" : "?";
        return dc + noi + "v=" + Uri.EscapeDataString(SoPhienBan(phienBan) ?? "0.0.0")
               + "&m=" + Uri.EscapeDataString(maMay ?? "") + (maMoi ? "&moi=1" : "");
    }
}
