namespace GalbeLix.Core.Document;

/// <summary>Chỗ đặt chữ dọc đường kích thước (DIMJUST).</summary>
public enum DimTextHorizontalPlacement
{
    Centered,
    FirstExtensionLine,
    SecondExtensionLine,
    Extension1WithLeader,
    Extension2WithLeader,

    OverFirstExtLine = Extension1WithLeader,
    OverSecondExtLine = Extension2WithLeader,
}
