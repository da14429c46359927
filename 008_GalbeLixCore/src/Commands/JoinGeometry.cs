/*
 * Decides whether a group of lines and open polylines can be joined end to end, and builds the
 * merged entity. TryJoinSelection routes the input by type. A group made only of lines goes to
 * TryJoinLineCluster and otherwise grows a polyline from the first line. A group made only of
 * polylines goes to TryJoinPolylineCluster, and a mixed group grows from the first polyline.
 * Pairwise tests and merges are left to ModifyGeometry and OverkillGeometry, and each path signals
 * failure by returning false.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD JOIN — join endpoints colinear/collinear lines or open polylines into one object.
/// </summary>
public static class JoinGeometry
{
    /// <summary>True when two lines share one endpoint and are collinear.</summary>
    public static bool CanJoin(CadLine a, CadLine b, double tol = 1e-3) =>
        ModifyGeometry.TryJoinLines(a, b, out _, tol);

    /// <summary>Join a chain of lines that form one collinear path (AutoCAD JOIN on multiple lines).</summary>
    public static bool TryJoinLineCluster(IReadOnlyList<CadLine> lines, out CadLine merged, double tol = 1e-3)
    {
        merged = null!;
        if (lines.Count < 2)
            return false;

        // Union-find over line indices: Find halves the path as it walks, and Union hangs the
        // second root under the first.
        var parent = Enumerable.Range(0, lines.Count).ToArray();
        int Find(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            return i;
        }

        void Union(int a, int b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb)
                parent[rb] = ra;
        }

        // Every pair is tested, so the cost grows with the square of the line count. Example: if A
        // joins B and B joins C, Union(0,1) and then Union(1,2) put all three under root 0; if C
        // joined nothing, Find(2) would stay 2 and the check below would return false.
        for (var i = 0; i < lines.Count; i++)
        {
            for (var j = i + 1; j < lines.Count; j++)
            {
                if (CanJoin(lines[i], lines[j], tol))
                    Union(i, j);
            }
        }

        var root = Find(0);
        for (var i = 1; i < lines.Count; i++)
        {
            if (Find(i) != root)
                return false;
        }

        // MergeCluster can still return null, and that becomes a false result.
        merged = OverkillGeometry.MergeCluster(lines, tol)!;
        return merged is not null;
    }

    /// <summary>Join multiple connected open polylines (collinear at shared endpoints).</summary>
    public static bool TryJoinPolylineCluster(
        IReadOnlyList<CadPolyline> plines,
        out CadPolyline merged,
        double tol = 1e-3)
    {
        merged = null!;
        if (plines.Count < 2)
            return false;

        if (plines.Any(p => p.IsClosed || p.Vertices.Count < 2))
            return false;

        // The seed is an open copy with its own vertex, bulge and width lists.
        merged = ClonePoly(plines[0]);
        var remaining = plines.Skip(1).ToList();
        while (remaining.Count > 0)
        {
            var progress = false;
            // Walking backwards lets RemoveAt drop a joined item without skipping the next one. A
            // pass that joins nothing means the rest cannot connect, so the method returns false
            // instead of looping forever.
            for (var i = remaining.Count - 1; i >= 0; i--)
            {
                if (ModifyGeometry.TryJoinPolylines(merged, remaining[i], out var joined, tol))
                {
                    merged = joined;
                    remaining.RemoveAt(i);
                    progress = true;
                }
            }

            if (!progress)
                return false;
        }

        return true;
    }

    /// <summary>
    /// AutoCAD JOIN multi-select: all lines, all polylines, or mixed segments that connect end-to-end.
    /// </summary>
    public static bool TryJoinSelection(
        IReadOnlyList<Entity> entities,
        out Entity merged,
        out IReadOnlyList<Entity> consumed,
        double tol = 1e-3)
    {
        merged = null!;
        consumed = Array.Empty<Entity>();
        if (entities.Count < 2)
            return false;

        var lines = entities.OfType<CadLine>().ToList();
        // Closed or single-vertex polylines are filtered out here, so they make the counts differ
        // and reject the whole selection, just as any other entity type does.
        var plines = entities.OfType<CadPolyline>().Where(p => !p.IsClosed && p.Vertices.Count >= 2).ToList();
        if (lines.Count + plines.Count != entities.Count)
            return false;

        if (lines.Count == entities.Count)
        {
            if (TryJoinLineCluster(lines, out var scanMerged, tol))
            {
                merged = scanMerged;
                consumed = entities;
                return true;
            }

            // When the collinear merge fails, the first line becomes a two-vertex polyline and the
            // other lines are joined onto it.
            var seedLine = lines[0];
            var lineSeed = new CadPolyline
            {
                LayerId = seedLine.LayerId,
                LevelId = seedLine.LevelId,
                Vertices = new List<Vec2> { seedLine.Start, seedLine.End },
            };

            if (!ModifyGeometry.TryJoinAllConnected(
                    lineSeed,
                    lines.Skip(1),
                    out var lineMerged,
                    out var lineConsumed,
                    tol))
                return false;

            // The join succeeds only when lineConsumed has as many entries as there are lines.
            if (lineConsumed.Count != lines.Count)
                return false;

            merged = lineMerged;
            consumed = entities;
            return true;
        }

        if (plines.Count == entities.Count)
        {
            if (!TryJoinPolylineCluster(plines, out var plineMerged, tol))
                return false;
            merged = plineMerged;
            consumed = entities;
            return true;
        }

        // Mixed input is seeded from the first polyline; the remaining entities are selected by Id
        // so the seed is not offered to itself.
        var seed = plines[0];
        if (!ModifyGeometry.TryJoinAllConnected(
                seed,
                entities.Where(e => e.Id != seed.Id),
                out var mergedPline,
                out var pConsumed,
                tol))
            return false;

        if (pConsumed.Count != entities.Count)
            return false;

        merged = mergedPline;
        // Unlike the other branches, consumed here is the list returned by the join rather than
        // the input list.
        consumed = pConsumed;
        return true;
    }

    private static CadPolyline ClonePoly(CadPolyline src) => new()
    {
        LayerId = src.LayerId,
        LevelId = src.LevelId,
        Width = src.Width,
        IsClosed = false,
        LinetypeGen = src.LinetypeGen,
        Vertices = new List<Vec2>(src.Vertices),
        Bulges = new List<double>(src.Bulges),
        StartWidths = new List<double>(src.StartWidths),
        EndWidths = new List<double>(src.EndWidths),
    };
}
