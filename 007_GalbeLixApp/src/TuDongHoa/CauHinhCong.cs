namespace GalbeLix.App.TuDongHoa;

/// <summary>
/// Cấu hình cổng cho một lần khởi động. Tách khỏi <c>Environment.GetEnvironmentVariable</c> để
/// quyết định <b>mở hay không</b> là hàm thuần — kiểm được mọi tổ hợp biến mà không cần đụng vào
/// biến môi trường của máy đang chạy.
/// </summary>
/// <remarks>
/// <b>Tắt có ưu tiên hơn bật.</b> Khi biến tắt là <c>1</c> hoặc <c>true</c> thì cổng không mở,
/// bất kể biến tệp phát hiện.
/// </remarks>
public static class CauHinhCong
{
    public const string BienTat = "ZALLETIA_KHONG_MO_CONG";
    public const string BienTepPhatHien = "ZALLETIA_CONG_JSON";

    public sealed record KetQua(bool Mo, string? TepPhatHien, string? LyDoTat);

    public static KetQua Doc(Func<string, string?> docBien)
    {
        // An unset variable counts as empty. " TRUE " and "1" disable the gate, while "0", "yes"
        // or an empty value do not.
        var tat = (docBien(BienTat) ?? "").Trim();
        if (tat == "1" || tat.Equals("true", StringComparison.OrdinalIgnoreCase))
            return new KetQua(false, null, $"{BienTat}={tat}");

        var p = (docBien(BienTepPhatHien) ?? "").Trim();
        // A blank or whitespace path still opens the gate, just with no discovery file, e.g. "  "
        // gives Mo=true and TepPhatHien=null.
        return new KetQua(true, p.Length == 0 ? null : p, null);
    }

    public static KetQua DocTuMoiTruong() => Doc(Environment.GetEnvironmentVariable);
}
