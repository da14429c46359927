using GalbeLix.Core.Commands;

namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Chỗ cổng tự động hoá nối vào ứng dụng đang chạy: lệnh, bản vẽ, luồng giao diện, ô duyệt,
/// thông báo và ảnh khung nhìn. Ứng dụng WPF cài bằng <c>NoiUngDungWpf</c>.
/// </summary>
public interface INoiUngDung
{
    CommandEngine Engine { get; }

    CommandContext Ctx { get; }

    /// <summary>Khách đã bật "tin cậy phiên này": lệnh vẽ chạy không cần bấm Chạy.</summary>
    bool TinCay { get; }

    /// <summary>Chạy <paramref name="viec"/> trên luồng giao diện và trả kết quả; <paramref name="lamMoiGiaoDien"/> là việc đổi bản vẽ.</summary>
    T TrenLuongGiaoDien<T>(Func<T> viec, bool lamMoiGiaoDien = true);

    /// <summary>Hỏi khách có chạy các dòng lệnh không, chờ tối đa <paramref name="choToiDa"/>.</summary>
    Task<QuyetDinhDuyet> XinDuyetAsync(YeuCauChayLenh yeuCau, TimeSpan choToiDa, CancellationToken huy);

    /// <summary>Hỏi khách một câu có/không (mở, lưu, ghi đè tệp); đồng ý là <see cref="QuyetDinhDuyet.Dong"/>.</summary>
    Task<QuyetDinhDuyet> XinXacNhanAsync(string cauHoi, TimeSpan choToiDa, CancellationToken huy);

    /// <summary>Chuyển mọi thông báo dòng lệnh tới <paramref name="nhan"/> cho tới khi giải phóng.</summary>
    IDisposable GhiThongBao(Action<string> nhan);

    /// <summary>Ảnh PNG của khung nhìn; null hoặc rỗng khi canvas chưa sẵn sàng.</summary>
    byte[]? ChupKhungNhinPng(int rong, int cao);
}
