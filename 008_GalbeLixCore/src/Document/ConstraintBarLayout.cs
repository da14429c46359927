/*
 * Builds one glyph per constraint end that points at an active entity with snap points, anchored
 * at the mean of that entity's snap points. Glyphs on the same entity get rising slot numbers in
 * constraint order, so a caller can place them side by side.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Vi tri va nhan cua moi thanh rang buoc. Moi rang buoc tren mot vat duoc xep tiep theo
/// chi so (slot) de cac thanh nam canh nhau, khong chong len nhau.
/// </summary>
public static class ConstraintBarLayout
{
    public static IReadOnlyList<ConstraintBarGlyph> Build(ProjectDocument doc)
    {
        if (!doc.Constraints.GeometricBarsVisible)
            return [];

        // Entities are indexed by Id so constraint ends can be resolved; ends that name no active
        // entity produce no glyph.
        var hosts = new Dictionary<Guid, Entity>();
        foreach (var entity in doc.ActiveEntities)
            hosts[entity.Id] = entity;

        var slots = new Dictionary<Guid, int>();
        var glyphs = new List<ConstraintBarGlyph>();

        void Emit(GeometricConstraint constraint, Guid hostId)
        {
            if (hostId == Guid.Empty)
                return;
            if (!hosts.TryGetValue(hostId, out var host))
                return;
            if (!TryAnchor(host, out var anchor))
                return;

            // The slot count grows only for glyphs actually emitted: an entity with three
            // constraints gets slots 0, 1 and 2.
            var slot = slots.TryGetValue(hostId, out var used) ? used : 0;
            slots[hostId] = slot + 1;
            glyphs.Add(new ConstraintBarGlyph(constraint.Id, hostId, constraint.Kind,
                Label(constraint.Kind), anchor, slot));
        }

        foreach (var constraint in doc.Constraints.Geometric)
        {
            Emit(constraint, constraint.FirstId);
            // A constraint whose two ends name the same entity yields a single glyph, not two.
            if (constraint.SecondId != constraint.FirstId)
                Emit(constraint, constraint.SecondId);
        }

        return glyphs;
    }

    public static string Label(GeometricConstraintKind kind) => kind switch
    {
        GeometricConstraintKind.Coincident => "CO",
        GeometricConstraintKind.Collinear => "CL",
        GeometricConstraintKind.Concentric => "CC",
        GeometricConstraintKind.Fix => "FX",
        GeometricConstraintKind.Parallel => "PA",
        GeometricConstraintKind.Perpendicular => "PE",
        GeometricConstraintKind.Horizontal => "HO",
        GeometricConstraintKind.Vertical => "VE",
        GeometricConstraintKind.Tangent => "TA",
        GeometricConstraintKind.Smooth => "SM",
        GeometricConstraintKind.Symmetric => "SY",
        GeometricConstraintKind.Equal => "EQ",
        _ => "?",
    };

    /// <summary>Trung binh cac diem snap cua vat; false neu vat khong co diem snap nao.</summary>
    public static bool TryAnchor(Entity entity, out Vec2 anchor)
    {
        var sum = Vec2.Zero;
        var count = 0;
        foreach (var p in entity.GetSnapPoints())
        {
            sum += p;
            count++;
        }

        // Example: snap points (0,0) and (4,2) give the anchor (2,1); with none, the anchor is
        // zero and false is returned.
        anchor = count == 0 ? Vec2.Zero : sum * (1.0 / count);
        return count > 0;
    }
}

public readonly record struct ConstraintBarGlyph(
    Guid ConstraintId, Guid HostId, GeometricConstraintKind Kind,
    string Label, Vec2 Anchor, int Slot);
