namespace GalbeLix.Core.Document;

// Chiều cao tầng và kiểm tra mặt tầng khít mặt dưới tấm tầng trên. Lệch ≤ 1 mm mới coi là khít.
public static class LevelHeights
{
    public const double SystemDefaultMm = 3000.0; // giá trị phát sinh
    public const double ToleranceMm = 1.0;
    public const double SystemDefaultSlabMm = 300.0;     // giá trị phát sinh
    /// <summary>Tầng trên không có dày sàn: mặt tầng dưới khít khi khoảng hở ≤ 600 mm (± dung sai).</summary>
    public const double MaxNominalSlabMm = 600.0;

    // ========================================================================
    // Chiều dày tấm sàn: sàn = 300 nếu = 0.
    // ========================================================================
    /// <summary>Tấm 0 → phát sinh 300.</summary>
    public static double SlabThicknessMm(Level level)
        => level != null && level.SlabThicknessMm > 0 ? level.SlabThicknessMm : SystemDefaultSlabMm;

    /// <summary>Cao độ mặt dưới tấm tầng này = cao độ sàn − dày sàn.</summary>
    public static double SoffitMm(Level level)
        => level.ElevationMm - (level.SlabThicknessMm > 0 ? level.SlabThicknessMm : 0);

    // ========================================================================
    // Chiều cao tầng.
    // ========================================================================
    /// <summary>Có dày sàn: trần khít mặt dưới tấm tầng trên. Không có: khoảng hở trong [−1, 601] mm.</summary>
    public static bool MeetsFloorAbove(double topMm, Level above)
        => above.SlabThicknessMm > 0
            ? Math.Abs(SoffitMm(above) - topMm) <= ToleranceMm
            : (above.ElevationMm - topMm) is >= -ToleranceMm and <= MaxNominalSlabMm + ToleranceMm;

    /// <summary>0 → phát sinh 3000.</summary>
    public static double DrawingDefaultMm(double drawingDefaultMm)
        => drawingDefaultMm > 0 ? drawingDefaultMm : SystemDefaultMm;

    /// <summary>Chiều cao tầng 0 hoặc âm → chiều cao mặc định của bản vẽ.</summary>
    public static double StoreyHeightMm(Level level, double drawingDefaultMm)
        => level is null || level.HeightMm <= 0 ? DrawingDefaultMm(drawingDefaultMm) : level.HeightMm;

    /// <summary>
    /// Uses the document's active level; a null active level falls back to the drawing default
    /// height.
    /// </summary>
    public static double StoreyHeightMm(ProjectDocument doc, double drawingDefaultMm)
        => StoreyHeightMm(doc.ActiveLevel, drawingDefaultMm);

    /// <summary>Level nằm ngay trên <paramref name="level"/> (cao độ lớn hơn nhỏ nhất,
    /// chênh &gt; 1 mm) — null nếu là tầng trên cùng.</summary>
    public static Level? Above(IEnumerable<Level> levels, Level level)
        => levels.Where(l => l.Id != level.Id && l.ElevationMm > level.ElevationMm + ToleranceMm)
            .OrderBy(l => l.ElevationMm).FirstOrDefault();

    /// <summary>Gán chiều cao mặc định cho các tầng có chiều cao 0 hoặc âm; trả số tầng đã gán.</summary>
    public static int Freeze(IEnumerable<Level> levels, double drawingDefaultMm)
    {
        // Resolved once so every frozen level gets the same height, 3000 when the drawing default
        // is 0 or negative.
        double defaultHeight = DrawingDefaultMm(drawingDefaultMm);
        int frozen = 0;
        foreach (var level in levels)
        {
            // Only zero or negative heights are replaced; an explicit positive height is never
            // overwritten.
            if (level.HeightMm > 0) continue;
            level.HeightMm = defaultHeight; frozen++;
        }
        return frozen;
    }

    /// <summary>
    /// Records a floor whose top misses the slab above; GapMm is positive when the storey stops
    /// short and negative when it overruns.
    /// </summary>
    public readonly record struct LevelGap(
        Level Below, Level Above, double TopMm, double FloorAboveMm, double SlabMm)
    {
        /// <summary>Mặt dưới tấm tầng trên = cao độ trần.</summary>
        public double SoffitMm => FloorAboveMm - SlabMm;
        /// <summary>Khe hở = trần − mặt tầng.</summary>
        public double GapMm => SoffitMm - TopMm;
    }

    /// <summary>
    /// Sorted by elevation so gaps come out bottom to top; the input list itself is not reordered.
    /// </summary>
    public static IReadOnlyList<LevelGap> FindGaps(
        IReadOnlyList<Level> levels, double drawingDefaultMm)
    {
        var gaps = new List<LevelGap>();
        foreach (var level in levels.OrderBy(l => l.ElevationMm))
        {
            // Above ignores levels within 1 mm, so two levels at the same elevation are never
            // paired with each other.
            var above = Above(levels, level);
            if (above is null) continue;
            // Example: elevation 0 with height 0 and drawing default 0 gives top 3000.
            double top = level.ElevationMm + StoreyHeightMm(level, drawingDefaultMm);
            // With a slab above, top must match its soffit within 1 mm; without one, a clearance
            // of up to 601 mm still counts as meeting.
            if (MeetsFloorAbove(top, above)) continue;
            // SlabMm is the raw thickness, so a zero-slab level above reports its own elevation as
            // the soffit.
            gaps.Add(new LevelGap(level, above, top, above.ElevationMm, above.SlabThicknessMm));
        }
        return gaps;
    }
}
