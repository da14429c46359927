namespace GalbeLix.Core.Drafting;

/// <summary>ATTDISP: Normal theo từng thuộc tính, On hiện tất cả, Off ẩn tất cả.</summary>
public enum AttdispMode
{
    Normal,
    On,
    Off,
}
