/*
 * Builds 2D plan symbols for furniture, fixtures, plants, vehicles and site items as lists of
 * entities centred on the origin, sized by a width w along X and a depth d along Y. Most builders
 * take the outline list from BuildRect and append lines, circles or inset closed polylines placed
 * at fractions of w and d, so details scale with the symbol. Round symbols use the larger of w and
 * d as their diameter, and BuildPond composes two BuildEllipse results.
 */
using System;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

public static partial class SymbolBlockFactory
{
    /// <summary>
    /// Approximates an ellipse with semi-axes w/2 and d/2 by a closed 12-vertex polyline, one
    /// vertex every 30 degrees (π/6). For w=600, d=400, a=300 and b=200, and i=3 gives t=π/2 and
    /// the vertex (≈0, 200).
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildEllipse(double w, double d)
    {
        var a = w / 2; var b = d / 2;
        var pts = new System.Collections.Generic.List<Vec2>();
        for (int i = 0; i < 12; i++)
        {
            var t = i * Math.PI / 6;
            pts.Add(new Vec2(a * Math.Cos(t), b * Math.Sin(t)));
        }
        return new System.Collections.Generic.List<Entity> { new CadPolyline { Vertices = pts, IsClosed = true } };
    }

    /// <summary>
    /// Draws the tank as a rectangle spanning y from 0.35·hd to hd, and the bowl as a circle below
    /// the origin. For w=400, d=700: hw=200, hd=350, so the tank spans y 122.5 to 350,
    /// r=min(200,350)·0.55=110, and the bowl is centred at y=-87.5. The two lines run inside the
    /// tank at x=±0.4·hw.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildToilet(double w, double d)
    {
        var hw = w / 2; var hd = d / 2;
        var body = ClosedPoly(new Vec2(-hw, hd * 0.35), new Vec2(hw, hd * 0.35), new Vec2(hw, hd), new Vec2(-hw, hd));
        var r = Math.Min(hw, hd) * 0.55;
        return new System.Collections.Generic.List<Entity>
        {
            body,
            new CadCircle { Center = new Vec2(0, -hd * 0.25), Radius = r },
            Line(new Vec2(-hw * 0.4, hd * 0.35), new Vec2(-hw * 0.4, hd * 0.85)),
            Line(new Vec2(hw * 0.4, hd * 0.35), new Vec2(hw * 0.4, hd * 0.85)),
        };
    }

    /// <summary>
    /// Adds a centred basin circle whose radius is 28% of the smaller side, so it stays inside the
    /// outline whichever side is shorter.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildLavatory(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(new CadCircle { Center = Vec2.Zero, Radius = Math.Min(w, d) * 0.28 });
        return list;
    }

    /// <summary>
    /// Adds an inner rim inset by 12% of the smaller side on all four edges. For w=1700, d=700 the
    /// inset is 84 everywhere, not a fraction of each side.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildBathtub(double w, double d)
    {
        var list = BuildRect(w, d);
        var inset = Math.Min(w, d) * 0.12;
        list.Add(ClosedPoly(
            new Vec2(-w / 2 + inset, -d / 2 + inset), new Vec2(w / 2 - inset, -d / 2 + inset),
            new Vec2(w / 2 - inset, d / 2 - inset), new Vec2(-w / 2 + inset, d / 2 - inset)));
        return list;
    }

    /// <summary>
    /// The diagonal runs from the lower-left to the upper-right corner. The small circle sits in
    /// the upper-right quadrant at 35% of each half-extent, with a radius of 8% of the smaller
    /// side.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildShower(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w / 2, -d / 2), new Vec2(w / 2, d / 2)));
        list.Add(new CadCircle { Center = new Vec2(w / 2 * 0.35, d / 2 * 0.35), Radius = Math.Min(w, d) * 0.08 });
        return list;
    }

    /// <summary>
    /// The bowl circle is shifted 0.1·d below the centre.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildBidet(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(new CadCircle { Center = new Vec2(0, -d * 0.1), Radius = Math.Min(w, d) * 0.22 });
        return list;
    }

    /// <summary>
    /// The trapezoid has its full width at the back edge (+hd) and narrows to 55% of the width at
    /// the front edge (-hd).
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildUrinal(double w, double d)
    {
        var hw = w / 2; var hd = d / 2;
        return new System.Collections.Generic.List<Entity>
        {
            ClosedPoly(new Vec2(-hw, hd), new Vec2(hw, hd), new Vec2(hw * 0.55, -hd), new Vec2(-hw * 0.55, -hd)),
            new CadCircle { Center = new Vec2(0, -hd * 0.15), Radius = Math.Min(w, d) * 0.18 },
        };
    }

    /// <summary>
    /// The pillow line sits 18% of the depth below the top edge. The pillow box uses fixed margins
    /// of 40 and 20 drawing units, which do not scale with w and d, and covers only the left half,
    /// from x=-w/2+40 to x=-40. For w=900, d=2000 the box spans x -410 to -40 and y 1660 to 980.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildBed(double w, double d)
    {
        var list = BuildRect(w, d);
        var pillowD = d * 0.18;
        list.Add(Line(new Vec2(-w / 2, d / 2 - pillowD), new Vec2(w / 2, d / 2 - pillowD)));
        list.Add(ClosedPoly(
            new Vec2(-w / 2 + 40, d / 2 - pillowD + 20),
            new Vec2(-40, d / 2 - pillowD + 20),
            new Vec2(-40, d / 2 - 20),
            new Vec2(-w / 2 + 40, d / 2 - 20)));
        return list;
    }

    /// <summary>
    /// backD sets both the backrest depth and the arm width. For d=900, backD=252. The backrest
    /// line is 252 below the top edge, and each arm line is 252 in from its side, running from the
    /// front edge up to the backrest.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildSofa(double w, double d)
    {
        var list = BuildRect(w, d);
        var backD = d * 0.28;
        list.Add(Line(new Vec2(-w / 2, d / 2 - backD), new Vec2(w / 2, d / 2 - backD)));
        list.Add(Line(new Vec2(-w / 2 + backD, -d / 2), new Vec2(-w / 2 + backD, d / 2 - backD)));
        list.Add(Line(new Vec2(w / 2 - backD, -d / 2), new Vec2(w / 2 - backD, d / 2 - backD)));
        return list;
    }

    private static System.Collections.Generic.List<Entity> BuildChair(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w / 2, d / 2 * 0.4), new Vec2(w / 2, d / 2 * 0.4)));
        return list;
    }

    /// <summary>
    /// The line sits a quarter of the depth above the front (bottom) edge.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildDesk(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w / 2, -d / 2 + d * 0.25), new Vec2(w / 2, -d / 2 + d * 0.25)));
        return list;
    }

    /// <summary>
    /// A single centred vertical line splits the outline into two equal halves.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildWardrobe(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(0, -d / 2), new Vec2(0, d / 2)));
        return list;
    }

    /// <summary>
    /// The horizontal line is 0.15·d above the centre. The vertical line is 0.35·w right of the
    /// centre.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildFridge(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w / 2, d * 0.15), new Vec2(w / 2, d * 0.15)));
        list.Add(Line(new Vec2(w / 2 * 0.7, -d / 2), new Vec2(w / 2 * 0.7, d / 2)));
        return list;
    }

    /// <summary>
    /// Places four equal circles at (±0.22·w, ±0.22·d) with a radius of 12% of the smaller side.
    /// For 600×600 the centres are (±132, ±132) and r=72.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildStove(double w, double d)
    {
        var list = BuildRect(w, d);
        var r = Math.Min(w, d) * 0.12;
        var ox = w * 0.22; var oy = d * 0.22;
        list.Add(new CadCircle { Center = new Vec2(-ox, oy), Radius = r });
        list.Add(new CadCircle { Center = new Vec2(ox, oy), Radius = r });
        list.Add(new CadCircle { Center = new Vec2(-ox, -oy), Radius = r });
        list.Add(new CadCircle { Center = new Vec2(ox, -oy), Radius = r });
        return list;
    }

    /// <summary>
    /// Same inset rectangle as the bathtub, but inset by 18% of the smaller side.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildApplianceSquare(double w, double d)
    {
        var list = BuildRect(w, d);
        var inset = Math.Min(w, d) * 0.18;
        list.Add(ClosedPoly(
            new Vec2(-w / 2 + inset, -d / 2 + inset), new Vec2(w / 2 - inset, -d / 2 + inset),
            new Vec2(w / 2 - inset, d / 2 - inset), new Vec2(-w / 2 + inset, d / 2 - inset)));
        return list;
    }

    /// <summary>
    /// The stand drops 0.35·d below the outline, so the symbol reaches below -d/2. The foot line is
    /// 40% of w wide.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildTv(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(0, -d / 2), new Vec2(0, -d / 2 - d * 0.35)));
        list.Add(Line(new Vec2(-w * 0.2, -d / 2 - d * 0.35), new Vec2(w * 0.2, -d / 2 - d * 0.35)));
        return list;
    }

    /// <summary>
    /// A single centre line along X splits the outline into front and back halves.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildCounter(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w / 2, 0), new Vec2(w / 2, 0)));
        return list;
    }

    /// <summary>
    /// Uses the larger side, so the symbol is always a circle whose diameter equals max(w, d).
    /// Crosshairs span the full outer diameter.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildPlant(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        return new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = Vec2.Zero, Radius = r },
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.35 },
            Line(new Vec2(0, -r), new Vec2(0, r)),
            Line(new Vec2(-r, 0), new Vec2(r, 0)),
        };
    }

    /// <summary>
    /// Draws eight spokes at 45° steps, each from 25% to 95% of the radius, so they start just
    /// outside the inner circle (20%) and stop short of the rim.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildTreeDeciduous(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        var list = new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = Vec2.Zero, Radius = r },
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.2 },
        };
        for (int i = 0; i < 8; i++)
        {
            var t = i * Math.PI / 4;
            list.Add(Line(new Vec2(r * 0.25 * Math.Cos(t), r * 0.25 * Math.Sin(t)), new Vec2(r * 0.95 * Math.Cos(t), r * 0.95 * Math.Sin(t))));
        }
        return list;
    }

    /// <summary>
    /// Each of the eight fronds is a line from the centre to the rim. It gets a crossbar centred at
    /// 55% of the radius and turned by π/2 from the frond, extending 0.2·r to each side (0.4·r
    /// total).
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildTreePalm(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        var list = new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.12 },
        };
        for (int i = 0; i < 8; i++)
        {
            var t = i * Math.PI / 4;
            list.Add(Line(Vec2.Zero, new Vec2(r * Math.Cos(t), r * Math.Sin(t))));
            var c = new Vec2(r * 0.55 * Math.Cos(t), r * 0.55 * Math.Sin(t));
            var o = t + Math.PI / 2;
            list.Add(Line(new Vec2(c.X + r * 0.2 * Math.Cos(o), c.Y + r * 0.2 * Math.Sin(o)), new Vec2(c.X - r * 0.2 * Math.Cos(o), c.Y - r * 0.2 * Math.Sin(o))));
        }
        return list;
    }

    /// <summary>
    /// The seven-vertex outline forms two stacked tiers, symmetric about the Y axis, with its apex
    /// at (0, r). The lower tier is narrower at its top (±0.25·r) than the upper tier's base
    /// (±0.75·r).
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildTreeConifer(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        return new System.Collections.Generic.List<Entity>
        {
            ClosedPoly(
                new Vec2(0, r), new Vec2(r * 0.75, -r * 0.35), new Vec2(r * 0.25, -r * 0.35),
                new Vec2(r * 0.55, -r), new Vec2(-r * 0.55, -r), new Vec2(-r * 0.25, -r * 0.35), new Vec2(-r * 0.75, -r * 0.35)),
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.08 },
        };
    }

    /// <summary>
    /// Three overlapping circles form the crown and a fourth sits at the centre. The left circle
    /// reaches x=-0.9·r and the top circle reaches y=0.75·r, so everything stays within radius r.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildBush(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        return new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = new Vec2(-r * 0.35, 0), Radius = r * 0.55 },
            new CadCircle { Center = new Vec2(r * 0.35, 0), Radius = r * 0.55 },
            new CadCircle { Center = new Vec2(0, r * 0.25), Radius = r * 0.5 },
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.35 },
        };
    }

    /// <summary>
    /// Sets the segment count to w/200 truncated, with a floor of 2, and draws segs-1 evenly spaced
    /// dividers. For w=1000 there are 5 segments and dividers at x=-300, -100, 100 and 300. For
    /// w=300, 1 is raised to 2, giving one centred divider.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildHedge(double w, double d)
    {
        var list = BuildRect(w, d);
        var segs = Math.Max(2, (int)(w / 200));
        for (int i = 1; i < segs; i++)
        {
            var x = -w / 2 + w * i / segs;
            list.Add(Line(new Vec2(x, -d / 2), new Vec2(x, d / 2)));
        }
        return list;
    }

    /// <summary>
    /// Sets the grid spacing to a sixth of the smaller side, never under 80. Each cell gets a
    /// vertical tick half a step long. Both loops start one step in from the edge and stop before
    /// the far edge. For w=d=600, step=100 and x, y take -200…200, giving 25 ticks.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildGrass(double w, double d)
    {
        var list = BuildRect(w, d);
        var step = Math.Max(80, Math.Min(w, d) / 6);
        for (double x = -w / 2 + step; x < w / 2; x += step)
            for (double y = -d / 2 + step; y < d / 2; y += step)
                list.Add(Line(new Vec2(x, y - step * 0.25), new Vec2(x, y + step * 0.25)));
        return list;
    }

    /// <summary>
    /// Four wheel circles sit at (±0.28·w, ±0.35·d), each with a radius of 12% of the smaller side.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildCar(double w, double d)
    {
        var list = BuildRect(w, d);
        var wheelR = Math.Min(w, d) * 0.12;
        list.Add(new CadCircle { Center = new Vec2(-w * 0.28, -d * 0.35), Radius = wheelR });
        list.Add(new CadCircle { Center = new Vec2(w * 0.28, -d * 0.35), Radius = wheelR });
        list.Add(new CadCircle { Center = new Vec2(-w * 0.28, d * 0.35), Radius = wheelR });
        list.Add(new CadCircle { Center = new Vec2(w * 0.28, d * 0.35), Radius = wheelR });
        return list;
    }

    /// <summary>
    /// Has no outline. Two wheel circles on the X axis are joined by a line, and a vertical bar of
    /// 0.7·d crosses the middle.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildMoto(double w, double d)
    {
        var r = Math.Min(w, d) * 0.28;
        return new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = new Vec2(-w * 0.28, 0), Radius = r },
            new CadCircle { Center = new Vec2(w * 0.28, 0), Radius = r },
            Line(new Vec2(-w * 0.28, 0), new Vec2(w * 0.28, 0)),
            Line(new Vec2(0, -d * 0.35), new Vec2(0, d * 0.35)),
        };
    }

    /// <summary>
    /// Splits the depth into 8 equal treads, which needs 7 interior lines, and adds a
    /// corner-to-corner diagonal. For d=2400 the lines fall every 300 from y=-900 to 900.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildStairs(double w, double d)
    {
        var list = BuildRect(w, d);
        var steps = 8;
        for (int i = 1; i < steps; i++)
        {
            var y = -d / 2 + d * i / steps;
            list.Add(Line(new Vec2(-w / 2, y), new Vec2(w / 2, y)));
        }
        list.Add(Line(new Vec2(-w / 2, -d / 2), new Vec2(w / 2, d / 2)));
        return list;
    }

    /// <summary>
    /// A centred vertical line splits the outline. Two small circles, each with a radius of 6% of
    /// the smaller side, sit in the upper half at x=±0.22·w.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildElevator(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(0, -d / 2), new Vec2(0, d / 2)));
        list.Add(new CadCircle { Center = new Vec2(-w * 0.22, d * 0.28), Radius = Math.Min(w, d) * 0.06 });
        list.Add(new CadCircle { Center = new Vec2(w * 0.22, d * 0.28), Radius = Math.Min(w, d) * 0.06 });
        return list;
    }

    /// <summary>
    /// Three lines form a U shape that is open toward +Y, bounded by ±0.25·w and ±0.2·d.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildParking(double w, double d)
    {
        var list = BuildRect(w, d);
        list.Add(Line(new Vec2(-w * 0.25, -d * 0.2), new Vec2(-w * 0.25, d * 0.2)));
        list.Add(Line(new Vec2(w * 0.25, -d * 0.2), new Vec2(w * 0.25, d * 0.2)));
        list.Add(Line(new Vec2(-w * 0.25, -d * 0.2), new Vec2(w * 0.25, -d * 0.2)));
        return list;
    }

    /// <summary>
    /// The head circle sits at 0.28·d above the centre. The body is a trapezoid from y=-0.45·d up
    /// to 0.05·d that narrows toward the top.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildPerson(double w, double d)
    {
        var r = Math.Min(w, d) * 0.22;
        return new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = new Vec2(0, d * 0.28), Radius = r },
            ClosedPoly(new Vec2(-w * 0.28, -d * 0.45), new Vec2(w * 0.28, -d * 0.45), new Vec2(w * 0.22, d * 0.05), new Vec2(-w * 0.22, d * 0.05)),
        };
    }

    /// <summary>
    /// Draws three concentric rings at 100%, 65% and 25% of the radius, with a cross limited to the
    /// innermost ring.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildFountain(double w, double d)
    {
        var r = Math.Max(w, d) / 2;
        return new System.Collections.Generic.List<Entity>
        {
            new CadCircle { Center = Vec2.Zero, Radius = r },
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.65 },
            new CadCircle { Center = Vec2.Zero, Radius = r * 0.25 },
            Line(new Vec2(0, -r * 0.25), new Vec2(0, r * 0.25)),
            Line(new Vec2(-r * 0.25, 0), new Vec2(r * 0.25, 0)),
        };
    }

    /// <summary>
    /// Combines two centred ellipses, the inner one at 70% of each dimension. The second list is
    /// appended to the first, so the outer ellipse comes first.
    /// </summary>
    private static System.Collections.Generic.List<Entity> BuildPond(double w, double d)
    {
        var outer = BuildEllipse(w, d);
        outer.AddRange(BuildEllipse(w * 0.7, d * 0.7));
        return outer;
    }
}
