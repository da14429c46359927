using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.TuDongHoa;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Tests.TuDongHoa;

/// <summary>
/// The app's side of the automation gateway for tests: the real CongTuDongHoa and BoDieuPhoi, with
/// a discovery file of its own, over an INoiUngDung of the test's own — a real CommandEngine with
/// the core commands and a real document; work runs on the calling thread, and every approval or
/// confirmation gets <see cref="TraLoi"/> (null: nobody answers, so the wait runs out or the
/// request is cancelled, which sets <see cref="DaHuy"/>).
/// </summary>
internal sealed class CongThu : INoiUngDung, IDisposable
{
    private readonly CongTuDongHoa _cong;
    private Action<string>? _nghe;

    public string Token { get; } = CongTuDongHoa.TaoMaBiMat();
    public string TepPhatHien { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-cong.json");
    public QuyetDinhDuyet? TraLoi { get; set; }
    public int SoLanHoi;
    public TaskCompletionSource DaHuy { get; } = new();

    public CongThu(TimeSpan? choDuyet = null)
    {
        CommandBootstrap.RegisterCore(Engine);
        Ctx = new CommandContext
        {
            Document = ProjectDocument.CreateDefault(), Settings = new DraftingSettings(), Snap = new SnapEngine(),
            Undo = new UndoStack(), Camera = new Camera2D(), WriteMessage = s => _nghe?.Invoke(s), Commands = Engine,
        };
        _cong = CongTuDongHoa.Mo(new BoDieuPhoi(this, Token, choDuyet), Token, "test", TepPhatHien);
    }

    public CommandEngine Engine { get; } = new();
    public CommandContext Ctx { get; }
    public bool TinCay => false;

    public T TrenLuongGiaoDien<T>(Func<T> viec, bool lamMoiGiaoDien = true)
    {
        lock (Engine) return viec();
    }

    public Task<QuyetDinhDuyet> XinDuyetAsync(YeuCauChayLenh yeuCau, TimeSpan choToiDa, CancellationToken huy) => HoiAsync(choToiDa, huy);

    public Task<QuyetDinhDuyet> XinXacNhanAsync(string cauHoi, TimeSpan choToiDa, CancellationToken huy) => HoiAsync(choToiDa, huy);

    private async Task<QuyetDinhDuyet> HoiAsync(TimeSpan cho, CancellationToken huy)
    {
        Interlocked.Increment(ref SoLanHoi);
        if (TraLoi is { } t) return t;
        try { await Task.Delay(cho, huy); }
        catch (OperationCanceledException) { DaHuy.TrySetResult(); throw; }
        return QuyetDinhDuyet.HetGio;
    }

    public IDisposable GhiThongBao(Action<string> nhan)
    {
        _nghe = nhan;
        return new ThoiNghe(this);
    }

    public byte[]? ChupKhungNhinPng(int rong, int cao) => null;

    public void Dispose() => _cong.Dispose();

    private sealed class ThoiNghe(CongThu c) : IDisposable
    {
        public void Dispose() => c._nghe = null;
    }
}
