using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Liên kết giữa vùng tô và biên vẽ.
///
/// Mỗi biên của một vùng tô được lưu thành một phần tử riêng, và vùng tô ghi lại
/// id của các phần tử đó. Khi một phần tử biên bị sửa, vùng tô tự dò lại cả vòng
/// biên lẫn các đảo nằm trong lòng.
///
/// Không chạm AutoCAD; mọi logic là thuần để unit test chạy được.
/// </summary>
public static class HatchAssociation
{
    /// <summary>
    /// Số biên tối đa nối vào một vùng tô.
    /// </summary>
    public const int MaxSlots = 32;

    /// <summary>
    /// Slot names are built from this prefix, so changing it renames every registered slot.
    /// </summary>
    private const string TenMoiNoi = "vùng tô→biên";

    private const double DungSaiToiThieu = 1e-6;

    /// <summary>
    /// Number of boundary slots registered so far, guarded by Khoa. It only grows.
    /// </summary>
    private static int _soODaKhai;

    /// <summary>
    /// Cached indexes stay valid only while this value matches the one they were built with.
    /// </summary>
    private static long _dongHoBien;

    private static int _soODaoBotDaKhai;

    /// <summary>
    /// Tên slot thứ <paramref name="chiSo"/>: <c>vùng tô→biên[chiSo]</c>.
    /// </summary>
    public static string Kind(int chiSo) => $"{TenMoiNoi}[{chiSo}]";

    private static void BienDaDoi() => Interlocked.Increment(ref _dongHoBien);

    /// <summary>Đồng hồ tăng mỗi lần một slot biên được khai hoặc ghi lại.</summary>
    public static long DongHoDoiBien => Interlocked.Read(ref _dongHoBien);

    /// <summary>
    /// Khai các slot biên <c>vùng tô→biên[i]</c> với bộ đăng ký tham chiếu, tối đa
    /// <see cref="MaxSlots"/>.
    /// </summary>
    public static void EnsureSlots(int soO)
    {
        // The clock advances on every call, even when soO is zero or every slot is already
        // registered, so the next ChiMucCua call rebuilds the cached index.
        BienDaDoi();
        if (soO <= 0) return;
        int can = Math.Min(soO, MaxSlots);
        lock (Khoa)
        {
            // Registration only grows. Slots below the registered count are never registered
            // again, and at most 32 are registered in total, so EnsureSlots(40) registers 0
            // through 31.
            if (can <= _soODaKhai) return;
            for (int i = _soODaKhai; i < can; i++)
            {
                // Copy the loop variable because a for-loop variable is shared across iterations,
                // and each lambda must capture its own slot index.
                int chiSo = i;
                EntityReferenceRegistry.Register(
                    Kind(chiSo),
                    e => e is CadHatch h && chiSo < h.BoundaryEntityIds.Count ? h.BoundaryEntityIds[chiSo] : null,
                    (e, id) =>
                    {
                        // A non-hatch entity or an index past the end of the list is ignored
                        // without error.
                        if (e is not CadHatch h || chiSo >= h.BoundaryEntityIds.Count) return;
                        // A null id is stored as Guid.Empty instead of removing the entry, so
                        // later slot indexes keep their positions. The index build and the lookups
                        // skip Empty entries.
                        h.BoundaryEntityIds[chiSo] = id ?? Guid.Empty;
                        // Writing a boundary slot changes which hatch links which entity, so the
                        // clock is advanced to invalidate cached indexes.
                        BienDaDoi();
                    });
            }
            _soODaKhai = can;
        }
    }

    /// <summary>
    /// Khai các slot đảo đã bớt <c>vùng tô→đảo đã bớt[i]</c>, tối đa <see cref="MaxSlots"/>.
    /// </summary>
    public static void EnsureExcludedSlots(int soO)
    {
        if (soO <= 0) return;
        int can = Math.Min(soO, MaxSlots);
        lock (Khoa)
        {
            if (can <= _soODaoBotDaKhai) return;
            for (int i = _soODaoBotDaKhai; i < can; i++)
            {
                int chiSo = i;
                EntityReferenceRegistry.Register(
                    $"vùng tô→đảo đã bớt[{chiSo}]",
                    e => e is CadHatch h && chiSo < h.ExcludedIslandIds.Count ? h.ExcludedIslandIds[chiSo] : null,
                    (e, id) =>
                    {
                        if (e is not CadHatch h || chiSo >= h.ExcludedIslandIds.Count) return;
                        // The clock does not advance here, because the reverse index is built only
                        // from BoundaryEntityIds.
                        h.ExcludedIslandIds[chiSo] = id ?? Guid.Empty;
                    });
            }
            _soODaoBotDaKhai = can;
        }
    }

    /// <summary>
    /// Nối một vùng tô với các phần tử làm biên của nó.
    ///
    /// Trả <c>false</c> khi rỗng, quá <see cref="MaxSlots"/> hoặc có id rỗng.
    /// </summary>
    public static bool Attach(CadHatch hatch, IReadOnlyList<Guid> bienIds, Vec2? seed, int islandStyle)
    {
        if (hatch is null || bienIds is null || bienIds.Count == 0) return false;
        if (bienIds.Count > MaxSlots) return false;
        foreach (var id in bienIds)
        {
            // Validation runs before any assignment, so a rejected call leaves the hatch
            // unchanged. Duplicate ids are accepted.
            if (id == Guid.Empty) return false;
        }
        // The spread builds a new list, so later changes to the caller's list do not reach the
        // hatch.
        hatch.BoundaryEntityIds = [.. bienIds];
        hatch.IslandStyle = islandStyle;
        // Without a seed, the existing seed point and its flag are kept.
        if (seed.HasValue)
        {
            hatch.SeedPoint = seed.Value;
            hatch.HasSeedPoint = true;
        }
        return true;
    }

    /// <summary>
    /// Những phần tử mà mọi đỉnh và điểm giữa mỗi đoạn đều nằm trên <paramref name="vong"/>
    /// trong dung sai.
    /// </summary>
    public static List<Entity> EntitiesOnLoop(IEnumerable<Entity> ungVien, IReadOnlyList<Vec2> vong, double dungSai)
    {
        var ketQua = new List<Entity>();
        // A loop with fewer than 3 points matches nothing.
        if (ungVien is null || vong is null || vong.Count < 3) return ketQua;
        // The tolerance never drops below 1e-6, so callers may pass 0.
        var tol = Math.Max(dungSai, DungSaiToiThieu);
        foreach (var e in ungVien)
        {
            var chuoi = Chuoi(e);
            if (chuoi.Count < 2) continue;
            bool nam = true;
            for (int i = 0; i + 1 < chuoi.Count && nam; i++)
            {
                // Checking the midpoint as well as both ends rejects a chord whose ends touch the
                // loop but whose middle cuts across it. For a square from (0,0) to (10,10), a line
                // from (0,0) to (10,10) has both ends on the loop, but its midpoint (5,5) is 5
                // units away, so it is not kept.
                var g = new Vec2((chuoi[i].X + chuoi[i + 1].X) / 2, (chuoi[i].Y + chuoi[i + 1].Y) / 2);
                nam = TrenVong(chuoi[i], vong, tol) && TrenVong(chuoi[i + 1], vong, tol) && TrenVong(g, vong, tol);
            }
            if (nam) ketQua.Add(e);
        }
        return ketQua;
    }

    /// <summary>
    /// Gom id các polyline kín làm đảo vào danh sách biên theo chế độ <paramref name="kieuDao"/>.
    ///
    /// Chế độ 2 giữ nguyên id ngoài. Chế độ 0 chỉ gom khi mọi lỗ đều tìm được polyline
    /// trùng. Không gom khi tổng vượt <see cref="MaxSlots"/>.
    /// </summary>
    public static List<Guid> GomIdDao(
        IEnumerable<Entity> ungVien,
        IReadOnlyList<Vec2> bienDaKhau,
        int kieuDao,
        IReadOnlyList<Guid> idNgoai)
    {
        var ketQua = idNgoai.ToList();
        // Mode 2 adds no islands and returns a copy of the outer ids.
        if (kieuDao == 2) return ketQua;

        var luongDao = HatchIslands.SplitStitched(bienDaKhau); // Tách vòng ngoài và các lỗ
        if (luongDao.Count <= 1) return ketQua;                // Chỉ có vòng ngoài

        var banDo = new Dictionary<(double, double), List<int>>(); // Tra đỉnh→luồng

        // Làm tròn 2 chữ số để tra đỉnh.
        for (int i = 1; i < luongDao.Count; i++) // Bỏ luồng[0] là vòng ngoài
        {
            foreach (var p in luongDao[i])
            {
                // Keys are rounded to 2 decimals, so (1.004, 2.0) and (1.0, 2.0) share a key.
                var k = (Math.Round(p.X, 2), Math.Round(p.Y, 2));
                if (!banDo.TryGetValue(k, out var ds)) banDo[k] = ds = new List<int>();
                // A vertex shared by several holes maps to every hole that contains it.
                if (!ds.Contains(i)) ds.Add(i);
            }
        }

        var daDung = new bool[luongDao.Count];
        var daGan = new List<Guid>();

        // Quét ứng viên đảo: tra đỉnh[0] theo banDo; bỏ nét hở và id ngoài.
        foreach (var e in ungVien)
        {
            // Open polylines, polylines with fewer than 3 vertices, and ids already among the
            // outer ids are never taken as islands.
            if (e is not CadPolyline p || !p.IsClosed || p.Vertices.Count < 3 || idNgoai.Contains(p.Id)) continue;
            // Only the first vertex is looked up, and it must round to the same key as some hole
            // vertex.
            var k = (Math.Round(p.Vertices[0].X, 2), Math.Round(p.Vertices[0].Y, 2));
            if (!banDo.TryGetValue(k, out var ds)) continue;
            foreach (var i in ds)
            {
                // A tolerance of 0 is raised to the 1e-6 floor inside EntitiesOnLoop.
                if (EntitiesOnLoop(new[] { p }, luongDao[i], 0).Count == 0) continue;
                daDung[i] = true;
                if (!daGan.Contains(p.Id)) daGan.Add(p.Id);
                // The first hole this polyline lies on wins, so one polyline marks at most one
                // hole.
                break;
            }
        }

        // Chế độ 0 yêu cầu mỗi lỗ đều tìm được đảo gắn.
        if (kieuDao == 0)
        {
            for (int i = 1; i < luongDao.Count; i++)
            {
                // In mode 0, a single unmatched hole returns only the outer ids, and no island is
                // added.
                if (!daDung[i]) return ketQua;
            }
        }

        // Islands are added all or nothing. With 30 outer ids and 3 islands the total is 33, which
        // is over 32, so only the 30 outer ids are returned.
        if (ketQua.Count + daGan.Count > MaxSlots) return ketQua;

        ketQua.AddRange(daGan);
        return ketQua;
    }

    /// <summary>
    /// Dò lại vòng biên của <paramref name="h"/> theo chế độ đảo <paramref name="kieuDao"/>,
    /// rồi cập nhật id biên theo vòng mới.
    /// </summary>
    public static void DoLaiTheoKieuDao(ProjectDocument doc, CadHatch h, int kieuDao)
    {
        // The style is stored even for regions and wipeouts, which return below without
        // re-tracing.
        h.IslandStyle = kieuDao;

        // Region/WIPEOUT không dò lại đảo.
        if (h.IsRegion || h.IsWipeout) return;

        var luong = HatchIslands.SplitStitched(h.Boundary);
        if (luong.Count == 0) return;

        var ngoai = luong[0];                                // Biên ngoài
        var anLop = new HashSet<Guid>(doc.Layers.Where(l => !l.IsVisible).Select(l => l.Id)); // Lớp ẩn không là đảo
        var traiId = h.ExcludedIslandIds;
        var ungVien = doc.ActiveEntities.Where(e => e is not CadHatch && !anLop.Contains(e.LayerId) && !traiId.Contains(e.Id)).ToList(); // Không nhận vùng tô, lớp ẩn và đảo đã bớt
        var vong = HatchIslands.BoundaryWithIslands(ungVien, ngoai, kieuDao);
        // The boundary is replaced before the association checks, so unlinked or broken hatches
        // still get the re-traced outline.
        h.Boundary = vong;

        if (h.BoundaryEntityIds.Count == 0 || h.AssociationBroken) return;

        // Giữ các id biên còn nằm trên vòng ngoài, rồi gom id đảo theo vòng mới.
        var chiSo = new Dictionary<Guid, Entity>();
        // A later entity with a duplicate Id overwrites the earlier one.
        foreach (var e in doc.ActiveEntities) chiSo[e.Id] = e;
        // Ids that can no longer be resolved, or that no longer lie on the outer loop, are
        // dropped. The survivors keep their original order.
        var slotSauGom = EntitiesOnLoop(
            h.BoundaryEntityIds.Select(id => chiSo.GetValueOrDefault(id)).OfType<Entity>().ToList(), ngoai, DungSaiToiThieu)
            .Select(e => e.Id).ToList();
        // When none survive, the existing ids are left untouched rather than cleared.
        if (slotSauGom.Count > 0) h.BoundaryEntityIds = GomIdDao(ungVien, vong, kieuDao, slotSauGom);
    }

    /// <summary>
    /// Dựng lại vòng biên từ các phần tử biên: một region hoặc polyline kín dùng thẳng;
    /// nhiều polyline kín thì lấy vòng lớn nhất làm ngoài và khâu các vòng còn lại làm lỗ;
    /// còn lại thì nối lần lượt đoạn có đầu gần nhất, trong dung sai <paramref name="gapTol"/>.
    /// </summary>
    public static bool TryRebuild(IReadOnlyList<Entity> bien, double gapTol, out List<Vec2> vong)
    {
        vong = [];
        if (bien is null || bien.Count == 0) return false;
        var tol = Math.Max(gapTol, DungSaiToiThieu);

        if (bien.Count == 1)
        {
            // A single region hatch supplies its own outline as the boundary.
            if (bien[0] is CadHatch { IsRegion: true } vung)
            {
                if (vung.Boundary.Count < 3) return false;
                vong = BoDinh(new List<Vec2>(vung.Boundary), tol);
                return vong.Count >= 3;
            }
            if (bien[0] is not CadPolyline poly || !poly.IsClosed || poly.Vertices.Count < 3) return false;
            vong = BoDinh(poly.HasArcs ? poly.Flatten() : new List<Vec2>(poly.Vertices), tol);
            return vong.Count >= 3;
        }

        // Any closed polyline switches to hole stitching. The open pieces are chained by the
        // recursive call, which never recurses again because they contain no closed polyline.
        var kin = bien.Where(e => e is CadPolyline { IsClosed: true }).ToList();
        if (kin.Count >= 1)
        {
            var cacVong = new List<List<Vec2>>();
            foreach (CadPolyline p in kin)
            {
                var diem = BoDinh(p.HasArcs ? p.Flatten() : new List<Vec2>(p.Vertices), tol);
                if (diem.Count < 3) return false;
                cacVong.Add(diem);
            }
            var ho = bien.Where(e => e is not CadPolyline { IsClosed: true }).ToList();
            if (ho.Count > 0)
            {
                if (!TryRebuild(ho, gapTol, out var noi)) return false;
                cacVong.Add(noi);
            }
            // Absolute area is used, so winding direction does not affect which loop becomes the
            // outer one.
            var xep = cacVong.OrderByDescending(l => Math.Abs(HatchIslands.SignedArea(l))).ToList();
            vong = HatchIslands.StitchHoles(xep[0], xep.Skip(1).ToList());
            return vong.Count >= 3;
        }

        var doan = new List<List<Vec2>>(bien.Count);
        foreach (var e in bien)
        {
            var diem = BoDinh(Chuoi(e), tol);
            if (diem.Count < 2) return false;
            doan.Add(diem);
        }

        var daLay = new bool[doan.Count];
        // The chain starts from the first piece in its own direction. Each step then takes the
        // unused piece whose nearer end is closest.
        var noiTiep = new List<Vec2>(doan[0]);
        daLay[0] = true;
        for (int n = 1; n < doan.Count; n++)
        {
            var cuoi = noiTiep[^1];
            int chon = -1;
            bool daoChieu = false;
            double gan = double.MaxValue;
            for (int k = 0; k < doan.Count; k++)
            {
                if (daLay[k]) continue;
                var dDau = Vec2.Distance(cuoi, doan[k][0]);
                // The comparison is strict, so on ties the lower index wins, and a piece's start
                // point wins over its end point.
                if (dDau < gan) { gan = dDau; chon = k; daoChieu = false; }
                var dCuoi = Vec2.Distance(cuoi, doan[k][^1]);
                if (dCuoi < gan) { gan = dCuoi; chon = k; daoChieu = true; }
            }
            // One gap wider than the tolerance fails the whole rebuild.
            if (chon < 0 || gan > tol) return false;
            daLay[chon] = true;
            var tiep = doan[chon];
            if (daoChieu)
            {
                tiep = new List<Vec2>(tiep);
                tiep.Reverse();
            }
            // The first point of the next piece is skipped because it coincides with the current
            // end within tolerance.
            for (int k = 1; k < tiep.Count; k++) noiTiep.Add(tiep[k]);
        }
        // Three lines forming a triangle chain to p0,p1,p2,p0, which is 4 points. The last point
        // must return to the first within tolerance and is then dropped.
        if (noiTiep.Count < 4 || Vec2.Distance(noiTiep[^1], noiTiep[0]) > tol) return false;
        noiTiep.RemoveAt(noiTiep.Count - 1);
        vong = BoDinh(noiTiep, tol);
        return vong.Count >= 3;
    }

    /// <summary>
    /// Dò lại mọi vùng tô nối với các biên vừa sửa, tra theo chỉ mục ngược.
    /// Chỉ mục lệch thì bỏ và quét thẳng.
    /// </summary>
    public static HatchRegen Take(ProjectDocument doc, IReadOnlyCollection<Guid> daSua, Action<string>? bao = null, double gapTol = 0)
    {
        if (doc is null || daSua is null || daSua.Count == 0) return HatchRegen.Empty;
        var tang = doc.ActiveConstruct;
        if (tang is null) return HatchRegen.Empty;
        var chi = ChiMucCua(tang);
        var lienQuan = TimTheoChiMuc(chi, daSua, out var nghiNgo);
        if (nghiNgo)
        {
            // The stale index is discarded, so the next lookup rebuilds it.
            BoDem.Remove(tang);
            return TakeQuetThang(doc, daSua, bao, gapTol);
        }
        if (lienQuan is null) return HatchRegen.Empty;
        // The index tables are passed in so DoLai never touches tatCa on this path.
        return DoLai(doc, lienQuan, chi.TheoId, chi.UngVienDao, null, bao, gapTol);
    }

    /// <summary>
    /// Như <see cref="Take"/> nhưng tìm vùng tô liên quan bằng quét thẳng.
    /// </summary>
    public static HatchRegen TakeQuetThang(ProjectDocument doc, IReadOnlyCollection<Guid> daSua, Action<string>? bao = null, double gapTol = 0)
    {
        if (doc is null || daSua is null || daSua.Count == 0) return HatchRegen.Empty;
        var lienQuan = TimQuetThang(doc, daSua, out var tatCa);
        if (lienQuan is null) return HatchRegen.Empty;
        return DoLai(doc, lienQuan, null, null, tatCa, bao, gapTol);
    }

    private static HatchRegen DoLai(
        ProjectDocument doc,
        List<CadHatch> lienQuan,
        Dictionary<Guid, Entity>? traSan,
        List<Entity>? ungVienSan,
        List<Entity>? tatCa,
        Action<string>? bao,
        double gapTol)
    {
        var tra = traSan;
        var ungVienDao = ungVienSan;
        IEnumerable<Entity>? hienThi = null;
        List<(CadHatch, List<Vec2>, List<Vec2>)>? doi = null;
        int matLienKet = 0, hoVong = 0, biKhoa = 0;

        foreach (var h in lienQuan)
        {
            var ids = h.BoundaryEntityIds;
            if (ids.Count == 0) continue;
            var lop = doc.Layers.FirstOrDefault(l => l.Id == h.LayerId);
            // The locked-layer check comes first, so a locked hatch with a broken link is counted
            // only as locked.
            if (lop is not null && lop.IsLocked)
            {
                biKhoa++;
                continue;
            }
            if (h.AssociationBroken)
            {
                matLienKet++;
                continue;
            }

            // The lookup table and the candidate lists are built lazily, once per call, and shared
            // by every hatch.
            tra ??= DungBangTra(tatCa!);
            var bien = new List<Entity>(ids.Count);
            bool du = true;
            foreach (var id in ids)
            {
                if (tra.TryGetValue(id, out var e)) bien.Add(e);
                else { du = false; break; }
            }
            // A single missing boundary entity leaves the hatch unchanged and counts it as broken.
            if (!du)
            {
                matLienKet++;
                continue;
            }
            if (!TryRebuild(bien, gapTol, out var vong))
            {
                hoVong++;
                continue;
            }

            ungVienDao ??= tatCa!.Where(CoTheLaDao).ToList();
            hienThi ??= LocLopAn(doc, ungVienDao);
            var dao = GanVong(hienThi, vong);
            if (h.ExcludedIslandIds.Count > 0)
            {
                var loai = h.ExcludedIslandIds;
                dao = dao.Where(e => !loai.Contains(e.Id));
            }
            var moi = HatchIslands.BoundaryWithIslands(dao, vong, h.IslandStyle);
            // Comparison is point by point and order sensitive, so the same outline starting at
            // another vertex counts as changed.
            if (GiongNhau(h.Boundary, moi)) continue;
            (doi ??= []).Add((h, new List<Vec2>(h.Boundary), new List<Vec2>(moi)));
            h.Boundary = moi;
        }

        if (biKhoa > 0 && bao is not null)
            bao($"HATCH: {biKhoa} vùng tô nằm trên lớp đang khoá nên không dò lại — mở khoá lớp rồi sửa lại biên.");
        if (matLienKet > 0 && bao is not null)
            bao($"HATCH: {matLienKet} vùng tô đã mất liên kết biên nên không dò lại — hình giữ nguyên.");
        if (hoVong > 0 && bao is not null)
            bao($"HATCH: {hoVong} vùng tô không nối lại được vòng biên (nét hở quá HPGAPTOL) — hình giữ nguyên.");

        return doi is not null ? new HatchRegen(doi) : HatchRegen.Empty;
    }

    /// <summary>
    /// Tra vùng tô theo chỉ mục ngược. Nếu một vùng tô trong chỉ mục không còn nối id đó
    /// thì đặt <paramref name="nghiNgo"/> và trả <c>null</c>.
    /// </summary>
    private static List<CadHatch>? TimTheoChiMuc(ChiMucNguoc chi, IReadOnlyCollection<Guid> daSua, out bool nghiNgo)
    {
        nghiNgo = false;
        List<CadHatch>? ketQua = null;
        foreach (var id in daSua)
        {
            if (id == Guid.Empty || !chi.TheoBien.TryGetValue(id, out var dinh)) continue;
            foreach (var h in dinh)
            {
                // A listed hatch that no longer holds this id shows that the index is stale. The
                // whole lookup is abandoned so the caller can fall back to a full scan.
                if (!h.BoundaryEntityIds.Contains(id)) { nghiNgo = true; return null; }
                ketQua ??= [];
                if (!ketQua.Contains(h)) ketQua.Add(h);
            }
        }
        return ketQua;
    }

    private static List<CadHatch>? TimQuetThang(ProjectDocument doc, IReadOnlyCollection<Guid> daSua, out List<Entity>? tatCa)
    {
        tatCa = null;
        // A set passed by the caller is reused instead of copied.
        var tra = daSua as IReadOnlySet<Guid> ?? new HashSet<Guid>(daSua);
        // A cheap first pass avoids copying every entity when no hatch links any edited id.
        bool coCan = false;
        foreach (var e in doc.ActiveEntities)
        {
            if (e is not CadHatch h) continue;
            foreach (var id in h.BoundaryEntityIds)
            {
                if (id == Guid.Empty) continue;
                if (tra.Contains(id)) { coCan = true; break; }
            }
            if (coCan) break;
        }
        if (!coCan) return null;

        tatCa = doc.ActiveEntities.ToList();
        List<CadHatch>? caoNguoi = null;
        foreach (var h in tatCa.OfType<CadHatch>())
        {
            var ids = h.BoundaryEntityIds;
            if (ids.Count == 0) continue;
            bool dinh = false;
            for (int i = 0; i < ids.Count && !dinh; i++)
            {
                if (ids[i] == Guid.Empty) continue;
                if (tra.Contains(ids[i])) { dinh = true; break; }
            }
            if (dinh) (caoNguoi ??= []).Add(h);
        }
        return caoNguoi;
    }

    /// <summary>
    /// Cảnh báo trước khi xoá: đếm các vùng tô (không bị xoá cùng) sẽ mất liên kết
    /// với biên sắp xoá.
    /// </summary>
    public static int BaoTruocKhiXoa(ProjectDocument doc, IReadOnlySet<Guid> sapXoa, Action<string>? bao)
    {
        if (doc is null || sapXoa is null || sapXoa.Count == 0) return 0;
        var tang = doc.ActiveConstruct;
        if (tang is null) return 0;
        var lienQuan = TimTheoChiMuc(ChiMucCua(tang), sapXoa, out var nghiNgo);
        int dut;
        if (nghiNgo)
        {
            BoDem.Remove(tang);
            dut = DemDutQuetThang(doc, sapXoa);
        }
        else
        {
            dut = 0;
            if (lienQuan is not null)
            {
                foreach (var h in lienQuan)
                {
                    // Hatches deleted in the same operation are not counted, since nothing is left
                    // to warn about.
                    if (!sapXoa.Contains(h.Id)) dut++;
                }
            }
        }
        if (dut > 0 && bao is not null)
            bao($"HATCH: {dut} vùng tô mất liên kết với biên vừa xoá — hình vùng tô giữ nguyên, tô lại bằng HATCH để nối lại.");
        return dut;
    }

    private static int DemDutQuetThang(ProjectDocument doc, IReadOnlySet<Guid> sapXoa)
    {
        int dem = 0;
        foreach (var h in doc.ActiveEntities.OfType<CadHatch>())
        {
            if (h.BoundaryEntityIds.Count == 0 || sapXoa.Contains(h.Id)) continue;
            foreach (var id in h.BoundaryEntityIds)
            {
                if (id != Guid.Empty && sapXoa.Contains(id))
                {
                    dem++;
                    // Each hatch is counted once, however many of its boundaries are deleted.
                    break;
                }
            }
        }
        return dem;
    }

    private static Dictionary<Guid, Entity> DungBangTra(List<Entity> tatCa)
    {
        var tra = new Dictionary<Guid, Entity>(tatCa.Count);
        foreach (var e in tatCa) tra[e.Id] = e;
        return tra;
    }

    private static bool CoTheLaDao(Entity e) => e is CadPolyline or CadCircle or CadLine;

    private static IEnumerable<Entity> LocLopAn(ProjectDocument doc, List<Entity> ungVien)
    {
        var an = new HashSet<Guid>(doc.Layers.Where(l => !l.IsVisible).Select(l => l.Id));
        if (an.Count == 0) return ungVien;
        return ungVien.Where(e => !an.Contains(e.LayerId));
    }

    /// <summary>
    /// Lọc ứng viên đảo có điểm mốc nằm trong khung bao của <paramref name="vong"/>.
    /// </summary>
    private static IEnumerable<Entity> GanVong(IEnumerable<Entity> ungVien, IReadOnlyList<Vec2> vong)
    {
        double traiX = double.MaxValue, phaiX = double.MinValue, duoiY = double.MaxValue, trenY = double.MinValue;
        foreach (var p in vong)
        {
            if (p.X < traiX) traiX = p.X;
            if (p.X > phaiX) phaiX = p.X;
            if (p.Y < duoiY) duoiY = p.Y;
            if (p.Y > trenY) trenY = p.Y;
        }
        // The box is widened by 1e-6 so anchors lying exactly on the loop's extremes pass despite
        // rounding.
        traiX -= DungSaiToiThieu; phaiX += DungSaiToiThieu; duoiY -= DungSaiToiThieu; trenY += DungSaiToiThieu;
        foreach (var e in ungVien)
        {
            Vec2 moc;
            switch (e)
            {
                case CadPolyline { IsClosed: false }:
                case CadPolyline { Vertices.Count: < 3 }:
                    continue;
                case CadPolyline p:
                    moc = p.Vertices[0];
                    break;
                // A radius that is not positive, including zero, negative values and NaN, is
                // skipped.
                case CadCircle { Radius: not > 0 }:
                    continue;
                case CadCircle c:
                    moc = c.Center;
                    break;
                case CadLine l:
                    moc = l.Start;
                    break;
                default:
                    continue;
            }
            // Only one anchor point per entity is tested against the bounding box of the loop.
            if (moc.X < traiX || moc.X > phaiX || moc.Y < duoiY || moc.Y > trenY) continue; // Ngoài khung bao
            yield return e;
        }
    }

    /// <summary>Chuỗi điểm của một đoạn thẳng, polyline (kín thì khép lại) hoặc cung.</summary>
    private static List<Vec2> Chuoi(Entity e)
    {
        switch (e)
        {
            case CadLine l:
                return [l.Start, l.End];
            case CadPolyline p:
                var diem = p.HasArcs ? p.Flatten() : new List<Vec2>(p.Vertices);
                // The first point is appended again to close the chain, so the closing segment is
                // also checked.
                if (p.IsClosed && diem.Count > 2) diem.Add(diem[0]);
                return diem;
            case CadArc a:
                // Arcs are sampled with 32 points, reusing MaxSlots as the sample count.
                return a.SamplePoints(MaxSlots);
            default:
                return [];
        }
    }

    /// <summary>Bỏ các đỉnh liền kề trùng nhau trong dung sai.</summary>
    private static List<Vec2> BoDinh(List<Vec2> pts, double tol)
    {
        var ketQua = new List<Vec2>(pts.Count);
        foreach (var p in pts)
        {
            // Only neighbouring points are compared; the last point is never compared with the
            // first.
            if (ketQua.Count > 0 && Vec2.Distance(ketQua[^1], p) <= tol) continue;
            ketQua.Add(p);
        }
        return ketQua;
    }

    private static bool TrenVong(Vec2 p, IReadOnlyList<Vec2> vong, double tol)
    {
        for (int i = 0; i < vong.Count; i++)
        {
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too.
            if (CadLine.PointToSegmentDistance(p, vong[i], vong[(i + 1) % vong.Count]) <= tol) return true;
        }
        return false;
    }

    private static bool GiongNhau(IReadOnlyList<Vec2> a, IReadOnlyList<Vec2> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
        {
            if (Vec2.Distance(a[i], b[i]) > 1e-9) return false;
        }
        return true;
    }

    private static ChiMucNguoc ChiMucCua(Construct tang)
    {
        long dongHo = Interlocked.Read(ref _dongHoBien);
        if (BoDem.TryGetValue(tang, out var cu) && cu.ConDung(tang, dongHo)) return cu;
        // The build count carries over from the previous index. After BoDem.Remove it restarts at
        // 1.
        var moi = ChiMucNguoc.Dung(tang, dongHo, (cu?.SoLanDung ?? 0) + 1);
        BoDem.AddOrUpdate(tang, moi);
        return moi;
    }

    /// <summary>Số lần chỉ mục của bản vẽ đang mở đã được dựng.</summary>
    public static int SoLanDungChiMuc(ProjectDocument doc)
    {
        var tang = doc?.ActiveConstruct;
        if (tang is null || !BoDem.TryGetValue(tang, out var chi)) return 0;
        return chi.SoLanDung;
    }

    /// <summary>
    /// Đối chiếu toàn bộ chỉ mục ngược với một lượt quét thẳng.
    /// </summary>
    public static SoatChiMuc SoatToanBo(ProjectDocument doc)
    {
        // The identity hash separates two distinct objects that share an Id, so keys built from it
        // can expose duplicate or replaced entities.
        static string ThuTu(Entity e) => RuntimeHelpers.GetHashCode(e).ToString("X8");

        var boSot = new List<string>();
        var thuaRa = new List<string>();
        var tang = doc?.ActiveConstruct;
        if (tang is null) return new SoatChiMuc(boSot, thuaRa, 0);

        var quet = new HashSet<string>();
        foreach (var e in tang.Entities)
        {
            quet.Add($"tra:{e.Id:N}:{ThuTu(e)}");
            if (e is CadHatch h)
            {
                foreach (var id in h.BoundaryEntityIds)
                {
                    if (id != Guid.Empty) quet.Add($"nối:{id:N}→{ThuTu(h)}");
                }
                // Hatches are never island candidates, matching the rule in ChiMucNguoc.Dung.
                continue;
            }
            if (CoTheLaDao(e)) quet.Add($"đảo:{e.Id:N}:{ThuTu(e)}");
        }

        var chi = ChiMucCua(tang);
        var theoChiMuc = new HashSet<string>();
        foreach (var (id, e) in chi.TheoId) theoChiMuc.Add($"tra:{id:N}:{ThuTu(e)}");
        foreach (var (id, ds) in chi.TheoBien)
        {
            foreach (var h in ds) theoChiMuc.Add($"nối:{id:N}→{ThuTu(h)}");
        }
        foreach (var e in chi.UngVienDao) theoChiMuc.Add($"đảo:{e.Id:N}:{ThuTu(e)}");

        foreach (var k in quet)
        {
            if (!theoChiMuc.Contains(k)) boSot.Add(k);
        }
        foreach (var k in theoChiMuc)
        {
            if (!quet.Contains(k)) thuaRa.Add(k);
        }
        return new SoatChiMuc(boSot, thuaRa, quet.Count);
    }

    /// <summary>
    /// Đối chiếu kết quả tra theo chỉ mục với quét thẳng cho một lượt sửa.
    /// </summary>
    public static SoatChiMuc SoatMotLuot(ProjectDocument doc, IReadOnlyCollection<Guid> daSua)
    {
        var boSot = new List<string>();
        var thuaRa = new List<string>();
        var tang = doc?.ActiveConstruct;
        if (tang is null || daSua is null || daSua.Count == 0) return new SoatChiMuc(boSot, thuaRa, 0);

        var quet = TimQuetThang(doc!, daSua, out _) ?? new List<CadHatch>();
        var theoChiMuc = TimTheoChiMuc(ChiMucCua(tang), daSua, out var nghiNgo);
        // When the index is flagged stale, the scan is compared with itself, so both lists stay
        // empty. Unlike Take, the cached index is not removed here.
        var soVoi = nghiNgo ? quet : theoChiMuc ?? new List<CadHatch>();

        foreach (var h in quet)
        {
            if (!soVoi.Contains(h)) boSot.Add($"{h.Id:N}");
        }
        foreach (var h in soVoi)
        {
            if (!quet.Contains(h)) thuaRa.Add($"{h.Id:N}");
        }
        return new SoatChiMuc(boSot, thuaRa, quet.Count);
    }

    private static readonly object Khoa = new();

    /// <summary>
    /// Chỉ mục ngược <c>id biên → vùng tô nối nó</c> cho mỗi bản vẽ. Kết quả tra được
    /// kiểm lại; lệch thì bỏ chỉ mục và quét thẳng.
    /// </summary>
    private static readonly ConditionalWeakTable<Construct, ChiMucNguoc> BoDem = new();

    /// <summary>
    /// The cached reverse index for one construct. It stays valid only while ConDung holds.
    /// </summary>
    private sealed class ChiMucNguoc
    {
        public int SoLanDung;
        private List<Entity>? _danh;
        private int _soVat;
        private Entity? _dau;
        private Entity? _cuoi;
        private long _dongHo;

        public readonly Dictionary<Guid, List<CadHatch>> TheoBien = new();
        public readonly Dictionary<Guid, Entity> TheoId = new();
        public readonly List<Entity> UngVienDao = new();

        public static ChiMucNguoc Dung(Construct tang, long dongHo, int soLanDung)
        {
            var danh = tang.Entities;
            var chi = new ChiMucNguoc
            {
                _danh = danh,
                _soVat = danh.Count,
                _dau = danh.Count > 0 ? danh[0] : null,
                _cuoi = danh.Count > 0 ? danh[^1] : null,
                _dongHo = dongHo,
                SoLanDung = soLanDung,
            };
            foreach (var e in danh)
            {
                chi.TheoId[e.Id] = e;
                if (e is not CadHatch h)
                {
                    if (CoTheLaDao(e)) chi.UngVienDao.Add(e);
                    continue;
                }
                var ids = h.BoundaryEntityIds;
                for (int i = 0; i < ids.Count; i++)
                {
                    if (ids[i] == Guid.Empty) continue;
                    if (!chi.TheoBien.TryGetValue(ids[i], out var ds)) chi.TheoBien[ids[i]] = ds = new List<CadHatch>();
                    if (!ds.Contains(h)) ds.Add(h);
                }
            }
            return chi;
        }

        public bool ConDung(Construct tang, long dongHo)
        {
            var danh = tang.Entities;
            // Only the list instance, its count, its first and last entities, and the clock are
            // compared. Entity contents and the middle of the list are not checked.
            if (!ReferenceEquals(_danh, danh) || _soVat != danh.Count || _dongHo != dongHo) return false;
            if (!ReferenceEquals(_dau, danh.Count > 0 ? danh[0] : null)) return false;
            return ReferenceEquals(_cuoi, danh.Count > 0 ? danh[^1] : null);
        }
    }

    /// <summary>Kết quả đối chiếu chỉ mục ngược với quét thẳng.</summary>
    public sealed class SoatChiMuc
    {
        internal SoatChiMuc(List<string> boSot, List<string> thuaRa, int soMoiNoi)
        {
            BoSot = boSot;
            ThuaRa = thuaRa;
            SoMoiNoi = soMoiNoi;
        }

        public IReadOnlyList<string> BoSot { get; }

        public IReadOnlyList<string> ThuaRa { get; }

        public int SoMoiNoi { get; }

        public bool Khop => BoSot.Count == 0 && ThuaRa.Count == 0;

        public override string ToString() => Khop
            ? $"chỉ mục khớp quét thẳng ({SoMoiNoi} mối nối)"
            : $"chỉ mục LỆCH: bỏ sót [{string.Join(", ", BoSot)}] · thừa ra [{string.Join(", ", ThuaRa)}]";
    }
}
