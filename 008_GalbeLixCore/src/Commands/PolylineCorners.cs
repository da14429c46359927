using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Rounds (fillet) or bevels (chamfer) the corners of a 2D <see cref="CadPolyline"/>.
/// A rounded corner is stored as a bulge arc tangent to both edges; a chamfer is a
/// straight segment. Widths follow the old corner pairs and are re-derived.
/// </summary>
public static class PolylineCorners
{
    public static int Fillet(CadPolyline pl, double radius) => Apply(pl, radius, rounded: true);

    public static int Chamfer(CadPolyline pl, double distance) => Apply(pl, distance, rounded: false);

    private static int Apply(CadPolyline pl, double size, bool rounded)
    {
        // Fewer than 3 vertices have no interior corner. The return value is the number of corners
        // changed, so 0 means the polyline was not touched.
        if (size <= 0 || pl.Vertices.Count < 3) return 0;

        int n = pl.Vertices.Count;
        var goc = new (bool ok, Vec2 diem1, Vec2 diem2, double bulge, double sauDau0, double sauCuoi1)[n];
        // These compute parameters (0..1) along segment r. If the corner at either end was cut,
        // the segment starts at sauCuoi1 or ends at the next corner's sauDau0 instead of at 0 or
        // 1.
        double DauDoan(int r) => goc[r].ok ? goc[r].sauCuoi1 : 0.0;
        double CuoiDoan(int s) => goc[(s + 1) % n].ok ? goc[(s + 1) % n].sauDau0 : 1.0;
        int dung = 0;
        for (int i = 0; i < n; ++i)
        {
            // On an open polyline the endpoints have only one neighbouring edge, so they cannot be
            // rounded or bevelled.
            if (!pl.IsClosed && (i == 0 || i == n - 1)) continue;
            var prev = pl.Vertices[(i - 1 + n) % n];
            var corner = pl.Vertices[i];
            var next = pl.Vertices[(i + 1) % n];
            if (!TryCorner(prev, corner, next, size, rounded, out var p, out var q, out var bulge))
                continue;

            double lenIn = (corner - prev).Length, lenOut = (next - corner).Length;
            // The corner's trim points are stored as fractions along the incoming and outgoing
            // segments, so the old widths can be sampled at those points later.
            double dau0 = lenIn > 1e-12 ? 1.0 - (corner - p).Length / lenIn : 1.0;
            double cuoi1 = lenOut > 1e-12 ? (q - corner).Length / lenOut : 0.0;
            // A corner whose trim would overlap an already cut neighbour on the shared edge is left as it is.
            var gTruoc = goc[(i - 1 + n) % n];
            var gSau = goc[(i + 1) % n];
            if ((gTruoc.ok && dau0 < gTruoc.sauCuoi1) || (gSau.ok && cuoi1 > gSau.sauDau0)) continue;
            goc[i] = (true, p, q, bulge, dau0, cuoi1);
            dung++;
        }

        // If no corner qualified, vertices, bulges and widths stay exactly as they were.
        if (dung == 0) return 0;

        var moi = new List<Vec2>(n * 2);
        var bulgeMoi = new List<double>(n * 2);
        var doanMoi = new List<(double dau, double cuoi)>(n * 2);
        for (int i = 0; i < n; i++)
        {
            if (goc[i].ok)
            {
                moi.Add(goc[i].diem1);
                bulgeMoi.Add(goc[i].bulge);
                // This adds the new arc or bevel segment from diem1 to diem2. Its widths run from
                // the cut point on the previous segment to the cut point on the next one.
                doanMoi.Add((pl.WidthAtParam((i - 1 + n) % n, goc[i].sauDau0), pl.WidthAtParam(i, goc[i].sauCuoi1)));
                moi.Add(goc[i].diem2);
            }
            else
                moi.Add(pl.Vertices[i]);
            // The shortened original segment keeps that segment's old bulge.
            bulgeMoi.Add(pl.BulgeAt(i));
            doanMoi.Add((pl.WidthAtParam(i, DauDoan(i)), pl.WidthAtParam(i, CuoiDoan(i))));
        }

        pl.Vertices = moi;
        pl.Bulges = bulgeMoi;
        // Two lists are built with one entry per vertex. An open polyline has one segment fewer,
        // so the last width entry is dropped.
        int soDoanMoi = pl.IsClosed ? moi.Count : moi.Count - 1;
        pl.ApplyWidths(doanMoi.Take(soDoanMoi).ToList());
        return dung;
    }

    public static bool TryCorner(Vec2 prev, Vec2 corner, Vec2 next, double size, bool rounded,
                                 out Vec2 a, out Vec2 b, out double bulge)
    {
        a = default; b = default; bulge = 0;
        var vIn = corner - prev;
        var vOut = next - corner;
        double lenIn = vIn.Length, lenOut = vOut.Length;
        if (lenIn < 1e-9 || lenOut < 1e-9) return false;

        var uIn = vIn * (1.0 / lenIn);
        var uOut = vOut * (1.0 / lenOut);
        double phi = Math.Atan2(Vec2.Cross(uIn, uOut), Vec2.Dot(uIn, uOut));
        if (Math.Abs(phi) < 1e-9) return false;           // collinear
        if (Math.Abs(Math.Abs(phi) - Math.PI) < 1e-9) return false; // cusp

        // For a rounded corner, the tangent length is r·tan(|φ|/2). Example: a 90° turn with
        // radius 2 trims 2 from each edge.
        double ext = rounded ? size * Math.Tan(Math.Abs(phi) / 2.0) : size;
        if (ext <= 0) return false;

        const double tol = 1e-9;
        // The trim must fit strictly inside both edges. Overlap with a neighbouring corner's
        // trim on a shared edge is checked by the caller.
        if (ext > lenIn - tol || ext > lenOut - tol) return false;

        a = corner - uIn * ext;
        b = corner + uOut * ext;
        // The signed turn angle φ sets the arc direction, so left and right corners bulge the
        // correct way.
        bulge = rounded ? BulgeArc.FromIncludedAngle(phi) : 0.0;
        return true;
    }
}
