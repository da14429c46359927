using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// DIMASSOCIATIVITY=2 — associative dimension. A dimension can hold a HOST REF (a Line or one
/// Polyline segment) + the host's LAST KNOWN endpoints. After every edit <see cref="Refresh"/>
/// lets the dim follow by comparing its witness points with the current geometry:
/// dim still sits ON the remembered endpoints → takes the host's new endpoints; otherwise the
/// association is dropped.
/// </summary>
public static class DimAssociation
{
    /// <summary>
    /// Relative tolerance, scaled in Gan by the coordinate magnitude.
    /// </summary>
    private const double Tol = 1e-5;   // points "on" the remembered host

    /// <summary>Resolve the host segment for `AssocHostId` + `AssocHostSegment`.</summary>
    public static bool TryGetSegment(Entity host, int index,
        out Vec2 a, out Vec2 b)
    {
        // Out values are zeroed so that callers get defined values when the method returns false.
        a = default; b = default;
        switch (host)
        {
            case CadLine l:
                a = l.Start; b = l.End; return true;
            case CadPolyline pl:
                int i = 0;
                foreach (var (p, q, _) in pl.Segments())
                {
                    // Segment order is the order Segments() yields; an index past the end returns
                    // false.
                    if (i++ == index) { a = p; b = q; return true; }
                }
                return false;
            default:
                return false;
        }
    }

    /// <summary>Adopt a drawing entity as the host for `dim`: remember it + its current endpoints.</summary>
    public static void Attach(CadDimension dim, Entity host, int segmentIndex, Vec2 a, Vec2 b)
    {
        dim.AssocHostId = host.Id;
        dim.AssocHostSegment = segmentIndex;
        dim.AssocLast1 = a;
        dim.AssocLast2 = b;
    }

    /// <summary>Drop the association (also happens on undo/erase of the host → Refresh sees it is missing).</summary>
    public static void Detach(CadDimension dim)
    {
        dim.AssocHostId = null;
        dim.AssocHostSegment = 0;
        dim.AssocLast1 = dim.AssocLast2 = null;
    }

    /// <summary>
    /// The tolerance grows with |x|+|y| but never drops below 1e-5 absolute. Example: near (100000,
    /// 50000) it is 1.5 mm.
    /// </summary>
    private static bool Gan(Vec2 p, Vec2 q)
        => Vec2.Distance(p, q) <= Tol * Math.Max(1.0,
            Math.Max(Math.Abs(p.X) + Math.Abs(p.Y), Math.Abs(q.X) + Math.Abs(q.Y)));

    /// <summary>Let every associative dimension follow its host → returns the number of dims that moved.</summary>
    public static int Refresh(ProjectDocument doc)
    {
        List<CadDimension>? dims = null;
        foreach (var e in doc.ActiveEntities)
            if (e is CadDimension d && d.AssocLast1 != null) (dims ??= new()).Add(d);
        if (dims == null) return 0;

        // Thin lightweight index: Line / PolyLine hosts (the only kinds the dims can actually bind).
        var host = new Dictionary<Guid, Entity>();
        // The list keeps document order, so when several hosts match, the first one wins in a
        // repeatable way.
        var pool = new List<Entity>();   // stable pick-match list
        foreach (var e in doc.ActiveEntities)
            if (e is CadLine || e is CadPolyline) { host[e.Id] = e; pool.Add(e); }

        int n = 0;
        foreach (var d in dims!)
        {
            var (p1, p2) = d.ExtensionOrigins();
            var l1 = d.AssocLast1!.Value;
            var l2 = d.AssocLast2 ?? l1;
            // Checks whether the dim still sits on the endpoints it remembered. Both the host
            // search and the detach decision use this.
            bool onRemembered = Gan(p1, l1) && Gan(p2, l2);

            // Chưa có host: tìm đoạn host còn sống trùng với các đầu mút đã nhớ.
            if (d.AssocHostId == null)
            {
                // A dim that moved away from its remembered points while unbound is released
                // rather than rebound elsewhere.
                if (!onRemembered) { Detach(d); continue; }

                Entity? match = null; int idx = 0;
                foreach (var e in pool)
                {
                    // Segments are counted per pass; a polyline with no segments is still tried
                    // once and fails in TryGetSegment.
                    int segCount = e is CadPolyline pl ? Math.Max(1, pl.Segments().Count()) : 1;
                    for (int k = 0; k < segCount; k++)
                    {
                        if (!TryGetSegment(e, k, out var pa, out var pb))
                            continue;
                        // Endpoint order must match too; a reversed segment does not bind.
                        if (Gan(pa, l1) && Gan(pb, l2)) { match = e; idx = k; break; }
                    }
                    if (match != null) break;
                }

                if (match != null) { d.AssocHostId = match.Id; d.AssocHostSegment = idx; }
                else { Detach(d); continue; }
                // A newly bound dim is not moved or counted on this pass.
                continue;
            }

            // The host lookup covers only active Line/Polyline entities, so an erased host or a
            // host turned into another kind detaches the dim.
            if (!host.TryGetValue(d.AssocHostId.Value, out var h)
                || !TryGetSegment(h, d.AssocHostSegment, out var a, out var b))   // host erased/undone → ends can no longer be resolved
            { Detach(d); continue; }

            // The dim still matches the host; only the remembered points are refreshed, and the
            // dim is not counted.
            if (Gan(p1, a) && Gan(p2, b)) { d.AssocLast1 = a; d.AssocLast2 = b; continue; }  // unchanged
            // The dim was edited away from both the host and its memory, so the user's edit wins
            // and the link drops.
            if (!Gan(p1, l1) || !Gan(p2, l2)) { Detach(d); continue; }                        // changed but not onto the host

            Follow(d, a, b);
            d.AssocLast1 = a; d.AssocLast2 = b;
            n++;
        }
        return n;
    }

    /// <summary>
    /// Take the new host span. A non-aligned dimension with overridden extension origins keeps
    /// its OWN drawn direction: it measures the host span projected on that direction, with the
    /// end extension origin on the host end when they differ. Otherwise the dimension takes the
    /// host endpoints directly. The dimension line offset is kept; the text moves with it.
    /// </summary>
    private static void Follow(CadDimension d, Vec2 a, Vec2 b)
    {
        var axis0 = d.End - d.Start;
        // The offset is read before Start/End change, because it is measured against the old axis.
        double off = d.SignedDimLineOffset();       // bảo toàn vị trí dim ngoài host
        // The old midpoint is kept so that the text can be shifted by the same delta later.
        var oldMid = d.DimLinePoint;
        bool linear = !d.Aligned && (d.ExtOriginStart != null || d.ExtOriginEnd != null);

        if (linear && axis0.Length > 1e-9)
        {
            var u = axis0.Normalized();
            d.Start = a;
            // This projects the host span onto the old direction. Example: u=(1,0), a=(0,0),
            // b=(300,400) gives End=(300,0).
            d.End = a + u * Vec2.Dot(b - a, u);
            d.ExtOriginStart = null;
            // The end extension origin is kept on the host only when the projection moved it more
            // than 1e-9.
            d.ExtOriginEnd = Vec2.Distance(d.End, b) > 1e-9 ? b : null;   // skew case: side computed relative to host
        }
        else
        {
            d.Start = a;
            d.End = b;
            d.ExtOriginStart = null;
            d.ExtOriginEnd = null;
        }

        var axis = d.End - d.Start;
        if (axis.Length > 1e-9)
            d.DimLinePoint = (d.Start + d.End) * 0.5 + axis.Normalized().Perp().Normalized() * off;

        // Text that was placed by hand moves by the same delta as the dim line, so its position
        // relative to the line is kept.
        if (d.TextPosition.HasValue) d.TextPosition = d.TextPosition.Value + (d.DimLinePoint - oldMid);
    }
}
