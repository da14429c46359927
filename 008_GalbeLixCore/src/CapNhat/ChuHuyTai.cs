namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Quyền huỷ lượt tải đang chạy của <see cref="DichVuCapNhat"/>. Dịch vụ giữ quyền (<see cref="Noi"/>)
/// cho tới khi trao cho bên gọi (<see cref="TraQuyen"/>); <see cref="Huy"/> dừng lượt tải.
/// </summary>
public sealed class ChuHuyTai
{
    private CancellationTokenSource _nguon = new();

    /// <summary>Quyền huỷ còn nằm trong dịch vụ (chưa trao đi).</summary>
    public bool Noi { get; private set; } = true;

    /// <summary>Số lần quyền đã được trao.</summary>
    public int SoTraQuyen { get; private set; }

    public CancellationToken Token => _nguon.Token;

    public void TraQuyen()
    {
        Noi = false;
        SoTraQuyen++;
    }

    public void Huy() => _nguon.Cancel();

    /// <summary>Lượt tải mới bắt đầu với nguồn huỷ mới, quyền về lại dịch vụ.</summary>
    internal void LamMoi()
    {
        if (_nguon.IsCancellationRequested) _nguon = new CancellationTokenSource();
        Noi = true;
        SoTraQuyen = 0;
    }
}
