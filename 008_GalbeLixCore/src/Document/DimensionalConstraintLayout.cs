using System;
using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Hình minh họa của một ràng buộc kích thước: nhãn, điểm đặt chữ, các đoạn
/// vẽ và khe xếp chồng trên cùng vật chủ.
/// </summary>
public sealed record DimensionalConstraintCallout(
    Guid ConstraintId,
    Guid HostId,
    DimensionalConstraintKind Kind,
    string Label,
    Vec2 TextAnchor,
    IReadOnlyList<(Vec2 A, Vec2 B)> Lines,
    int Slot);

/// <summary>
/// Dựng hình minh họa cho các ràng buộc kích thước đang hiện.
/// </summary>
public static class DimensionalConstraintLayout
{
    /// <summary>Khoảng lệch mặc định từ vật đến đường kích thước.</summary>
    public const double DefaultOffset = 200.0;

    /// <summary>Số đoạn thẳng xấp xỉ cung đo góc.</summary>
    private const int ArcSegments = 16;

    /// <summary>
    /// Nhãn của ràng buộc: tên (hoặc tên mặc định theo loại) cộng giá trị;
    /// ràng buộc góc thêm ký hiệu độ.
    /// </summary>
    public static string Label(DimensionalConstraint constraint)
    {
        string name = string.IsNullOrWhiteSpace(constraint.Name)
            ? DefaultName(constraint.Kind)
            : constraint.Name;
        // Invariant culture keeps the point as decimal separator in every locale. Up to three
        // decimals are shown, so 12.34567 becomes 12.346 and 5 stays 5.
        string number = constraint.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        return constraint.Kind == DimensionalConstraintKind.Angular
            ? name + "=" + number + "°"
            : name + "=" + number;
    }

    /// <summary>
    /// Hợp hình của mọi ràng buộc đặt trên thực thể còn sống. Hai ràng buộc
    /// trên cùng một đối tượng nhận khe riêng để không đè nhau.
    /// </summary>
    public static IReadOnlyList<DimensionalConstraintCallout> Build(
        ProjectDocument doc, double offset = DefaultOffset)
    {
        if (!doc.Constraints.DimensionalVisible) return Array.Empty<DimensionalConstraintCallout>();
        // A zero or negative offset would put every callout on the entity itself, so it falls back
        // to the default.
        if (offset <= 0) offset = DefaultOffset;
        var byId = new Dictionary<Guid, Entity>();
        // Only active entities can host callouts, and a constraint that names any other entity is
        // skipped.
        foreach (Entity entity in doc.ActiveEntities) byId[entity.Id] = entity;
        var slots = new Dictionary<Guid, int>();
        var result = new List<DimensionalConstraintCallout>();
        foreach (DimensionalConstraint constraint in doc.Constraints.Dimensional)
        {
            if (!byId.TryGetValue(constraint.FirstId, out Entity? first)) continue;
            Entity? second = null;
            if (constraint.SecondId != Guid.Empty)
            {
                if (!byId.TryGetValue(constraint.SecondId, out Entity? other)) continue;
                second = other;
            }

            // Slots are counted per first entity and advance only after a shape succeeds, so a
            // failed constraint leaves no gap. With the default offset of 200, successive callouts
            // on one entity sit at 200, 400 and 600.
            int slot = slots.TryGetValue(constraint.FirstId, out int used) ? used : 0;
            if (!TryShape(constraint.Kind, first, second, offset * (slot + 1), out Vec2 anchor,
                    out IReadOnlyList<(Vec2 A, Vec2 B)> lines))
            {
                continue;
            }

            slots[constraint.FirstId] = slot + 1;
            result.Add(new DimensionalConstraintCallout(
                constraint.Id, first.Id, constraint.Kind, Label(constraint),
                anchor, lines, slot));
        }

        return result;
    }

    private static bool TryShape(
        DimensionalConstraintKind kind, Entity first, Entity? second, double reach,
        out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        anchor = Vec2.Zero;
        lines = Array.Empty<(Vec2, Vec2)>();
        switch (kind)
        {
            case DimensionalConstraintKind.Linear:
                // Line-based kinds accept only a CadLine as the first entity, and anything else
                // gives no callout.
                if (first is CadLine horizontal) return TryHorizontal(horizontal, reach, out anchor, out lines);
                break;
            case DimensionalConstraintKind.Vertical:
                if (first is CadLine vertical) return TryVertical(vertical, reach, out anchor, out lines);
                break;
            case DimensionalConstraintKind.Aligned:
                if (first is CadLine aligned) return TryAligned(aligned, reach, out anchor, out lines);
                break;
            case DimensionalConstraintKind.Radius:
                if (TryCircle(first, out Vec2 radialCenter, out double radialRadius))
                    return TryRadial(radialCenter, radialRadius, reach, chord: false, out anchor, out lines);
                break;
            case DimensionalConstraintKind.Diameter:
                if (TryCircle(first, out Vec2 diameterCenter, out double diameterRadius))
                    return TryRadial(diameterCenter, diameterRadius, reach, chord: true, out anchor, out lines);
                break;
            case DimensionalConstraintKind.Angular:
                return TryAngular(first, second, reach, out anchor, out lines);
        }

        return false;
    }

    /// <summary>Đường kích thước ngang nằm dưới đoạn thẳng.</summary>
    private static bool TryHorizontal(
        CadLine line, double reach, out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        // Extension lines run down from both ends to a base below the lower end. Y values of 10
        // and 50 with reach 200 give a base at -190.
        double baseY = Math.Min(line.Start.Y, line.End.Y) - reach;
        var a = new Vec2(line.Start.X, baseY);
        var b = new Vec2(line.End.X, baseY);
        lines = [(line.Start, a), (line.End, b), (a, b)];
        anchor = (a + b) * 0.5;
        return true;
    }

    /// <summary>Đường kích thước đứng nằm bên phải đoạn thẳng.</summary>
    private static bool TryVertical(
        CadLine line, double reach, out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        double baseX = Math.Max(line.Start.X, line.End.X) + reach;
        var a = new Vec2(baseX, line.Start.Y);
        var b = new Vec2(baseX, line.End.Y);
        lines = [(line.Start, a), (line.End, b), (a, b)];
        anchor = (a + b) * 0.5;
        return true;
    }

    /// <summary>
    /// Đường kích thước song song với đoạn thẳng, lệch theo pháp tuyến.
    /// </summary>
    private static bool TryAligned(
        CadLine line, double reach, out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        anchor = Vec2.Zero;
        lines = Array.Empty<(Vec2, Vec2)>();
        Vec2 axis = line.End - line.Start;
        // A zero-length line has no direction to offset along.
        if (axis.Length < 1e-9) return false;
        Vec2 offset = axis.Normalized().Perp() * reach;
        Vec2 a = line.Start + offset;
        Vec2 b = line.End + offset;
        lines = [(line.Start, a), (line.End, b), (a, b)];
        anchor = (a + b) * 0.5;
        return true;
    }

    /// <summary>
    /// Bán kính: đường từ tâm ra vành rồi kéo ra ngoài theo hướng chéo.
    /// Đường kính: đường bắt đầu ở vành đối diện, đi qua tâm.
    /// </summary>
    private static bool TryRadial(
        Vec2 center, double radius, double reach, bool chord,
        out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        anchor = Vec2.Zero;
        lines = Array.Empty<(Vec2, Vec2)>();
        if (radius < 1e-9) return false;
        // The direction is fixed at 45 degrees. For centre (0,0), radius 100 and reach 200, the
        // rim point is about (70.7, 70.7) and the far end about (212.1, 212.1). A diameter starts
        // at about (-70.7, -70.7).
        Vec2 direction = new Vec2(1.0, 1.0).Normalized();
        Vec2 onRim = center + direction * radius;
        Vec2 farEnd = center + direction * (radius + reach);
        Vec2 nearEnd = chord ? center - direction * radius : center;
        lines = [(nearEnd, onRim), (onRim, farEnd)];
        anchor = farEnd;
        return true;
    }

    /// <summary>
    /// Góc giữa hai đoạn thẳng: hai tia từ giao điểm và cung nối chúng.
    /// </summary>
    private static bool TryAngular(
        Entity first, Entity? second, double reach,
        out Vec2 anchor, out IReadOnlyList<(Vec2 A, Vec2 B)> lines)
    {
        anchor = Vec2.Zero;
        lines = Array.Empty<(Vec2, Vec2)>();
        if (first is not CadLine a || second is not CadLine b) return false;
        Vec2 dirA = a.End - a.Start;
        Vec2 dirB = b.End - b.Start;
        if (dirA.Length < 1e-9 || dirB.Length < 1e-9) return false;
        // Both segments are extended to full lines, so they need not touch. Parallel lines give no
        // callout.
        if (!TryInfiniteIntersection(a.Start, dirA, b.Start, dirB, out Vec2 apex)) return false;

        // Hướng từ đỉnh về đầu xa của mỗi đoạn; góc quét lấy phần nhỏ hơn.
        Vec2 pointA = AwayFrom(apex, a);
        Vec2 pointB = AwayFrom(apex, b);
        if (pointA.Length < 1e-9 || pointB.Length < 1e-9) return false;
        double startAngle = Math.Atan2(pointA.Y, pointA.X);
        // Folding the difference into (-π, π] makes the arc take the shorter way round. Rays at
        // 170 and -170 degrees give -340, then +20.
        double sweep = Math.Atan2(pointB.Y, pointB.X) - startAngle;
        while (sweep <= -Math.PI) sweep += Math.Tau;
        while (sweep > Math.PI) sweep -= Math.Tau;

        var polyline = new List<(Vec2, Vec2)>
        {
            (apex, apex + pointA * reach),
            (apex, apex + pointB * reach),
        };
        Vec2 previous = apex + pointA * reach;
        // Starting at i = 1 lets the first segment begin at the end of ray A, and at i =
        // ArcSegments the arc ends on ray B.
        for (int i = 1; i <= ArcSegments; i++)
        {
            double angle = startAngle + sweep * i / ArcSegments;
            var next = apex + new Vec2(Math.Cos(angle), Math.Sin(angle)) * reach;
            polyline.Add((previous, next));
            previous = next;
        }

        lines = polyline;
        double midAngle = startAngle + sweep * 0.5;
        // The label sits on the bisector just outside the arc: a reach of 200 puts it 240 from the
        // apex.
        anchor = apex + new Vec2(Math.Cos(midAngle), Math.Sin(midAngle)) * (reach * 1.2);
        return true;
    }

    /// <summary>
    /// Hướng đơn vị từ đỉnh đến đầu xa hơn của đoạn thẳng.
    /// </summary>
    private static Vec2 AwayFrom(Vec2 vertex, CadLine line)
    {
        // Equal distances choose Start.
        Vec2 far = Vec2.Distance(vertex, line.Start) >= Vec2.Distance(vertex, line.End)
            ? line.Start : line.End;
        return (far - vertex).Normalized();
    }

    /// <summary>
    /// Giao điểm của hai đường thẳng vô hạn; song song thì không có.
    /// </summary>
    private static bool TryInfiniteIntersection(
        Vec2 p1, Vec2 d1, Vec2 p2, Vec2 d2, out Vec2 point)
    {
        point = Vec2.Zero;
        double denominator = Vec2.Cross(d1, d2);
        if (Math.Abs(denominator) < 1e-12) return false;
        // The parameter along d1 comes from the two cross products. A near-zero denominator above
        // is treated as parallel.
        point = p1 + d1 * (Vec2.Cross(p2 - p1, d2) / denominator);
        return true;
    }

    /// <summary>
    /// Tâm và bán kính của đường tròn hoặc cung.
    /// </summary>
    public static bool TryCircle(Entity entity, out Vec2 center, out double radius)
    {
        if (entity is CadCircle circle)
        {
            center = circle.Center;
            radius = circle.Radius;
            // Center and radius are still set when a tiny circle is rejected.
            return radius > 1e-9;
        }

        if (entity is CadArc arc)
        {
            return CadDimension.TryArcCircle(arc.Start, arc.Mid, arc.End, out center, out radius);
        }

        center = Vec2.Zero;
        radius = 0.0;
        return false;
    }

    /// <summary>
    /// Tên mặc định theo loại ràng buộc.
    /// </summary>
    private static string DefaultName(DimensionalConstraintKind kind) => kind switch
    {
        DimensionalConstraintKind.Angular => "ang",
        DimensionalConstraintKind.Radius => "rad",
        DimensionalConstraintKind.Diameter => "dia",
        _ => "d",
    };
}
