using System.Globalization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>A single label placed along a cable route: position, rotation (degrees, following the segment direction),
/// text and glyph height.</summary>
public readonly record struct NhanTuyen(Vec2 Position, double RotationDeg, string Text, double HeightMm);

/// <summary>Pure label placement along a cable route, with no rendering state.</summary>
public static class NhanDocTuyen
{
    /// <summary>Default label height (mm).</summary>
    public const double CaoChuMm = 200;

    /// <summary>Default repeat interval (mm) — one label per this much route length.</summary>
    public const double KhoangLapMacDinhMm = 6000;

    /// <summary>Cap of labels per single segment — a huge segment with a tiny interval doesn't blow
    /// up the label count.</summary>
    public const int SoNhanToiDaMoiDoan = 2000;

    /// <summary>Whether the repeat interval is enabled (finite and <c>> 0</c>). <c>null</c> or <c>0</c> → off.</summary>
    public static bool CoNhan(double? khoangLapMm) => khoangLapMm is { } v && double.IsFinite(v) && v > 0;

    /// <summary>Compute where to lay the label along <paramref name="path"/> and return one <see cref="NhanTuyen"/>
    /// per placed label — empty when disabled/degenerate (a path with fewer than two points, blank text, invalid height).
    /// Walks each segment independently; the repeat interval is raised to at least the label's own width (text advance
    /// + height); segments shorter than that width are skipped. Labels are spread evenly along each segment,
    /// rotated by <see cref="GocDoc"/> and offset along the normal by <paramref name="khoangHoMm"/>. Caps at
    /// <see cref="SoNhanToiDaMoiDoan"/> labels per segment.</summary>
    /// <param name="path">The routed centerline, in world mm.</param>
    /// <param name="noiDung">Label text; blank → none.</param>
    /// <param name="khoangLapMm">Repeat interval along the run, in world mm; <c>null</c>/<c>0</c>
    /// → <see cref="CoNhan"/> rejects → no labels.</param>
    /// <param name="khoangHoMm">Offset of each label away from the wire, in world mm (negative or non-finite → 0).</param>
    /// <param name="caoChuMm">Label glyph height, in world mm; default <see cref="CaoChuMm"/>.</param>
    public static IReadOnlyList<NhanTuyen> Dat(
        IReadOnlyList<Vec2>? path,
        string? noiDung,
        double? khoangLapMm,
        double khoangHoMm,
        double caoChuMm = CaoChuMm)
    {
        // Fewer than two points or blank text means no segment or nothing to show, so no labels.
        if (path is null || path.Count < 2 || string.IsNullOrWhiteSpace(noiDung)) return Array.Empty<NhanTuyen>();
        if (!CoNhan(khoangLapMm)) return Array.Empty<NhanTuyen>();
        if (!(caoChuMm > 0) || !double.IsFinite(caoChuMm)) return Array.Empty<NhanTuyen>();

        // Label width is text advance plus one glyph height of margin, so neighbouring labels
        // never touch.
        double beRong = TextMetrics.DoBeRong(noiDung, "", caoChuMm) + caoChuMm; // advance + height margin
        // Step is at least the label width; a 1000 interval with a 1500 wide label spaces them
        // 1500 apart.
        double buoc = Math.Max(khoangLapMm!.Value, beRong);
        // A negative or non-finite offset falls back to 0 so labels sit on the wire.
        double ho = double.IsFinite(khoangHoMm) ? Math.Max(0, khoangHoMm) : 0;

        var ket = new List<NhanTuyen>();
        for (int i = 1; i < path.Count; i++)
        {
            var a = path[i - 1];
            var b = path[i];
            double len = Vec2.Distance(a, b);
            // Segments shorter than one label, or of non-finite length, are skipped entirely.
            if (!double.IsFinite(len) || len < beRong) continue;
            double gocDo = GocDoc(a, b);
            double gocRad = gocDo * Math.PI / 180.0;
            // Normal comes from the upright text angle, so after a flip it can point to the other
            // side of the segment.
            var huong = new Vec2(Math.Cos(gocRad), Math.Sin(gocRad));
            var phap = new Vec2(-huong.Y, huong.X);
            var duv = (b - a) * (1.0 / len);
            // Count is floor(len/step) held between 1 and the cap, e.g. 13000 with step 6000 gives
            // 2.
            int soLan = (int)Math.Min(SoNhanToiDaMoiDoan, Math.Max(1, Math.Floor(len / buoc)));
            for (int k = 0; k < soLan; k++)
            {
                // Labels sit at the centers of equal slices, e.g. 2 labels on 13000 go at 3250 and
                // 9750.
                double d = (k + 0.5) / soLan * len;
                ket.Add(new NhanTuyen(a + duv * d + phap * ho, gocDo, noiDung, caoChuMm));
            }
        }
        return ket;
    }

    /// <summary>Rotation in degrees for a segment <c>a→b</c>, normalized into <c>(-90, 90]</c> so the text
    /// is never upside-down whatever the direction of travel.</summary>
    public static double GocDoc(Vec2 a, Vec2 b)
    {
        double gocDo = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180.0 / Math.PI;
        // The 1e-9 margin keeps exactly vertical segments at +90 for both directions of travel.
        if (gocDo > 90.0 + 1e-9) gocDo -= 180.0;
        else if (gocDo <= -90.0 + 1e-9) gocDo += 180.0;
        return gocDo;
    }

    /// <summary>Guid → <see cref="AecElectricalCircuit"/> index over the given entities (<paramref name="canh"/>);
    /// empty when null.</summary>
    public static Dictionary<Guid, AecElectricalCircuit> ChiMucMach(IEnumerable<Entity>? canh)
    {
        // A later entity with the same Id overwrites the earlier one instead of throwing.
        var ket = new Dictionary<Guid, AecElectricalCircuit>();
        if (canh is null) return ket;
        foreach (var e in canh)
            if (e is AecElectricalCircuit ckt) ket[ckt.Id] = ckt;
        return ket;
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a point whatever the user's locale.
    /// </summary>
    internal static string So(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
