namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Nội dung tệp phát hiện cong.json mà cổng ghi khi mở: token, tên pipe, phiên bản ứng dụng và
/// tiến trình. Cầu MCP đọc tệp này để tìm ứng dụng đang chạy.
/// </summary>
public sealed record CongThongTin(string Token, string Pipe, string Version, int Pid)
{
    /// <summary>Thời gian chờ khách trả lời ô duyệt hoặc câu hỏi xác nhận.</summary>
    public static readonly TimeSpan ChoDuyetMacDinh = TimeSpan.FromMinutes(2);

    /// <summary>Chỗ mặc định của tệp phát hiện: %LOCALAPPDATA%\ZalleTia\cong.json.</summary>
    public static string TepMacDinh() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalleTia", "cong.json");
}
