using System.Text.Json;

namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Update notice read from JSON. An instance exists only after every required field has passed its
/// check.
/// </summary>
public sealed class BanTinCapNhat
{
    public required string PhienBan { get; init; }
    public required string DiaChiTep { get; init; }
    public required string Sha256 { get; init; }
    public required long CoByte { get; init; }
    public string? DiaChiGhiChu { get; init; }

    public static BanTinCapNhat? Doc(string json, out string loi)
    {
        loi = "";
        if (string.IsNullOrWhiteSpace(json)) { loi = "Bản tin cập nhật rỗng."; return null; }
        JsonElement goc;
        // Clone keeps the root usable after the JsonDocument is disposed at the end of the try.
        try { using JsonDocument doc = JsonDocument.Parse(json); goc = doc.RootElement.Clone(); }
        catch (JsonException e) { loi = "Bản tin cập nhật không phải JSON hợp lệ: " + e.Message; return null; }
        if (goc.ValueKind != JsonValueKind.Object) { loi = "Bản tin cập nhật phải là một đối tượng JSON."; return null; }

        // Chuoi gives null for a missing key or a non-string value, so a version written as a JSON
        // number fails the check below.
        string? phienBan = Chuoi(goc, "phienBan"), diaChi = Chuoi(goc, "diaChiTep"),
                bam = Chuoi(goc, "sha256"), ghiChu = Chuoi(goc, "diaChiGhiChu");

        if (!HopLePhienBan(phienBan)) { loi = $"Số hiệu phiên bản không hợp lệ: '{phienBan}'."; return null; }
        // The download address must be absolute and https. Plain http passes only for a loopback
        // host while the test environment variable is set.
        if (string.IsNullOrWhiteSpace(diaChi)
            || !Uri.TryCreate(diaChi, UriKind.Absolute, out Uri? uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !LaMayNayKhiThuNghiem(uri)))
        { loi = $"Địa chỉ tải không hợp lệ hoặc không phải https: '{diaChi}'."; return null; }
        if (!HopLeBam(bam)) { loi = "Mã băm SHA-256 phải là 64 ký tự hex."; return null; }
        // coByte must be a JSON number that fits in Int64 and is above zero. 10.5 or the string
        // "10" is rejected.
        if (!goc.TryGetProperty("coByte", out JsonElement coEl) || coEl.ValueKind != JsonValueKind.Number
            || !coEl.TryGetInt64(out long co) || co <= 0)
        { loi = "Cỡ gói (coByte) phải là một số nguyên dương."; return null; }

        return new BanTinCapNhat
        {
            PhienBan = phienBan!, DiaChiTep = diaChi!, Sha256 = bam!.ToLowerInvariant(), CoByte = co,
            DiaChiGhiChu = string.IsNullOrWhiteSpace(ghiChu) ? null : ghiChu
        };
    }

    private static string? Chuoi(JsonElement goc, string ten)
        => goc.TryGetProperty(ten, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>Địa chỉ http chỉ được phép khi thử nghiệm ở máy này (cổng giả lập). Sản phẩm thật luôn
    /// bắt https — đúng bằng "tải qua https".</summary>
    private static bool LaMayNayKhiThuNghiem(Uri uri)
        => string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
           && uri.IsLoopback
           && !string.IsNullOrWhiteSpace(
               Environment.GetEnvironmentVariable("ZALLETIA_CAPNHAT_JSON"));

    public static bool HopLeBam(string? bam) => bam is { Length: 64 } && bam.All(Uri.IsHexDigit);

    public static bool HopLePhienBan(string? s) => PhanTichPhienBan(s) != null;

    /// <summary>Tách số hiệu phiên bản thành (Maj, Min, Patch). Dạng "X.Y.Z"; chấp nhận phần đuôi
    /// "-..." hoặc "+..." hoặc dấu cách (ví dụ "1.2.3 (build 45)") nhưng bỏ qua phần đuôi ấy.
    /// Trả null nếu không đúng dạng — không đem đi so sánh.</summary>
    public static (int Maj, int Min, int Patch)? PhanTichPhienBan(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        string t = s.Trim();
        // Everything from the first '+', '-' or space is dropped, so "1.2.3-beta" gives (1, 2, 3).
        int canh = t.IndexOfAny(new[] { '+', '-', ' ' });
        if (canh >= 0) t = t[..canh];
        string[] phan = t.Split('.');
        if (phan.Length != 3) return null;
        int[] so = new int[3];
        for (int i = 0; i < 3; i++)
            if (!int.TryParse(phan[i], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out so[i]))
                return null;
        return (so[0], so[1], so[2]);
    }

    /// <summary>Có phiên bản <paramref name="trenMayChu"/> mới hơn <paramref name="dangChay"/>.
    /// Cả hai phải phân tích được — nếu không thì coi như không mới hơn, không đoán mò.</summary>
    public static bool MoiHon(string trenMayChu, string dangChay)
    {
        var a = PhanTichPhienBan(trenMayChu);
        var b = PhanTichPhienBan(dangChay);
        // If either side cannot be parsed, the result is "not newer", so no update is offered.
        if (a == null || b == null) return false;
        if (a.Value.Maj != b.Value.Maj) return a.Value.Maj > b.Value.Maj;
        if (a.Value.Min != b.Value.Min) return a.Value.Min > b.Value.Min;
        // Equal versions are not newer: "1.2.3+x" against "1.2.3" gives false.
        return a.Value.Patch > b.Value.Patch;
    }
}
