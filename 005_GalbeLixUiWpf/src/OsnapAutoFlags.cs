namespace GalbeLix.Ui.Wpf;

/// <summary>Bit của AUTOSNAP mà canvas đọc.</summary>
public static class OsnapAutoFlags
{
    /// <summary>Hiện dấu bắt điểm.</summary>
    public const int Marker = 0x01;
}
