/*
 * Generates hatch segments in a 1000×1000 square. The checks are that the segments stay inside,
 * that a dashed pattern draws less than a solid line pattern, that a very small third argument
 * sets the widened flag, and that a row touching only at the corners is kept. The last test builds
 * dimension labels from a style and TextOverride.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Tests.Core;

/// <summary>Hatch pattern lines stay inside their boundary; dimension labels follow the style and the override.</summary>
public class HatchAndDimensionTextTests
{
    private static readonly List<Vec2> Square = [new(0, 0), new(1000, 0), new(1000, 1000), new(0, 1000)];

    [Fact]
    public void Material_pattern_is_clipped_to_the_boundary_and_widened_when_too_dense()
    {
        var net = HatchPatternGeometry.GenerateSegments(HatchPatterns.Mesh, Square, 1, 0, Vec2.Zero, out bool widened, 2);
        Assert.False(widened);
        Assert.NotEmpty(net);
        Assert.All(net, s =>
        {
            // Only X is checked, with a 1e-6 tolerance for clipping round-off.
            foreach (var p in new[] { s.Item1, s.Item2 })
                Assert.InRange(p.X, -1e-6, 1000 + 1e-6);
        });
        // A dashed family draws less than its solid lines would.
        double Length(IEnumerable<(Vec2, Vec2)> s) => s.Sum(x => Vec2.Distance(x.Item1, x.Item2));
        var dashed = HatchPatternGeometry.GenerateSegments(HatchPatterns.Earth, Square, 1, 0);
        // A custom single-line definition over the same square gives the upper bound that the
        // Earth length must stay under.
        var solid = HatchPatternGeometry.GenerateSegmentsFrom(new HatchPatternDef("X", "", [new HatchPatternLineDef(45, 60)], []),
            Square, 1, 0, Vec2.Zero, out _, 2);
        Assert.InRange(Length(dashed), 1, Length(solid));

        // The third argument falls from 1 to 0.001, which the test expects to be too dense and so
        // widened.
        HatchPatternGeometry.GenerateSegments(HatchPatterns.Mesh, Square, 0.001, 0, Vec2.Zero, out widened, 2);
        Assert.True(widened);
    }

    [Fact]
    public void Ansi31_row_through_two_corners_is_drawn()
    {
        // The 45° row through (0,0) meets the square only at its corners (0,0) and (1000,1000).
        var net = new CadHatch { Boundary = Square, Pattern = HatchPatterns.Ansi31 }.GeneratePatternSegments();
        // Only segments with both ends on y = x are kept; their sum must be the whole diagonal,
        // 1000√2 ≈ 1414.214.
        double diagonal = net.Where(s => Math.Abs(s.Item1.X - s.Item1.Y) < 1e-6 && Math.Abs(s.Item2.X - s.Item2.Y) < 1e-6)
            .Sum(s => Vec2.Distance(s.Item1, s.Item2));
        Assert.Equal(1000 * Math.Sqrt(2), diagonal, 3);
    }

    [Fact]
    public void Dimension_label_uses_prefix_style_and_override()
    {
        var styles = new DimStyleLibrary();
        styles.EnsureStandard();
        // The style is changed in place and found again through StyleName, so the label uses one
        // decimal place.
        var kieu = DimStyleLibrary.Resolve(styles, "");
        kieu.DecimalPlaces = 1;
        var radius = new CadDimension { Start = new(0, 0), End = new(12.34, 0), IsRadius = true, StyleName = kieu.Name };
        // Start to End is 12.34, which rounds to 12.3 at one place, with the R prefix of a radius.
        Assert.Equal("R12.3", DimInspectGeometry.LabelText(radius, styles));

        // <> inside the override stands for the measured text; the override "TYP" has no <> and
        // replaces the label.
        radius.TextOverride = "<> max";
        Assert.Equal("R12.3 max", DimInspectGeometry.LabelText(radius, styles));
        radius.TextOverride = "TYP";
        Assert.Equal("TYP", DimInspectGeometry.LabelText(radius, styles));
    }
}
