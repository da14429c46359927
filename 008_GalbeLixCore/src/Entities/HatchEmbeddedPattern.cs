namespace GalbeLix.Core.Entities;

using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;

/// <summary>
/// Mẫu gạch (hatch) nhúng trong tệp bản vẽ: tên mẫu + <b>hồ sơ từng đường</b>
/// lưu ngay trong tệp, nên tệp mở trên máy khác vẫn vẽ được mẫu.
///
/// <para>Hồ sơ được lưu ở độ phóng/góc tham chiếu (<see cref="RefScale"/>,
/// <see cref="RefAngleDeg"/>); khi đối tượng đổi độ phóng/góc, mẫu được đúc lại
/// theo tỷ lệ và độ lệch góc so với tham chiếu đó.</para>
/// </summary>
public sealed class HatchEmbeddedPattern
{
    /// <summary>Tên mẫu.</summary>
    public string Name { get; set; } = "";

    /// <summary>Các đường của hồ sơ mẫu.</summary>
    public List<HatchEmbeddedLine> Lines { get; set; } = new();

    /// <summary>
    /// Độ phóng ứng với hồ sơ hiện lưu. Giá trị không dương hoặc không hữu hạn
    /// được coi là 1.
    /// </summary>
    public double RefScale { get; set; } = 1d;

    /// <summary>Góc (độ) ứng với hồ sơ hiện lưu (<see cref="RefScale"/>).</summary>
    public double RefAngleDeg { get; set; }

    /// <summary>
    /// Loại tệp nguồn của mẫu. <c>null</c> = trung tính.
    /// </summary>
    public int? FileKind { get; set; }

    /// <summary>
    /// Bộ đếm thay đổi hình học hồ sơ (đúc lại / biến đổi qua
    /// <see cref="TransformedCopy"/>). Không ghi ra tệp.
    /// </summary>
    [JsonIgnore]
    public int Version { get; private set; }

    /// <summary>
    /// Bản sao độc lập (các đường được sao riêng), <c>Version=0</c>.
    /// </summary>
    public HatchEmbeddedPattern Clone() => new()
    {
        Name = Name,
        RefScale = RefScale,
        RefAngleDeg = RefAngleDeg,
        FileKind = FileKind,
        Lines = Lines.Select(l => l.Clone()).ToList(),
    };

    /// <summary>
    /// Có ít nhất một đường vẽ được hay không. Ghi nhớ theo (tham chiếu
    /// <see cref="Lines"/>, số đường).
    /// </summary>
    [JsonIgnore]
    public bool HasDrawableLine
    {
        get
        {
            // The cache is refreshed only when the list instance or its count changes. A change to
            // an existing line's drawability with the same count is not seen.
            if (!ReferenceEquals(_veDuocCua, Lines) || _veDuocSoHo != Lines.Count)
            {
                _veDuoc = Lines.Any(l => l.IsDrawable);
                _veDuocCua = Lines;
                _veDuocSoHo = Lines.Count;
            }
            return _veDuoc;
        }
    }

    /// <summary>Danh sách đường lúc ghi nhớ <see cref="HasDrawableLine"/>.</summary>
    private List<HatchEmbeddedLine> _veDuocCua;
    private bool _veDuoc;
    /// <summary>Số đường lúc ghi nhớ; -1 để lần đầu luôn tính lại.</summary>
    private int _veDuocSoHo = -1;

    /// <summary>Mẫu có mang tên <paramref name="patternName"/> không (bỏ khoảng trắng, không phân biệt hoa thường).</summary>
    public bool BelongsTo(string patternName)
        => string.Equals(Name?.Trim(), patternName?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Các đường của hồ sơ sau khi phóng <paramref name="scale"/> và xoay
    /// <paramref name="angleDeg"/> quanh <paramref name="pivot"/>. Tỷ lệ không hợp
    /// lệ được coi là 1, góc không hữu hạn là 0.
    /// </summary>
    public List<HatchEmbeddedLine> Baked(double scale, double angleDeg, Vec2 pivot)
    {
        // The negated comparison also sends NaN to 1, since NaN > 1e-12 is false.
        if (!(scale > 1e-12) || !double.IsFinite(scale)) scale = 1d;
        if (!double.IsFinite(angleDeg)) angleDeg = 0d;
        // The identity case still returns clones, so callers may modify the result without
        // touching Lines.
        if (Math.Abs(scale - 1d) < 1e-12 && Math.Abs(angleDeg) < 1e-12)
            return Lines.Select(l => l.Clone()).ToList();

        double rad = angleDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        Vec2 Rotate(Vec2 v) => new(cos * v.X - sin * v.Y, sin * v.X + cos * v.Y);

        var result = new List<HatchEmbeddedLine>(Lines.Count);
        foreach (var l in Lines)
        {
            // The base point is rotated and scaled about the pivot, while the offset on the next
            // line is a vector and ignores the pivot.
            var b = pivot + Rotate(new Vec2(l.BaseX, l.BaseY) - pivot) * scale;
            var o = Rotate(new Vec2(l.OffsetX, l.OffsetY)) * scale;
            result.Add(new HatchEmbeddedLine
            {
                AngleDeg = l.AngleDeg + angleDeg,
                BaseX = b.X,
                BaseY = b.Y,
                OffsetX = o.X,
                OffsetY = o.Y,
                Dashes = l.Dashes.Select(d => d * scale).ToList(),
            });
        }
        return result;
    }

    /// <summary>
    /// Định nghĩa mẫu để vẽ: chỉ các đường vẽ được, hồ sơ đúc theo
    /// <paramref name="scale"/>/<paramref name="angleDeg"/> quanh <paramref name="pivot"/>.
    /// </summary>
    public HatchPatternDef ToDefinition(double scale, double angleDeg, Vec2 pivot)
    {
        var defs = new List<HatchPatternLineDef>();
        foreach (var l in Baked(scale, angleDeg, pivot))
        {
            // Lines that cannot be drawn are dropped after baking.
            if (!l.IsDrawable) continue;
            double rad = l.AngleDeg * Math.PI / 180.0;
            var dir = new Vec2(Math.Cos(rad), Math.Sin(rad));
            var normal = dir.Perp();
            var offset = new Vec2(l.OffsetX, l.OffsetY);
            var origin = new Vec2(l.BaseX, l.BaseY);
            double spacing = Vec2.Dot(offset, normal);
            double shift = Vec2.Dot(offset, dir);
            // Spacing is kept non-negative, and shift is negated with it so the line family stays
            // the same. For example, spacing -5 with shift 2 becomes spacing 5 with shift -2.
            if (spacing < 0d)
            {
                spacing = -spacing;
                shift = -shift;
            }
            defs.Add(new HatchPatternLineDef(
                l.AngleDeg,
                spacing,
                Vec2.Dot(origin, normal),
                Vec2.Dot(origin, dir),
                shift,
                l.Dashes.Count > 0 ? l.Dashes.ToArray() : null));
        }
        return new HatchPatternDef(Name, "Mẫu nhúng trong tệp bản vẽ", defs, Array.Empty<HatchPatternDotDef>());
    }

    /// <summary>Độ dài nét chấm: một phần mười khoảng cách đường nhỏ nhất, tối đa 2.</summary>
    public static double DotTickFor(HatchPatternDef def)
    {
        // With line spacings 5 and 30 the tick is 0.5. With no spacing above 1e-9 it stays at 2.
        double tick = 2d;
        foreach (var l in def.Lines)
        {
            if (l.SpacingMm > 1e-9)
                tick = Math.Min(tick, l.SpacingMm / 10d);
        }
        return tick;
    }

    /// <summary>
    /// Áp phép biến đổi <paramref name="map"/> lên từng đường: điểm gốc được ánh
    /// xạ, hướng và khoảng lệch được ánh xạ như véc-tơ, độ dài nét nhân theo độ
    /// dài véc-tơ hướng sau ánh xạ.
    /// </summary>
    private void Transform(Func<Vec2, Vec2> map)
    {
        // The counter is raised even when no line changes.
        Version++;

        foreach (var l in Lines)
        {
            var at = new Vec2(l.BaseX, l.BaseY);
            double rad = l.AngleDeg * Math.PI / 180.0;
            var dir = new Vec2(Math.Cos(rad), Math.Sin(rad));
            var b = map(at);
            // The mapped unit direction gives both the new angle and the dash factor. A mirror
            // flips the angle through Atan2, and a scale of 2 doubles every dash.
            var e = map(at + dir) - b;
            double len = e.Length;
            // A map that collapses the direction to zero or non-finite length leaves the line as
            // it was, rather than writing NaN or zero-length dashes.
            if (len > 1e-12 && double.IsFinite(len))
            {
                // The offset is mapped as the difference of two mapped points, so any translation
                // in the map cancels out and only its linear part applies.
                var o = map(at + new Vec2(l.OffsetX, l.OffsetY)) - b;
                l.AngleDeg = Math.Atan2(e.Y, e.X) * 180.0 / Math.PI;
                l.BaseX = b.X;
                l.BaseY = b.Y;
                l.OffsetX = o.X;
                l.OffsetY = o.Y;
                for (int i = 0; i < l.Dashes.Count; i++) l.Dashes[i] *= len;
            }
        }
    }

    /// <summary>
    /// Đúc lại hồ sơ theo độ phóng/góc hiện tại (tương đối với tham chiếu, xem
    /// <see cref="RelativeTo(double,double)"/>) quanh <paramref name="pivot"/>,
    /// rồi đặt tham chiếu bằng giá trị hiện tại.
    /// </summary>
    private void BakeRelative(double scaleNow, double angleNowDeg, Vec2 pivot)
    {
        var (rs, rd) = RelativeTo(scaleNow, angleNowDeg);
        Version++;
        Lines = Baked(rs, rd, pivot);
        // The reference is set to the values just baked, so the next RelativeTo call starts from
        // ratio 1 and delta 0.
        RefScale = scaleNow > 0d && double.IsFinite(scaleNow) ? scaleNow : 1d;
        RefAngleDeg = double.IsFinite(angleNowDeg) ? angleNowDeg : 0d;
    }

    /// <summary>
    /// Bản sao đã đúc theo độ phóng/góc hiện tại rồi áp phép biến đổi
    /// <paramref name="map"/> của đối tượng.
    /// </summary>
    public HatchEmbeddedPattern TransformedCopy(double scaleNow, double angleNowDeg, Vec2 pivot, Func<Vec2, Vec2> map)
    {
        // This copy shares the source's Lines list, which is safe only because BakeRelative
        // replaces it with fresh clones from Baked before Transform edits lines in place.
        // Reversing those two calls would change the source pattern's lines.
        var p = new HatchEmbeddedPattern
        {
            Name = Name,
            RefScale = RefScale,
            RefAngleDeg = RefAngleDeg,
            FileKind = FileKind,
            Lines = Lines,
        };
        p.BakeRelative(scaleNow, angleNowDeg, pivot);
        p.Transform(map);
        return p;
    }

    /// <summary>
    /// Tỷ lệ tương đối (<paramref name="scaleNow"/> / <see cref="RefScale"/>) và
    /// độ lệch góc (<paramref name="angleNowDeg"/> − <see cref="RefAngleDeg"/>).
    /// Giá trị không hợp lệ cho tỷ lệ 1 và độ lệch 0.
    /// </summary>
    public (double ScaleRatio, double AngleDeltaDeg) RelativeTo(double scaleNow, double angleNowDeg)
    {
        double r = RefScale > 0d && double.IsFinite(RefScale) ? RefScale : 1d;
        // With RefScale 2 and scaleNow 3 the ratio is 1.5. A zero, negative or non-finite scaleNow
        // gives 1, so no rescaling happens.
        double rr = scaleNow > 0d && double.IsFinite(scaleNow) ? scaleNow / r : 1d;
        double refAngle = double.IsFinite(RefAngleDeg) ? RefAngleDeg : 0d;
        double da = double.IsFinite(angleNowDeg) ? angleNowDeg - refAngle : 0d;
        return (rr, da);
    }
}
