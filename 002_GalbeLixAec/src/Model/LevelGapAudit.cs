using GalbeLix.Core.Document;

namespace GalbeLix.Aec.Model;

/// <summary>
/// A storey top that stops short of, or stabs through, the slab above it.
/// </summary>
public readonly record struct LevelGapFinding(
    Level Below,
    Level Above,
    double TopMm,          // where the lower storey's wall reaches
    double FloorAboveMm,   // Above.ElevationMm — the elevation's "floor" reference
    double SlabMm,         // Above.SlabThicknessMm — 0 when the level never states one
    int WallCount)
{
    /// <summary>Elevation of the slab's underside.</summary>
    public double SoffitMm => FloorAboveMm - SlabMm;

    /// <summary>Positive when the wall stops this far short of the soffit.</summary>
    public double GapMm => SoffitMm - TopMm;

    /// <summary>True when the lower level has any walls.</summary>
    public bool CoTuong => WallCount > 0;

    /// <summary>
    /// For example, a floor above at 3000 with a 200 slab gives a soffit at 2800. A wall top at
    /// 2700 then gives a GapMm of 100, and one at 2900 gives -100.
    /// </summary>
    public string MoTa()
    {
        // A GapMm of exactly zero takes the piercing text.
        string hinh = GapMm > 0
            ? $"hở {GapMm:0} mm"
            : $"tường đâm qua sàn {-GapMm:0} mm";
        // A SlabMm of zero is reported as a slab thickness not yet stated.
        string day = SlabMm > 0
            ? $", sàn {Above.Name} dày {SlabMm:0} mm → đáy sàn +{SoffitMm:0} mm"
            : $" (chưa khai chiều dày sàn {Above.Name})";
        return $"{Below.Name}: đỉnh tường +{TopMm:0} mm, cốt sàn {Above.Name} +{FloorAboveMm:0} mm{day} — {hinh}.";
    }
}

/// <summary>
/// The check that raises the warning rather than ever blocking the run.
/// </summary>
public static class LevelGapAudit
{
    /// <summary>
    /// Levels are taken in rising elevation. The topmost level has none above it and is skipped.
    /// </summary>
    public static IReadOnlyList<LevelGapFinding> Check(ProjectDocument doc, double drawingDefaultMm)
    {
        var findings = new List<LevelGapFinding>();

        foreach (var level in doc.Levels.OrderBy(l => l.ElevationMm))
        {
            var above = LevelHeights.Above(doc.Levels, level);
            if (above == null) continue;

            // Walls from the level's construct when it has one.
            var construct = doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
            var walls = construct == null
                ? new List<GalbeLix.Aec.Entities.AecWall>()
                : construct.Entities.OfType<GalbeLix.Aec.Entities.AecWall>().ToList();

            // The tallest wall sets the storey's top; without walls the storey height does.
            double storey   = LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
            // For example, a level at 0 whose tallest wall is 2900 has its top at 2900. With no
            // walls and a 3000 storey height, the top is at 3000.
            double wallTop  = walls.Count > 0
                ? level.ElevationMm + walls.Max(w => w.EffectiveHeightMm(storey))
                : level.ElevationMm + storey;

            // Levels without walls still yield findings here; CanhBaoKhiVe drops those through
            // CoTuong.
            if (!LevelHeights.MeetsFloorAbove(wallTop, above))
                findings.Add(new LevelGapFinding(
                    level, above, wallTop, above.ElevationMm, above.SlabThicknessMm, walls.Count));
        }

        return findings;
    }

    /// <summary>The audit lines that go out on every run — empty when nothing is possibly off.</summary>
    public static IReadOnlyList<string> CanhBaoKhiVe(ProjectDocument doc, double drawingDefaultMm)
        => Check(doc, drawingDefaultMm)
            .Where(f => f.CoTuong)
            .Select(f => "Cảnh báo hở tầng — " + f.MoTa())
            .ToList();
}
