namespace GalbeLix.Core.Entities;

/// <summary>Một đường trong hồ sơ mẫu gạch nhúng: góc (độ), điểm gốc, độ lệch giữa hai đường kề và dãy nét.</summary>
public sealed class HatchEmbeddedLine
{
    public double AngleDeg { get; set; }
    public double BaseX { get; set; }
    public double BaseY { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    /// <summary>Độ dài nét (dương: nét vẽ, âm: khoảng hở, 0: chấm); rỗng = nét liền.</summary>
    public List<double> Dashes { get; set; } = new();

    /// <summary>Vẽ được khi mọi số hữu hạn và hai đường kề cách nhau (độ lệch vuông góc khác 0).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsDrawable
    {
        get
        {
            if (!double.IsFinite(AngleDeg) || !double.IsFinite(BaseX) || !double.IsFinite(BaseY)
                || !double.IsFinite(OffsetX) || !double.IsFinite(OffsetY) || !Dashes.All(double.IsFinite))
                return false;
            double rad = AngleDeg * Math.PI / 180.0;
            double spacing = -Math.Sin(rad) * OffsetX + Math.Cos(rad) * OffsetY;
            return Math.Abs(spacing) > 1e-9;
        }
    }

    public HatchEmbeddedLine Clone() => new()
    {
        AngleDeg = AngleDeg, BaseX = BaseX, BaseY = BaseY, OffsetX = OffsetX, OffsetY = OffsetY,
        Dashes = new List<double>(Dashes),
    };
}
