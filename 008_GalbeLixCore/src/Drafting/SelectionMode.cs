namespace GalbeLix.Core.Drafting;

/// <summary>Cách một lần chọn gộp vào tập chọn: thay, thêm hay bớt.</summary>
public enum SelectionMode
{
    Replace,
    Add,
    Remove,

    Subtract = Remove,
    Window = Add,
}
