/*
 * Builds the line, circle and closed-polygon entities for MEP symbols (drains, valves, outlets,
 * lights, fans and more), floor and paving fill patterns, and a few site and electrical symbols,
 * all sized from a width w and a depth d and centred on the origin. Each builder returns a new
 * list of entities. Most builders start from BuildRect or BuildCircle and append detail.
 * Fixed-size ones preallocate with CollectionsMarshal.SetCount and write into the list's backing
 * span by index, so the count passed to SetCount must equal the number of writes, or an unwritten
 * slot stays null.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Runtime.InteropServices;
using Ent = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.Aec.Catalog;

public static partial class SymbolBlockFactory
{
    /// <summary>
    /// Uses Math.Max, so the circle spans the larger dimension and can overhang the smaller one.
    /// With w=600 and d=400, r=300: the diameter of 600 exceeds the depth, and the cross arms run
    /// from -210 to 210.
    /// </summary>
    private static List<Ent> BuildDrain(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var s = new List<Ent>(3);
        CollectionsMarshal.SetCount(s, 3);
        // The span aliases the list's internal array and is only valid while the list is not
        // resized, so no Add may happen before the writes finish.
        var span = CollectionsMarshal.AsSpan(s); int i = 0;
        span[i] = new CadCircle { Center = Vec2.Zero, Radius = r }; i++;
        span[i] = Line(new Vec2(-r * 0.7, 0), new Vec2(r * 0.7, 0)); i++;
        span[i] = Line(new Vec2(0, -r * 0.7), new Vec2(0, r * 0.7)); i++;
        return s;
    }

    private static List<Ent> BuildManhole(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var span = BuildCircle(r);
        span.AddRange(BuildCircle(r * 0.75));
        // A short diagonal from (-0.4r,-0.4r) to (0.4r,0.4r) lies inside the inner circle of
        // radius 0.75r.
        span.Add(Line(new Vec2(-r*0.4, -r*0.4), new Vec2(r*0.4, r*0.4)));
        return span;
    }

    private static List<Ent> BuildTank(double w, double d)
    {
        var s = BuildRect(w, d);
        // Using Math.Min keeps the circle inside the rectangle: its diameter is 0.56 of the
        // smaller side.
        s.Add(new CadCircle { Center = Vec2.Zero, Radius = Math.Min(w, d) * 0.28 });
        s.Add(Line(new Vec2(-w / 2, d * 0.2), new Vec2(w / 2, d * 0.2)));
        return s;
    }

    private static List<Ent> BuildPump(double w, double d)
    {
        var s = BuildRect(w, d);
        double r = Math.Min(w, d) * 0.32;
        s.Add(new CadCircle { Center = Vec2.Zero, Radius = r });
        s.Add(Line(new Vec2(-w * 0.2, 0), new Vec2(w * 0.2, 0)));
        return s;
    }

    private static List<Ent> BuildValve(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var s = new List<Ent>(2);
        CollectionsMarshal.SetCount(s, 2);
        var span = CollectionsMarshal.AsSpan(s); int i = 0;
        // A diamond with its vertices on the axes at distance r.
        span[i] = ClosedPoly(new Vec2(-r, 0), new Vec2(0, r), new Vec2(r, 0), new Vec2(0, -r)); i++;
        span[i] = new CadCircle { Center = Vec2.Zero, Radius = r * 0.25 }; i++;
        return s;
    }

    private static List<Ent> BuildMeter(double w, double d)
    {
        var s = BuildCircle(Math.Max(w, d) / 2);
        // The needle is 0.35·max(w,d), which is 0.7 of the radius, pointing straight up from the
        // centre.
        s.Add(Line(Vec2.Zero, new Vec2(0, Math.Max(w, d) * 0.35)));
        return s;
    }

    private static List<Ent> BuildOutlet(double w, double d)
    {
        var s = BuildRect(w, d);
        double r = Math.Min(w, d) * 0.18;
        s.Add(new CadCircle { Center = new Vec2(-w * 0.22, 0), Radius = r });
        s.Add(new CadCircle { Center = new Vec2(w * 0.22, 0), Radius = r });
        return s;
    }

    private static List<Ent> BuildSwitch(double w, double d)
    {
        var s = BuildRect(w, d);
        s.Add(Line(new Vec2(-w * 0.25, 0), new Vec2(w * 0.25, d * 0.25)));
        return s;
    }

    private static List<Ent> BuildLight(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var s = BuildCircle(r);
        for (int i = 0; i < 8; i++)
        {
            // The step is π/4, so there are eight rays at 45° spacing. Each runs from 0.55r to
            // 1.15r and so pokes 0.15r past the circle. With r=200, a ray runs from 110 to 230.
            double a = i * Math.PI / 4;
            s.Add(Line(new Vec2(r * 0.55 * Math.Cos(a), r * 0.55 * Math.Sin(a)),
                       new Vec2(r * 1.15 * Math.Cos(a), r * 1.15 * Math.Sin(a))));
        }
        return s;
    }

    private static List<Ent> BuildFan(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var s = new List<Ent>(5);
        CollectionsMarshal.SetCount(s, 5);
        var span = CollectionsMarshal.AsSpan(s); int i = 0;
        // A hub of 0.15r plus four triangular blades. Each blade's tip is at distance r on an axis
        // and its base sits at ±0.2r.
        span[i] = new CadCircle { Center = Vec2.Zero, Radius = r * 0.15 }; i++;
        span[i] = ClosedPoly(new Vec2(0, r), new Vec2(r * 0.2, r * 0.2), new Vec2(-r * 0.2, r * 0.2)); i++;
        span[i] = ClosedPoly(new Vec2(0, -r), new Vec2(r * 0.2, -r * 0.2), new Vec2(-r * 0.2, -r * 0.2)); i++;
        span[i] = ClosedPoly(new Vec2(r, 0), new Vec2(r * 0.2, r * 0.2), new Vec2(r * 0.2, -r * 0.2)); i++;
        span[i] = ClosedPoly(new Vec2(-r, 0), new Vec2(-r * 0.2, r * 0.2), new Vec2(-r * 0.2, -r * 0.2)); i++;
        return s;
    }

    private static List<Ent> BuildAc(double w, double d)
    {
        var s = BuildRect(w, d);
        s.Add(Line(new Vec2(-w / 2, d * 0.15), new Vec2(w / 2, d * 0.15)));
        s.Add(Line(new Vec2(-w / 2, -d * 0.15), new Vec2(w / 2, -d * 0.15)));
        return s;
    }

    private static List<Ent> BuildPanel(double w, double d)
    {
        var s = BuildRect(w, d);
        // Two verticals at ±w/4 plus a horizontal midline split the box into a grid of six cells.
        s.Add(Line(new Vec2(-w * 0.25, -d / 2), new Vec2(-w * 0.25, d / 2)));
        s.Add(Line(new Vec2(w * 0.25, -d / 2), new Vec2(w * 0.25, d / 2)));
        s.Add(Line(new Vec2(-w / 2, 0), new Vec2(w / 2, 0)));
        return s;
    }

    private static List<Ent> BuildDetector(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var s = new List<Ent>(2);
        CollectionsMarshal.SetCount(s, 2);
        var span = CollectionsMarshal.AsSpan(s); int i = 0;
        span[i] = new CadCircle { Center = Vec2.Zero, Radius = r }; i++;
        span[i] = new CadCircle { Center = Vec2.Zero, Radius = r * 0.35 }; i++;
        return s;
    }
    /// <summary>
    /// Row and column counts are floored at 3. With w=1200 and d=600 there are 6 rows of height 100
    /// and 6 columns of width 200. Each row gets a bed line at its top, except the last row, which
    /// leaves the top edge to the rectangle. Odd rows shift their head joints by half a brick (100
    /// here). Each joint is drawn from y−d/rows up to y, and joints are kept only when strictly
    /// inside the side edges.
    /// </summary>
    private static List<Ent> BuildPatBrick(double w, double d){var s=BuildRect(w,d);int rows=Math.Max(3,(int)(d/100));int cols=Math.Max(3,(int)(w/200));for(int r=1;r<=rows;r++){double y=-d/2+d*r/rows;if(r<rows)s.Add(Line(new Vec2(-w/2,y),new Vec2(w/2,y)));double off=(r%2)*(w/cols/2);for(int c=1;c<cols;c++){double x=-w/2+off+w*c/cols;if(x>-w/2&&x<w/2){s.Add(Line(new Vec2(x,y-d/rows),new Vec2(x,y)));}}}return s;}
    /// <summary>
    /// The tile size is at least 80, or a fifth of the smaller side. With w=1000 and d=500, t=100,
    /// giving verticals at −400…400 and horizontals at −150, −50, 50, 150. The strict &lt; stops a
    /// line from landing on the far edge.
    /// </summary>
    private static List<Ent> BuildPatTile(double w, double d){var s=BuildRect(w,d);double t=Math.Max(80,Math.Min(w,d)/5);for(double x=-w/2+t;x<w/2;x+=t)s.Add(Line(new Vec2(x,-d/2),new Vec2(x,d/2)));for(double y=-d/2+t;y<d/2;y+=t)s.Add(Line(new Vec2(-w/2,y),new Vec2(w/2,y)));return s;}
    /// <summary>
    /// Each row of height step adds a chevron whose apex sits at (0, y+step/2). The last row starts
    /// below d/2, so its apex can reach up to half a step above the top edge.
    /// </summary>
    private static List<Ent> BuildPatHerringbone(double w, double d){var s=BuildRect(w,d);double step=Math.Max(100,Math.Min(w,d)/4);for(double y=-d/2;y<d/2;y+=step){s.Add(Line(new Vec2(-w/2,y),new Vec2(0,y+step*0.5)));s.Add(Line(new Vec2(0,y+step*0.5),new Vec2(w/2,y)));}return s;}
    /// <summary>
    /// The &lt;= bounds place diamonds on the edges and corners too. Each diamond has a
    /// half-diagonal of 0.35·size, so edge diamonds extend that far outside the rectangle.
    /// </summary>
    private static List<Ent> BuildPatDiamond(double w, double d){var s=BuildRect(w,d);double size=Math.Max(120,Math.Min(w,d)/4);for(double x=-w/2;x<=w/2;x+=size)for(double y=-d/2;y<=d/2;y+=size){double k=size*0.35;s.Add(ClosedPoly(new Vec2(x,y+k),new Vec2(x+k,y),new Vec2(x,y-k),new Vec2(x-k,y)));}return s;}
    /// <summary>
    /// The grid is fixed at 4×4 regardless of size. Only the 8 cells where r+c is even are drawn,
    /// each as a square plus its lower-left to upper-right diagonal, so 16 entities are added to
    /// the rectangle.
    /// </summary>
    private static List<Ent> BuildPatChecker(double w, double d){var s=BuildRect(w,d);int rows=4,cols=4;for(int r=0;r<rows;r++)for(int c=0;c<cols;c++){if((r+c)%2==0){double x0=-w/2+w*c/cols,y0=-d/2+d*r/rows,x1=-w/2+w*(c+1)/cols,y1=-d/2+d*(r+1)/rows;s.Add(ClosedPoly(new Vec2(x0,y0),new Vec2(x1,y0),new Vec2(x1,y1),new Vec2(x0,y1)));s.Add(Line(new Vec2(x0,y0),new Vec2(x1,y1)));}}return s;}
    private static List<Ent> BuildPatWood(double w, double d){var s=BuildRect(w,d);double t=Math.Max(60,d/6);for(double y=-d/2+t;y<d/2;y+=t)s.Add(Line(new Vec2(-w/2,y),new Vec2(w/2,y)));return s;}
    /// <summary>
    /// In C#, (int)(y/t)%2 truncates toward zero, so the stagger is −0.3t, 0 or +0.3t. With t=100:
    /// y=−150 gives −1 and a shift of −30, y=±50 gives 0, and y=150 gives +30.
    /// </summary>
    private static List<Ent> BuildPatGravel(double w, double d){var s=BuildRect(w,d);double t=Math.Max(70,Math.Min(w,d)/7);double r=t*0.18;for(double x=-w/2+t;x<w/2;x+=t)for(double y=-d/2+t;y<d/2;y+=t)s.Add(new CadCircle{Center=new Vec2(x+(int)(y/t)%2*t*0.3,y),Radius=r});return s;}
    /// <summary>
    /// Same grid scheme as the tile pattern, but with a minimum module of 150 and a third of the
    /// smaller side.
    /// </summary>
    private static List<Ent> BuildPatPaving(double w, double d){var s=BuildRect(w,d);double t=Math.Max(150,Math.Min(w,d)/3);for(double x=-w/2+t;x<w/2;x+=t)s.Add(Line(new Vec2(x,-d/2),new Vec2(x,d/2)));for(double y=-d/2+t;y<d/2;y+=t)s.Add(Line(new Vec2(-w/2,y),new Vec2(w/2,y)));return s;}
    /// <summary>
    /// There is an inner rectangle inset by 0.14 of the smaller side and a line along the top edge.
    /// Two circles sit at ±0.35 of the half width, with a smaller one (0.7 of their radius) at the
    /// centre.
    /// </summary>
    private static List<Ent> BuildAltar(double w, double d){double hw=w/2,hd=d/2;var s=BuildRect(w,d);double t=Math.Min(w,d)*0.14;s.Add(ClosedPoly(new Vec2(-hw+t,-hd+t),new Vec2(hw-t,-hd+t),new Vec2(hw-t,hd-t),new Vec2(-hw+t,hd-t)));s.Add(Line(new Vec2(-hw,hd),new Vec2(hw,hd)));double cr=Math.Min(w,d)*0.08;s.Add(new CadCircle{Center=new Vec2(-hw*0.35,0),Radius=cr});s.Add(new CadCircle{Center=new Vec2(hw*0.35,0),Radius=cr});s.Add(new CadCircle{Center=Vec2.Zero,Radius=cr*0.7});return s;}
    /// <summary>
    /// Two pads of width 0.35·hw and height 1.1·hd, with their outer edges at ±0.85·hw, flank a
    /// central circle.
    /// </summary>
    private static List<Ent> BuildSquat(double w, double d){double hw=w/2,hd=d/2;var s=BuildRect(w,d);double pw=hw*0.35,ph=hd*0.55;s.Add(ClosedPoly(new Vec2(-hw*0.85,-ph),new Vec2(-hw*0.85+pw,-ph),new Vec2(-hw*0.85+pw,ph),new Vec2(-hw*0.85,ph)));s.Add(ClosedPoly(new Vec2(hw*0.85-pw,-ph),new Vec2(hw*0.85,-ph),new Vec2(hw*0.85,ph),new Vec2(hw*0.85-pw,ph)));s.Add(new CadCircle{Center=Vec2.Zero,Radius=Math.Min(w,d)*0.16});return s;}
    /// <summary>
    /// The post width is clamped to 80…180: w=1000 gives 80, w=2000 gives 120, w=5000 gives 180.
    /// The half height is at least 40. The posts are followed by a rail at y=0 and two lines rising
    /// from 0.55·gh at each post to a peak at (0, 1.15·gh). No bounding rectangle is added.
    /// </summary>
    private static List<Ent> BuildGate(double w, double d){double hw=w/2;double gh=Math.Max(d/2,40);double pw=Math.Max(80,Math.Min(w*0.06,180));var s=new List<Ent>(5);CollectionsMarshal.SetCount(s,5);var span=CollectionsMarshal.AsSpan(s);int i=0;span[i]=ClosedPoly(new Vec2(-hw,-gh),new Vec2(-hw+pw,-gh),new Vec2(-hw+pw,gh),new Vec2(-hw,gh));i++;span[i]=ClosedPoly(new Vec2(hw-pw,-gh),new Vec2(hw,-gh),new Vec2(hw,gh),new Vec2(hw-pw,gh));i++;span[i]=Line(new Vec2(-hw+pw,0),new Vec2(hw-pw,0));i++;span[i]=Line(new Vec2(-hw+pw,gh*0.55),new Vec2(0,gh*1.15));i++;span[i]=Line(new Vec2(0,gh*1.15),new Vec2(hw-pw,gh*0.55));i++;return s;}
    /// <summary>
    /// Horizontal slats are spaced at least 80 apart, or a fifth of the depth.
    /// </summary>
    private static List<Ent> BuildDrying(double w, double d){var s=BuildRect(w,d);double t=Math.Max(80,d/5);for(double y=-d/2+t;y<d/2;y+=t)s.Add(Line(new Vec2(-w/2,y),new Vec2(w/2,y)));return s;}
    /// <summary>
    /// Ten radial lines, π/5 (36°) apart, join the inner circle (0.28r) to the outer one.
    /// </summary>
    private static List<Ent> BuildSpiral(double w, double d){double r=Math.Max(w,d)/2;var s=new List<Ent>{new CadCircle{Center=Vec2.Zero,Radius=r},new CadCircle{Center=Vec2.Zero,Radius=r*0.28}};for(int i=0;i<10;i++){double a=i*Math.PI/5;s.Add(Line(new Vec2(r*0.28*Math.Cos(a),r*0.28*Math.Sin(a)),new Vec2(r*Math.Cos(a),r*Math.Sin(a))));}return s;}
    /// <summary>
    /// The circle centres are 1.1r apart, less than 2r, so the two coils overlap. The outline is
    /// built here with ClosedPoly rather than BuildRect.
    /// </summary>
    private static List<Ent> BuildTransformer(double w, double d){double r=Math.Min(w,d)*0.28;var s=new List<Ent>(3);CollectionsMarshal.SetCount(s,3);var span=CollectionsMarshal.AsSpan(s);int i=0;span[i]=new CadCircle{Center=new Vec2(-r*0.55,0),Radius=r};i++;span[i]=new CadCircle{Center=new Vec2(r*0.55,0),Radius=r};i++;span[i]=ClosedPoly(new Vec2(-w/2,-d/2),new Vec2(w/2,-d/2),new Vec2(w/2,d/2),new Vec2(-w/2,d/2));i++;return s;}
    /// <summary>
    /// Three lines form a box with an open bottom inside the circle, at ±0.35r.
    /// </summary>
    private static List<Ent> BuildMotor(double w, double d){double r=Math.Min(w,d)/2;var s=new List<Ent>(4);CollectionsMarshal.SetCount(s,4);var span=CollectionsMarshal.AsSpan(s);int i=0;span[i]=new CadCircle{Center=Vec2.Zero,Radius=r};i++;span[i]=Line(new Vec2(-r*0.35,-r*0.35),new Vec2(-r*0.35,r*0.35));i++;span[i]=Line(new Vec2(-r*0.35,r*0.35),new Vec2(r*0.35,r*0.35));i++;span[i]=Line(new Vec2(r*0.35,r*0.35),new Vec2(r*0.35,-r*0.35));i++;return s;}
    /// <summary>
    /// The eight spokes start at the origin, so they cross the hub circle of radius 0.35r.
    /// </summary>
    private static List<Ent> BuildSprinkler(double w, double d){double r=Math.Min(w,d)/2;var s=new List<Ent>{new CadCircle{Center=Vec2.Zero,Radius=r*0.35}};for(int i=0;i<8;i++){double a=i*Math.PI/4;s.Add(Line(Vec2.Zero,new Vec2(r*Math.Cos(a),r*Math.Sin(a))));}return s;}
    /// <summary>
    /// r is at most 0.28·d, so −r always lies above −d/2 for positive d. The stem, of width 0.7r,
    /// therefore runs upward from the bottom edge to the circle.
    /// </summary>
    private static List<Ent> BuildHydrant(double w, double d){double r=Math.Min(w,d)*0.28;var s=new List<Ent>(3);CollectionsMarshal.SetCount(s,3);var span=CollectionsMarshal.AsSpan(s);int i=0;span[i]=new CadCircle{Center=Vec2.Zero,Radius=r};i++;span[i]=ClosedPoly(new Vec2(-r*0.35,-d/2),new Vec2(r*0.35,-d/2),new Vec2(r*0.35,-r),new Vec2(-r*0.35,-r));i++;span[i]=Line(new Vec2(-r,0),new Vec2(r,0));i++;return s;}
}
