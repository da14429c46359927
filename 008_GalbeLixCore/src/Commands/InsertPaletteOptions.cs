namespace GalbeLix.Core.Commands;

/// <summary>
/// msInsert — chế độ chèn của hộp Chèn khối. Chỉ chở số/cờ người dùng chọn trên MỘT lần gọi;
/// mặc định: điểm chèn trên khung; hệ số = 1; góc = 0; dãy = Tắt; nổ = Tắt.
/// </summary>
public sealed class InsertPaletteOptions
{
    // Tham chiếu: con trỏ/INSERT; hệ số mỗi chiều; góc (phân số Win, chiều dương = ngược chiều kim đồng hồ).
    public double InsertionX { get; set; }
    public double InsertionY { get; set; }
    /// <summary>
    /// With on-screen placement turned on, which is the default, the insertion point is picked on
    /// screen rather than taken from InsertionX and InsertionY.
    /// </summary>
    public bool InsertionPointOnScreen { get; set; } = true;
    public InsertPaletteScaleMode ScaleMode { get; set; }   // Uniform | Fractional | AutoFit
    /// <summary>
    /// A uniform scale is kept as its own value, separate from the per-axis factors; all scales
    /// default to 1.
    /// </summary>
    public double Scale { get; set; } = 1;                             // khi Uniform — giữ nguyên để Hoàn tác/Phương trình
    public double ScaleX { get; set; } = 1;
    public double ScaleY { get; set; } = 1;
    public double ScaleZ { get; set; } = 1;                             // vô hướng công khai — DWG 2017
    /// <summary>
    /// Degrees, counterclockwise positive; defaults to 0.
    /// </summary>
    public double RotationDeg { get; set; } = 0;                       // độ, dương = ngược chiều kim đồng hồ
    public bool RotationOnScreen { get; set; }                    // phương án góc: kéo trên khung
    public bool RepeatPlacement { get; set; } = false;            // dãy: đặt lặp tới Esc/Hoàn tác gộp 1
    public bool Explode { get; set; } = false;                            // nổ ngay sau chèn — HĐ-kịp-thời
    public bool ScaleOnScreen { get; set; } = false;             // ← Thiết lập Hệ số = Trên khung kèm tính tham chiếu; Chèn (msInsert) lấy bên ngoài
}
