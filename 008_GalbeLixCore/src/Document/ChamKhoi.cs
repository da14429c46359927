/*
 * Decides whether a world point or a selection rectangle hits an entity, treating block references
 * and xrefs as also hit through what they contain. A point test walks down nested block
 * references, keeps the chain of references from outermost to innermost in one shared list, and
 * moves the point and tolerance into each level's coordinates before testing a child. Xrefs are
 * tested on their own outline first, then through their visible children, and a depth counter
 * capped at DoSauToiDa bounds all recursion.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Hit-test va chon bang khung cho vat, di xuyen vao noi dung cua khoi chen va xref.
/// </summary>
public static class ChamKhoi
{
    /// <summary>
    /// Nesting limit for both block and xref descent; it also ends the walk when a block definition
    /// ends up containing itself.
    /// </summary>
    private const int DoSauToiDa = 8;
    private const double Eps = 1e-9;

    public static bool Cham(ProjectDocument doc, Entity vat, Vec2 world, double tol) =>
        Cham(doc, vat, world, tol, 0);

    private static bool Cham(ProjectDocument doc, Entity vat, Vec2 world, double tol, int sau)
    {
        if (vat is CadXref xref)
            return ChamXref(doc, xref, world, tol, sau);
        if (vat is not CadBlockReference chen)
            return vat.HitTest(world, tol);
        if (chen.HitTest(world, tol))
            return true;

        // The chain starts as a new list holding just the outer reference, so the first level of
        // children is tested in that reference's coordinates.
        return ChamTrongKhoi(doc, chen, [chen], world, tol, sau);
    }

    private static bool ChamTrongKhoi(ProjectDocument doc, CadBlockReference chen, List<CadBlockReference> chuoi,
        Vec2 world, double tol, int sau)
    {
        if (sau >= DoSauToiDa)
            return false;
        if (!doc.Blocks.TryGetValue(chen.BlockName, out var dinhNghia))
            return false;
        if (Math.Abs(chen.Scale) < Eps)
            return false;

        foreach (var con in KhoiDong.ApThamSo(dinhNghia, chen))
        {
            if (con is CadBlockReference chenCon)
            {
                // Children are tested in the parent chain's system, so the world tolerance is
                // divided by the chain's combined scale; with references scaled 2 and then 3, tol
                // 0.6 becomes 0.1.
                var tiLe = ToiLeHieuDung(chuoi);
                if (tiLe < Eps)
                    continue;
                if (chenCon.HitTest(DiemTrongHe(chuoi, world), tol / tiLe))
                    return true;

                // The nested reference is pushed for the recursive call and popped straight after,
                // so later siblings see the chain unchanged.
                chuoi.Add(chenCon);
                var trung = ChamTrongKhoi(doc, chenCon, chuoi, world, tol, sau + 1);
                chuoi.RemoveAt(chuoi.Count - 1);
                if (trung)
                    return true;
                continue;
            }

            if (con is CadXref xrefCon)
            {
                var tiLe = ToiLeHieuDung(chuoi);
                if (tiLe >= Eps && ChamXref(doc, xrefCon, DiemTrongHe(chuoi, world), tol / tiLe, sau + 1))
                    return true;
                continue;
            }

            if (ChamLaTrongChuoi(con, chuoi, world, tol))
                return true;
        }

        return false;
    }

    /// <summary>Dua diem ban ve vao he toa do cua khoi trong cung cua chuoi.</summary>
    private static Vec2 DiemTrongHe(IReadOnlyList<CadBlockReference> chuoi, Vec2 world)
    {
        var p = world;
        foreach (var chen in chuoi)
            p = chen.VeHeToaDoKhoi(p);
        return p;
    }

    /// <summary>Ti le tuong duong cua ca chuoi khoi chen (trung binh nhan cua hai truc).</summary>
    private static double ToiLeHieuDung(IReadOnlyList<CadBlockReference> chuoi)
    {
        var tiLe = 1.0;
        foreach (var chen in chuoi)
            tiLe *= Math.Sqrt(Math.Abs(chen.Scale) * Math.Abs(chen.ScaleY));
        return tiLe;
    }

    public static bool ChamLaTrongChuoi(Entity e, IReadOnlyList<CadBlockReference> chuoi, Vec2 world, double tol)
    {
        var deuTiLe = true;
        foreach (var chen in chuoi)
        {
            // The comparison is relative to the X scale with a floor of 1, so large scales are not
            // flagged as non-uniform by rounding alone.
            if (Math.Abs(chen.ScaleY - chen.Scale) > 1e-12 * Math.Max(1.0, Math.Abs(chen.Scale)))
            {
                deuTiLe = false;
                break;
            }
        }

        if (deuTiLe)
        {
            var p = world;
            var t = tol;
            foreach (var chen in chuoi)
            {
                var s = Math.Abs(chen.Scale);
                if (s < Eps)
                    return false;
                p = chen.VeHeToaDoKhoi(p);
                t /= s;
            }
            return e.HitTest(p, t);
        }

        // Ti le khong deu: dua ban sao cua vat ra toa do ban ve roi thu truc tiep.
        var banSao = e.CloneEntity();
        // The clone is moved from the innermost reference outward, which is why the chain is
        // walked in reverse; the original entity is left as it was.
        banSao.Transform(q =>
        {
            for (var i = chuoi.Count - 1; i >= 0; i--)
                q = chuoi[i].RaToaDoBanVe(q);
            return q;
        });
        return banSao.HitTest(world, tol);
    }

    private static bool ChamXref(ProjectDocument doc, CadXref xr, Vec2 world, double tol, int sau)
    {
        if (xr.HitTest(world, tol))
            return true;
        if (!xr.HasContent || sau >= DoSauToiDa)
            return false;
        // Clipped-away parts cannot be hit, so a point rejected by the visible rectangle ends the
        // test before any child is scanned.
        if (xr.TryGetVisibleRect(out var clipMin, out var clipMax) && !RectClip.Contains(clipMin, clipMax, world, tol))
            return false;
        if (xr.TryGetContentBounds(out var lo, out var hi)
            && (world.X < lo.X - tol || world.X > hi.X + tol || world.Y < lo.Y - tol || world.Y > hi.Y + tol))
            return false;

        // Children the filter marks are skipped; the rest go back through the general point test,
        // so blocks and xrefs inside the xref are handled too.
        var biAn = LopThamChieu.BoLocVatConAn(doc);
        foreach (var con in xr.Content)
        {
            if (!biAn(con) && Cham(doc, con, world, tol, sau + 1))
                return true;
        }

        return false;
    }

    public static bool TrongKhung(ProjectDocument doc, Entity vat, Vec2 min, Vec2 max)
    {
        // An unclipped xref with content counts as enclosed when both corners of its content
        // bounds lie in the rectangle.
        if (vat is CadXref xref && xref.HasContent && !xref.HasClip)
            return xref.TryGetContentBounds(out var lo, out var hi) && Trong(lo, min, max) && Trong(hi, min, max);
        if (vat is not CadBlockReference)
            return vat.ContainedInRect(min, max);

        var diem = DiemKhungNhin.Cua(doc, vat).ToList();
        // All() on an empty list would be true, so the count check keeps a reference with no
        // points from being selected.
        return diem.Count > 0 && diem.All(p => Trong(p, min, max));
    }

    public static bool CatKhung(ProjectDocument doc, Entity vat, Vec2 min, Vec2 max)
    {
        if (vat is CadXref xref)
        {
            if (xref.IntersectsRect(min, max))
                return true;
            if (!xref.HasContent || xref.HasClip)
                return false;

            var biAn = LopThamChieu.BoLocVatConAn(doc);
            return xref.Content.Any(v => !biAn(v) && CatKhung(doc, v, min, max));
        }

        if (vat is not CadBlockReference)
            return vat.IntersectsRect(min, max);

        return DiemKhungNhin.Cua(doc, vat).Any(p => Trong(p, min, max));
    }

    private static bool Trong(Vec2 p, Vec2 min, Vec2 max) =>
        p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;
}
