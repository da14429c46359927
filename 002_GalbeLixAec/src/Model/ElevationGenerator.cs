using GalbeLix.Aec.Display;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

public static class ElevationGenerator
{
    /// <summary>
    /// Builds closed outlines for the front view: plan X becomes drawing X and elevation becomes
    /// drawing Y. Walls are drawn minus their openings, roofs as one quad and other solids as
    /// boxes. Columns and beams are never drawn.
    /// </summary>
    public static List<CadPolyline> GenerateFrontElevation(ProjectDocument doc, double drawingDefaultHeightMm = 3000)
    {
        var lines = new List<CadPolyline>();
        double levelZ           = doc.ActiveLevel?.ElevationMm ?? 0;
        var    mocTang          = SectionSolids.MocTangDangMo(doc, drawingDefaultHeightMm);
        double storeyHeightMm   = mocTang.ChieuCaoTangMm;

        // Openings with an empty host id are dropped, so they never cut a wall. Grouping once lets
        // each wall find its openings without rescanning every entity.
        var openingsByWall = doc.ActiveEntities
            .OfType<AecHostedOpening>()
            .Where(o => o.HostWallId != Guid.Empty)
            .GroupBy(o => o.HostWallId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<AecHostedOpening>)g.ToList());

        // 1. Walls — these hold the openings, so the silhouette is wall-minus-openings
        foreach (AecWall wall in doc.ActiveEntities.OfType<AecWall>())
        {
            // Only X is kept, so a wall drawn right to left gives the same rectangle as one drawn
            // left to right.
            double xMin = Math.Min(wall.Start.X, wall.End.X);
            double xMax = Math.Max(wall.Start.X, wall.End.X);
            double yB   = levelZ;
            // For example, a level at 3000 with an effective height of 2800 puts the wall top at
            // 5800.
            double yT   = levelZ + wall.EffectiveHeightMm(storeyHeightMm);

            var faces = openingsByWall.TryGetValue(wall.Id, out var ops)
                ? ElevationProjection.ProjectOpenings(wall, ops, levelZ, storeyHeightMm, ElevationProjection.Direction.Front)
                : new List<ElevationProjection.OpeningFace>();

            // This covers both a wall with no openings and one whose openings project to no face;
            // either way the whole wall is one rectangle.
            if (faces.Count == 0)
            {
                lines.Add(new CadPolyline
                {
                    IsClosed = true, LayerId = wall.LayerId, LevelId = wall.LevelId,
                    Vertices = new List<Vec2> { new(xMin, yB), new(xMax, yB), new(xMax, yT), new(xMin, yT) },
                });
                continue;
            }

            // One rectangle for each piece of the wall left after the openings are subtracted.
            var hosts = ElevationProjection.SubtractVoids(new Vec2(xMin, yB), new Vec2(xMax, yT), faces);
            foreach (var (lo, hi) in hosts)
                lines.Add(new CadPolyline
                {
                    IsClosed = true, LayerId = wall.LayerId, LevelId = wall.LevelId,
                    Vertices = new List<Vec2>
                    {
                        new(lo.X, lo.Y), new(hi.X, lo.Y),
                        new(hi.X, hi.Y), new(lo.X, hi.Y),
                    },
                });
        }

        // 2. Everything else that is not a wall, column or beam.
        foreach (Entity entity in doc.ActiveEntities)
        {
            if (entity is AecWall or AecColumn or AecBeam) continue;

            // Roofs never go through SectionSolids.Khoi; they are drawn only by MaiDoc.
            if (entity is AecRoof roof)
            {
                // The roof goes in as one shape.
                CadPolyline doc_ = MaiDoc(roof, levelZ);
                // MaiDoc gives null when the roof has nothing to show.
                if (doc_ is not null) lines.Add(doc_);
                continue;
            }

            foreach (ExtrusionBox box in SectionSolids.Khoi(entity, mocTang))
            {
                if (box.Max.X - box.Min.X < 1e-6) continue;      // edge-on in this view — no face to draw
                // A box with no height has no face either.
                if (box.TopMm - box.BottomMm < 1e-6) continue;
                lines.Add(new CadPolyline
                {
                    IsClosed = true, LayerId = entity.LayerId, LevelId = entity.LevelId,
                    Vertices = new List<Vec2>
                    {
                        new(box.Min.X, box.BottomMm),
                        new(box.Max.X, box.BottomMm),
                        new(box.Max.X, box.TopMm),
                        new(box.Min.X, box.TopMm),
                    },
                });
            }
        }

        return lines;
    }

    /// <summary>
    /// The roof in front elevation as one closed quad: at each end of the eave bounds it spans from
    /// the lower top elevation less the thickness up to the higher top elevation. Null when the roof
    /// has fewer than three boundary points or shows no face in this view.
    /// </summary>
    private static CadPolyline MaiDoc(AecRoof r, double levelElevationMm)
    {
        if (r.Boundary.Count < 3) return null!;

        var (lo, hi) = r.EaveBounds();
        if (hi.X - lo.X < 1e-6) return null!;                  // edge-on — no face to draw

        // A negative thickness counts as zero.
        double t     = Math.Max(0, r.ThicknessMm);
        // Samples the top at the four corners of the eave bounds. For example, if at lo.X the tops
        // are 3000 and 4000 and the thickness is 200, that end spans 2800 to 4000.
        double topLo = r.TopElevationAt(levelElevationMm, new Vec2(lo.X, lo.Y));
        double btmLo = r.TopElevationAt(levelElevationMm, new Vec2(lo.X, hi.Y));
        double topHi = r.TopElevationAt(levelElevationMm, new Vec2(hi.X, lo.Y));
        double btmHi = r.TopElevationAt(levelElevationMm, new Vec2(hi.X, hi.Y));

        double highTop = Math.Max(topLo, btmLo);
        double lowBtm  = Math.Min(topLo, btmLo) - t;
        double highTop2 = Math.Max(topHi, btmHi);
        double lowBtm2  = Math.Min(topHi, btmHi) - t;

        // No height at either end — nothing to draw.
        if (highTop - lowBtm < 1e-6 && highTop2 - lowBtm2 < 1e-6) return null!;

        // The vertices run bottom-left, bottom-right, top-right, top-left. When the two ends
        // differ the quad is a trapezoid.
        return new CadPolyline
        {
            IsClosed = true, LayerId = r.LayerId, LevelId = r.LevelId,
            Vertices = new List<Vec2>
            {
                new(lo.X, lowBtm), new(hi.X, lowBtm2), new(hi.X, highTop2), new(lo.X, highTop),
            },
        };
    }

    /// <summary>
    /// The labels on the front elevation: the level's name and elevation under the walls, and the
    /// storey height above the tallest wall.
    /// </summary>
    public static List<CadText> GenerateFrontElevationLabels(ProjectDocument doc, double drawingDefaultHeightMm = 3000)
    {
        var walls = doc.ActiveEntities.OfType<AecWall>().ToList();
        // The label positions come from the walls' X extent, so with no walls there is nothing to
        // place.
        if (walls.Count == 0) return new List<CadText>();

        double xMin = walls.Min(w => Math.Min(w.Start.X, w.End.X));
        double xMax = walls.Max(w => Math.Max(w.Start.X, w.End.X));
        double xMid = (xMin + xMax) / 2;

        double levelZ = doc.ActiveLevel?.ElevationMm ?? 0;
        string levelName = doc.ActiveLevel?.Name ?? "Level";
        Guid   layerId   = doc.GetOrCreateLayer("0").Id;
        Guid   levelId   = doc.ActiveLevelId;

        double wallTopHeight = LevelHeights.StoreyHeightMm(doc.ActiveLevel, drawingDefaultHeightMm);
        double maxWallHeight = walls.Max(w => w.EffectiveHeightMm(wallTopHeight));

        const double gap = 300;   // drawing units (mm) — clear of the wall either way

        // An elevation of 3000 mm reads "+3.000 m". That label sits at the left end of the walls,
        // below the level. The H label shows the storey height, centred over the span above the
        // tallest wall.
        return new List<CadText>
        {
            new()
            {
                LayerId  = layerId,
                LevelId  = levelId,
                Position = new Vec2(xMin, levelZ - gap),
                Content  = $"{levelName} +{levelZ / 1000:0.000} m",
                Height   = 250,
            },
            new()
            {
                LayerId  = layerId,
                LevelId  = levelId,
                Position = new Vec2(xMid, levelZ + maxWallHeight + gap),
                Content  = $"H={wallTopHeight:0} mm",
                Height   = 250,
            },
        };
    }

    /// <summary>
    /// Each wall on the active level as its start, end and effective height.
    /// </summary>
    public static IEnumerable<(Vec2 Start, Vec2 End, double HeightMm)> WallExtrusions(
        ProjectDocument doc, double drawingDefaultHeightMm)
    {
        // Nothing here runs until the result is enumerated, so it reflects the document at that
        // moment.
        double wallTopHeight = LevelHeights.StoreyHeightMm(doc.ActiveLevel, drawingDefaultHeightMm);

        foreach (AecWall wall in doc.ActiveEntities.OfType<AecWall>())
            yield return (wall.Start, wall.End, wall.EffectiveHeightMm(wallTopHeight));
    }
}
