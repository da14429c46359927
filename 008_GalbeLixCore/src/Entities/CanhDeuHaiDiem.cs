namespace GalbeLix.Core.Entities;

/// <summary>
/// Chữ đặt giữa hai điểm: tính chiều cao chữ và hệ số rộng để chữ vừa đoạn.
/// </summary>
public static class CanhDeuHaiDiem
{
    /// <summary>
    /// <paramref name="align"/> = true: giữ tỉ lệ, đổi chiều cao; false: giữ chiều cao, đổi hệ số rộng.
    /// Đầu vào không hợp lệ → (null, 1).
    /// </summary>
    public static (double?, double) Tinh(bool align, double rongTuNhien, double caoChu, double doan)
    {
        if (!(doan > 0) || !(caoChu > 0) || !(rongTuNhien > 0) || !double.IsFinite(rongTuNhien))
            return (null, 1.0);
        // Example: natural width 20, height 2.5, span 40 gives height 5 with factor 1 when align
        // is true, or height 2.5 with factor 2 otherwise.
        var (cao, heSo) = align
            ? (caoChu * doan / rongTuNhien, 1.0)
            : (caoChu, doan / rongTuNhien);
        return (cao, heSo);
    }

    public static (double?, double) Tinh(bool align, string noiDung, string kieuChu, double caoChu, double doan) =>
        Tinh(align, TextMetrics.DoBeRong(noiDung, kieuChu, caoChu), caoChu, doan);
}
