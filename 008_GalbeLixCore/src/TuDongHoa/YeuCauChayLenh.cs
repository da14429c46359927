namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Các dòng lệnh một ứng dụng bên ngoài xin chạy, với câu tóm tắt hiện ở đầu thẻ duyệt.
/// <see cref="LuonHoi"/> bắt hỏi khách kể cả khi phiên đang được tin cậy.
/// </summary>
public sealed record YeuCauChayLenh(IReadOnlyList<string> Dong, string MoTa)
{
    public bool LuonHoi { get; init; }
}
