using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace GalbeLix.Core.TuDongHoa;

/// <summary>
/// Cổng tự động hoá: một named pipe trên máy này. Mỗi dòng khách gửi đi tới
/// <see cref="IXuLyDong.XuLyDongAsync"/>, trả lời về thành một dòng (yêu cầu thông báo thì không có
/// gì); khách ngắt thì yêu cầu đang chờ của khách ấy bị huỷ. Khi mở, cổng ghi tệp phát hiện
/// cong.json (token, tên pipe, phiên bản) để ứng dụng bên ngoài tìm được nó; đóng thì xoá.
/// </summary>
public sealed class CongTuDongHoa : IDisposable
{
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly IXuLyDong _xuLy;
    private readonly string _maBiMat;
    private readonly CancellationTokenSource _huy = new();

    /// <summary>Tên pipe đang nghe; đổi mỗi lần mở.</summary>
    public string TenPipe { get; }

    /// <summary>Tệp phát hiện đã ghi.</summary>
    public string TepPhatHien { get; }

    private CongTuDongHoa(IXuLyDong xuLy, string maBiMat, string tepPhatHien)
    {
        _xuLy = xuLy;
        _maBiMat = maBiMat;
        TepPhatHien = tepPhatHien;
        TenPipe = "zalletia-" + Environment.ProcessId + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }

    /// <summary>Mã bí mật mới cho một lần mở: 32 byte ngẫu nhiên, base64url.</summary>
    public static string TaoMaBiMat() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Mở cổng cho <paramref name="xuLy"/> và ghi tệp phát hiện tại <paramref name="tepPhatHien"/>
    /// (null thì <see cref="CongThongTin.TepMacDinh"/>).
    /// </summary>
    public static CongTuDongHoa Mo(IXuLyDong xuLy, string maBiMat, string phienBan, string? tepPhatHien)
    {
        ArgumentNullException.ThrowIfNull(xuLy);
        ArgumentNullException.ThrowIfNull(maBiMat);
        var cong = new CongTuDongHoa(xuLy, maBiMat, tepPhatHien ?? CongThongTin.TepMacDinh());
        var thuMuc = Path.GetDirectoryName(cong.TepPhatHien);
        if (!string.IsNullOrEmpty(thuMuc)) Directory.CreateDirectory(thuMuc);
        File.WriteAllText(cong.TepPhatHien,
            JsonSerializer.Serialize(new CongThongTin(maBiMat, cong.TenPipe, phienBan, Environment.ProcessId), new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            Utf8);
        _ = Task.Run(cong.VongNgheAsync);
        return cong;
    }

    private async Task VongNgheAsync()
    {
        while (!_huy.IsCancellationRequested)
        {
            var luong = new NamedPipeServerStream(TenPipe, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await luong.WaitForConnectionAsync(_huy.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException)
            {
                await luong.DisposeAsync().ConfigureAwait(false);
                if (_huy.IsCancellationRequested) return;
                continue;
            }
            _ = Task.Run(() => PhucVuAsync(luong));
        }
    }

    /// <summary>
    /// Một khách: một việc đọc dòng vào hàng đợi, một việc xử lý từng dòng theo thứ tự. Việc đọc
    /// thấy khách ngắt thì huỷ yêu cầu đang chạy.
    /// </summary>
    private async Task PhucVuAsync(NamedPipeServerStream luong)
    {
        await using var _ = luong;
        using var huy = CancellationTokenSource.CreateLinkedTokenSource(_huy.Token);
        var hang = Channel.CreateUnbounded<string>();
        var doc = Task.Run(async () =>
        {
            try
            {
                using var r = new StreamReader(luong, Utf8, false, 4096, leaveOpen: true);
                while (await r.ReadLineAsync(huy.Token).ConfigureAwait(false) is { } dong)
                    await hang.Writer.WriteAsync(dong, huy.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
            }
            finally
            {
                hang.Writer.TryComplete();
                huy.Cancel();
            }
        });
        try
        {
            await foreach (var dong in hang.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                if (string.IsNullOrWhiteSpace(dong)) continue;
                var traLoi = await _xuLy.XuLyDongAsync(dong, huy.Token).ConfigureAwait(false);
                if (string.IsNullOrEmpty(traLoi) || huy.IsCancellationRequested) continue;
                await luong.WriteAsync(Utf8.GetBytes(traLoi + "\n"), huy.Token).ConfigureAwait(false);
                await luong.FlushAsync(huy.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Khách đã đi: không còn ai để trả lời.
        }
        huy.Cancel();
        await doc.ConfigureAwait(false);
    }

    /// <summary>Đóng cổng và xoá tệp phát hiện, nếu tệp vẫn là của lần mở này.</summary>
    public void Dispose()
    {
        if (_huy.IsCancellationRequested) return;
        _huy.Cancel();
        try
        {
            if (File.Exists(TepPhatHien) && File.ReadAllText(TepPhatHien).Contains(JsonSerializer.Serialize(_maBiMat)))
                File.Delete(TepPhatHien);
        }
        catch (IOException)
        {
        }
    }
}
