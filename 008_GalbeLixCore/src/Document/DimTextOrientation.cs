namespace GalbeLix.Core.Document;

/// <summary>Phương chữ kích thước: theo đường kích thước hoặc luôn nằm ngang.</summary>
public enum DimTextOrientation
{
    AlignedWithDimLine,
    Horizontal,

    AlignedWithDimensionLine = AlignedWithDimLine,
    HorizontalAlways = Horizontal,
}
