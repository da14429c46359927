namespace GalbeLix.Core.Document;

/// <summary>Đơn vị hiển thị trị số đo dài.</summary>
public enum DimLinearUnit
{
    Millimeter,
    Centimeter,
    Meter,

    Millimeters = Millimeter,
    Centimeters = Centimeter,
    Meters = Meter,
}
