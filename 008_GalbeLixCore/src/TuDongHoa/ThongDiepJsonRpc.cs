using System.Text.Json;

namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Đọc một dòng yêu cầu JSON-RPC 2.0 của cổng (kèm <c>token</c> ở mức cao nhất) và viết dòng trả
/// lời. Mọi dòng viết ra là JSON trên một dòng, không xuống dòng bên trong.
/// </summary>
public static class ThongDiepJsonRpc
{
    /// <summary>Một yêu cầu đã đọc; <see cref="Id"/> null là yêu cầu thông báo.</summary>
    public sealed record YeuCauJsonRpc(JsonElement? Id, string Method, JsonElement? Params, string? Token);

    /// <summary>Kết quả đọc: hoặc <see cref="YeuCau"/>, hoặc mã lỗi JSON-RPC và thông điệp.</summary>
    public sealed record KetQuaDoc(JsonElement? Id, YeuCauJsonRpc? YeuCau, int MaLoi, string? ThongDiep)
    {
        public bool HopLe => YeuCau is not null;
    }

    public static KetQuaDoc Doc(string dong)
    {
        JsonElement goc;
        try
        {
            using var doc = JsonDocument.Parse(dong);
            goc = doc.RootElement.Clone();
        }
        catch (JsonException e)
        {
            return new KetQuaDoc(null, null, -32700, "Dòng không phải JSON: " + e.Message);
        }
        if (goc.ValueKind != JsonValueKind.Object)
            return new KetQuaDoc(null, null, -32600, $"Yêu cầu phải là object JSON, đang là {TenKieu(goc.ValueKind)}.");

        JsonElement? id = goc.TryGetProperty("id", out var idEl) ? idEl : null;
        if (id is { ValueKind: not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null) })
            return new KetQuaDoc(null, null, -32600, $"id phải là chuỗi hoặc số, đang là {TenKieu(idEl.ValueKind)}.");
        if (!goc.TryGetProperty("jsonrpc", out var ban) || ban.ValueKind != JsonValueKind.String || ban.GetString() != "2.0")
            return new KetQuaDoc(id, null, -32600, "Thiếu \"jsonrpc\": \"2.0\".");
        if (!goc.TryGetProperty("method", out var m) || m.ValueKind != JsonValueKind.String)
            return new KetQuaDoc(id, null, -32600, "Thiếu \"method\" (chuỗi).");
        string? token = null;
        if (goc.TryGetProperty("token", out var t))
        {
            if (t.ValueKind != JsonValueKind.String)
                return new KetQuaDoc(id, null, -32600, $"token phải là chuỗi, đang là {TenKieu(t.ValueKind)}.");
            token = t.GetString();
        }
        // "params": null counts as no params at all.
        JsonElement? ps = goc.TryGetProperty("params", out var p) && p.ValueKind != JsonValueKind.Null ? p : null;
        return new KetQuaDoc(id, new YeuCauJsonRpc(id, m.GetString()!, ps, token), 0, null);
    }

    public static string TraLoiKetQua(JsonElement? id, object ketQua) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result = ketQua });

    public static string TraLoiLoi(JsonElement? id, int ma, string thongDiep) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code = ma, message = thongDiep } });

    /// <summary>Tên kiểu JSON để ghi vào thông điệp lỗi.</summary>
    public static string TenKieu(JsonValueKind kieu) => kieu switch
    {
        JsonValueKind.Object => "object",
        JsonValueKind.Array => "mảng",
        JsonValueKind.String => "chuỗi",
        JsonValueKind.Number => "số",
        JsonValueKind.True or JsonValueKind.False => "true/false",
        JsonValueKind.Null => "null",
        _ => "không xác định",
    };
}
