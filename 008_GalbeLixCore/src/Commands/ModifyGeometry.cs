/*
 * Provides the geometry behind the editing commands: stretching entities by a crossing window,
 * joining lines, arcs and polylines, breaking, lengthening, trimming, chamfering and filleting.
 * Most operations are Try methods that return false and leave their out values at defaults when
 * the input is degenerate. Chamfer, square corner and fillet write new endpoints straight into the
 * given lines, while join and break build new entities and leave the inputs untouched. Join, break
 * and corner search all compare points with the same distance tolerance through Near, and the
 * fillet and chamfer paths share one corner finder and one angle check.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
namespace GalbeLix.Core.Commands;
/// <summary>Hình học cho các lệnh sửa đổi: Stretch, Join, Break, Lengthen, Trim, Chamfer và Fillet.</summary>
public static class ModifyGeometry
{
    /// <summary>
    /// Default distance tolerance in drawing units. Every Try method takes it unless the caller
    /// passes its own tol.
    /// </summary>
    public const double DefaultTol = 0.001;

    /// <summary>
    /// Normalizes two opposite window corners in whatever order they were picked, e.g. (5,1) and
    /// (2,4) give min (2,1) here and max (5,4) below.
    /// </summary>
    public static Vec2 RectMin(Vec2 a, Vec2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y));

    public static Vec2 RectMax(Vec2 a, Vec2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    public static int StretchEntities(IEnumerable<Entity> entities, Vec2 cornerA, Vec2 cornerB, Vec2 delta) =>
        StretchEntities(entities, cornerA, cornerB, delta, null);

    /// <summary>
    /// Counts moved endpoints or vertices for partially caught entities and whole entities
    /// otherwise, so the result is not a count of entities. When hinhGoc holds an entity with the
    /// same Id and the same runtime type, the window tests use that entity's geometry while the
    /// edits go to e. This lets a live preview be recomputed from a fixed snapshot instead of from
    /// already stretched shapes.
    /// </summary>
    public static int StretchEntities(IEnumerable<Entity> entities, Vec2 cornerA, Vec2 cornerB, Vec2 delta,
        IReadOnlyDictionary<Guid, Entity>? hinhGoc)
    {
        var min = RectMin(cornerA, cornerB);
        var max = RectMax(cornerA, cornerB);
        var moved = 0;
        foreach (var e in entities)
        {
            // A type mismatch falls back to the live entity, which keeps the typed patterns in the
            // switch from failing just because the snapshot differs.
            var goc = hinhGoc != null && hinhGoc.TryGetValue(e.Id, out var tmp) && tmp.GetType() == e.GetType()
                ? tmp
                : e;
            switch (e)
            {
                // A line that fails its guard here, for example one outside the window, drops to
                // the default branch rather than being skipped.
                case CadLine gl when goc is CadLine l && l.IntersectsRect(min, max):
                    moved += StretchLineEndpoints(gl, l, min, max, delta);
                    break;
                // Vertex indices only match between pl and plGoc when the counts are equal, so the
                // snapshot is used only in that case. The next case tests and edits the live
                // polyline against itself.
                case CadPolyline pl when goc is CadPolyline plGoc && plGoc.Vertices.Count == pl.Vertices.Count
                                         && plGoc.IntersectsRect(min, max):
                    moved += StretchPolylineVertices(pl, plGoc, min, max, delta);
                    break;
                case CadPolyline pl when goc is CadPolyline plGoc && plGoc.Vertices.Count != pl.Vertices.Count
                                         && pl.IntersectsRect(min, max):
                    moved += StretchPolylineVertices(pl, pl, min, max, delta);
                    break;
                // Dimensions always use their live geometry, even when a snapshot exists.
                case CadDimension dim when dim.IntersectsRect(min, max):
                    moved += dim.KeoTheoKhung(p => RectSelection.PointInRect(p, min, max), delta);
                    break;
                case CadCircle gc when goc is CadCircle c:
                    moved += StretchCircle(gc, c, p => RectSelection.PointInRect(p, min, max), delta);
                    break;
                case CadArc ga when goc is CadArc a:
                    moved += StretchArc(ga, a, p => RectSelection.PointInRect(p, min, max), delta);
                    break;
                // Any other entity moves as a whole only when the snapshot version lies fully
                // inside the window.
                default:
                    if (goc.ContainedInRect(min, max))
                    {
                        e.Transform(p => p + delta);
                        moved++;
                    }
                    break;
            }
        }
        return moved;
    }

    /// <summary>
    /// Arc length is r times the absolute sweep, or 0 when the sweep cannot be computed. For
    /// example, r = 2 with a sweep of π/2 gives about 3.14.
    /// </summary>
    public static double ArcLength(CadArc arc) =>
        arc.TryGetSweep(out _, out var r, out _, out var sweep) ? r * Math.Abs(sweep) : 0;

    /// <summary>
    /// Grows or shrinks the arc by an arc length of delta while keeping its center and radius.
    /// Negative delta shortens it. On failure the outputs stay at the arc's current points.
    /// </summary>
    public static bool TryLengthenArcDelta(CadArc arc, bool towardStart, double delta,
        out Vec2 newStart, out Vec2 newMid, out Vec2 newEnd, double minLength = 0.001)
    {
        newStart = arc.Start;
        newMid = arc.Mid;
        newEnd = arc.End;
        if (!double.IsFinite(delta)) return false;
        if (!arc.TryGetSweep(out var center, out var r, out var start0, out var sweep)) return false;
        // dir follows the sign of the sweep, so the new angles run the same way around as the
        // original arc.
        var dir = sweep < 0 ? -1.0 : 1.0;
        // delta is turned into an angle by dividing by r. With r = 2, a sweep of 1.5708 and delta
        // = 1, the new absolute sweep is 2.0708.
        var newAbsRad = Math.Abs(sweep) + delta / r;
        // Rejects results shorter than minLength and sweeps at or beyond the fixed upper bound.
        if (newAbsRad * r < minLength || newAbsRad >= 6.283185306179586) return false;
        Vec2 Q(double a) => new(center.X + r * Math.Cos(a), center.Y + r * Math.Sin(a));
        var end0 = start0 + sweep;
        // Lengthening toward the start keeps the end angle fixed and recomputes the start.
        // Otherwise the start stays put and the end moves. Either way the mid point is placed at
        // half the new sweep.
        if (towardStart)
        {
            var s = end0 - dir * newAbsRad;
            newStart = Q(s);
            newMid = Q(s + dir * newAbsRad / 2);
        }
        else
        {
            newEnd = Q(start0 + dir * newAbsRad);
            newMid = Q(start0 + dir * newAbsRad / 2);
        }
        return true;
    }

    /// <summary>
    /// A circle is never reshaped. It moves whole, and only when the snapshot center lies in the
    /// region.
    /// </summary>
    public static int StretchCircle(CadCircle circle, CadCircle goc,
        Func<Vec2, bool> trongVung, Vec2 delta)
    {
        if (!trongVung(goc.Center)) return 0;
        circle.Transform(p => p + delta);
        return 1;
    }

    /// <summary>
    /// Moves the arc whole when both ends are inside and leaves it alone when neither is. When one
    /// end is caught, only that end moves and the mid point is rebuilt.
    /// </summary>
    public static int StretchArc(CadArc arc, CadArc goc, Func<Vec2, bool> trongVung, Vec2 delta)
    {
        bool s = trongVung(goc.Start), e = trongVung(goc.End);
        if (s && e)
        {
            arc.Transform(p => p + delta);
            return 1;
        }
        if (!s && !e) return 0;
        // The mid point's signed distance from the chord midpoint, measured along the chord's unit
        // normal, is kept on the new chord. For example, chord (0,0)-(4,0) with mid (2,1) gives
        // offsetDist 1. Moving the end by (2,0) gives a new chord (0,0)-(6,0) and a new mid (3,1).
        var chord = goc.End - goc.Start;
        var chordLen = chord.Length;
        if (chordLen < 1e-12) return 0;
        var offset = new Vec2((goc.Start.X + goc.End.X) / 2, (goc.Start.Y + goc.End.Y) / 2);
        var normal = new Vec2(-chord.Y / chordLen, chord.X / chordLen);
        var offsetDist = (goc.Mid.X - offset.X) * normal.X + (goc.Mid.Y - offset.Y) * normal.Y;
        var newStart = s ? goc.Start + delta : goc.Start;
        var newEnd = e ? goc.End + delta : goc.End;
        var newChord = newEnd - newStart;
        var newChordLen = newChord.Length;
        // Returns without change if moving one end collapses the chord to zero length.
        if (newChordLen < 1e-9) return 0;
        var normal2 = new Vec2(-newChord.Y / newChordLen, newChord.X / newChordLen);
        var c = new Vec2((newStart.X + newEnd.X) / 2, (newStart.Y + newEnd.Y) / 2);
        arc.Start = newStart;
        arc.End = newEnd;
        arc.Mid = new Vec2(c.X + normal2.X * offsetDist, c.Y + normal2.Y * offsetDist);
        return 1;
    }

    /// <summary>
    /// Used when the entities are already chosen. Each one is translated whole, so the result
    /// equals the number of entities.
    /// </summary>
    public static int StretchEntitiesPreselect(IEnumerable<Entity> entities, Vec2 delta)
    {
        var moved = 0;
        foreach (var e in entities)
        {
            e.Transform(p => p + delta);
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// Same as the four-argument StretchEntities, with no snapshot.
    /// </summary>
    public static int ApplyStretchCrossing(IEnumerable<Entity> entities, Vec2 cornerA, Vec2 cornerB, Vec2 delta) =>
        StretchEntities(entities, cornerA, cornerB, delta);

    /// <summary>
    /// Tests are made on goc's endpoints but applied to line, so each endpoint moves at most once
    /// by delta and adds one to the count.
    /// </summary>
    private static int StretchLineEndpoints(CadLine line, CadLine goc, Vec2 min, Vec2 max, Vec2 delta)
    {
        var moved = 0;
        if (RectSelection.PointInRect(goc.Start, min, max))
        {
            line.Start += delta;
            moved++;
        }
        if (RectSelection.PointInRect(goc.End, min, max))
        {
            line.End += delta;
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// Assumes goc has at least as many vertices as pl. The callers pass either an equal-count
    /// snapshot or pl itself.
    /// </summary>
    private static int StretchPolylineVertices(CadPolyline pl, CadPolyline goc, Vec2 min, Vec2 max, Vec2 delta)
    {
        var moved = 0;
        for (var i = 0; i < pl.Vertices.Count; i++)
        {
            if (!RectSelection.PointInRect(goc.Vertices[i], min, max)) continue;
            pl.Vertices[i] += delta;
            moved++;
        }
        return moved;
    }

    /// <summary>
    /// Returns true when segments a-b and c-d lie on one line. The sine of the angle between them
    /// must be within tol, and both c and d must be within tol of line a-b. Either segment shorter
    /// than tol gives false.
    /// </summary>
    public static bool AreCollinear(Vec2 a, Vec2 b, Vec2 c, Vec2 d, double tol = DefaultTol)
    {
        var du1 = b - a;
        var du2 = d - c;
        if (du1.Length < tol || du2.Length < tol) return false;
        if (Math.Abs(Vec2.Cross(du1.Normalized(), du2.Normalized())) > tol) return false;
        return PointLineDistance(c, a, du1) <= tol && PointLineDistance(d, a, du1) <= tol;
    }

    /// <summary>
    /// Perpendicular distance from p to the infinite line through origin along dir. A zero-length
    /// dir falls back to the plain point distance.
    /// </summary>
    private static double PointLineDistance(Vec2 p, Vec2 origin, Vec2 dir)
    {
        if (dir.Length < 1e-18) return Vec2.Distance(p, origin);
        return Math.Abs(Vec2.Cross(dir, p - origin)) / dir.Length;
    }

    /// <summary>
    /// Joins two lines that touch at an endpoint and run along one line. The result goes from a's
    /// far end to b's far end and takes a's layer and level.
    /// </summary>
    public static bool TryJoinLines(CadLine a, CadLine b, out CadLine merged, double tol = DefaultTol)
    {
        merged = null!;
        if (!SharesEndpoint(a, b, tol, out var shared, out var aOther, out var bOther)) return false;
        if (!AreCollinear(aOther, shared, shared, bOther, tol)) return false;
        merged = new CadLine
        {
            LayerId = a.LayerId,
            LevelId = a.LevelId,
            Start = aOther,
            End = bOther,
        };
        return true;
    }

    /// <summary>
    /// Tries the four ways to end-match two open polylines in a fixed order. The first match wins:
    /// a end to b start, b end to a start, end to end by reversing b, and start to start by
    /// reversing a. Closed polylines and polylines with fewer than two vertices are refused.
    /// </summary>
    public static bool TryJoinPolylines(CadPolyline a, CadPolyline b, out CadPolyline merged, double tol = DefaultTol)
    {
        merged = null!;
        if (a.IsClosed || b.IsClosed) return false;
        if (a.Vertices.Count < 2 || b.Vertices.Count < 2) return false;
        if (Near(a.Vertices[^1], b.Vertices[0], tol))
        {
            merged = NoiTiep(a, b);
            return true;
        }
        if (Near(b.Vertices[^1], a.Vertices[0], tol))
        {
            merged = NoiTiep(b, a);
            return true;
        }
        if (Near(a.Vertices[^1], b.Vertices[^1], tol))
        {
            merged = NoiTiep(a, BanDaoChieu(b));
            return true;
        }
        if (Near(a.Vertices[0], b.Vertices[0], tol))
        {
            merged = NoiTiep(BanDaoChieu(a), b);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps the line as a two-vertex polyline with the polyline's width, so the normal polyline
    /// join applies.
    /// </summary>
    public static bool TryJoinLineToPolyline(CadLine line, CadPolyline pl, out CadPolyline merged, double tol = DefaultTol)
    {
        merged = null!;
        if (pl.IsClosed || pl.Vertices.Count < 2) return false;
        var lineAsPl = new CadPolyline
        {
            Vertices = [line.Start, line.End],
            Width = pl.Width,
        };
        return TryJoinPolylines(pl, lineAsPl, out merged, tol);
    }

    /// <summary>
    /// The arc becomes a two-vertex polyline whose single segment carries the arc's bulge. Arcs
    /// without a valid circle are refused.
    /// </summary>
    public static bool TryJoinArcToPolyline(CadArc arc, CadPolyline pl, out CadPolyline merged, double tol = DefaultTol)
    {
        merged = null!;
        if (pl.IsClosed || pl.Vertices.Count < 2) return false;
        if (!arc.TryGetCircle(out _, out _)) return false;
        var arcAsPl = new CadPolyline
        {
            Vertices = [arc.Start, arc.End],
            Width = pl.Width,
        };
        arcAsPl.SetBulgeAt(0, PeditCommand.BulgeCuaCung(arc));
        return TryJoinPolylines(pl, arcAsPl, out merged, tol);
    }

    /// <summary>
    /// Grows a copy of seed by repeatedly joining any line, arc or open polyline that touches its
    /// current ends. Passes repeat until a full pass joins nothing, because each join moves the
    /// ends and can make earlier candidates fit. consumed starts with seed, so true means at least
    /// one other entity was joined.
    /// </summary>
    public static bool TryJoinAllConnected(CadPolyline seed, IEnumerable<Entity> candidates, out CadPolyline merged, out List<Entity> consumed, double tol = DefaultTol)
    {
        merged = ClonePoly(seed);
        consumed = new List<Entity>(1) { seed };
        var pool = candidates.Where(e => e.Id != seed.Id
            && (e is CadLine || e is CadArc || (e is CadPolyline cpl && !cpl.IsClosed)))
            .ToList();
        bool progress = true;
        while (progress)
        {
            progress = false;
            // The list is walked backwards, so RemoveAt(i) does not shift the candidates that are
            // still to be visited in this pass.
            for (var i = pool.Count - 1; i >= 0; i--)
            {
                var cand = pool[i];
                CadPolyline? joined = cand switch
                {
                    CadLine l => TryJoinLineToPolyline(l, merged, out var m, tol) ? m : null,
                    CadArc a => TryJoinArcToPolyline(a, merged, out var m, tol) ? m : null,
                    CadPolyline cpl when !cpl.IsClosed => TryJoinPolylines(merged, cpl, out var m, tol) ? m : null,
                    _ => null,
                };
                if (joined is null) continue;
                merged = joined;
                consumed.Add(cand);
                pool.RemoveAt(i);
                progress = true;
            }
        }
        return consumed.Count > 1;
    }

    /// <summary>
    /// Splits the line at the pick's projection onto it. Fails when the pick is more than tol off
    /// the line, when the line is no longer than 2·tol, or when the break point falls within tol of
    /// an end.
    /// </summary>
    public static bool TryBreakLine(CadLine line, Vec2 pick, out CadLine first, out CadLine second, double tol = DefaultTol)
    {
        first = null!;
        second = null!;
        if (CadLine.PointToSegmentDistance(pick, line.Start, line.End) > tol) return false;
        if (Vec2.Distance(line.Start, line.End) <= tol * 2) return false;
        var t = ProjectParameter(line.Start, line.End, pick);
        var break_ = line.Start + (line.End - line.Start) * t;
        if (Vec2.Distance(break_, line.Start) <= tol || Vec2.Distance(break_, line.End) <= tol) return false;
        first = new CadLine { LayerId = line.LayerId, LevelId = line.LevelId, Start = line.Start, End = break_ };
        second = new CadLine { LayerId = line.LayerId, LevelId = line.LevelId, Start = break_, End = line.End };
        return true;
    }

    /// <summary>
    /// Removes the stretch between the two picks and returns the pieces on either side, with picks
    /// clamped onto the segment and sorted. For a length of 10 with t 0.2 and 0.5, first covers 0
    /// to 2 and second covers 5 to 10 along the line.
    /// </summary>
    public static bool TryBreakLineTwoPoint(CadLine line, Vec2 pickA, Vec2 pickB, out CadLine first, out CadLine second, double tol = DefaultTol)
    {
        first = null!;
        second = null!;
        var t1 = ProjectParameter(line.Start, line.End, pickA);
        var t2 = ProjectParameter(line.Start, line.End, pickB);
        if (t1 > t2) (t1, t2) = (t2, t1);
        var total = Vec2.Distance(line.Start, line.End);
        if (total < tol * 3) return false;
        // Rejects gaps touching either end and gaps narrower than tol. t2 - t1 is a fraction, so
        // tol is divided by the length.
        if (t1 * total <= tol || (1 - t2) * total <= tol || t2 - t1 < tol / total) return false;
        var break1 = line.Start + (line.End - line.Start) * t1;
        var break2 = line.Start + (line.End - line.Start) * t2;
        first = new CadLine { LayerId = line.LayerId, LevelId = line.LevelId, Start = line.Start, End = break1 };
        second = new CadLine { LayerId = line.LayerId, LevelId = line.LevelId, Start = break2, End = line.End };
        return true;
    }

    /// <summary>
    /// Breaks an open polyline on the segment nearest the pick. Ties keep the earliest segment
    /// because the comparison is strict. The break point splits that segment, and the width at the
    /// break closes the first piece and opens the second, so the taper carries on.
    /// </summary>
    public static bool TryBreakPolyline(CadPolyline pl, Vec2 pick, out CadPolyline first, out CadPolyline second, double tol = DefaultTol)
    {
        first = null!;
        second = null!;
        if (pl.IsClosed || pl.Vertices.Count < 2) return false;
        var bestSeg = -1;
        var bestDist = double.MaxValue;
        for (var i = 0; i < pl.Vertices.Count - 1; i++)
        {
            var d = CadLine.PointToSegmentDistance(
                pick, pl.Vertices[i], pl.Vertices[i + 1]);
            if (d >= bestDist) continue;
            bestDist = d;
            bestSeg = i;
        }
        if (bestSeg < 0 || bestDist > tol) return false;
        var a = pl.Vertices[bestSeg];
        var b = pl.Vertices[bestSeg + 1];
        var t = ProjectParameter(a, b, pick);
        var breakPoint = a + (b - a) * t;
        if (Near(breakPoint, a, tol) || Near(breakPoint, b, tol)) return false;
        var widthAtBreak = pl.WidthAtParam(bestSeg, t);
        var widths = pl.WidthsPerSegment();
        first = ClonePoly(pl);
        first.Vertices = pl.Vertices.Take(bestSeg + 1).Append(breakPoint).ToList();
        // The broken segment's bulge is forced to 0 in both pieces, so an arc segment becomes
        // straight on both sides of the break.
        first.Bulges = CatCong(pl, 0, bestSeg + 1, bestSeg);
        first.ApplyWidths(widths.Take(bestSeg).Concat(new[] { (widths[bestSeg].Dau, widthAtBreak) }).ToList());
        second = ClonePoly(pl);
        second.Vertices = new List<Vec2> { breakPoint };
        second.Vertices.AddRange(pl.Vertices.Skip(bestSeg + 1));
        second.Bulges = CatCong(pl, bestSeg, pl.SegmentCount - bestSeg, bestSeg);
        second.ApplyWidths(new List<(double, double)> { (widthAtBreak, widths[bestSeg].Cuoi) }
            .Concat(widths.Skip(bestSeg + 1)).ToList());
        return first.Vertices.Count >= 2 && second.Vertices.Count >= 2;

        // Copies so bulges from index tu, replacing the one at doanChe with 0. An all-straight
        // result becomes an empty list.
        static List<double> CatCong(CadPolyline src, int tu, int so, int doanChe)
        {
            var mang = new List<double>(so);
            for (var i = 0; i < so; i++)
            {
                var chiSo = tu + i;
                mang.Add(chiSo == doanChe ? 0 : src.BulgeAt(chiSo));
            }
            return mang.Any(x => !BulgeArc.IsStraight(x)) ? mang : new List<double>();
        }
    }

    /// <summary>
    /// Parameter of pick's projection onto start-end, clamped to [0,1], and 0 for a degenerate
    /// segment. For (0,0)-(10,0) and pick (4,3), t is 0.4.
    /// </summary>
    private static double ProjectParameter(Vec2 start, Vec2 end, Vec2 pick)
    {
        var dir = end - start;
        var len2 = dir.X * dir.X + dir.Y * dir.Y;
        if (len2 < 1e-18) return 0;
        var t = Vec2.Dot(pick - start, dir) / len2;
        return Math.Clamp(t, 0, 1);
    }

    /// <summary>
    /// Checks start-start, start-end, end-start and end-end in that order. Lines touching at both
    /// ends match on the first hit. aOther and bOther are the far ends away from the shared point.
    /// </summary>
    private static bool SharesEndpoint(CadLine a, CadLine b, double tol,
        out Vec2 shared, out Vec2 aOther, out Vec2 bOther)
    {
        shared = aOther = bOther = default;
        if (Near(a.Start, b.Start, tol))
        {
            shared = a.Start;
            aOther = a.End;
            bOther = b.End;
            return true;
        }
        if (Near(a.Start, b.End, tol))
        {
            shared = a.Start;
            aOther = a.End;
            bOther = b.Start;
            return true;
        }
        if (Near(a.End, b.Start, tol))
        {
            shared = a.End;
            aOther = a.Start;
            bOther = b.End;
            return true;
        }
        if (Near(a.End, b.End, tol))
        {
            shared = a.End;
            aOther = a.Start;
            bOther = b.Start;
            return true;
        }
        return false;
    }

    private static bool Near(Vec2 a, Vec2 b, double tol) => Vec2.Distance(a, b) <= tol;

    /// <summary>
    /// The vertex, bulge and width lists are new lists, so editing the copy leaves src as it was.
    /// The copy is always open.
    /// </summary>
    private static CadPolyline ClonePoly(CadPolyline src) => new()
    {
        LayerId = src.LayerId,
        LevelId = src.LevelId,
        Width = src.Width,
        IsClosed = false,
        LinetypeGen = src.LinetypeGen,
        Vertices = src.Vertices.ToList(),
        Bulges = src.Bulges.ToList(),
        StartWidths = src.StartWidths.ToList(),
        EndWidths = src.EndWidths.ToList(),
    };

    /// <summary>
    /// Appends b to a. b's first vertex is dropped because it sits on a's last vertex, and a's copy
    /// of that point is kept. Bulges are stored only when at least one segment is curved.
    /// Per-segment widths are concatenated in the same order as the segments.
    /// </summary>
    private static CadPolyline NoiTiep(CadPolyline a, CadPolyline b)
    {
        var widthsA = a.WidthsPerSegment();
        widthsA.AddRange(b.WidthsPerSegment());
        var bulgesCombined = new List<double>(a.SegmentCount + b.SegmentCount);
        for (var i = 0; i < a.SegmentCount; i++) bulgesCombined.Add(a.BulgeAt(i));
        for (var i = 0; i < b.SegmentCount; i++) bulgesCombined.Add(b.BulgeAt(i));
        var result = ClonePoly(a);
        result.Vertices.AddRange(b.Vertices.Skip(1));
        result.Bulges = bulgesCombined.Any(x => !BulgeArc.IsStraight(x))
            ? bulgesCombined
            : new List<double>();
        result.ApplyWidths(widthsA);
        return result;
    }

    /// <summary>
    /// Reverses a copy, leaving src unchanged.
    /// </summary>
    private static CadPolyline BanDaoChieu(CadPolyline src)
    {
        var reversed = ClonePoly(src);
        reversed.DaoChieu();
        return reversed;
    }

    public static double LineLength(CadLine line) => Vec2.Distance(line.Start, line.End);

    /// <summary>
    /// Sets the new total length to the current length plus delta, measured along the original
    /// direction from the fixed end. For example, a length of 10 with delta -3 toward the start
    /// keeps End and places Start 7 units back from it.
    /// </summary>
    public static bool TryLengthenDelta(CadLine line, bool towardStart, double delta, out Vec2 newStart, out Vec2 newEnd, double minLength = DefaultTol)
    {
        newStart = line.Start;
        newEnd = line.End;
        var totalLength = LineLength(line) + delta;
        if (totalLength < minLength) return false;
        var dir = (line.End - line.Start).Normalized();
        if (towardStart)
        {
            newStart = line.End - dir * totalLength;
            newEnd = line.End;
        }
        else
        {
            newStart = line.Start;
            newEnd = line.Start + dir * totalLength;
        }
        return true;
    }

    /// <summary>
    /// Turns a wanted total length into a delta and reuses TryLengthenDelta.
    /// </summary>
    public static bool TryLengthenTotal(CadLine line, bool towardStart, double totalLength, out Vec2 newStart, out Vec2 newEnd, double minLength = DefaultTol)
    {
        newStart = line.Start;
        newEnd = line.End;
        if (totalLength < minLength) return false;
        var delta = totalLength - LineLength(line);
        return TryLengthenDelta(line, towardStart, delta, out newStart, out newEnd, minLength);
    }

    /// <summary>
    /// Finds where two lines meet and which endpoint of each should move there. Touching endpoints
    /// are checked first in a fixed order. Otherwise the extended lines are intersected, and the
    /// picks choose which end of each line to replace.
    /// </summary>
    public static bool TryFindLineCorner(CadLine a, CadLine b, out Vec2 corner,
        out bool aCornerAtStart, out bool bCornerAtStart, double tol = DefaultTol,
        Vec2? pickA = null, Vec2? pickB = null)
    {
        corner = default;
        aCornerAtStart = bCornerAtStart = false;
        if (Near(a.Start, b.Start, tol))
        {
            corner = a.Start;
            aCornerAtStart = true;
            bCornerAtStart = true;
            return true;
        }
        if (Near(a.Start, b.End, tol))
        {
            corner = a.Start;
            aCornerAtStart = true;
            bCornerAtStart = false;
            return true;
        }
        if (Near(a.End, b.Start, tol))
        {
            corner = a.End;
            aCornerAtStart = false;
            bCornerAtStart = true;
            return true;
        }
        if (Near(a.End, b.End, tol))
        {
            corner = a.End;
            aCornerAtStart = false;
            bCornerAtStart = false;
            return true;
        }
        // Hai đoạn không nối trực tiếp: lấy giao điểm của hai đường thẳng kéo dài.
        if (!SnapEngine.TryIntersectInfinite(a.Start, a.End, b.Start, b.End, out var corner_pt)) return false;
        corner = corner_pt;
        aCornerAtStart = DauBiDoiVeGoc(a, corner_pt, pickA);
        bCornerAtStart = DauBiDoiVeGoc(b, corner_pt, pickB);
        return true;
    }

    /// <summary>
    /// A true result means Start is replaced by the corner. With no usable pick, the end nearer the
    /// corner is chosen. With a pick, the endpoint lying on the pick's side of the corner is kept
    /// and the other one moves.
    /// </summary>
    private static bool DauBiDoiVeGoc(CadLine l, Vec2 corner, Vec2? pick)
    {
        var gan = Vec2.Distance(l.Start, corner) <= Vec2.Distance(l.End, corner);
        if (pick is not Vec2 p) return gan;
        var huong = p - corner;
        if (huong.Length < 1e-9) return gan;
        var trenDau = Vec2.Dot(l.Start - corner, huong) > 1e-9;
        var trenCuoi = Vec2.Dot(l.End - corner, huong) > 1e-9;
        if (trenDau && !trenCuoi) return false;
        if (trenCuoi && !trenDau) return true;
        return gan;
    }

    /// <summary>
    /// Deletes the part of target between the cutters that surround the pick. When the removed
    /// window touches one end, a single piece is returned in A. When it lies inside, split is set
    /// and A and B hold both remaining pieces.
    /// </summary>
    public static bool TryQuickTrimLine(CadLine target, Vec2 pick, IEnumerable<CadLine> cutters, bool extendEdges,
        out bool split, out Vec2 keepAStart, out Vec2 keepAEnd, out Vec2 keepBStart, out Vec2 keepBEnd, double tol = DefaultTol)
    {
        split = false;
        // mặc định: nguyên đoạn còn lại trả cho A (khi không có cắt nào để xác định cửa sổ)
        keepAStart = target.Start;
        keepAEnd = target.End;
        keepBStart = default;
        keepBEnd = default;
        if (!TryFindTrimWindow(target, pick, cutters, extendEdges, out var delta, out var lo, out var hi, tol))
            return false;
        var atStart = lo <= 1e-9;
        var atEnd = hi >= 0.999999999;
        if (atStart)
        {
            // Cửa sổ chạm đầu đoạn: phần còn lại [hi,1] trả cho A (1 đoạn, không split).
            keepAStart = target.Start + delta * hi;
            keepAEnd = target.End;
            return true;
        }
        // The window reaches the end, so A keeps [0, lo] and nothing is split.
        if (atEnd)
        {
            keepAStart = target.Start;
            keepAEnd = target.Start + delta * lo;
            return true;
        }
        // For cuts at t 0.3 and 0.7 with the pick at 0.5, A keeps 0 to 0.3 and B keeps 0.7 to 1.
        split = true;
        keepAStart = target.Start;
        keepAEnd = target.Start + delta * lo;
        keepBStart = target.Start + delta * hi;
        keepBEnd = target.End;
        return true;
    }

    /// <summary>
    /// Gives the endpoints of the piece the trim would delete, for previews.
    /// </summary>
    public static bool TryFindTrimRemoved(CadLine target, Vec2 pick, IEnumerable<CadLine> cutters, bool extendEdges,
        out Vec2 removedStart, out Vec2 removedEnd, double tol = DefaultTol)
    {
        removedStart = default;
        removedEnd = default;
        if (!TryFindTrimWindow(target, pick, cutters, extendEdges, out var delta, out var lo, out var hi, tol))
            return false;
        removedStart = target.Start + delta * lo;
        removedEnd = target.Start + delta * hi;
        return true;
    }

    /// <summary>
    /// Collects the distinct cut parameters strictly inside (0,1), sorts them and picks the
    /// interval holding the pick's parameter. For cuts at 0.3 and 0.7 and a pick at 0.5, the bounds
    /// are [0, 0.3, 0.7, 1] and the window is [0.3, 0.7].
    /// </summary>
    private static bool TryFindTrimWindow(CadLine target, Vec2 pick, IEnumerable<CadLine> cutters, bool extendEdges,
        out Vec2 delta, out double lo, out double hi, double tol)
    {
        delta = target.End - target.Start;
        lo = 0;
        hi = 1;
        var dLen2 = Vec2.Dot(delta, delta);
        if (dLen2 < tol * tol) return false;
        var tSel = Vec2.Dot(pick - target.Start, delta) / dLen2;
        tSel = Math.Clamp(tSel, 0, 1);
        var ts = new List<double>();
        foreach (var cutter in cutters)
        {
            if (cutter.Id == target.Id) continue;
            if (!TrimExtendGeometry.TryIntersectCuttingEdge(target.Start, target.End, cutter.Start, cutter.End,
                    extendEdges, out var p))
                continue;
            var t = Vec2.Dot(p - target.Start, delta) / dLen2;
            // Cuts at or next to target's own ends are ignored, and near-duplicate cuts are
            // counted once.
            if (t <= 1e-9 || t >= 0.999999999) continue;
            if (ts.Any(h => Math.Abs(h - t) < 1e-9)) continue;
            ts.Add(t);
        }
        if (ts.Count == 0) return false;
        ts.Sort();
        var bounds = new List<double> { 0 };
        bounds.AddRange(ts);
        bounds.Add(1);
        var seg = 0;
        for (; seg < bounds.Count - 1; seg++)
            if (tSel >= bounds[seg] - 1e-12 && tSel <= bounds[seg + 1] + 1e-12) break;
        lo = bounds[seg];
        hi = bounds[seg + 1];
        // A window spanning the whole line would delete everything, so it counts as no trim.
        return lo > 1e-9 || hi < 0.999999999;
    }

    public static bool TryChamferLines(CadLine a, CadLine b, double distance, out Vec2 chamferStart, out Vec2 chamferEnd, double tol = DefaultTol)
        => TryChamferLines(a, b, distance, distance, out chamferStart, out chamferEnd, tol);

    /// <summary>
    /// Trims a and b back from their corner by distanceA and distanceB and returns the two new
    /// ends, which are the ends of the chamfer line. Distances that reach the far end of a line
    /// within tol are refused.
    /// </summary>
    public static bool TryChamferLines(CadLine a, CadLine b, double distanceA, double distanceB,
        out Vec2 chamferStart, out Vec2 chamferEnd, double tol = DefaultTol)
    {
        chamferStart = default;
        chamferEnd = default;
        if (distanceA <= tol || distanceB <= tol) return false;
        if (!TryFindLineCorner(a, b, out var corner, out var aAtStart, out var bAtStart, tol)) return false;
        var aOther = aAtStart ? a.End : a.Start;
        var bOther = bAtStart ? b.End : b.Start;
        var lenA = Vec2.Distance(corner, aOther);
        var lenB = Vec2.Distance(corner, bOther);
        if (lenA <= tol || lenB <= tol) return false;
        var uA = (aOther - corner).Normalized();
        var uB = (bOther - corner).Normalized();
        if (!TryCornerAngle(uA, uB, tol, out _)) return false;
        if (distanceA > lenA - tol || distanceB > lenB - tol) return false;
        chamferStart = corner + uA * distanceA;
        chamferEnd = corner + uB * distanceB;
        SetCornerEndpoint(a, aAtStart, chamferStart);
        SetCornerEndpoint(b, bAtStart, chamferEnd);
        return true;
    }

    /// <summary>
    /// Extends or trims both lines so they meet exactly at the corner.
    /// </summary>
    public static bool TrySquareCorner(CadLine a, CadLine b, double tol = DefaultTol)
    {
        if (!TryFindLineCorner(a, b, out var corner, out var aAtStart, out var bAtStart, tol)) return false;
        SetCornerEndpoint(a, aAtStart, corner);
        SetCornerEndpoint(b, bAtStart, corner);
        return true;
    }

    /// <summary>
    /// Fits an arc of the given radius tangent to both lines. A radius within tol just squares the
    /// corner. The tangent points lie radius / tan(θ/2) from the corner. For θ = 90° and radius 2,
    /// they are 2 units along each line, the center is 2.83 along the bisector, and the arc mid is
    /// about 0.83 from the corner.
    /// </summary>
    public static bool TryFilletLines(CadLine a, CadLine b, double radius, out Vec2 arcStart, out Vec2 arcMid, out Vec2 arcEnd,
        double tol = DefaultTol, Vec2? pickA = null, Vec2? pickB = null)
    {
        arcStart = default;
        arcMid = default;
        arcEnd = default;
        if (radius < 0) return false;
        if (!TryFindLineCorner(a, b, out var corner, out var aAtStart, out var bAtStart, tol, pickA, pickB)) return false;
        var aOther = aAtStart ? a.End : a.Start;
        var bOther = bAtStart ? b.End : b.Start;
        var lenA = Vec2.Distance(corner, aOther);
        var lenB = Vec2.Distance(corner, bOther);
        if (lenA <= tol || lenB <= tol) return false;
        var uA = (aOther - corner).Normalized();
        var uB = (bOther - corner).Normalized();
        if (!TryCornerAngle(uA, uB, tol, out var theta)) return false;

        if (radius <= tol)
        {
            SetCornerEndpoint(a, aAtStart, corner);
            SetCornerEndpoint(b, bAtStart, corner);
            return true;
        }

        var halfTan = Math.Tan(theta / 2);
        if (halfTan <= tol) return false;
        var d = radius / halfTan;
        if (d > lenA - tol || d > lenB - tol) return false;
        arcStart = corner + uA * d;
        arcEnd = corner + uB * d;
        SetCornerEndpoint(a, aAtStart, arcStart);
        SetCornerEndpoint(b, bAtStart, arcEnd);
        var halfSin = Math.Sin(theta / 2);
        if (halfSin <= tol) return false;
        var bisector = (uA + uB).Normalized();
        var centerPt = corner + bisector * (radius / halfSin);
        arcMid = centerPt - bisector * radius;
        return true;
    }

    /// <summary>
    /// θ is the angle between the two directions away from the corner. Parallel and anti-parallel
    /// pairs, and angles within tol of 0 or π, are refused.
    /// </summary>
    private static bool TryCornerAngle(Vec2 uA, Vec2 uB, double tol, out double theta)
    {
        theta = 0;
        if (Math.Abs(Vec2.Cross(uA, uB)) <= tol) return false;
        theta = Math.Acos(Math.Clamp(Vec2.Dot(uA, uB), -1, 1));
        return theta > tol && theta < Math.PI - tol;
    }

    /// <summary>
    /// Replaces the endpoint chosen by cornerAtStart and leaves the other end fixed.
    /// </summary>
    private static void SetCornerEndpoint(CadLine line, bool cornerAtStart, Vec2 point)
    {
        if (cornerAtStart) line.Start = point;
        else line.End = point;
    }
}
