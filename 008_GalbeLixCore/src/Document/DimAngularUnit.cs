namespace GalbeLix.Core.Document;

/// <summary>Đơn vị góc của kích thước góc.</summary>
public enum DimAngularUnit
{
    DecimalDegrees,
    DegreesMinutesSeconds,
    Radians,

    Degrees = DecimalDegrees,
}
