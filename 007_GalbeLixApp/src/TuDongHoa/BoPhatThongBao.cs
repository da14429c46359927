namespace GalbeLix.App.TuDongHoa;

/// <summary>
/// Phát từng dòng thông báo cho những người đã đăng ký nghe.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><b>Người nghe tự chịu lỗi của riêng nó.</b> Ngoại lệ của một người nghe bị nuốt ở đây,
/// không làm hỏng lần phát cho những người nghe khác.</item>
/// <item><b>Bỏ đăng ký có hiệu lực từ lần phát kế tiếp</b>, kể cả khi đang ở giữa một lần phát:
/// mảng người nghe là mảng BẤT BIẾN, mọi thay đổi đúc mảng mới chứ không sửa mảng đang dùng.</item>
/// </list>
/// </remarks>
public sealed class BoPhatThongBao
{
    private readonly object _khoa = new();
    private Action<string>[] _ongNghe = Array.Empty<Action<string>>();

    /// <summary>Số người đang nghe.</summary>
    public int SoOngNghe => Volatile.Read(ref _ongNghe).Length;

    /// <summary>
    /// Phát một dòng cho mọi người đang nghe.
    /// </summary>
    public void Phat(string dong)
    {
        // The array is read once, so a listener added during this broadcast only receives later
        // lines.
        foreach (var nhan in Volatile.Read(ref _ongNghe))
        {
            try { nhan(dong); }
            // Người nghe hỏng không được làm gián đoạn việc phát cho những người còn lại.
            catch (Exception) { }
        }
    }

    /// <summary>Đăng ký nghe. Bỏ đăng ký bằng cách <c>Dispose</c> giá trị trả về.</summary>
    public IDisposable Nghe(Action<string> nhan)
    {
        ArgumentNullException.ThrowIfNull(nhan);
        lock (_khoa)
        {
            var moi = new Action<string>[_ongNghe.Length + 1];
            Array.Copy(_ongNghe, moi, _ongNghe.Length);
            moi[^1] = nhan;
            // The new array is published whole under the lock. A lock-free reader sees either the
            // old array or the new one, never a half-built one.
            _ongNghe = moi;
        }
        return new OngNghe(this, nhan);
    }

    private void Go(Action<string> nhan)
    {
        lock (_khoa)
        {
            // Only the first match is removed. If one delegate is registered twice, each Dispose
            // removes one copy, e.g. 2 copies become 1 and then 0.
            int viTri = Array.IndexOf(_ongNghe, nhan);
            // Not found means the listener is already gone, so nothing changes.
            if (viTri < 0) return;
            var moi = new Action<string>[_ongNghe.Length - 1];
            Array.Copy(_ongNghe, 0, moi, 0, viTri);
            Array.Copy(_ongNghe, viTri + 1, moi, viTri, _ongNghe.Length - viTri - 1);
            _ongNghe = moi;
        }
    }

    private sealed class OngNghe(BoPhatThongBao chu, Action<string> nhan) : IDisposable
    {
        private int _daGo;
        public void Dispose()
        {
            // Only the first Dispose unsubscribes. Repeated or concurrent calls return here.
            if (Interlocked.Exchange(ref _daGo, 1) == 1) return;
            chu.Go(nhan);
        }
    }
}
