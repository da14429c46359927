/*
 * Builds outline symbols as entity lists centred on the origin and sized from a box of width w and
 * depth d. The symbols cover duct and pipe fittings, electrical, network and camera devices,
 * sprinklers, sheet frames and drawing annotations. Round symbols take their radius from the
 * smaller of w and d, so they stay round in a non-square box. The helpers BuildRect, ClosedPoly,
 * Line and Txt supply the primitives. BuildPaperFrame and BuildTitleBlock both draw their grids
 * through TitleFields, so a layout change there shows in both.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

public static partial class SymbolBlockFactory
{
    private static List<Entity> BuildDiffuser(double w, double d)
    {
        var list = BuildRect(w, d);
        // Inset is 18% of the smaller side; for w=600, d=400 it is 72, giving an inner square from
        // (-228,-128) to (228,128).
        double inner = Math.Min(w, d) * 0.18;
        list.Add(ClosedPoly([
            new(-w / 2 + inner, -d / 2 + inner),
            new(w / 2 - inner, -d / 2 + inner),
            new(w / 2 - inner, d / 2 - inner),
            new(-w / 2 + inner, d / 2 - inner),
        ]));
        // Cross hatch pattern
        list.Add(Line(new(-w / 2, -d / 2), new(w / 2, d / 2)));
        // Both diagonals run corner to corner of the outer rectangle, crossing the inner square.
        list.Add(Line(new(-w / 2, d / 2), new(w / 2, -d / 2)));
        return list;
    }

    private static List<Entity> BuildElbow(double w, double d)
    {
        // L outline with legs 35% of the smaller side: for w=d=100, leg=35 traces (-50,-50),
        // (-15,-50), (-15,15), (50,15), (50,50), (-50,50), so a vertical leg on the left meets a
        // bar along the top.
        double leg = Math.Min(w, d) * 0.35;
        return [
            ClosedPoly([
                new(-w / 2, -d / 2),
                new(-w / 2 + leg, -d / 2),
                new(-w / 2 + leg, d / 2 - leg),
                new(w / 2, d / 2 - leg),
                new(w / 2, d / 2),
                new(-w / 2, d / 2),
            ]),
        ];
    }

    private static List<Entity> BuildTee(double w, double d)
    {
        // A full-width bar of height stem, centred on the x axis, with a stem of the same width
        // rising to the top edge.
        double stem = Math.Min(w, d) * 0.32;
        return [
            ClosedPoly([
                new(-w / 2, -stem / 2),
                new(w / 2, -stem / 2),
                new(w / 2, stem / 2),
                new(stem / 2, stem / 2),
                new(stem / 2, d / 2),
                new(-stem / 2, d / 2),
                new(-stem / 2, stem / 2),
                new(-w / 2, stem / 2),
            ]),
        ];
    }

    private static List<Entity> BuildBreaker(double w, double d)
    {
        var list = BuildRect(w, d);
        // The cross reaches half the half-width and 30% of the half-depth, staying inside the
        // rectangle; for w=200, d=100 the ends are at (±50, ±15).
        list.Add(Line(new(-w / 2 * 0.5, -d / 2 * 0.3), new(w / 2 * 0.5, d / 2 * 0.3)));
        list.Add(Line(new(-w / 2 * 0.5, d / 2 * 0.3), new(w / 2 * 0.5, -d / 2 * 0.3)));
        return list;
    }

    private static List<Entity> BuildConduit(double w, double d)
    {
        // Radius is half the smaller side; the centre bar spans only the middle half of the
        // diameter.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r },
            Line(new(-r * 0.5, 0), new(r * 0.5, 0)),
        ];
    }

    private static List<Entity> BuildWifi(double w, double d)
    {
        // A dot at 18% radius and two three-point arcs of rising height, all inside the outer
        // circle of radius r.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.18 },
            new CadArc { Start = new(-r * 0.45, r * 0.15), Mid = new(0, r * 0.42), End = new(r * 0.45, r * 0.15) },
            new CadArc { Start = new(-r * 0.7, r * 0.05), Mid = new(0, r * 0.72), End = new(r * 0.7, r * 0.05) },
            new CadCircle { Center = Vec2.Zero, Radius = r },
        ];
    }

    private static List<Entity> BuildCameraDome(double w, double d)
    {
        // An arc of radius 0.75r over a chord on the x axis, forming a half-dome inside the
        // circle.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r },
            new CadArc { Start = new(-r * 0.75, 0), Mid = new(0, r * 0.75), End = new(r * 0.75, 0) },
            Line(new(-r * 0.75, 0), new(r * 0.75, 0)),
        ];
    }

    private static List<Entity> BuildCameraBullet(double w, double d)
    {
        // Body runs from the left edge to a quarter of the half-width right, 55% of the half-depth
        // tall; the triangle lens starts there and points to (hw, 0).
        double hw = w / 2, hd = d / 2;
        return [
            ClosedPoly([
                new(-hw, -hd * 0.55),
                new(hw * 0.25, -hd * 0.55),
                new(hw * 0.25, hd * 0.55),
                new(-hw, hd * 0.55),
            ]),
            ClosedPoly([
                new(hw * 0.25, -hd * 0.35),
                new(hw, 0),
                new(hw * 0.25, hd * 0.35),
            ]),
        ];
    }

    private static List<Entity> BuildPTrap(double w, double d)
    {
        // U outline open at the top between walls of thickness leg (22% of the smaller side): the
        // path runs from the top-left down the inner left wall, across above the bottom, up the
        // inner right wall, then back round the outer edges.
        double hw = w / 2, hd = d / 2, leg = Math.Min(w, d) * 0.22;
        return [
            ClosedPoly([
                new(-hw, hd),
                new(-hw + leg, hd),
                new(-hw + leg, -hd + leg),
                new(hw - leg, -hd + leg),
                new(hw - leg, hd),
                new(hw, hd),
                new(hw, -hd),
                new(-hw, -hd),
            ]),
        ];
    }

    private static List<Entity> BuildWye(double w, double d)
    {
        // Like the tee, but the branch slants up-right, leaving the bar between x=-0.15·stem and
        // 0.4·stem and meeting the top edge between 25% and 55% of the half-width.
        double stem = Math.Min(w, d) * 0.28;
        return [
            ClosedPoly([
                new(-w / 2, -stem / 2),
                new(w / 2, -stem / 2),
                new(w / 2, stem / 2),
                new(stem * 0.4, stem / 2),
                new(w / 2 * 0.55, d / 2),
                new(w / 2 * 0.25, d / 2),
                new(-stem * 0.15, stem / 2),
                new(-w / 2, stem / 2),
            ]),
        ];
    }

    private static List<Entity> BuildSprinklerSide(double w, double d)
    {
        // Elevation: vertical pipe + sprinkler head spray arc (fire protection)
        double r = Math.Min(w, d) / 2;
        // A pipe rectangle from the left edge to x=-0.15r over the full depth, overlapped by a
        // head circle centred at (-0.35r, 0).
        List<Entity> list =
        [
            new CadCircle { Center = new(-r * 0.35, 0), Radius = r * 0.28 },
            ClosedPoly([
                new(-w / 2, -d / 2),
                new(-r * 0.15, -d / 2),
                new(-r * 0.15, d / 2),
                new(-w / 2, d / 2),
            ]),
        ];
        // spray arc rays
        for (int i = -2; i <= 2; i++)
        {
            // i from -2 to 2 gives five rays at -45°, -22.5°, 0°, 22.5° and 45°, each from the
            // head centre to radius r.
            double angle = i * Math.PI / 8;
            list.Add(Line(new(-r * 0.35, 0), new(r * Math.Cos(angle), r * Math.Sin(angle))));
        }
        return list;
    }

    private static List<Entity> BuildPaperFrame(double w, double d, bool withTitle)
    {
        double hw = w / 2, hd = d / 2;
        // Border margin is 20 only when both sides are at least 500, otherwise 10.
        double margin = Math.Min(w, d) >= 500 ? 20 : 10;
        List<Entity> list =
        [
            ClosedPoly([new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd)]),
            ClosedPoly([
                new(-hw + margin, -hd + margin),
                new(hw - margin, -hd + margin),
                new(hw - margin, hd - margin),
                new(-hw + margin, hd - margin),
            ]),
        ];
        if (withTitle)
        {
            // The title block is capped at 180 wide and at the inner width minus 4, and sits in
            // the bottom-right inner corner; for w=420, d=297: margin 10, tbW 180, tbH 56, x0=20,
            // y0=-138.5.
            double tbW = Math.Min(180, w - 2 * margin - 4);
            double tbH = w >= 400 ? 56 : 40;
            double x0 = hw - margin - tbW, y0 = -hd + margin;
            list.AddRange(TitleFields(x0, y0, tbW, tbH));
        }
        // Label shows the rounded sheet size, such as 420×297, near the top-left inner corner,
        // with a text height of at least 2.5.
        string scale = $"{Math.Round(w)}×{Math.Round(d)}";
        list.Add(Txt(scale, new(-hw + margin + 4, hd - margin - 8), Math.Max(2.5, Math.Min(w, d) * 0.012)));
        return list;
    }

    private static List<Entity> BuildTitleBlock(double w, double d)
    {
        // The grid fills the whole box, its lower-left corner at (-w/2, -d/2).
        double x0 = -w / 2, y0 = -d / 2;
        return TitleFields(x0, y0, w, d);
    }

    private static List<Entity> TitleFields(double x0, double y0, double tw, double th)
    {
        List<Entity> list = [ClosedPoly([new(x0, y0), new(x0 + tw, y0), new(x0 + tw, y0 + th), new(x0, y0 + th)])];
        // The column divider sits at 55% of the width and the rows are a quarter of the height
        // each; the three inner lines fall at rowH, 2·rowH and 3·rowH.
        double xMid = x0 + tw * 0.55;
        double rowH = th / 4;
        list.Add(Line(new(xMid, y0), new(xMid, y0 + th)));
        for (int i = 1; i < 4; i++)
        {
            list.Add(Line(new(x0, y0 + i * rowH), new(x0 + tw, y0 + i * rowH)));
        }
        // Labels sit 2 right of the cell edge and 1.5 above the row line; the left column labels
        // only the top three rows, while the right column labels all four.
        double font = Math.Max(1.8, th * 0.12);
        list.Add(Txt("OWNER", new(x0 + 2, y0 + th - rowH + 1.5), font));
        list.Add(Txt("PROJECT", new(x0 + 2, y0 + 2 * rowH + 1.5), font));
        list.Add(Txt("TITLE", new(x0 + 2, y0 + rowH + 1.5), font));
        list.Add(Txt("DRG No", new(xMid + 2, y0 + th - rowH + 1.5), font));
        list.Add(Txt("REV", new(xMid + 2, y0 + 2 * rowH + 1.5), font));
        list.Add(Txt("SCALE", new(xMid + 2, y0 + rowH + 1.5), font));
        list.Add(Txt("DATE / DRAWN / CHK", new(xMid + 2, y0 + 1.5), font));
        return list;
    }

    private static List<Entity> BuildNorthArrow(double w, double d)
    {
        // The triangle points from the centre up to 0.85r, and the tail drops to -0.7r.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r },
            ClosedPoly([new(0, r * 0.85), new(-r * 0.22, 0), new(r * 0.22, 0)]),
            Line(new(0, 0), new(0, -r * 0.7)),
            Txt("N", new(-r * 0.12, r * 0.12), r * 0.28),
        ];
    }

    private static List<Entity> BuildScaleBar(double w, double d)
    {
        // Half-depth is at least 4, so a very thin box still gets a visible bar; for w=100 each
        // step is 25 and the fills cover x -50..-25 and 0..25 on the lower half.
        double hw = w / 2, hd = Math.Max(4, d / 2);
        List<Entity> list = [ClosedPoly([new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd)])];
        int segs = 4;
        double step = w / segs;
        for (int i = 0; i < segs; i++)
        {
            double x = -hw + i * step;
            if (i % 2 == 0)
            {
                list.Add(ClosedPoly([new(x, -hd), new(x + step, -hd), new(x + step, 0), new(x, 0)]));
            }
            // A divider is drawn at the start of each segment; the outer rectangle supplies the
            // right end.
            list.Add(Line(new(x, -hd), new(x, hd)));
        }
        list.Add(Txt("0", new(-hw, hd + 1), Math.Max(2, d * 0.35)));
        // The unit label is set 8 units left of the right end so it stays above the bar.
        list.Add(Txt("m", new(hw - 8, hd + 1), Math.Max(2, d * 0.35)));
        return list;
    }

    private static List<Entity> BuildSectionMark(double w, double d)
    {
        // Arrowheads lie outside the circle, tips at ±r and bases at ±1.45r, so the symbol is
        // wider than the box.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r },
            Line(new(-r, 0), new(r, 0)),
            ClosedPoly([new(-r * 1.45, -r * 0.18), new(-r, 0), new(-r * 1.45, r * 0.18)]),
            ClosedPoly([new(r * 1.45, -r * 0.18), new(r, 0), new(r * 1.45, r * 0.18)]),
            Txt("A", new(-r * 0.18, r * 0.12), r * 0.45),
            Txt("A", new(-r * 0.18, -r * 0.55), r * 0.45),
        ];
    }

    private static List<Entity> BuildElevMark(double w, double d)
    {
        // A diamond with its vertices on the axes at distance r.
        double r = Math.Min(w, d) / 2;
        return [
            ClosedPoly([new(0, r), new(r, 0), new(0, -r), new(-r, 0)]),
            Txt("1", new(-r * 0.2, -r * 0.25), r * 0.55),
        ];
    }

    private static List<Entity> BuildGridBubble(double w, double d)
    {
        // The leader runs from the bottom of the circle down to -1.6r, past the box.
        double r = Math.Min(w, d) / 2;
        return [
            new CadCircle { Center = Vec2.Zero, Radius = r },
            Line(new(0, -r), new(0, -r * 1.6)),
            Txt("A", new(-r * 0.22, -r * 0.22), r * 0.7),
        ];
    }

    private static List<Entity> BuildLevelMark(double w, double d)
    {
        // A datum line across the full width, a tick up to the top, and a tag box from -0.35hw to
        // 0.85hw between 0.45hd and hd.
        double hw = w / 2, hd = d / 2;
        return [
            Line(new(-hw, 0), new(hw, 0)),
            Line(new(0, 0), new(0, hd)),
            ClosedPoly([new(-hw * 0.35, hd), new(hw * 0.85, hd), new(hw * 0.85, hd * 0.45), new(-hw * 0.35, hd * 0.45)]),
            Txt("±0.00", new(-hw * 0.25, hd * 0.52), hd * 0.28),
        ];
    }

    private static List<Entity> BuildMatchLine(double w, double d)
    {
        // Two parallel lines at y=0 and 0.4 of the half-depth, with the label just above the upper
        // line.
        double hw = w / 2, hd = d / 2;
        return [
            Line(new(-hw, 0), new(hw, 0)),
            Line(new(-hw, hd * 0.4), new(hw, hd * 0.4)),
            Txt("MATCH", new(-hw * 0.25, hd * 0.5), Math.Max(2.5, d * 0.2)),
        ];
    }
}
