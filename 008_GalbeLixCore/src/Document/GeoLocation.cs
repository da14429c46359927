using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>Vị trí địa lý của bản vẽ (GEOLOCATION): vĩ độ, kinh độ (độ) và điểm đánh dấu trong bản vẽ.</summary>
public sealed class GeoLocation
{
    public bool IsSet { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public Vec2? MarkerWorld { get; set; }

    public GeoLocation Clone() => (GeoLocation)MemberwiseClone();

    /// <summary>Gỡ vị trí: về chưa đặt, toạ độ 0, không đánh dấu.</summary>
    public void Clear()
    {
        IsSet = false;
        Latitude = 0;
        Longitude = 0;
        MarkerWorld = null;
    }
}
