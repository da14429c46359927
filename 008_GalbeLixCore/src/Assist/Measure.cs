namespace GalbeLix.Core.Assist;

/// <summary>
/// Một số đọc được trong câu: giá trị như đã viết, giá trị đổi ra mm (0 với góc và diện tích),
/// có đơn vị hay không, vị trí trong câu đã chuẩn hoá và vai của nó.
/// </summary>
public readonly record struct Measure(double RawValue, double Millimeters, bool HasUnit, int Index, MeasureLabel Label);
