namespace GalbeLix.Ui.Wpf;

/// <summary>Bit của DYNMODE mà canvas đọc.</summary>
public static class DynamicInputBits
{
    /// <summary>Nhập tọa độ cạnh con trỏ (pointer input).</summary>
    public const int Input = 0x01;
}
