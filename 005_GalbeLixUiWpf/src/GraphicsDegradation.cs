namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Suy giảm đồ họa thích ứng: vài khung vẽ chậm liên tiếp thì bật chế độ suy giảm (canvas tắt khử răng cưa),
/// vài khung nhanh liên tiếp thì trả lại. Hai ngưỡng khác nhau để không bật/tắt qua lại từng khung.
/// </summary>
public sealed class GraphicsDegradation
{
    /// <summary>Khung lâu hơn mức này (ms) tính là chậm.</summary>
    public const double NguongCham = 50.0;

    /// <summary>Khung ngắn hơn mức này (ms) tính là nhanh.</summary>
    public const double NguongNhanh = 25.0;

    /// <summary>Số khung chậm (hoặc nhanh) liên tiếp để đổi trạng thái.</summary>
    public const int SoKhungLienTiep = 3;

    private int _demCham;
    private int _demNhanh;

    public bool IsDegraded { get; private set; }

    /// <summary>Ghi thời gian một khung vẽ đầy đủ.</summary>
    public void Update(double frameMs)
    {
        _demCham = frameMs > NguongCham ? _demCham + 1 : 0;
        _demNhanh = frameMs < NguongNhanh ? _demNhanh + 1 : 0;
        if (!IsDegraded && _demCham >= SoKhungLienTiep) IsDegraded = true;
        else if (IsDegraded && _demNhanh >= SoKhungLienTiep) IsDegraded = false;
    }

    /// <summary>Bỏ suy giảm và quên các khung đã đếm.</summary>
    public void Reset()
    {
        IsDegraded = false;
        _demCham = 0;
        _demNhanh = 0;
    }
}
