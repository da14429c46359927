namespace GalbeLix.Core.Document;

/// <summary>Vị trí chữ theo phương đứng so với đường kích thước (thứ tự ô chọn: giữa, trên, dưới).</summary>
public enum DimTextVerticalPlacement
{
    Centered,
    Above,
    Below,

    Center = Centered,
    Giua = Centered,
    Tren = Above,
    Duoi = Below,
}
