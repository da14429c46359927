namespace GalbeLix.App;

/// <summary>Tùy chọn do NGƯỜI DÙNG đặt.</summary>
public sealed class AppOptions
{
    /// <summary>Chế độ bấm phải chuột; mặc định "ContextMenu".</summary>
    public string RightClickMode { get; set; } = "ContextMenu";

    /// <summary>Chiều cao chữ mẫu (mm) cho lần vẽ chữ đầu tiên; mặc định 250.</summary>
    public double AnnotateTextHeightMm { get; set; } = 250.0;
}
