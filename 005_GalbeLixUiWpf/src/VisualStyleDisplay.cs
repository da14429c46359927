namespace GalbeLix.Ui.Wpf;

/// <summary>Kiểu hiển thị (VSCURRENT) tô kín hình khép kín: Realistic, Shaded, Conceptual.</summary>
public static class VisualStyleDisplay
{
    public static bool FillsClosedGeometry(string? visualStyle) =>
        visualStyle?.Trim().ToUpperInvariant() is "REALISTIC" or "SHADED" or "CONCEPTUAL";
}
