namespace GalbeLix.Core.Assist;

/// <summary>Vai của một số trong câu, theo chữ đứng cạnh nó ("bán kính 500", "6 cạnh"...).</summary>
public enum MeasureLabel
{
    Unlabeled,
    /// <summary>Số cạnh: số đứng trước "cạnh"/"sides".</summary>
    Count,
    Radius,
    Diameter,
    Thickness,
    /// <summary>Góc: sau "góc"/"angle"; không phải độ dài.</summary>
    Angle,
}
