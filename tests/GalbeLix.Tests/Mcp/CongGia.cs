using GalbeLix.Core.TuDongHoa;

namespace GalbeLix.Tests.Mcp;

/// <summary>
/// The app's gateway for the bridge tests: the real <see cref="CongTuDongHoa"/> on a named pipe,
/// with a discovery file of its own, and, in place of the app's dispatcher, one that answers a
/// request carrying the gateway's token with its method and params echoed back, refuses any other
/// token, says nothing to a notification, and waits on "cho" until the request is cancelled.
/// </summary>
internal sealed class CongGia : IXuLyDong, IDisposable
{
    public string Token { get; } = CongTuDongHoa.TaoMaBiMat();
    public string TepPhatHien { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-cong.json");
    public TaskCompletionSource DaHuy { get; } = new();
    private readonly CongTuDongHoa _cong;

    public CongGia() => _cong = CongTuDongHoa.Mo(this, Token, "test", TepPhatHien);

    public async Task<string?> XuLyDongAsync(string dongJson, CancellationToken huy)
    {
        var yc = ThongDiepJsonRpc.Doc(dongJson).YeuCau!;
        if (yc.Id is null) return "";
        if (yc.Token != Token) return ThongDiepJsonRpc.TraLoiLoi(yc.Id, -32000, "Token không đúng");
        if (yc.Method == "cho")
        {
            try { await Task.Delay(Timeout.Infinite, huy); }
            catch (OperationCanceledException) { DaHuy.SetResult(); }
        }
        return ThongDiepJsonRpc.TraLoiKetQua(yc.Id, new { method = yc.Method, @params = yc.Params });
    }

    public void Dispose() => _cong.Dispose();
}
