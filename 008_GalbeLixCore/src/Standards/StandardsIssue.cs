namespace GalbeLix.Core.Standards;

/// <summary>Loại vi phạm chuẩn bản vẽ (lớp, kiểu chữ, kiểu kích thước: thiếu, thừa, lệch thuộc tính).</summary>
public enum StandardsIssue
{
    LayerMissing,
    LayerColor,
    LayerLinetype,
    LayerLineweight,
    LayerExtra,
    TextStyleMissing,
    TextStyleFont,
    TextStyleHeight,
    TextStyleExtra,
    DimStyleMissing,
    DimStyleTextHeight,
    DimStyleArrowSize,
    DimStyleExtra,
}
