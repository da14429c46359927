namespace GalbeLix.Ui.Wpf;

/// <summary>Giá trị COMPAREFRONT mà canvas đọc.</summary>
public static class FrontOrder
{
    /// <summary>
    /// 1 (mặc định): bản kia vẽ sau, nằm trên; 0: bản kia vẽ trước, nên bản vẽ hiện hành nằm trên.
    /// </summary>
    public const int KiaFront = 1;
}
