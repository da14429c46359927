namespace GalbeLix.App;

/// <summary>Tuỳ chọn vẽ tờ in lên WPF (<see cref="WpfPlotSink"/>), như SkiaPlotOptions của bản PDF.</summary>
public sealed class WpfPlotOptions
{
    public static WpfPlotOptions Default { get; } = new();

    /// <summary>Phông ưu tiên cho chữ không chỉ định phông. Null hoặc rỗng thì dùng Arial.</summary>
    public string? FontFamily { get; init; }
}
