namespace GalbeLix.Core.Document;

/// <summary>Kiểu đầu mút kích thước; bốn giá trị đầu theo thứ tự ô chọn của hộp thoại DIMSTYLE.</summary>
public enum DimArrowheadKind
{
    ClosedFilled,
    ArchitecturalTick,
    Dot,
    None,
    ClosedBlank,
    Closed,
    Oblique,
    Open,
    OriginIndicator,
    OriginIndicator2,
    RightAngle,
    Open30,
    DotSmall,
    DotBlank,
    DotSmallBlank,
    BoxBlank,
    BoxFilled,
    DatumTriangle,
    DatumTriangleFilled,
    Integral,

    Standard = ClosedFilled,
    Tick = ArchitecturalTick,
    GachCheo = ArchitecturalTick,
    ChamTron = Dot,
}
