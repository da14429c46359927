using GalbeLix.Core.Commands;
using GalbeLix.Core.TuDongHoa;

namespace GalbeLix.App.TuDongHoa;

/// <summary>
/// Nối tầng tự động hoá vào tiến trình giao diện WPF: chạy việc trên luồng giao diện,
/// xin duyệt bằng thẻ trong panel trợ lý, chuyển thông báo và chụp khung nhìn.
/// </summary>
public sealed class NoiUngDungWpf : INoiUngDung
{
    private readonly CommandEngine _engine;
    private readonly Func<CommandContext> _layCtx;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Windows.Controls.Panel _luongTroLy;
    private readonly Func<bool> _tinCay;
    private readonly BoPhatThongBao _thongBao;
    private readonly Func<int, int, byte[]> _chupPng;
    private readonly Action? _lamMoiGiaoDien;
    private readonly Action? _moPanel;
    private readonly Action? _cuonXuong;

    public NoiUngDungWpf(
        CommandEngine engine,
        Func<CommandContext> layCtx,
        System.Windows.Threading.Dispatcher dispatcher,
        System.Windows.Controls.Panel luongTroLy,
        Func<bool> tinCay,
        BoPhatThongBao thongBao,
        Func<int, int, byte[]> chupPng,
        Action? lamMoiGiaoDien = null,
        Action? moPanel = null,
        Action? cuonXuong = null)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
        _layCtx = layCtx ?? throw new ArgumentNullException(nameof(layCtx));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _luongTroLy = luongTroLy ?? throw new ArgumentNullException(nameof(luongTroLy));
        _tinCay = tinCay ?? throw new ArgumentNullException(nameof(tinCay));
        _thongBao = thongBao ?? throw new ArgumentNullException(nameof(thongBao));
        _chupPng = chupPng ?? throw new ArgumentNullException(nameof(chupPng));
        _lamMoiGiaoDien = lamMoiGiaoDien;
        _moPanel = moPanel;
        _cuonXuong = cuonXuong;
    }

    public CommandEngine Engine => _engine;
    public CommandContext Ctx => _layCtx();
    public bool TinCay => _tinCay();

    /// <remarks>
    /// Đi qua <c>Dispatcher.Invoke(Func&lt;T&gt;)</c> để giá trị trả về của <paramref name="viec"/>
    /// về được tới người gọi khi đang ở luồng khác.
    /// </remarks>
    public T TrenLuongGiaoDien<T>(Func<T> viec, bool lamMoiGiaoDien = true)
    {
        ArgumentNullException.ThrowIfNull(viec);
        // On the UI thread the work runs directly. From any other thread the caller blocks until
        // the UI thread has finished it.
        return _dispatcher.CheckAccess()
            ? ChayVaLamMoi(viec, lamMoiGiaoDien)
            : _dispatcher.Invoke(() => ChayVaLamMoi(viec, lamMoiGiaoDien));
    }

    private T ChayVaLamMoi<T>(Func<T> viec, bool lamMoiGiaoDien)
    {
        // With no refresh requested, the work runs without the finally block.
        if (!lamMoiGiaoDien) return viec();
        // The refresh runs even when the work throws, so a partly applied change is still redrawn.
        try { return viec(); }
        finally { _lamMoiGiaoDien?.Invoke(); }
    }

    public async Task<QuyetDinhDuyet> XinDuyetAsync(YeuCauChayLenh yeuCau, TimeSpan choToiDa, CancellationToken huy)
    {
        ArgumentNullException.ThrowIfNull(yeuCau);
        // Chỉ duyệt sẵn khi đang tin cậy và yêu cầu không tự khai là luôn cần hỏi.
        if (_tinCay() && !yeuCau.LuonHoi) return QuyetDinhDuyet.DuyetSan;

        var the = ThemThe(() => new TheDuyetNgoai(yeuCau, choToiDa));
        // The continuation does not need the UI thread, because the card has already been added.
        return await ChoQuyetDinh(the, huy).ConfigureAwait(false);
    }

    public async Task<QuyetDinhDuyet> XinXacNhanAsync(string cauHoi, TimeSpan choToiDa, CancellationToken huy)
    {
        // A null question becomes empty text rather than failing.
        var the = ThemThe(() => new TheXacNhanNgoai(cauHoi ?? "", choToiDa));
        return await ChoQuyetDinh(the, huy).ConfigureAwait(false);
    }

    /// <summary>
    /// Dựng thẻ, gắn vào panel VÀ mở panel — trên luồng giao diện.
    /// </summary>
    private TheDuyetNgoai ThemThe(Func<TheDuyetNgoai> dung) => _dispatcher.Invoke(() =>
    {
        // The panel is opened before the card is added, so the request is visible at once.
        _moPanel?.Invoke();
        var the = dung();
        _luongTroLy.Children.Add(the);
        _cuonXuong?.Invoke();
        return the;
    });

    /// <remarks>
    /// Hủy từ bên ngoài được chuyển sang thẻ qua luồng giao diện; đăng ký hủy được giải phóng
    /// khi đã có quyết định.
    /// </remarks>
    private async Task<QuyetDinhDuyet> ChoQuyetDinh(TheDuyetNgoai the, CancellationToken huy)
    {
        // InvokeAsync keeps the cancelling thread from blocking on the UI thread. Disposing the
        // registration at the end of the method stops a late cancellation from reaching a card
        // that has already been decided.
        using var dangKy = huy.Register(() => _ = _dispatcher.InvokeAsync(the.HuyTuBenNgoai));
        return await the.QuyetDinh.ConfigureAwait(false);
    }

    public IDisposable GhiThongBao(Action<string> nhan) => _thongBao.Nghe(nhan);

    public byte[] ChupKhungNhinPng(int rong, int cao) =>
        _dispatcher.CheckAccess()
            ? _chupPng(rong, cao)
            : _dispatcher.Invoke(() => _chupPng(rong, cao));
}
