using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ModelContextProtocol;

namespace ZalleTia.Mcp;

/// <summary>
/// Khách của cổng tự động hoá trong ZalleTia đang chạy: mỗi lần gọi đọc tệp phát hiện cong.json
/// (token, tên pipe — đổi mỗi lần mở lại ứng dụng), nối named pipe, gửi một dòng JSON-RPC 2.0 kèm
/// token ở mức cao nhất và đọc một dòng trả lời.
/// </summary>
public sealed class KhachPipe
{
    /// <summary>Biến môi trường trỏ tệp phát hiện — cùng biến mà ứng dụng đọc khi mở cổng.</summary>
    public const string BienTepPhatHien = "ZALLETIA_CONG_JSON";

    private readonly string _tepPhatHien;
    private long _soId;
    private static readonly JsonSerializerOptions BoQuaNull = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <param name="tepPhatHien">Tệp cong.json; null thì lấy ZALLETIA_CONG_JSON, rồi chỗ mặc định.</param>
    public KhachPipe(string? tepPhatHien = null)
    {
        var bien = Environment.GetEnvironmentVariable(BienTepPhatHien)?.Trim();
        _tepPhatHien = tepPhatHien ?? (string.IsNullOrEmpty(bien) ? TepMacDinh() : bien);
    }

    /// <summary>Chỗ mặc định của tệp phát hiện: %LOCALAPPDATA%\ZalleTia\cong.json.</summary>
    public static string TepMacDinh() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleTia", "cong.json");

    /// <summary>
    /// Gọi một phương thức của cổng; trả phần <c>result</c>. Ứng dụng chưa chạy hoặc cổng trả lỗi
    /// thì ném <see cref="McpException"/> với câu nói rõ — câu đó tới được tay khách MCP.
    /// </summary>
    public async Task<JsonElement> GoiAsync(string phuongThuc, object? thamSo, CancellationToken huy)
    {
        string token, pipe;
        try
        {
            using var tep = JsonDocument.Parse(await File.ReadAllBytesAsync(_tepPhatHien, huy).ConfigureAwait(false));
            token = tep.RootElement.GetProperty("token").GetString() ?? "";
            pipe = tep.RootElement.GetProperty("pipe").GetString() ?? "";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new McpException($"ZalleTia chưa chạy hoặc chưa mở cổng tự động hoá (không đọc được tệp phát hiện '{_tepPhatHien}': {e.Message}). Mở ZalleTia rồi gọi lại.");
        }

        await using var luong = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await luong.ConnectAsync(3000, huy).ConfigureAwait(false);
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            throw new McpException($"ZalleTia không chạy hoặc cổng '{pipe}' không trả lời (tệp '{_tepPhatHien}' có thể còn sót từ lần trước). Mở ZalleTia rồi gọi lại.");
        }

        var id = Interlocked.Increment(ref _soId);
        // Tham số null không ghi ra: cổng coi "params" thiếu là không có tham số.
        var dong = JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = phuongThuc, @params = thamSo, token }, BoQuaNull);
        var utf8 = new UTF8Encoding(false);
        using var doc = new StreamReader(luong, utf8, false, 4096, leaveOpen: true);
        await using (var ghi = new StreamWriter(luong, utf8, 4096, leaveOpen: true))
        {
            await ghi.WriteAsync((dong + "\n").AsMemory(), huy).ConfigureAwait(false);
            await ghi.FlushAsync(huy).ConfigureAwait(false);
        }

        var traLoi = await doc.ReadLineAsync(huy).ConfigureAwait(false)
            ?? throw new McpException("ZalleTia đóng kết nối trước khi trả lời (ứng dụng vừa tắt?).");
        using var kq = JsonDocument.Parse(traLoi);
        if (kq.RootElement.TryGetProperty("error", out var loi))
        {
            throw new McpException($"ZalleTia trả lỗi {loi.GetProperty("code").GetInt32()}: {loi.GetProperty("message").GetString()}");
        }

        return kq.RootElement.GetProperty("result").Clone();
    }
}
