namespace GalbeLix.Ui.Wpf;

/// <summary>Bit của UCSICON.</summary>
public static class UcsIconUiState
{
    /// <summary>Hiện biểu tượng UCS.</summary>
    public const int On = 0x01;

    /// <summary>Đặt biểu tượng tại gốc UCS khi gốc nằm trong màn hình.</summary>
    public const int Origin = 0x02;
}
