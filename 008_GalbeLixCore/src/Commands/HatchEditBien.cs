using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Phien chinh bien cua mot vet hatch (theo vong khep kin, khong theo tung canh):
/// <list type="bullet">
///   <item>Them vung: vung moi do tu diem hoac tu vat duoc noi vao bien hien co.</item>
///   <item>Bo vong: danh dau cac vong cua bien cu roi bo chung khi chot.</item>
/// </list>
/// </summary>
internal sealed class HatchEditBien
{
    private readonly CadHatch _goc;
    private readonly List<List<Vec2>> _vongGoc;   // bien cu (ngoai truoc, roi nom)
    private bool _daDoi;
    private readonly bool _lienKetLai;
    private readonly List<Nhom> _nhom = new();
    private readonly HashSet<int> _daDanhDau = new();
    private readonly List<List<Vec2>> _loDaBo = new();
    private const double Tol = 1e-6;

    private sealed class Nhom
    {
        public List<Vec2> Ngoai = new();
        public List<List<Vec2>> Lo = new();
        public bool LaGoc;
        public bool DoiVongNgoai;       // vong ngoai duoc thay bien (kieu "doi bien")
        public Vec2? Seed;              // diem seed moi (null = giu seed cu)
    }

    public bool CoThayDoi => _daDoi;

    public HatchEditBien(CadHatch hatch, bool lienKetLai = false)
    {
        _goc = hatch;
        _lienKetLai = lienKetLai;
        _vongGoc = HatchIslands.SplitStitched(hatch.Boundary);
        // With lienKetLai the old boundary is not kept as a group, so only areas added later make
        // up the result.
        if (_vongGoc.Count > 0 && !lienKetLai)
        {
            _nhom.Add(new Nhom
            {
                Ngoai = _vongGoc[0],
                Lo = _vongGoc.Skip(1).ToList(),
                LaGoc = true
            });
        }
    }

    // ---------- Do vung len tu evrofen tri ----------

    /// <summary>
    /// Do bien tu diem tren ban ve: polyline kin nho nhat bao diem;
    /// khong co thi do bien tu cac doi tuong quanh diem (BoundaryDetector).
    /// </summary>
    public List<List<Vec2>>? DoTuDiem(CommandContext ctx, Vec2 diem)
    {
        List<Vec2>? ngoai = null;
        double beNhat = double.MaxValue;
        foreach (var pl in UngVienPolyline(ctx))
        {
            var v = pl.HasArcs ? pl.Flatten() : pl.Vertices;
            if (!HatchIslands.StrictlyInside(diem, v)) continue;
            double dien = Math.Abs(HatchIslands.SignedArea(v));
            // The smallest closed polyline holding the point is the tightest boundary around it.
            if (dien < beNhat) { beNhat = dien; ngoai = v.ToList(); }
        }

        if (ngoai == null)
        {
            // The gap tolerance is floored at Tol so that a zero or negative setting still gives a
            // usable value.
            double hp = Math.Max(Tol, ctx.Settings.HpgaptolValue);
            if (BoundaryDetector.TryDetect(ctx.Document, diem, hp, out var polyDetect)
                && polyDetect!.Count >= 3)
            {
                ngoai = polyDetect;
            }
        }

        return ngoai == null ? null : KemDao(ctx, ngoai);
    }

    /// <summary>Do bien tu vat dich — polyline kin (ke ca bo cong) hoac duong tron.</summary>
    public List<List<Vec2>>? DoTuVat(CommandContext ctx, Entity vat)
    {
        List<Vec2>? ngoai = vat switch
        {
            CadPolyline pl when pl.IsClosed && pl.Vertices.Count >= 3
                => pl.HasArcs ? pl.Flatten() : pl.Vertices.ToList(),
            CadCircle c when c.Radius > Tol * 1e-3
                => HatchIslands.CircleToPolygon(c, 64),
            _ => null
        };
        return ngoai == null ? null : KemDao(ctx, ngoai);
    }

    /// <summary>Kem dao (cac doi tuong dang hien thi nam trong vung) vao vung moi do.</summary>
    private List<List<Vec2>> KemDao(CommandContext ctx, List<Vec2> ngoai)
    {
        var voi = HatchIslands.SplitStitched(HatchIslands.BoundaryWithIslands(
            ctx.Document.ActiveEntities.Where(e => e is not CadHatch && HienThi(ctx, e)).ToList(), ngoai, _goc.IslandStyle));
        // If island detection returns nothing, the bare outer loop is used so the area is never
        // lost.
        return voi.Count > 0 ? voi : new List<List<Vec2>> { ngoai };
    }

    /// <summary>Layer cua doi tuong co dang hien thi.</summary>
    private static bool HienThi(CommandContext ctx, Entity e)
    {
        var l = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
        return l == null || l.IsVisible;
    }

    /// <summary>Polyline khep kin — ung vien doan bien khi do hatch.</summary>
    private static IEnumerable<CadPolyline> UngVienPolyline(CommandContext ctx)
        => ctx.Document.ActiveEntities.OfType<CadPolyline>()
            .Where(p => p.IsClosed && p.Vertices.Count >= 3 && HienThi(ctx, p));

    // ---------- AutoCAD-like boundary editing ----------

    /// <summary>AutoCAD-like add: joins the new area boundary to the existing boundary.</summary>
    public bool Them(List<List<Vec2>> vung, Vec2? seed)
    {
        var ngoai = vung[0];
        var lo = vung.Skip(1).ToList();

        // Duplicates are checked against every group before any change, so a rejected add leaves
        // the state untouched and returns false.
        foreach (var g in _nhom)
        {
            // Vong moi trung vong ngoai hoac mot nom da co thi khong them.
            if (CungVong(ngoai, g.Ngoai) || g.Lo.Any(h => CungVong(ngoai, h))) return false;
        }

        foreach (var g in _nhom)
        {
            // Only the first group that contains the new loop takes it; groups are assumed not to
            // overlap.
            if (NamTrong(ngoai, g.Ngoai) && !g.Lo.Any(h => NamTrong(ngoai, h)))
            {
                // Vong moi nam trong vung nhung khong nam trong nom nao → thanh nom moi.
                g.Lo.RemoveAll(h => NamTrong(h, ngoai));
                g.Lo.Add(ngoai);
                _daDoi = true;
                return true;
            }
        }

        // Existing groups whose outer loop lies inside the new area, and not inside one of its
        // holes, are swallowed by it.
        var deTrong = _nhom.Where(g => NamTrong(g.Ngoai, ngoai) && !lo.Any(h => NamTrong(g.Ngoai, h))).ToList();
        if (deTrong.Count > 0)
        {
            // The original group is preferred as owner so the edited hatch, not a new clone,
            // carries the enlarged area.
            var chu = deTrong.FirstOrDefault(g => g.LaGoc) ?? deTrong[0];
            var cu = chu.Ngoai;
            chu.Ngoai = ngoai;
            chu.Lo = lo.ToList();

            // Vong ngoai cu duoc giu lai nhu mot nom cua vong ngoai moi.
            if (!chu.Lo.Any(h => CungVong(h, cu)))
                chu.Lo.Add(cu);
            chu.DoiVongNgoai = true;

            foreach (var g in deTrong.Where(g => g != chu))
            {
                if (!chu.Lo.Any(h => CungVong(h, g.Ngoai)))
                    chu.Lo.Add(g.Ngoai);
                _nhom.Remove(g);
            }
            _daDoi = true;
            return true;
        }

        _nhom.Add(new Nhom { Ngoai = ngoai, Lo = lo, Seed = seed });
        _daDoi = true;
        return true;
    }

    // ---------- Bo nom (tick den) cua mot vong ----------

    /// <summary>Vi tri (chi so bien goc) cua vong dang gan con tro hon tol; khong co tra -1.</summary>
    public int TimVongGan(Vec2 diem, double tol)
    {
        int chon = -1;
        double beNhat = double.MaxValue;
        for (int i = 0; i < _vongGoc.Count; i++)
        {
            double d = KhoangCachToiVong(diem, _vongGoc[i]);
            if (d <= tol && d < beNhat) { beNhat = d; chon = i; }
        }
        return chon;
    }

    /// <summary>Danh dau bo mot vong (tick den). True neu vua danh dau.</summary>
    public bool DanhDauBo(int chiSo)
    {
        if (chiSo < 0 || chiSo >= _vongGoc.Count) return false;
        return _daDanhDau.Add(chiSo);
    }

    /// <summary>
    /// Ap tick: cac vong danh dau bi bo khoi bien. Bo vong ngoai (chi so 0) thi cac vong
    /// con lai thanh nhung vung rieng.
    /// </summary>
    public void AnDauBo(CommandContext ctx)
    {
        if (_daDanhDau.Count == 0) return;
        var goc = _nhom.FirstOrDefault(x => x.LaGoc);
        var danhDau = _daDanhDau.ToList();
        _daDanhDau.Clear();
        _daDoi = true;
        // Ticks are still consumed and the change flag set even when no original group is left to
        // edit.
        if (goc == null) return;

        // Only removed holes are remembered; they drive the excluded-island list and the boundary
        // links on commit.
        foreach (int c in danhDau.Where(c => c > 0)) _loDaBo.Add(_vongGoc[c]);
        bool boVongNgoai = danhDau.Contains(0) && CungVong(goc.Ngoai, _vongGoc[0]);
        // Kept holes come from the group's current state, so loops added or moved there earlier stay.
        var boCac = danhDau.Select(c => _vongGoc[c]).ToList();
        var giuLai = goc.Lo.Where(h => !boCac.Any(b => CungVong(h, b))).ToList();
        if (!boVongNgoai)
        {
            // Dao nam ngay trong cac nom vua bo duoc noi len lai lam nom.
            giuLai.AddRange(DaoNoiLen(ctx,
                danhDau.Where(c => c > 0).Select(c => _vongGoc[c]).ToList(), giuLai));
            goc.Lo = giuLai;
            return;
        }
        _nhom.Remove(goc);
        if (giuLai.Count == 0) return;

        // With the outer loop removed, the first kept hole becomes the outer loop of the original
        // hatch, and each other kept hole becomes a separate area.
        var moi = new Nhom { Ngoai = giuLai[0], LaGoc = true, DoiVongNgoai = true };
        _nhom.Insert(0, moi);
        foreach (var h in giuLai.Skip(1))
            _nhom.Add(new Nhom { Ngoai = h });
    }

    /// <summary>
    /// Cac dao nam truc tiep trong nhung nom vua bo, chua co trong bien con lai,
    /// duoc tra ve de noi len lam nom moi (tru khi hatch bo qua dao).
    /// </summary>
    private List<List<Vec2>> DaoNoiLen(CommandContext ctx,
        List<List<Vec2>> loDaBo, List<List<Vec2>> giuLai)
    {
        var noLai = new List<List<Vec2>>();
        // Style 2 gets no islands, so removed holes expose nothing to re-add.
        if (loDaBo.Count == 0 || _goc.IslandStyle == 2) return noLai;

        // Dao da bi loai khong duoc noi lai.
        var loai = _goc.ExcludedIslandIds;
        var hienThi = ctx.Document.ActiveEntities
            .Where(e => e is not CadHatch && HienThi(ctx, e) && !loai.Contains(e.Id))
            .ToList();

        foreach (var tho in loDaBo)
        {
            var tren = HatchIslands.FindIslands(hienThi, tho);
            foreach (var con in HatchIslands.DirectChildren(tren))
            {
                // A loop already kept, already collected or itself being removed is skipped, so no
                // hole is added twice.
                if (giuLai.Any(v => CungVong(con, v))) continue;
                if (noLai.Any(v => CungVong(con, v))) continue;
                if (loDaBo.Any(v => CungVong(con, v))) continue;
                noLai.Add(con);
            }
        }
        return noLai;
    }

    // ---------- Ghi vao model ----------

    public void Chot(CommandContext ctx)
    {
        // Pending ticks are applied first so a loop ticked but not yet applied still counts, and
        // so _daDoi reflects the tick before the early return.
        AnDauBo(ctx);
        if (!_daDoi) return;
        // Every area was removed, so there is nothing left to fill and the hatch itself is deleted
        // with undo.
        if (_nhom.Count == 0)
        {
            ctx.Msg("Unable to hatch the boundary.");
            ctx.RemoveWithUndo([_goc], "HATCHEDIT");
            ctx.Redraw();
            return;
        }

        // The group still marked LaGoc keeps the original hatch; every other group becomes a new
        // hatch cloned from it.
        var matGoc = _nhom.FirstOrDefault(x => x.LaGoc) ?? _nhom[0];
        bool batLienKet = _goc.IsAssociative || _lienKetLai;

        ctx.Undo.BeginGroup();
        try
        {
            // The snapshot is taken before any field changes so the undo entry can restore the
            // full old boundary, links and seed.
            var before = (CadHatch)_goc.CloneEntity();

            _goc.Boundary = Khau(matGoc);
            // The excluded set is recomputed only for associative hatches, since it is used to
            // rebuild islands from linked objects.
            if (batLienKet) _goc.ExcludedIslandIds = TapDaoDaLoai(ctx, matGoc);
            if (batLienKet)
            {
                if (matGoc.DoiVongNgoai || !matGoc.LaGoc)
                {
                    // Vong ngoai doi: hatch lien ket lai voi cac vat nam tren vong ngoai moi.
                    _goc.BoundaryEntityIds = NetBien(ctx, matGoc.Ngoai);
                }
                else if (_loDaBo.Count > 0)
                {
                    // Vong ngoai giu evrofen — van cap nhat mang chu: bo cac vat cua nom da bo.
                    _goc.BoundaryEntityIds = IdSauKhiBoLo(ctx);
                }
            }
            if (matGoc.Seed is Vec2 hat) { _goc.SeedPoint = hat; _goc.HasSeedPoint = true; }

            ctx.PushGeometryUndo(
                _goc,
                before,
                (CadHatch)_goc.CloneEntity(),
                "HATCHEDIT");

            // Clones are made after the main hatch is updated, so they inherit its pattern and
            // style but must reset boundary links and seed below.
            foreach (var g in _nhom.Where(x => x != matGoc))
            {
                var h = (CadHatch)_goc.CloneEntity();
                h.IsSelected = false;
                h.Boundary = Khau(g);
                // Clone la hatch moi cho mot vung tach rieng: khong mang theo mang chu
                // va diem seed cua hatch goc.
                h.BoundaryEntityIds = new List<Guid>();
                h.HasSeedPoint = false;
                if (batLienKet)
                {
                    var ngoai = NetBien(ctx, g.Ngoai);
                    if (ngoai.Count > 0)
                        HatchAssociation.Attach(h, ngoai, g.Seed, h.IslandStyle);
                }
                if (g.Seed is Vec2 s) { h.SeedPoint = s; h.HasSeedPoint = true; }
                ctx.AddWithUndo(h, "HATCHEDIT");
            }
        }
        finally
        {
            ctx.Undo.EndGroup("HATCHEDIT");
        }

        ctx.Redraw();
    }

    /// <summary>
    /// Tap ID dao bi loai: giu cac ID cu, them cac vat nam tren nhung nom vua bo,
    /// roi go ra cac vat nam tren nom con lai cua vung.
    /// </summary>
    private List<Guid> TapDaoDaLoai(CommandContext ctx, Nhom mat)
    {
        var ketQua = _goc.ExcludedIslandIds.ToList();
        // With nothing removed and nothing excluded before, there is no work and an empty list is
        // returned.
        if (_loDaBo.Count == 0 && ketQua.Count == 0) return ketQua;
        foreach (var lo in _loDaBo)
            foreach (var id in VatTrenVong(ctx, lo))
                if (!ketQua.Contains(id)) ketQua.Add(id);
        // Objects that sit on a hole still present in the area are taken out again, so a kept hole
        // is never excluded.
        if (ketQua.Count > 0)
            foreach (var lo in mat.Lo)
            {
                var trongNom = VatTrenVong(ctx, lo);
                ketQua.RemoveAll(trongNom.Contains);
            }
        return ketQua;
    }

    /// <summary>Vat nam tren mot vong (duong thang/polyline, duong tron).</summary>
    private static List<Guid> VatTrenVong(CommandContext ctx, IReadOnlyList<Vec2> vong)
    {
        var ketQua = NetBien(ctx, vong);
        foreach (var c in ctx.Document.ActiveEntities.OfType<CadCircle>())
            if (c.Radius > Tol * 1e-3 && HienThi(ctx, c)
                && CungVong(HatchIslands.CircleToPolygon(c, 64), vong))
                ketQua.Add(c.Id);
        return ketQua;
    }

    private static List<Vec2> Khau(Nhom g)
        => g.Lo.Count == 0
            ? g.Ngoai.ToList()
            : HatchIslands.StitchHoles(g.Ngoai, g.Lo);

    /// <summary>Mang chu sau khi bo cac vat nam tren nhung nom da bo.</summary>
    private List<Guid> IdSauKhiBoLo(CommandContext ctx)
    {
        var loBo = new HashSet<Guid>();
        foreach (var lo in _loDaBo)
            foreach (var id in VatTrenVong(ctx, lo)) loBo.Add(id);

        var giu = _goc.BoundaryEntityIds.Where(id => !loBo.Contains(id)).ToList();
        // Khong con vat nao thi giu evrofen danh sach cu.
        return giu.Count > 0 ? giu : _goc.BoundaryEntityIds.ToList();
    }

    private static List<Guid> NetBien(CommandContext ctx, IReadOnlyList<Vec2> vong)
        => HatchAssociation.EntitiesOnLoop(ctx.Document.ActiveEntities
                .Where(e => e is CadLine or CadPolyline && HienThi(ctx, e)), vong,
            ctx.Settings.HpgaptolValue)
            .Select(e => e.Id).ToList();

    private static bool CungVong(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        if (a.Count == 0 || b.Count == 0) return false;
        double aa = Math.Abs(HatchIslands.SignedArea(a));
        double ab = Math.Abs(HatchIslands.SignedArea(b));
        // Area is compared first as a cheap reject; the tolerance scales with area, e.g. areas
        // near 1e6 may differ by up to 1.
        if (Math.Abs(aa - ab) > Tol * Math.Max(1, Math.Max(aa, ab))) return false;
        // Vertices are matched both ways within Tol, ignoring order and start point, so loops
        // traced in reverse or from another vertex still match.
        return a.All(p => b.Any(q => Vec2.Distance(p, q) <= Tol))
            && b.All(p => a.Any(q => Vec2.Distance(p, q) <= Tol));
    }

    private static bool NamTrong(IReadOnlyList<Vec2> trong, IReadOnlyList<Vec2> ngoai)
    {
        if (trong.Count < 3 || ngoai.Count < 3) return false;
        // A loop no smaller than the outer one cannot lie strictly inside it, which also keeps a
        // loop from counting as inside itself.
        if (Math.Abs(HatchIslands.SignedArea(trong)) >= Math.Abs(HatchIslands.SignedArea(ngoai)) - Tol)
            return false;
        for (int i = 0; i < trong.Count; i++)
        {
            var p = trong[i];
            var q = trong[(i + 1) % trong.Count];
            var mid = new Vec2((p.X + q.X) / 2, (p.Y + q.Y) / 2);
            if (!KhongNgoai(p, ngoai) || !KhongNgoai(mid, ngoai)) return false;
        }
        return true;
    }

    private static bool KhongNgoai(Vec2 p, IReadOnlyList<Vec2> poly)
        => HatchIslands.StrictlyInside(p, poly) || KhoangCachToiVong(p, poly) <= Tol;

    private static double KhoangCachToiVong(Vec2 p, IReadOnlyList<Vec2> vong)
    {
        double best = double.MaxValue;
        for (int i = 0; i < vong.Count; i++)
        {
            var a = vong[i];
            var ab = vong[(i + 1) % vong.Count] - a;
            double lensq = ab.X * ab.X + ab.Y * ab.Y;
            // A degenerate segment with length squared below 1e-18 uses its start point, which
            // avoids dividing by zero.
            double t = lensq < 1e-18 ? 0 : Math.Clamp(((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / lensq, 0, 1);
            var closest = new Vec2(a.X + ab.X * t, a.Y + ab.Y * t);
            best = Math.Min(best, Vec2.Distance(p, closest));
        }
        return best;
    }
}
