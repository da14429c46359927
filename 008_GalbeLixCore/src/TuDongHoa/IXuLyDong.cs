namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Bên xử lý một dòng của cổng: một dòng JSON-RPC vào, một dòng trả lời ra; chuỗi rỗng hoặc
/// null nghĩa là không gửi gì về (yêu cầu thông báo).
/// </summary>
public interface IXuLyDong
{
    Task<string?> XuLyDongAsync(string dongJson, CancellationToken huy);
}
