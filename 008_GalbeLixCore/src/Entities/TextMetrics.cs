namespace GalbeLix.Core.Entities;

/// <summary>
/// Ước lượng bề ngang chữ (mm).
/// </summary>
public static class TextMetrics
{
    /// <summary>Trình đo mặc định: ước lượng 0,6·h cho mọi ký tự.</summary>
    public static readonly Func<string, string, double, double> MacDinh = UocLuong;

    /// <summary>
    /// Volatile so that a measurer registered on one thread is seen by readers on others.
    /// </summary>
    private static volatile Func<string, string, double, double> _toanCuc = MacDinh;

    private static volatile string? _tenPhong;

    /// <summary>Trình đo riêng của luồng hiện tại; null thì dùng trình đo chung.</summary>
    [ThreadStatic] private static Func<string, string, double, double>? _rieng;

    /// <summary>Trình đo theo phông (tên phông, đậm, nghiêng).</summary>
    private static volatile Func<string, string, bool, bool, double, double>? _theoPhong;

    /// <summary>Ước lượng 0,6·h cho mỗi ký tự.</summary>
    public static double UocLuong(string chuoi, string kieuChu, double caoChu) =>
        (chuoi?.Length ?? 0) * caoChu * 0.6;

    /// <summary>Trình đo đang dùng: của luồng này nếu có, không thì trình đo chung.</summary>
    public static Func<string, string, double, double> HienHanh => _rieng ?? _toanCuc;

    /// <summary>Tên phông của trình đo chung vừa đăng ký, null nếu không rõ.</summary>
    public static string? TenPhong => _tenPhong;

    /// <summary>
    /// Đo chiều ngang (mm) của <paramref name="chuoi"/> ở cỡ <paramref name="caoChu"/>
    /// (mm) với kiểu chữ <paramref name="kieuChu"/>.
    /// Chuỗi rỗng → 0. Nếu bộ đo trả về giá trị không hợp lệ (NaN/∞/âm/0) → trả về 0.
    /// </summary>
    public static double DoBeRong(string chuoi, string kieuChu, double caoChu)
    {
        if (string.IsNullOrEmpty(chuoi) || !(caoChu > 0)) return 0.0;
        // The per-thread measurer wins over the global one; a null style is passed on as an empty
        // string.
        double w = HienHanh.Invoke(chuoi, kieuChu ?? "", caoChu);
        // Measurers may return NaN, infinity or non-positive values; all of these become 0 so
        // callers can test for 0.
        if (!double.IsFinite(w) || w <= 0) return 0.0;
        return w;
    }

    /// <summary>
    /// Đo chiều ngang theo phông. Không có phông, đậm hay nghiêng, chưa đăng ký trình đo
    /// theo phông, hoặc luồng đang có trình đo riêng → dùng <see cref="DoBeRong"/>.
    /// </summary>
    public static double DoBeRongTheoPhong(string chuoi, string kieuChu, double caoChu,
        string? phong, bool dam, bool nghieng)
    {
        if (string.IsNullOrEmpty(chuoi) || !(caoChu > 0)) return 0.0;
        var theoPhong = _theoPhong;
        // A per-thread override outranks the font measurer, keeping measurements consistent within
        // an overridden thread.
        if (phong is null && !dam && !nghieng || theoPhong is null || _rieng is not null)
            return DoBeRong(chuoi, kieuChu, caoChu);
        double w = theoPhong(chuoi, phong!, dam, nghieng, caoChu);
        if (!double.IsFinite(w) || w <= 0) return 0.0;
        return w;
    }

    /// <summary>Đăng ký trình đo theo phông; null → bỏ đăng ký.</summary>
    public static void DangKyTheoPhong(Func<string, string, bool, bool, double, double>? boDo) =>
        _theoPhong = boDo;

    /// <summary>
    /// Đăng ký trình đo chung cho mọi luồng. null → trở về ước lượng 0,6h;
    /// tên phông chỉ được giữ khi có trình đo.
    /// </summary>
    public static void DangKy(Func<string, string, double, double>? boDo, string? tenPhong = null)
    {
        _toanCuc = boDo ?? MacDinh;
        // The font name is cleared when falling back to the estimate, so it never describes the
        // default measurer.
        _tenPhong = boDo is null ? null : tenPhong;
    }

    /// <summary>
    /// Ghi đè trình đo cho riêng luồng gọi; Dispose kết quả để khôi phục trình đo trước đó.
    /// </summary>
    public static IDisposable GhiDeTrenLuong(Func<string, string, double, double> boDo)
    {
        ArgumentNullException.ThrowIfNull(boDo);
        // The previous per-thread measurer is kept so overrides can nest and unwind in reverse
        // order.
        var truoc = _rieng;
        _rieng = boDo;
        return new KhoiPhuc(truoc);
    }

    private sealed class KhoiPhuc : IDisposable
    {
        private Func<string, string, double, double>? _truoc;
        private bool _daXong;

        public KhoiPhuc(Func<string, string, double, double>? truoc) => _truoc = truoc;

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so a later override is not undone by a stale
            // handle.
            if (_daXong) return;
            _daXong = true;
            // Runs on whatever thread calls Dispose; the restore only affects the original thread
            // when disposed there.
            _rieng = _truoc;
        }
    }
}
