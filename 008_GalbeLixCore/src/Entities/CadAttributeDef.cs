using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Định nghĩa thuộc tính (ATTDEF) trong khối: thẻ, lời nhắc, giá trị mặc định và cách trình bày chữ.
/// Bản của một bản chèn (<see cref="LaGiaTriBanChen"/>) mang giá trị của bản chèn trong <see cref="DefaultValue"/>.
/// </summary>
public sealed class CadAttributeDef : Entity
{
    public string Tag { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public Vec2 Position { get; set; }
    public double Height { get; set; } = 250.0;
    public double RotationDeg { get; set; }
    public double WidthFactor { get; set; } = 1.0;
    public double ObliqueDeg { get; set; }
    public string StyleName { get; set; } = "";
    public TextJustify Justify { get; set; }
    public TextVerticalJustify VerticalJustify { get; set; }
    public TextMirror Mirror { get; set; }

    public bool Invisible { get; set; }
    public bool Constant { get; set; }
    public bool Verify { get; set; }
    public bool Preset { get; set; }
    public bool LockPosition { get; set; }
    public bool MultipleLines { get; set; }
    public bool Annotative { get; set; }

    /// <summary>Đây là thuộc tính của một bản chèn (giá trị), không phải định nghĩa trong khối.</summary>
    [JsonIgnore]
    public bool LaGiaTriBanChen { get; set; }

    /// <summary>Chữ hiện ra: giá trị với bản của bản chèn, thẻ với định nghĩa (thẻ rỗng thì giá trị).</summary>
    [JsonIgnore]
    public string DisplayText => LaGiaTriBanChen || string.IsNullOrEmpty(Tag) ? DefaultValue : Tag;

    [JsonIgnore]
    public double EstimatedWidth => TextMetrics.DoBeRong(DisplayText, StyleName, Height) * WidthFactor;

    [JsonIgnore]
    public Vec2 BaselineOrigin => VerticalJustify.BaselineOrigin(Position, Height, RotationDeg);

    [JsonIgnore]
    public TextMirrorMap PhepLat => TextMirrorMap.Tao(Mirror, Justify, TextMetrics.DoBeRong(DisplayText, StyleName, Height), Height);

    /// <summary>Bốn góc hộp chữ (đầu chân chữ, cuối chân chữ, cuối đỉnh, đầu đỉnh).</summary>
    private Vec2[] Khung()
    {
        double rad = RotationDeg * Math.PI / 180.0;
        var right = new Vec2(Math.Cos(rad), Math.Sin(rad));
        var up = right.Perp();
        double w = EstimatedWidth;
        var a = BaselineOrigin - right * CadText.HorizontalAnchorOffset(Justify, w);
        return new[] { a, a + right * w, a + right * w + up * Height, a + up * Height };
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        var k = Khung();
        var right = (k[1] - k[0]).Normalized();
        var up = (k[3] - k[0]).Normalized();
        var d = world - k[0];
        double x = right.Length > 0 ? d.Dot(right) : 0, y = up.Length > 0 ? d.Dot(up) : 0;
        return x >= -tol && x <= (k[1] - k[0]).Length + tol && y >= -tol && y <= Height + tol
               || Vec2.Distance(world, Position) <= tol;
    }

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        var k = Khung();
        min = new Vec2(k.Min(p => p.X), k.Min(p => p.Y));
        max = new Vec2(k.Max(p => p.X), k.Max(p => p.Y));
        return true;
    }

    /// <summary>Như <see cref="CadText"/>: chỉ điểm đặt đi theo phép biến đổi.</summary>
    public override void Transform(Func<Vec2, Vec2> map) => Position = map(Position);

    public override IReadOnlyList<Grip> GetGrips() => new[] { new Grip(Id, 0, Position, GripKind.Move) };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Position = newWorld;
    }

    protected override Entity CloneCore()
    {
        var c = (CadAttributeDef)MemberwiseClone();
        c.Id = Guid.NewGuid();
        c.IsSelected = c.IsHidden = false;
        return c;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadAttributeDef a)
        {
            Tag = a.Tag; Prompt = a.Prompt; DefaultValue = a.DefaultValue; Position = a.Position;
            Height = a.Height; RotationDeg = a.RotationDeg; WidthFactor = a.WidthFactor; ObliqueDeg = a.ObliqueDeg;
            StyleName = a.StyleName; Justify = a.Justify; VerticalJustify = a.VerticalJustify; Mirror = a.Mirror;
            Invisible = a.Invisible; Constant = a.Constant; Verify = a.Verify; Preset = a.Preset;
            LockPosition = a.LockPosition; MultipleLines = a.MultipleLines; Annotative = a.Annotative;
        }
    }
}
