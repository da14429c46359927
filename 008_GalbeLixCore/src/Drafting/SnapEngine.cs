using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Engine cho Ortho + Osnap.
/// </summary>
public sealed partial class SnapEngine
{
    private const int MauEllipse = 96;

    private static readonly double[] GocPhanTuEllipse = { 0.0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 };

    /// <summary>
    /// Tên đầy đủ của từng mode Osnap — dùng cho tooltip trên thanh OSNAP.
    /// </summary>
    public static string? TooltipName(OsnapMode mode) => mode switch
    {
        OsnapMode.End => "Endpoint",
        OsnapMode.Mid => "Midpoint",
        OsnapMode.Cen => "Center",
        OsnapMode.Per => "Perpendicular",
        OsnapMode.Int => "Intersection",
        OsnapMode.Nea => "Nearest",
        OsnapMode.Quad => "Quadrant",
        OsnapMode.GeoCen => "Geometric Center",
        OsnapMode.Node => "Node",
        OsnapMode.Ins => "Insertion",
        OsnapMode.Tan => "Tangent",
        OsnapMode.Ext => "Extension",
        OsnapMode.AppInt => "Apparent Intersection",
        OsnapMode.Par => "Parallel",
        _ => null,
    };

    /// <summary>
    /// Pipeline bắt điểm:
    ///   1. Ortho (nếu bật) hoặc Polar (nếu Ortho tắt)
    ///   2. Osnap (tìm điểm neo gần nhất)
    ///   3. Otrack (bắt theo trục phụ từ các neo)
    ///   4. Grid snap (cuối cùng)
    /// </summary>
    public Vec2 Snap(
        Vec2 raw,
        ProjectDocument doc,
        DraftingSettings settings,
        Vec2? orthoFrom = null,
        IReadOnlyList<Vec2>? otrackAnchors = null,
        double cameraScale = 1.0,
        // Gốc góc cực (độ), xem GocGocPolar. Mặc định 0.
        double polarBaseDeg = 0.0)
        => SnapWithMode(raw, doc, settings, orthoFrom, otrackAnchors, cameraScale, null, polarBaseDeg).Point;

    /// <summary>
    /// Gốc góc cực (độ) khi POLARRELATIVE bật: hướng của đoạn vừa vẽ
    /// (RubberBandPrevious → RubberBandFrom). 0 khi tắt hoặc lệnh không có hai điểm đó.
    /// </summary>
    public static double GocGocPolar(DraftingSettings settings, ICadCommand? lenh)
    {
        if (!settings.PolarRelative)
            return 0.0;
        // Both rubber-band points are needed to define the previous segment's direction. Example:
        // previous (0,0) and from (10,10) give a base of 45°.
        if (lenh?.RubberBandFrom is not { } from
            || lenh.RubberBandPrevious is not { } tr0)
            return 0.0;
        var truc = from - tr0;
        // A zero-length previous segment has no direction, so the base falls back to 0 instead of
        // using Atan2(0,0).
        return truc.Length < 1e-9 ? 0.0 : Math.Atan2(truc.Y, truc.X) * 180.0 / Math.PI;
    }

    /// <summary>
    /// <see cref="Snap"/> kèm cả mode đã bắt được — dùng để vẽ marker mà không phải bắt lại điểm.
    /// </summary>
    public (Vec2 Point, OsnapMode Mode) SnapWithMode(
        Vec2 raw, ProjectDocument doc, DraftingSettings settings,
        Vec2? orthoFrom = null, IReadOnlyList<Vec2>? otrackAnchors = null,
        double cameraScale = 1.0, VatDangKeo? vatDangKeo = null,
        // Gốc góc cực (nguồn: <see cref="GocGocPolar"/>). Mặc định 0.
        double polarBaseDeg = 0.0)
    {
        // This is the aperture in drawing units for the current camera scale. Polar, Otrack and
        // the distance that ends a Tab cycle all use it.
        var khauDo = KhauDoBatDiem.BanVe(settings, cameraScale);
        Vec2 point = raw;

        // 1. Ortho — ưu tiên nếu BẬT
        if (settings.Ortho && orthoFrom is { } orthoOrigin)
        {
            point = settings.SnapIsometric
                ? ApplyOrthoIso(orthoOrigin, point, settings.SnapIsoPlane)
                : ApplyOrtho(orthoOrigin, point);
        }
        else if (settings.Polar && orthoFrom is { } polarOrigin)
        {
            // Polar snap (Ortho off) — bắt theo góc increment
            point = TryApplyPolar(polarOrigin, point, settings.PolarIncrementDeg > 0 ? settings.PolarIncrementDeg : 90.0, khauDo, settings.EffectivePolarDist, settings.PolaraddangActive ? settings.PolaraddangAngles : null, polarBaseDeg).Item1;
        }

        // 2. Osnap
        DuongGiongVuaBam = Array.Empty<(Vec2 A, Vec2 B)>();
        if (settings.EffectiveOsnapEnabled)
        {
            // Half the side of the square pick box. Candidates are accepted only when both |dx|
            // and |dy| to the cursor are within it.
            var ngàm = KhauDoBatDiem.NuaCanhONgam(settings, cameraScale);
            // FindOsnapCore appends every in-box candidate to this list through
            // SoGhiBatDiem.UngVien, so it is cleared first to hold only this frame's candidates.
            _ungVienTho.Clear(); // ứng viên thô của chính frame này — Tab xoay quanh chúng
            var osnap = FindOsnapCore(point, doc, settings, orthoFrom, ngàm, vatDangKeo, NetNhatExt, _ungVienTho,
                out var macDinh);
            // This must run after FindOsnapCore has refilled _ungVienTho and before DoiTheoTab
            // calls SapUngVien, so the sorted Tab list is rebuilt from this frame's candidates.
            // The cached point and aperture set below are the values DoiTheoTab and YeuCauTab
            // read.
            _ungVienDaSap = null; // cache đã sắp của frame trước không còn đúng
            _diemCuoi = point;
            _khauDoCuoi = khauDo;
            _docCuoi = doc;
            _macDinh = macDinh;
            if (osnap is { } bat)
            {
                // The snap is dropped only when there is a rubber-band origin, the snapped point
                // lies more than the pick half-size from the adjusted point on either axis, and it
                // coincides with that origin within 1e-6. In that case the cursor continues to
                // Otrack and grid instead of jumping back to where the segment started.
                var ketQua = DoiTheoTab(point, bat);
                // Điểm bắt nằm ngoài ô ngắm quanh điểm đã chỉnh và trùng đúng gốc Ortho
                // thì bỏ — để Otrack/Grid xử lý tiếp.
                bool coDieuChinhOrtho = orthoFrom.HasValue
                                     && (Math.Abs(ketQua.Point.X - point.X) > ngàm
                                         || Math.Abs(ketQua.Point.Y - point.Y) > ngàm);
                if (!coDieuChinhOrtho
                    || Vec2.Distance(ketQua.Point, orthoFrom!.Value) >= 1e-6)
                    return ketQua;
            }
            // This is reached when nothing was snapped or the snap was dropped above. Clearing the
            // Tab state makes the next Tab press start again from the default candidate.
            _tabDangXoay = false;
        }
        else
        {
            // With Osnap off, the candidate list, the default and the Tab state are all emptied.
            // UngVienTrongONgam and UngVienDangChon then report nothing, and YeuCauTab returns
            // false.
            _ungVienTho.Clear();
            _ungVienDaSap = null;
            _macDinh = null;
            _tabDangXoay = false;
        }

        // 3. Otrack — từ rubber-band + các anchor
        if (settings.Otrack && settings.EffectiveOsnapEnabled)
        {
            var ghVe = new List<(Vec2 A, Vec2 B)>(2);
            var tracked = ApplyOtrack(point, orthoFrom, otrackAnchors, khauDo,
                settings.PolarInOtrack ? DichGoc(settings.PolarTrackAngles, polarBaseDeg) : null,
                ghVe);
            if (tracked is { } t)
            {
                point = t;
                // Alignment lines are published only when tracking actually moved the point.
                // Otherwise DuongGiongVuaBam stays empty from the reset above.
                DuongGiongVuaBam = ghVe; // đã dịch đúng gốc góc cực — vẽ thẳng
            }
        }

        // 4. Grid fallback
        if (settings.SnapGridActive)
        {
            // The iso grid uses SnapUnitY as its single step; SnapUnitX is ignored in this branch.
            point = settings.SnapIsometric
                ? SnapGridIso(point, settings.SnapUnitY,
                              settings.SnapBaseX, settings.SnapBaseY,
                              settings.SnapAngDeg)
                : SnapGrid(point, settings.SnapUnitX, settings.SnapUnitY,
                           settings.SnapBaseX, settings.SnapBaseY,
                           settings.SnapAngDeg);
        }

        // Mode None means no object snap was taken. The point may still have been moved by ortho,
        // polar, Otrack or grid.
        return (point, OsnapMode.None);
    }

    /// <summary>Các đường gióng Otrack của lần bắt vừa rồi (neo, hướng đơn vị) — để vẽ overlay.</summary>
    public IReadOnlyList<(Vec2 A, Vec2 B)> DuongGiongVuaBam { get; private set; } =
        Array.Empty<(Vec2, Vec2)>();

    /// <summary>Danh sách ứng viên trong ô ngắm, đã lọc trùng và sắp theo vòng Tab.</summary>
    public IReadOnlyList<UngVienBatDiem> UngVienTrongONgam => SapUngVien();

    /// <summary>Ứng viên đang được chọn: ứng viên Tab nếu đang xoay, ngược lại ứng viên mặc định.</summary>
    public UngVienBatDiem? UngVienDangChon => _tabDangXoay ? _tabChon : _macDinh;

    /// <summary>Các nét thẳng dùng cho Extension (nguồn: <see cref="ThuNetNhatExt"/>).</summary>
    public List<Guid> NetNhatExt { get; } = new();

    // Ứng viên thô của frame vừa bắt và bản đã sắp (cache) — Tab xoay trong danh sách đã sắp.
    private readonly List<UngVienBatDiem> _ungVienTho = new(8);
    private List<UngVienBatDiem>? _ungVienDaSap;
    private Vec2 _diemCuoi;
    private double _khauDoCuoi;
    private ProjectDocument? _docCuoi;
    private UngVienBatDiem? _macDinh;

    private bool _tabDangXoay;
    private UngVienBatDiem _tabChon;
    private Vec2 _tabNeo;

    /// <summary>
    /// Hạng của vật theo thứ tự trong bản vẽ — để thứ tự ứng viên ổn định giữa các frame.
    /// Tính lười, chỉ cho các vật nguồn của ứng viên; xoá khi dừng Tab.
    /// </summary>
    private Dictionary<Guid, int>? _hangVat;

    private List<UngVienBatDiem> SapUngVien()
    {
        // The cache lives until the next Snap call resets _ungVienDaSap. Candidates are
        // deduplicated by mode, both sources and a position within 1e-9, then redundant
        // intersections are pruned, then the list is sorted.
        if (_ungVienDaSap is not null) return _ungVienDaSap;
        var ds = new List<UngVienBatDiem>(_ungVienTho.Count);
        foreach (var u in _ungVienTho)
        {
            bool trung = false;
            foreach (var da in ds)
            {
                // Xet stores the two sources of an intersection in a fixed order, so the same pair
                // always compares equal here whichever entity was examined first.
                if (da.Kieu == u.Kieu && da.Nguon1 == u.Nguon1 && da.Nguon2 == u.Nguon2
                    && Vec2.Distance(da.Diem, u.Diem) < 1e-9)
                {
                    trung = true;
                    break;
                }
            }
            if (!trung) ds.Add(u);
        }
        BoGiaoThua(ds);
        return _ungVienDaSap = SapTheoVongDo(ds);
    }

    private int HangCua(Guid ma)
    {
        // Candidates with a single source have Nguon2 == Guid.Empty, and these get rank -1.
        if (ma == Guid.Empty) return -1;
        // The cache is filled lazily. A miss rescans ActiveEntities once and records ranks for all
        // current candidate sources, so later lookups in the same sort hit the cache.
        if (_hangVat is null || !_hangVat.ContainsKey(ma))
        {
            _hangVat ??= new();
            if (_docCuoi is not null)
            {
                // Chỉ ghi hạng cho các vật nguồn của ứng viên, không dựng bảng cho toàn bản vẽ.
                var canQuet = new HashSet<Guid>();
                foreach (var u in _ungVienTho)
                {
                    canQuet.Add(u.Nguon1);
                    if (u.Nguon2 != Guid.Empty) canQuet.Add(u.Nguon2);
                }
                // The rank is the position in ActiveEntities, counting every entity, not only the
                // scanned ones.
                int hang = 0;
                foreach (var e in _docCuoi.ActiveEntities)
                {
                    if (canQuet.Contains(e.Id)) _hangVat[e.Id] = hang;
                    hang++;
                }
            }
            // An id not found in the drawing is stored as -1, so it does not trigger another scan
            // on the next lookup.
            if (!_hangVat.ContainsKey(ma)) _hangVat[ma] = -1; // vật không có trong bản vẽ — hạng âm
        }
        return _hangVat[ma];
    }

    /// <summary>
    /// Khi 3+ vật giao tại cùng một điểm, các giao kép trùng tọa độ bị thừa: chỉ giữ đủ số giao
    /// để nối các vật lại với nhau (cây khung), bỏ các giao còn lại.
    /// Giao đơn (Nguon1==Nguon2) luôn giữ.
    /// </summary>
    private void BoGiaoThua(List<UngVienBatDiem> ds)
    {
        int nKep = 0;
        foreach (var u in ds)
            if (LaGiaoKep(u)) nKep++;
        // A group needs at least three coincident double intersections to contain a redundant one,
        // so fewer than three in total means nothing can be pruned.
        if (nKep < 3) return;

        var coGiao = new HashSet<int>();
        var phuKep = new bool[ds.Count];
        for (int i = 0; i < ds.Count; i++)
        {
            if (phuKep[i] || !LaGiaoKep(ds[i])) continue;
            var nhom = new List<int> { i };
            phuKep[i] = true;
            for (int j = i + 1; j < ds.Count; j++)
            {
                if (phuKep[j] || !LaGiaoKep(ds[j])) continue;
                // Grouping compares each candidate with the group's first member only, so points
                // drifting apart in a chain do not merge into one group.
                if (Vec2.Distance(ds[i].Diem, ds[j].Diem) >= 1e-6) continue; // khác tọa độ — khác nhóm
                nhom.Add(j);
                phuKep[j] = true;
            }
            // With three or more entities at one point, each pair yields an intersection. Only
            // (entities − 1) of them are needed to connect the entities; for example, three lines
            // meeting at a point give 3 intersections and keep 2.
            if (nhom.Count < 3) continue;

            var vat = new List<Guid>();
            foreach (int k in nhom)
            {
                if (!vat.Contains(ds[k].Nguon1)) vat.Add(ds[k].Nguon1);
                if (!vat.Contains(ds[k].Nguon2)) vat.Add(ds[k].Nguon2);
            }
            // Sắp vật theo hạng trong bản vẽ để kết quả xác định.
            vat.Sort((a, b) => HangCua(a).CompareTo(HangCua(b)));

            var cha = new int[vat.Count];
            for (int k = 0; k < cha.Length; k++) cha[k] = k;
            // Union-find root lookup with path halving.
            int Tim(int x)
            {
                while (cha[x] != x) x = cha[x] = cha[cha[x]];
                return x;
            }
            // Union-find: ưu tiên giao giữa các vật liền hạng; giao nối hai vật đã cùng nhóm là thừa.
            foreach (int k in nhom.OrderBy(k => Math.Abs(vat.IndexOf(ds[k].Nguon1) - vat.IndexOf(ds[k].Nguon2))))
            {
                int a = Tim(vat.IndexOf(ds[k].Nguon1)), b = Tim(vat.IndexOf(ds[k].Nguon2));
                // Both ends are already in one group, so this intersection adds no connection.
                if (a == b) coGiao.Add(k);
                else cha[a] = b;
            }
        }

        // Removing from the end keeps the indices stored in coGiao valid while the list shrinks.
        for (int i = ds.Count - 1; i >= 0; i--)
            if (coGiao.Contains(i)) ds.RemoveAt(i);
    }

    /// <summary>Giao kép: mode Int giữa hai vật khác nhau.</summary>
    internal static bool LaGiaoKep(in UngVienBatDiem u) => u.Kieu == OsnapMode.Int && u.Nguon1 != u.Nguon2;

    /// <summary>
    /// Hạng mode khi hai ứng viên cùng khoảng cách và cùng vật nguồn.
    /// </summary>
    private static int HangKieu(OsnapMode k) => k switch
    {
        OsnapMode.End => 1,
        OsnapMode.Mid => 2,
        OsnapMode.Nea => 0,
        _ => 3,
    };

    /// <summary>
    /// Thứ tự vòng Tab:
    ///   1. Khoảng cách (Xa) tăng dần.
    ///   2. Ứng viên đơn trước giao kép.
    ///   3. Giao kép: hạng vật lớn trước; ứng viên đơn: hạng vật nguồn lớn trước.
    ///   4. Hạng mode, rồi chỉ số gốc.
    /// </summary>
    private List<UngVienBatDiem> SapTheoVongDo(List<UngVienBatDiem> ds)
    {
        if (ds.Count < 2) return ds;

        // Sắp hoán vị chỉ số để có thể dùng chỉ số gốc làm tie-break cuối.
        var hoánVị = new int[ds.Count];
        for (int i = 0; i < hoánVị.Length; i++) hoánVị[i] = i;
        // Array.Sort is not stable, so the sort works on an index permutation and uses the
        // original index as the last tie-break. This keeps the Tab order the same from frame to
        // frame.
        Array.Sort(hoánVị, (x, y) =>
        {
            var a = ds[x]; var b = ds[y];
            // Distances are rounded to 6 decimals so values that differ only by floating-point
            // noise count as equal and fall through to the rank tie-breaks.
            int c = Math.Round(a.Xa, 6).CompareTo(Math.Round(b.Xa, 6));
            if (c != 0) return c;
            // Here a candidate counts as "double" whenever it has a second source, which is not
            // the same test as LaGiaoKep.
            bool aKep = a.Nguon2 != Guid.Empty, bKep = b.Nguon2 != Guid.Empty;
            if (aKep != bKep) return aKep ? 1 : -1;
            if (aKep)
            {
                int aa = Math.Max(HangCua(a.Nguon1), HangCua(a.Nguon2)), ai = Math.Min(HangCua(a.Nguon1), HangCua(a.Nguon2));
                int ba = Math.Max(HangCua(b.Nguon1), HangCua(b.Nguon2)), bi = Math.Min(HangCua(b.Nguon1), HangCua(b.Nguon2));
                // Higher ranks, meaning entities later in the drawing, come first: by the larger
                // rank of the pair, then by the smaller.
                c = ba.CompareTo(aa);
                if (c != 0) return c;
                c = bi.CompareTo(ai);
                if (c != 0) return c;
                return x.CompareTo(y);
            }
            c = HangCua(b.Nguon1).CompareTo(HangCua(a.Nguon1));
            if (c != 0) return c;
            c = HangKieu(a.Kieu).CompareTo(HangKieu(b.Kieu));
            if (c != 0) return c;
            return x.CompareTo(y);
        });
        var sapping = new List<UngVienBatDiem>(ds.Count);
        foreach (int v in hoánVị) sapping.Add(ds[v]);
        return sapping;
    }

    /// <summary>Chỉ số ứng viên cùng mode và cùng nguồn với mẫu, gần điểm mẫu nhất; -1 nếu không có.</summary>
    private static int TimChi(List<UngVienBatDiem> ds, in UngVienBatDiem mau)
    {
        // Candidates are matched by mode and sources rather than by exact point, because the point
        // of the same candidate (Nearest, for example) moves with the cursor between frames.
        int thay = -1;
        double nho = double.MaxValue;
        for (int i = 0; i < ds.Count; i++)
        {
            var u = ds[i];
            if (u.Kieu != mau.Kieu || u.Nguon1 != mau.Nguon1 || u.Nguon2 != mau.Nguon2) continue;
            double c = Vec2.Distance(u.Diem, mau.Diem);
            if (c >= nho) continue;
            nho = c; thay = i;
        }
        return thay;
    }

    /// <summary>Chuyển sang ứng viên kế tiếp trong vòng Tab. False khi có ít hơn 2 ứng viên.</summary>
    public bool YeuCauTab()
    {
        var ds = SapUngVien();
        if (ds.Count < 2) return false;

        // Lần đầu: bắt đầu từ ứng viên mặc định đang được bắt.
        int chi = _tabDangXoay ? TimChi(ds, in _tabChon) : -1;
        // First press, or the selected candidate is gone: a new cycle starts anchored at the last
        // snapped cursor position.
        if (chi < 0)
        {
            _tabNeo = _diemCuoi;
            _tabDangXoay = true;
            // If the default candidate is not in the list, chi stays -1 and the cycle starts at
            // index 0.
            chi = _macDinh is { } m ? TimChi(ds, in m) : -1;
        }
        // Wraps around: with 3 candidates and chi = 2, the next index is 0.
        _tabChon = ds[(chi + 1) % ds.Count];
        return true;
    }

    /// <summary>Dừng vòng Tab.</summary>
    public void XoaTab()
    {
        _tabDangXoay = false;
        _hangVat = null;
    }

    private (Vec2 Point, OsnapMode Mode) DoiTheoTab(Vec2 p, (Vec2 Point, OsnapMode Mode) macDinh)
    {
        // When no cycle is running, the rank cache is dropped so ranks are recomputed from the
        // document when the next cycle starts.
        if (!_tabDangXoay) { _hangVat = null; return macDinh; }
        // Chuột rời xa điểm neo Tab quá khẩu độ — dừng Tab.
        if (Vec2.Distance(p, _tabNeo) >= _khauDoCuoi) { XoaTab(); return macDinh; }

        var ds = SapUngVien();
        if (ds.Count < 2) { XoaTab(); return macDinh; }
        int chi = TimChi(ds, in _tabChon);
        if (chi < 0) { XoaTab(); return macDinh; }

        // The selection is replaced by this frame's matching candidate, so its point follows the
        // current geometry.
        _tabChon = ds[chi];
        return (_tabChon.Diem, _tabChon.Kieu);
    }

    /// <summary>
    /// Thêm điểm vừa bắt làm neo Otrack (chỉ điểm hình học thật, không trùng, tối đa <paramref name="toiDa"/>).
    /// </summary>
    public static bool ThuDiemNeoOtrack(List<Vec2> neo, Vec2 diem, OsnapMode kieu, int toiDa = 4)
    {
        // Only modes with a fixed geometric point become anchors. Perpendicular, tangent, nearest,
        // extension and parallel depend on the cursor and are rejected.
        if (!LaDiemHinhHocThat(kieu)) return false;
        for (int i = 0; i < neo.Count; i++)
            if (Vec2.Distance(neo[i], diem) < 1e-6) return false; // đã có
        neo.Add(diem);
        while (neo.Count > Math.Max(1, toiDa)) neo.RemoveAt(0);
        return true;
    }

    /// <summary>
    /// Khi bắt Endpoint, ghi lại các đoạn thẳng có đầu mút tại điểm đó — dùng cho Extension.
    /// </summary>
    public static bool ThuNetNhatExt(List<Guid> ds, ProjectDocument doc, Vec2 diem, OsnapMode kieu, int toiDa = 4)
    {
        if (kieu != OsnapMode.End) return false;
        bool coThem = false;
        // Only CadLine entities with an endpoint within 1e-6 of the snapped point are recorded.
        // Duplicates are skipped and the newest toiDa ids are kept.
        foreach (var e in doc.GetSpatialIndex().QueryNear(diem, 1e-6))
        {
            if (e is not CadLine line) continue;
            if (Vec2.Distance(line.Start, diem) >= 1e-6 && Vec2.Distance(line.End, diem) >= 1e-6) continue;
            if (ds.Contains(line.Id)) continue;
            ds.Add(line.Id);
            coThem = true;
        }
        while (ds.Count > Math.Max(1, toiDa)) ds.RemoveAt(0);
        // True only when a new id was added, even if older ids were trimmed.
        return coThem;
    }

    /// <summary>
    /// Otrack: chiếu điểm lên đường gióng gần nhất từ các neo; nếu có hai đường gióng
    /// không song song cùng trong khẩu độ thì lấy giao điểm của chúng.
    /// </summary>
    public static Vec2? ApplyOtrack(Vec2 p, Vec2? rubberFrom,
        IReadOnlyList<Vec2>? anchors, double aperture,
        IReadOnlyList<double>? polarAnglesDeg = null)
        => ApplyOtrack(p, rubberFrom, anchors, aperture, polarAnglesDeg, null);

    private static Vec2? ApplyOtrack(Vec2 p, Vec2? rubberFrom,
        IReadOnlyList<Vec2>? anchors, double aperture,
        IReadOnlyList<double>? polarAnglesDeg,
        List<(Vec2 A, Vec2 B)>? duongDaDung)
    {
        // The aperture is floored at 1e-6, so a zero aperture still tracks a cursor lying exactly
        // on an alignment line.
        double W = Math.Max(aperture, 1e-6);
        // The rubber-band origin, when present, counts as anchor 0 (see NeoThu).
        int tong = (rubberFrom.HasValue ? 1 : 0) + (anchors?.Count ?? 0);
        if (tong == 0) return null;

        // Hướng gióng: các góc Polar nếu có, ngược lại ngang + dọc.
        bool coPolar = polarAnglesDeg is { Count: > 0 };
        int nW = coPolar ? polarAnglesDeg!.Count : 2;
        (Vec2 K, Vec2 U, double L)? besta = null;
        for (int i = 0; i < tong; i++)
        {
            Vec2 A = NeoThu(i, rubberFrom, anchors);
            for (int h = 0; h < nW; h++)
            {
                Vec2 U = HuongThu(h, coPolar, polarAnglesDeg);
                double lech = LechKhoiDuong(p, A, U);
                // An alignment line farther than the aperture from the cursor is ignored. The
                // closest remaining one becomes the primary line.
                if (lech > W) continue;
                if (besta is null || lech < besta.Value.L) besta = (A, U, lech);
            }
        }
        if (besta is null) return null;

        // Bước 2 — tìm đường gióng thứ hai không song song với đường đầu.
        (Vec2 K, Vec2 U, double L)? best2 = null;
        for (int i = 0; i < tong; i++)
        {
            Vec2 A = NeoThu(i, rubberFrom, anchors);
            for (int h = 0; h < nW; h++)
            {
                Vec2 U = HuongThu(h, coPolar, polarAnglesDeg);
                // U vectors are unit length, so the cross product is the sine of the angle between
                // them. Values below 1e-6 mean the same direction.
                if (Math.Abs(Vec2.Cross(U, besta.Value.U)) < 1e-6) continue; // cùng phương
                double lech = LechKhoiDuong(p, A, U);
                if (lech > W) continue;
                if (best2 is null || lech < best2.Value.L) best2 = (A, U, lech);
            }
        }

        if (best2 is { } n2)
        {
            if (TryIntersectInfinite(besta.Value.K, besta.Value.K + besta.Value.U,
                                     n2.K, n2.K + n2.U, out var ipKep)
                && Vec2.Distance(ipKep, p) <= W * 1.5)
            {
                duongDaDung?.Add((besta.Value.K, besta.Value.U));
                duongDaDung?.Add((n2.K, n2.U));
                return ipKep;
            }
        }

        // Chỉ một đường gióng — chiếu vuông góc lên nó.
        duongDaDung?.Add((besta.Value.K, besta.Value.U));
        // U is unit length, so t is the signed distance along the line and the result is the
        // perpendicular foot.
        double t = Vec2.Dot(p - besta.Value.K, besta.Value.U);
        return besta.Value.K + besta.Value.U * t;
    }

    /// <summary>
    /// Cộng gốc góc cực vào mọi góc trong danh sách.
    /// </summary>
    private static IReadOnlyList<double> DichGoc(IReadOnlyList<double> goc, double baseDeg)
    {
        // A zero or non-finite base returns the caller's list itself; otherwise a new shifted
        // array is built and the input is not modified.
        if (!double.IsFinite(baseDeg) || baseDeg == 0.0) return goc;
        var lech = new double[goc.Count];
        for (int i = 0; i < lech.Length; i++)
            lech[i] = goc[i] + baseDeg;
        return lech;
    }

    private static Vec2 NeoThu(int i, Vec2? rubberFrom, IReadOnlyList<Vec2>? anchors)
    {
        // With a rubber-band origin, anchors are shifted by one index. The caller's count tong
        // keeps i in range.
        if (rubberFrom is { } f) { if (i == 0) return f; i--; }
        return anchors![i];
    }

    /// <summary>Hướng gióng thứ h — theo góc Polar hoặc ngang/dọc.</summary>
    private static Vec2 HuongThu(int h, bool coPolar, IReadOnlyList<double>? polarAnglesDeg)
    {
        // Without polar angles, index 0 is horizontal and 1 is vertical.
        if (!coPolar) return h == 0 ? new Vec2(1, 0) : new Vec2(0, 1);
        var r = polarAnglesDeg![h] * Math.PI / 180.0;
        return new Vec2(Math.Cos(r), Math.Sin(r));
    }

    /// <summary>
    /// Khoảng cách từ p tới đường <c>a + t·u</c> (u đơn vị).
    /// </summary>
    private static double LechKhoiDuong(Vec2 p, Vec2 a, Vec2 u)
        => Math.Abs(Vec2.Cross(u, p - a));

    /// <summary>
    /// Polar không giới hạn khẩu độ.
    /// </summary>
    /// <param name="polarDist">
    /// Bước độ dài Polar; &gt; 0 thì độ dài được làm tròn theo bội số của bước này. 0 = không làm tròn.
    /// </param>
    public static Vec2 ApplyPolar(Vec2 from, Vec2 to, double incrementDeg = 90.0, double polarDist = 0.0,
        IReadOnlyList<double>? extraAnglesDeg = null)
        => TryApplyPolar(from, to, incrementDeg, double.MaxValue, polarDist, extraAnglesDeg).Point;

    /// <summary>
    /// Bắt theo góc Polar gần nhất (bội số increment hoặc góc phụ), tính từ gốc <paramref name="baseDeg"/>.
    /// </summary>
    /// <param name="apertureMm">
    /// Nếu điểm lệch khỏi tia Polar quá khoảng này thì không bắt (Snapped = false).
    /// </param>
    public static (Vec2 Point, bool Snapped) TryApplyPolar(Vec2 from, Vec2 to, double incrementDeg, double apertureMm, double polarDist = 0.0,
        IReadOnlyList<double>? extraAnglesDeg = null, double baseDeg = 0.0)
    {
        var d = to - from;
        // With the cursor on the origin there is no direction, so the point is returned unsnapped.
        if (d.Length < 1e-9) return (to, false);
        // A non-finite base is treated as 0 so it does not make every result NaN.
        if (!double.IsFinite(baseDeg)) baseDeg = 0.0;
        // The angle is measured from baseDeg, so increments and extra angles are relative to the
        // base. Example: base 0°, increment 15°, cursor at 37°: 37/15 = 2.47 rounds to 2, giving
        // 30°.
        double goc = Math.Atan2(d.Y, d.X) * 180.0 / Math.PI - baseDeg;
        double a = Math.Round(goc / incrementDeg) * incrementDeg;
        // Góc phụ thắng nếu gần hơn bội số increment.
        if (extraAnglesDeg is { Count: > 0 })
        {
            double bestLech = LechGoc(goc, a);
            foreach (var ea in extraAnglesDeg)
            {
                double l = LechGoc(goc, ea);
                // An extra angle replaces the increment multiple only when it is strictly closer.
                // LechGoc wraps around, so 350° against 10° counts as 20°.
                if (l < bestLech) { bestLech = l; a = ea; }
            }
        }
        double r = (a + baseDeg) * Math.PI / 180.0;
        var u = new Vec2(Math.Cos(r), Math.Sin(r));
        // u is unit length, so the cross product is the cursor's perpendicular distance from the
        // polar ray.
        if (Math.Abs(Vec2.Cross(u, d)) > apertureMm) return (to, false);
        double t = d.Length;
        // The length snaps to a multiple of polarDist, but never below one step. With step 5, a
        // length of 12.4 gives 10 and a length of 1 gives 5.
        if (polarDist > 1e-9) t = Math.Max(polarDist, Math.Round(t / polarDist) * polarDist);
        return (from + u * t, true);
    }

    /// <summary>
    /// Shoelace centroid of the closed polygon; areaX2 is twice the signed area, and its sign
    /// cancels, so either winding works. Example: square (0,0),(2,0),(2,2),(0,2) gives areaX2 8, cx
    /// = cy = 24, and a center of 24/24 = (1,1).
    /// </summary>
    public static bool TryGeometricCenter(IReadOnlyList<Vec2> dinh, out Vec2 center)
    {
        center = default;
        if (dinh.Count < 3) return false;
        double areaX2 = 0.0;
        double cx = 0.0;
        double cy = 0.0;
        for (int i = 0; i < dinh.Count; i++)
        {
            var p0 = dinh[i];
            var p1 = dinh[(i + 1) % dinh.Count];
            double cross = p0.X * p1.Y - p1.X * p0.Y;
            areaX2 += cross;
            cx += (p0.X + p1.X) * cross;
            cy += (p0.Y + p1.Y) * cross;
        }
        // Fewer than 3 vertices or a near-zero area (collinear points) gives no center.
        if (Math.Abs(areaX2) < 1e-9) return false; // diện tích 0
        center = new Vec2(cx / (3.0 * areaX2), cy / (3.0 * areaX2));
        return true;
    }

    private static double LechGoc(double a, double b)
    {
        // The result is the smallest angle between a and b in degrees, in 0..180.
        double d = Math.Abs(a - b) % 360.0;
        return d > 180.0 ? 360.0 - d : d;
    }

    /// <summary>
    /// Ortho constraint: project `to` point onto horizontal or vertical line from `from`.
    /// </summary>
    public static Vec2 ApplyOrtho(Vec2 from, Vec2 to)
    {
        var d = to - from;
        // When |dx| equals |dy|, the point goes horizontal.
        if (Math.Abs(d.X) >= Math.Abs(d.Y))
            return new Vec2(to.X, from.Y);
        return new Vec2(from.X, to.Y);
    }

    /// <summary>
    /// Grid snap — round to nearest unit spacing.
    /// </summary>
    public static Vec2 SnapGrid(Vec2 p, double spacing) => SnapGrid(p, spacing, spacing, 0, 0, 0);

    /// <summary>
    /// Grid snap có bước X/Y riêng, điểm gốc và góc xoay lưới.
    /// </summary>
    public static Vec2 SnapGrid(Vec2 p, double unitX, double unitY,
                                double baseX, double baseY, double angleDeg)
    {
        // A non-positive spacing leaves the point unsnapped.
        if (unitX <= 0 || unitY <= 0) return p;
        double rad = angleDeg * Math.PI / 180.0;
        double ca = Math.Cos(rad), sa = Math.Sin(rad);
        // The point is rotated into the grid's frame around the base, rounded per axis, then
        // rotated back. Example: angle 0, unit 10, base (0,0): (14,26) becomes (10,30).
        double dx = p.X - baseX, dy = p.Y - baseY;
        double lx = dx * ca + dy * sa;    // world → frame local
        double ly = -dx * sa + dy * ca;
        lx = Math.Round(lx / unitX) * unitX;
        ly = Math.Round(ly / unitY) * unitY;
        return new Vec2(baseX + lx * ca - ly * sa,
                        baseY + lx * sa + ly * ca);
    }

    // ============================================================
    // ISO GRID — khác SnapGrid ở chỗ trục local là XIÊN (60° so với nhau),
    // không vuông góc.
    // ============================================================

    /// <summary>Góc (độ) của 2 trục iso theo mặt phẳng iso.</summary>
    public static (double A, double B) IsoAxesDeg(int isoPlane) => isoPlane switch
    {
        1 => (30.0, 150.0),        // Right
        2 => (30.0, 90.0),         // Top
        _ => (90.0, 150.0),        // Left (default)
    };

    /// <summary>
    /// Bắt lưới iso: đổi điểm sang hệ trục xiên 60°, thử 4 nút lưới quanh nó và lấy nút gần nhất.
    /// </summary>
    public static Vec2 SnapGridIso(Vec2 p, double step, double baseX, double baseY, double angleDeg)
    {
        if (step <= 0) return p;
        double rad = angleDeg * Math.PI / 180.0;
        double ca = Math.Cos(rad), sa = Math.Sin(rad);
        double dx = p.X - baseX, dy = p.Y - baseY;
        double fx = dx * ca + dy * sa;        // world → frame vuông local
        double fy = -dx * sa + dy * ca;

        // Toạ độ theo basis iso: (sin60, cos60) và (0, 1).
        double a = (fx * 1.0          - fy * 0.0) / 0.8660254037844386; // det = 1·sin60 - 0·cos60
        a /= step;  // units iso
        double b = (0.8660254037844386 * fy - 0.5 * fx) / 0.8660254037844386;
        b /= step;

        // Floor gives the lower corner of the rhombus cell holding the point, and the four corners
        // of that cell are compared.
        double ai = Math.Floor(a), bi = Math.Floor(b);
        // So 4 nút lưới quanh điểm, giữ nút gần nhất
        double best = double.MaxValue;
        double bestLx = 0, bestLy = 0;
        for (int da = 0; da <= 1; da++)
        for (int db = 0; db <= 1; db++)
        {
            double cx = (ai + da) * step;
            double cy = (bi + db) * step;
            double lattX = cx * 0.8660254037844386 + cy * 0.0;
            double lattY = cx * 0.5                + cy * 1.0;
            // Squared distances are enough for comparison, so no square root is taken.
            double d2 = (lattX - fx) * (lattX - fx) + (lattY - fy) * (lattY - fy);
            if (d2 < best) { best = d2; bestLx = lattX; bestLy = lattY; }
        }
        // quay về frame world
        return new Vec2(baseX + bestLx * ca - bestLy * sa,
                        baseY + bestLx * sa + bestLy * ca);
    }

    /// <summary>
    /// Ortho trong chế độ iso: chiếu lên hai trục iso của mặt phẳng hiện hành, lấy điểm gần hơn.
    /// </summary>
    public static Vec2 ApplyOrthoIso(Vec2 from, Vec2 to, int isoPlane)
    {
        var (degA, degB) = IsoAxesDeg(isoPlane);
        var d = to - from;
        // With the cursor on the origin there is no direction, so the cursor is returned.
        if (d.Length < 1e-9) return to;
        var mainA = ClosestOnRay(from, d, degA);
        var mainB = ClosestOnRay(from, d, degB);
        return Vec2.Distance(to, mainA) <= Vec2.Distance(to, mainB) ? mainA : mainB;
    }

    private static Vec2 ClosestOnRay(Vec2 from, Vec2 d, double gocDo)
    {
        double r = gocDo * Math.PI / 180.0;
        var ax = new Vec2(Math.Cos(r), Math.Sin(r));
        // t may be negative, so both directions of each iso axis are reachable.
        double t = d.X * ax.X + d.Y * ax.Y;
        return from + ax * t;
    }

    // ------------------------------------------------------------------
    // OSNAP
    // ------------------------------------------------------------------

    /// <summary>
    /// Phân loại một điểm đặc trưng của vật theo mode Osnap.
    /// </summary>
    internal static OsnapMode ClassifyGenericPoint(Entity ent, Vec2 point)
    {
        // The entity's own classification wins. The type tests below run in order, and the first
        // match decides.
        if (ent.KieuDiemBat(point) is { } kieu) return kieu;
        if (ent is CadXline xl)
            return Gan(xl.Point, point) ? OsnapMode.Mid : OsnapMode.None;
        if (ent is CadRay ray)
            return Gan(ray.Point, point) ? OsnapMode.End : OsnapMode.None;
        if (ent is CadSpline sp)
            return !sp.IsClosed && sp.ControlPoints.Count > 0
                   && (Gan(sp.ControlPoints[0], point) || Gan(sp.ControlPoints[^1], point))
                ? OsnapMode.End : OsnapMode.None;
        if (ent is CadXref)
            return OsnapMode.None;
        if (ent is CadLine line)
            return Gan(line.Start, point) || Gan(line.End, point) ? OsnapMode.End : OsnapMode.Mid;
        if (ent is CadArc arc)
            return Gan(arc.Start, point) || Gan(arc.End, point) ? OsnapMode.End
                 : Gan(arc.Mid, point) ? OsnapMode.Mid : OsnapMode.Cen;
        if (ent is CadPolyline pl)
            return CoDinhTrung(pl.Vertices, point) ? OsnapMode.End : OsnapMode.Mid;
        if (ent is CadCircle circle)
            return Gan(circle.Center, point) ? OsnapMode.Cen : OsnapMode.Quad;
        if (ent is CadEllipse el)
            return Gan(el.Center, point) ? OsnapMode.Cen
                 : el.IsFull ? OsnapMode.Quad
                 : Gan(el.StartPoint, point) || Gan(el.EndPoint, point) ? OsnapMode.End
                 : Gan(el.DiemGiuaCung(), point) ? OsnapMode.Mid : OsnapMode.Quad;
        // Any other entity type counts as Endpoint.
        return OsnapMode.End;
    }

    /// <summary>
    /// 1e-6 is the shared tolerance for "same point" in classification.
    /// </summary>
    private static bool Gan(Vec2 a, Vec2 b) => Vec2.Distance(a, b) < 1e-6;

    private static bool CoDinhTrung(IReadOnlyList<Vec2> dinh, Vec2 point)
    {
        for (int i = 0; i < dinh.Count; i++)
            if (Gan(dinh[i], point)) return true;
        return false;
    }

    private static Layer? TimLop(ProjectDocument doc, Guid layerId)
    {
        var lop = doc.Layers;
        for (int i = 0; i < lop.Count; i++)
            if (lop[i].Id == layerId) return lop[i];
        return null;
    }

    /// <summary>Bậc ưu tiên của mode: 0 = điểm hình học, 1 = Extension/Parallel, 2 = Nearest.</summary>
    private static int OsnapPriority(OsnapMode mode) => mode switch
    {
        OsnapMode.End or OsnapMode.Mid or OsnapMode.Cen or OsnapMode.Int or OsnapMode.Per
            or OsnapMode.Quad or OsnapMode.Tan or OsnapMode.Node or OsnapMode.AppInt
            or OsnapMode.Ins or OsnapMode.GeoCen => 0,
        OsnapMode.Ext or OsnapMode.Par => 1,
        OsnapMode.Nea => 2,
        _ => 1,
    };

    /// <summary>Mode cho ra điểm hình học cố định (dùng làm neo Otrack).</summary>
    private static bool LaDiemHinhHocThat(OsnapMode mode) => mode switch
    {
        OsnapMode.End or OsnapMode.Mid or OsnapMode.Cen or OsnapMode.Int or OsnapMode.Quad
            or OsnapMode.Node or OsnapMode.AppInt or OsnapMode.Ins or OsnapMode.GeoCen => true,
        _ => false,
    };

    private static double DistanceToSegment(Vec2 p, Vec2 a, Vec2 b)
        => Vec2.Distance(p, ClosestOnSegment(p, a, b));

    private static double LechKhoiDuongVoHan(Vec2 p, Vec2 a, Vec2 b)
    {
        var v = b - a;
        double len = v.Length;
        if (len < 1e-12) return Vec2.Distance(p, a);
        return Math.Abs(Vec2.Cross(v, p - a)) / len;
    }

    /// <summary>p nằm trong khoảng <paramref name="tol"/> quanh đường thẳng vô hạn qua a, b.</summary>
    private static bool GanDuongVoHan(Vec2 p, Vec2 a, Vec2 b, double tol)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        // A degenerate segment is treated as a point: p must lie within tol of a.
        if (l2 < 1e-24)
        {
            var w = p - a;
            return w.X * w.X + w.Y * w.Y < tol * tol;
        }
        double cross = Vec2.Cross(v, p - a);
        // Squared form of |cross|/|v| < tol, which avoids a square root.
        return cross * cross < tol * tol * l2;
    }

    /// <summary>Hướng <paramref name="day"/> gần song song với đoạn a–b trong khẩu độ.</summary>
    private static bool CoTheSongSong(Vec2 day, Vec2 a, Vec2 b, double khauDo)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        if (l2 < 1e-18) return false;
        // day is not normalised, so cross/|v| is the cursor offset's component across a–b. That is
        // the same distance ParallelPoint tests against the aperture, and the 0.1% slack keeps
        // boundary cases for ParallelPoint to decide.
        double cross = Vec2.Cross(day, v);
        double k = khauDo * 1.001;
        return cross * cross <= k * k * l2;
    }

    /// <summary>
    /// Lõi Osnap: xét các vật quanh con trỏ, rồi giao giữa các đoạn trong ô ngắm,
    /// Apparent Intersection / Extension và Parallel trên toàn bản vẽ.
    /// </summary>
    private static (Vec2 Point, OsnapMode Mode)? FindOsnapCore(
        Vec2 p, ProjectDocument doc, DraftingSettings settings, Vec2? from, double tol,
        VatDangKeo? vatDangKeo, List<Guid> netNhatExt, List<UngVienBatDiem> thuUngVien,
        out UngVienBatDiem? macDinh)
    {
        Guid? maDangKeo = vatDangKeo is { } vk ? vk.DangKeo.Id : null;
        var modes = settings.EffectiveOsnapModes;
        var ghi = new SoGhiBatDiem(p, tol, modes) { UngVien = thuUngVien };
        var khoaKhungNhin = ViewportLayerOverrides.ActiveViewportKey(settings, doc);
        var bien = ViewportClipOverrides.ResolveBoundary(doc, khoaKhungNhin);
        Vec2 catMin = default, catMax = default;
        bool coCat = bien != null && ViewportClipOverrides.TryGetAabb(bien, out catMin, out catMax);
        bool batHatch = settings.OsnaphatchEnabled != 0;

        bool coLopAn = false;
        for (int i = 0; i < doc.Layers.Count; i++)
        {
            var lop = doc.Layers[i];
            if (!lop.IsVisible || ViewportLayerOverrides.IsFrozenForDisplay(doc, khoaKhungNhin, lop.Name))
            {
                coLopAn = true;
                break;
            }
        }

        // The layer lookup is skipped entirely when no layer is hidden or frozen. An id with no
        // matching layer counts as visible.
        bool LopAn(Guid maLop)
        {
            if (!coLopAn) return false;
            var lop = TimLop(doc, maLop);
            return lop != null && !lop.IsVisible
                || lop != null && ViewportLayerOverrides.IsFrozenForDisplay(doc, khoaKhungNhin, lop.Name);
        }

        // Vật đang kéo được xét theo trạng thái trước khi kéo.
        Entity ThayVatDangKeo(Entity e)
            => maDangKeo is { } ma && e.Id == ma ? vatDangKeo!.Value.TruocKhiKeo : e;

        // The entity being dragged is replaced by its pre-drag state, so it does not snap to its
        // own moving copy.
        IEnumerable<Entity> ganConTro = doc.GetSpatialIndex().QueryNear(p, tol);
        if (vatDangKeo is { } dk)
            ganConTro = ganConTro.Where(e => e.Id != dk.DangKeo.Id).Append(dk.TruocKhiKeo);

        foreach (var vat in ganConTro)
        {
            if (vat.IsHidden) continue;
            if (!batHatch && vat is CadHatch) continue;
            if (LopAn(vat.LayerId)) continue;
            // The viewport clip rectangle applies only to this near-cursor pass; the full-document
            // passes below do not test it.
            if (coCat && !vat.IntersectsRect(catMin, catMax)) continue;
            ghi.Nguon = vat.Id;
            XetVat(vat, doc, from, ghi, PhepDongDang.DongNhat, 0, batHatch);
        }

        // Giao giữa các đoạn đã đi qua ô ngắm.
        if ((modes & OsnapMode.Int) != 0 && ghi.DoanQuaONgam is { } doanQua)
        {
            for (int i = 0; i < doanQua.Count; i++)
            for (int j = i + 1; j < doanQua.Count; j++)
            {
                if (!TryIntersect(doanQua[i].A, doanQua[i].B, doanQua[j].A, doanQua[j].B, out var giao)) continue;
                ghi.Nguon = doanQua[i].Nguon;
                ghi.Xet(giao, OsnapMode.Int, doanQua[j].Nguon);
            }
        }

        List<(Vec2 A, Vec2 B, Guid Nguon)>? netAppInt = null;
        // Extension needs a rubber-band origin and at least one line recorded by ThuNetNhatExt.
        bool xetExt = (modes & OsnapMode.Ext) != 0 && from.HasValue && netNhatExt.Count > 0;
        bool xetPar = (modes & OsnapMode.Par) != 0 && from.HasValue;

        if ((modes & OsnapMode.AppInt) != 0 || xetExt)
        {
            bool xetAppInt = (modes & OsnapMode.AppInt) != 0;
            IEnumerable<Entity> tatCa = vatDangKeo.HasValue
                ? doc.ActiveEntities.Select(e => ThayVatDangKeo(e))
                : doc.ActiveEntities;
            foreach (var vat in tatCa)
            {
                if (vat.IsHidden || LopAn(vat.LayerId)) continue;
                ghi.Nguon = vat.Id;
                bool keoDai = xetExt && netNhatExt.Contains(vat.Id);
                if (vat is CadLine line)
                {
                    if (keoDai) XetKeoDaiNetNhat(ghi, from!.Value, line.Start, line.End);
                    // AppInt collects, from the whole document, lines whose infinite extension
                    // passes within tol of the cursor. They are paired below.
                    if (xetAppInt && GanDuongVoHan(p, line.Start, line.End, tol))
                        (netAppInt ??= new()).Add((line.Start, line.End, vat.Id));
                }
                else if (vat is CadPolyline pl)
                {
                    var dinh = pl.Vertices;
                    // A closed polyline adds the closing segment only when it has more than 2
                    // vertices.
                    int soDoan = dinh.Count - 1 + (pl.IsClosed && dinh.Count > 2 ? 1 : 0);
                    for (int i = 0; i < soDoan; i++)
                    {
                        var dau = dinh[i];
                        var cuoi = dinh[(i + 1) % dinh.Count];
                        double bulge = pl.BulgeAt(i);
                        // Bulged polyline segments take part only in extension, as arcs; they
                        // never take part in AppInt.
                        if (!BulgeArc.IsStraight(bulge))
                        {
                            if (keoDai && BulgeArc.TryResolve(dau, cuoi, bulge, out var tam, out var r, out var goc0, out var quet))
                                XetKeoDaiCung(ghi, tam, r, goc0, quet);
                        }
                        else
                        {
                            if (keoDai) XetKeoDaiNetNhat(ghi, from!.Value, dau, cuoi);
                            if (xetAppInt && GanDuongVoHan(p, dau, cuoi, tol))
                                (netAppInt ??= new()).Add((dau, cuoi, vat.Id));
                        }
                    }
                }
                else if (vat is CadArc arc)
                {
                    if (keoDai && arc.TryGetSweep(out var tamCung, out var rCung, out var goc0Cung, out var quetCung))
                        XetKeoDaiCung(ghi, tamCung, rCung, goc0Cung, quetCung);
                }
            }
        }

        if (netAppInt != null)
        {
            for (int i = 0; i < netAppInt.Count; i++)
            for (int j = i + 1; j < netAppInt.Count; j++)
            {
                if (!TryApparentIntersect(netAppInt[i].A, netAppInt[i].B, netAppInt[j].A, netAppInt[j].B, out var giao)) continue;
                ghi.Nguon = netAppInt[i].Nguon;
                ghi.Xet(giao, OsnapMode.AppInt, netAppInt[j].Nguon);
            }
        }

        if (xetPar)
        {
            var huong = p - from!.Value;
            IEnumerable<Entity> tatCa = vatDangKeo.HasValue
                ? doc.ActiveEntities.Select(e => ThayVatDangKeo(e))
                : doc.ActiveEntities;
            foreach (var vat in tatCa)
            {
                if (vat.IsHidden) continue;
                ghi.Nguon = vat.Id;
                if (vat is CadLine line)
                {
                    if (CoTheSongSong(huong, line.Start, line.End, tol)
                        && ParallelPoint(from.Value, p, line.Start, line.End, tol) is { } ss)
                        ghi.Xet(ss, OsnapMode.Par);
                }
                else if (vat is CadPolyline pl)
                {
                    // Only consecutive vertex pairs are tested here.
                    for (int i = 0; i < pl.Vertices.Count - 1; i++)
                    {
                        if (CoTheSongSong(huong, pl.Vertices[i], pl.Vertices[i + 1], tol)
                            && ParallelPoint(from.Value, p, pl.Vertices[i], pl.Vertices[i + 1], tol) is { } ssPl)
                            ghi.Xet(ssPl, OsnapMode.Par);
                    }
                }
            }
        }

        // A candidate inside the box wins; otherwise the fallback, which may lie outside the box
        // (perpendicular, center), is used.
        if (ghi.Best is { } best)
        {
            macDinh = ghi.BestUV;
            return (best, ghi.BestMode);
        }
        if (ghi.DuPhong is { } duPhong)
        {
            macDinh = ghi.DuPhongUV;
            return (duPhong, ghi.DuPhongMode);
        }
        macDinh = null;
        return null;
    }

    /// <summary>Độ sâu lồng khối tối đa khi bắt điểm vào hình bên trong khối chèn.</summary>
    private const int SauKhoiToiDa = 8;

    /// <summary>
    /// Xét một vật cho lần bắt điểm: nét thẳng (Nearest, Intersection, Perpendicular), cung/tròn/ellipse
    /// (Nearest, Center, Quadrant, Perpendicular, Tangent), điểm đặc trưng theo <see cref="ClassifyGenericPoint"/>,
    /// tâm hình học của đa tuyến kín; khối chèn thì xét đệ quy hình trong khối qua <paramref name="bd"/>.
    /// Toạ độ của vật ở hệ của vật; <paramref name="bd"/> đưa ra thế giới.
    /// </summary>
    private static void XetVat(Entity vat, ProjectDocument doc, Vec2? from, SoGhiBatDiem ghi, PhepDongDang bd, int sau, bool batHatch)
    {
        if (vat is CadHatch && !batHatch) return;
        var modes = ghi.Modes;
        bool laGoc = bd.LaDongNhat;
        Vec2 Ra(Vec2 p) => laGoc ? p : bd.Ra(p);
        Vec2 pVat = laGoc ? ghi.P : bd.Vao(ghi.P);
        Vec2? tuVat = from is { } f ? (laGoc ? f : bd.Vao(f)) : null;
        Span<Vec2> goc = stackalloc Vec2[4];
        ghi.GocOTrongHeVat(goc, bd, laGoc);

        // Điểm (Node) và điểm chèn của chữ, khối chèn (Insertion) có kiểu bắt riêng.
        switch (vat)
        {
            case CadPoint nut:
                if ((modes & OsnapMode.Node) != 0) ghi.Xet(Ra(nut.Position), OsnapMode.Node);
                return;
            case CadText chu:
                if ((modes & OsnapMode.Ins) != 0) ghi.Xet(Ra(chu.Position), OsnapMode.Ins);
                return;
            case CadBlockReference chenGoc when (modes & OsnapMode.Ins) != 0:
                ghi.Xet(Ra(chenGoc.Insertion), OsnapMode.Ins);
                break;
        }

        // Điểm đặc trưng (End, Mid, Cen, Quad …) nằm trong ô ngắm.
        if (vat is not CadBlockReference)
        foreach (var diem in vat.GetSnapPoints())
        {
            var kieu = ClassifyGenericPoint(vat, diem);
            if (kieu != OsnapMode.None && (modes & kieu) != 0 && kieu != OsnapMode.Cen) ghi.Xet(Ra(diem), kieu);
        }

        switch (vat)
        {
            case CadLine l:
                XetGapKhuc(ghi, [l.Start, l.End], false, bd, laGoc, from);
                break;
            case CadXline xl:
            {
                var net = ghi.NetTam();
                net.Add(NetBatDiem.DuongVoHan(Ra(xl.Point), Ra(xl.Point + xl.Direction) - Ra(xl.Point)));
                XetCacNetThang(ghi, net, from, doanKeoDai: true);
                break;
            }
            case CadRay ray:
            {
                var net = ghi.NetTam();
                net.Add(NetBatDiem.Tia(Ra(ray.Point), Ra(ray.Point + ray.Direction) - Ra(ray.Point)));
                XetCacNetThang(ghi, net, from, doanKeoDai: true);
                break;
            }
            case CadPolyline pl:
            {
                var dinh = pl.Vertices;
                int soDoan = dinh.Count - 1 + (pl.IsClosed && dinh.Count > 2 ? 1 : 0);
                var net = ghi.NetTam();
                bool cham = false;
                for (int i = 0; i < soDoan; i++)
                {
                    Vec2 dau = dinh[i], cuoi = dinh[(i + 1) % dinh.Count];
                    if (BulgeArc.IsStraight(pl.BulgeAt(i))) { net.Add(NetBatDiem.Doan(Ra(dau), Ra(cuoi))); continue; }
                    if (BulgeArc.TryResolve(dau, cuoi, pl.BulgeAt(i), out var tam, out var r, out var g0, out var quet))
                        cham |= XetCung(ghi, goc, pVat, tuVat, tam, r, null, g0, quet, dau, cuoi, Ra);
                }
                cham |= XetCacNetThang(ghi, net, from, doanKeoDai: false);
                if (cham && pl.IsClosed && (modes & OsnapMode.GeoCen) != 0 && TryGeometricCenter(dinh, out var tamHinh))
                    ghi.XetTamQuaVat(Ra(tamHinh), OsnapMode.GeoCen);
                break;
            }
            case CadCircle c:
                XetCung(ghi, goc, pVat, tuVat, c.Center, c.Radius, null, 0, 2 * Math.PI, default, default, Ra);
                break;
            case CadArc a when a.TryGetSweep(out var tamCung, out var rCung, out var g0Cung, out var quetCung):
                XetCung(ghi, goc, pVat, tuVat, tamCung, rCung, a, g0Cung, quetCung, a.Start, a.End, Ra);
                break;
            case CadEllipse e:
            {
                var ganNhat = GanNhatTrenEllipse(e, pVat);
                if (!EllipseChamO(ghi, goc, ganNhat, e)) break;
                if ((modes & OsnapMode.Nea) != 0) ghi.Xet(Ra(ganNhat), OsnapMode.Nea);
                if ((modes & OsnapMode.Cen) != 0) ghi.XetTamQuaVat(Ra(e.Center), OsnapMode.Cen);
                if ((modes & OsnapMode.Per) != 0 && tuVat is { } tuE)
                    foreach (var chan in ChanVuongGocEllipse(e, tuE)) ghi.XetVuongGoc(Ra(chan));
                break;
            }
            case CadBlockReference chen:
                if (sau >= SauKhoiToiDa || Math.Abs(chen.Scale) < 1e-12 || !doc.Blocks.TryGetValue(chen.BlockName, out var khoi)) break;
                var bdCon = bd.Ghep(chen);
                foreach (var con in KhoiDong.ApThamSo(khoi, chen))
                    XetVat(con, doc, from, ghi, bdCon, sau + 1, batHatch);
                break;
            default:
            {
                var net = ghi.NetTam();
                vat.GhiNetBatDiem(net);
                if (net.Count == 0) break;
                if (!laGoc)
                    for (int i = 0; i < net.Count; i++) net[i] = net[i] with { A = bd.Ra(net[i].A), B = bd.Ra(net[i].B) };
                XetCacNetThang(ghi, net, from, doanKeoDai: false);
                break;
            }
        }
    }

    /// <summary>
    /// Xét một cung (hoặc đường tròn khi quét 2π) ở hệ của vật: khi chạm ô ngắm thì Nearest, Center,
    /// Quadrant trong quét, chân vuông góc và tiếp điểm từ điểm trước. Trả true khi cung chạm ô ngắm.
    /// </summary>
    private static bool XetCung(SoGhiBatDiem ghi, ReadOnlySpan<Vec2> goc, Vec2 pVat, Vec2? tuVat, Vec2 tam, double r,
        CadArc? cung, double goc0, double quet, Vec2 dau, Vec2 cuoi, Func<Vec2, Vec2> ra)
    {
        if (r < 1e-12) return false;
        bool tron = Math.Abs(quet) >= 2 * Math.PI - 1e-12;
        var ganNhat = tron ? GanNhatTrenTron(pVat, tam, r) : GanNhatTrenCungQuet(pVat, tam, r, goc0, quet, dau, cuoi);
        if (!CungChamO(ghi, goc, ganNhat, tam, r, cung, goc0, quet)) return false;
        var modes = ghi.Modes;
        bool TrenCung(Vec2 q) => tron || (cung != null ? DiemTrenCung(cung, tam, q) : GocNamTrongQuet(q, tam, goc0, quet));
        if ((modes & OsnapMode.Nea) != 0) ghi.Xet(ra(ganNhat), OsnapMode.Nea);
        if ((modes & OsnapMode.Cen) != 0) ghi.XetTamQuaVat(ra(tam), OsnapMode.Cen);
        if ((modes & OsnapMode.Quad) != 0)
            foreach (var q in QuadrantPoints(tam, r)) if (TrenCung(q)) ghi.Xet(ra(q), OsnapMode.Quad);
        if (tuVat is { } tu)
        {
            if ((modes & OsnapMode.Per) != 0)
                foreach (var q in PerpendicularOnCircle(tu, tam, r)) if (TrenCung(q)) ghi.XetVuongGoc(ra(q));
            if ((modes & OsnapMode.Tan) != 0)
                foreach (var q in TangentPoints(tu, tam, r)) if (TrenCung(q)) ghi.Xet(ra(q), OsnapMode.Tan);
        }
        return true;
    }

    /// <summary>
    /// Phép đồng dạng 2D (ma trận 2×2 + gốc) từ hệ của vật (trong block) ra toạ độ thế giới.
    /// </summary>
    private readonly struct PhepDongDang
    {
        public readonly double M11, M12, M21, M22;
        public readonly Vec2 O;

        public PhepDongDang(double m11, double m12, double m21, double m22, Vec2 o)
        { M11 = m11; M12 = m12; M21 = m21; M22 = m22; O = o; }

        /// <summary>Phép đồng nhất.</summary>
        public static PhepDongDang DongNhat => new PhepDongDang(1, 0, 0, 1, default);

        /// <summary>
        /// Exact comparison; any rounding in composed transforms makes this false.
        /// </summary>
        public bool LaDongNhat => M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1 && O.X == 0 && O.Y == 0;
        /// <summary>Hệ số tỉ lệ trung bình (căn định thức).</summary>
        public double TiLe => Math.Sqrt(Math.Abs(M11 * M22 - M12 * M21));

        /// <summary>Hệ vật → thế giới.</summary>
        public Vec2 Ra(Vec2 p)
            => new Vec2(O.X + M11 * p.X + M12 * p.Y, O.Y + M21 * p.X + M22 * p.Y);

        /// <summary>Thế giới → hệ vật.</summary>
        public Vec2 Vao(Vec2 w)
        {
            double dx = w.X - O.X, dy = w.Y - O.Y, det = M11 * M22 - M12 * M21;
            return new Vec2((M22 * dx - M12 * dy) / det, (-M21 * dx + M11 * dy) / det);
        }

        /// <summary>
        /// Ghép thêm phép biến đổi của block chèn <paramref name="chen"/> (xoay, tỉ lệ, soi gương).
        /// </summary>
        public PhepDongDang Ghep(CadBlockReference chen)
        {
            // ca and sa already include Scale, so the Y column is rescaled by ScaleY/Scale. A
            // near-zero Scale divides by 1 instead. Example: rotation 0, Scale 2, ScaleY 3 gives
            // r11 2 and r22 3.
            double ca = Math.Cos(chen.RotationRad) * chen.Scale;
            double sa = Math.Sin(chen.RotationRad) * chen.Scale;
            // Mirroring flips only the X column.
            double f = chen.SoiGuong ? -1.0 : 1.0;
            double r11 = ca * f, r21 = sa * f;            // cột X
            // sy brings the Y column from Scale back to ScaleY.
            double sy = chen.ScaleY / (Math.Abs(chen.Scale) < 1e-12 ? 1.0 : chen.Scale);
            double r12 = -sa * sy, r22 = ca * sy;         // cột Y
            // The result is the current transform composed with the insert's: its origin is the
            // insertion point mapped out by the current transform, so nested blocks compose from
            // the outside in.
            return new PhepDongDang(
                M11 * r11 + M12 * r21, M11 * r12 + M12 * r22,
                M21 * r11 + M22 * r21, M21 * r12 + M22 * r22,
                Ra(chen.Insertion));
        }
    }

    /// <summary>
    /// Sổ ghi một lần bắt điểm: ô ngắm vuông cạnh 2·Tol quanh P, ứng viên tốt nhất,
    /// ứng viên dự phòng ngoài ô ngắm và các đoạn đi qua ô ngắm (để tính giao).
    /// </summary>
    private sealed class SoGhiBatDiem
    {
        public readonly Vec2 P;
        /// <summary>null khi không cần liệt kê ứng viên.</summary>
        public List<UngVienBatDiem>? UngVien;
        public readonly double Tol;
        public readonly OsnapMode Modes;

        public Vec2? Best;
        public OsnapMode BestMode;
        private double _bestDist;
        private int _bestTier;

        /// <summary>
        /// Các đoạn đi qua ô ngắm, kèm vật nguồn — dùng để tính giao Int.
        /// </summary>
        public List<(Vec2 A, Vec2 B, Guid Nguon)>? DoanQuaONgam;
        /// <summary>
        /// Vật đang được xét.
        /// </summary>
        public Guid Nguon;

        /// <summary>
        /// Ứng viên ứng với <see cref="Best"/>.
        /// </summary>
        public UngVienBatDiem BestUV;

        /// <summary>Điểm dự phòng gần nhất, có thể nằm ngoài ô ngắm (vuông góc, tâm…).</summary>
        public Vec2? DuPhong;
        public OsnapMode DuPhongMode;
        private double _duPhongDist;
        public UngVienBatDiem DuPhongUV;

        /// <summary>Danh sách nét tạm dùng lại giữa các lần gọi <see cref="NetTam"/>.</summary>
        private List<NetBatDiem>? _netTam;

        public SoGhiBatDiem(Vec2 p, double tol, OsnapMode modes)
        { P = p; Tol = tol; Modes = modes; _bestDist = double.MaxValue; _bestTier = int.MaxValue; _duPhongDist = double.MaxValue; }

        public bool TrongO(Vec2 w)
            => Math.Abs(w.X - P.X) <= Tol && Math.Abs(w.Y - P.Y) <= Tol;

        /// <summary>Xét <paramref name="point"/> với mode đã cho, nguồn là <see cref="Nguon"/> (và <paramref name="nguon2"/> nếu là giao).</summary>
        public void Xet(Vec2 point, OsnapMode mode, Guid nguon2 = default)
        {
            // Only points inside the box count. Every one is recorded in UngVien, even if it does
            // not become Best.
            if (!TrongO(point)) return;
            double dist = Vec2.Distance(P, point);
            int tier = SnapEngine.OsnapPriority(mode);

            // Sắp hai nguồn theo thứ tự cố định để cùng một giao luôn có cùng khoá.
            var a = Nguon;
            // Sources are stored in Guid order, so (A,B) and (B,A) give the same key for
            // deduplication in SapUngVien.
            if (nguon2 != Guid.Empty && nguon2.CompareTo(a) < 0)
                (a, nguon2) = (nguon2, a);
            var u = new UngVienBatDiem(point, mode, tier, dist, a, nguon2);
            UngVien?.Add(u);

            // Tier first, then distance. On equal distance, the first point seen is kept.
            if (tier > _bestTier) return;
            if (tier == _bestTier && dist >= _bestDist) return;
            _bestTier = tier; _bestDist = dist; Best = point; BestMode = mode; BestUV = u;
        }

        /// <summary>
        /// Ghi đoạn a–b nếu nó đi qua ô ngắm.
        /// </summary>
        public void GhiDoan(Vec2 a, Vec2 b)
        {
            if (!ChamDoan(a, b)) return;
            (DoanQuaONgam ??= new()).Add((a, b, Nguon));
        }

        /// <summary>Xét <paramref name="diem"/> kể cả khi nằm ngoài ô ngắm (làm điểm dự phòng).</summary>
        public void XetCaXa(Vec2 diem, OsnapMode mode)
        {
            // Points inside the box are handled by Xet, so UngVien receives a point outside the
            // box only once, below. The fallback keeps the nearest point whatever the box, with no
            // second source.
            Xet(diem, mode);
            double d = Vec2.Distance(P, diem);
            if (UngVien is not null && !TrongO(diem))
                UngVien.Add(new UngVienBatDiem(diem, mode, SnapEngine.OsnapPriority(mode), d, Nguon));
            if (d >= _duPhongDist) return;
            // The fallback point is kept whether or not it lies inside the box, as long as it is
            // the nearest seen so far.
            _duPhongDist = d; DuPhong = diem; DuPhongMode = mode; DuPhongUV = new UngVienBatDiem(diem, mode, SnapEngine.OsnapPriority(mode), d, Nguon);
        }

        /// <summary>Xét chân vuông góc.</summary>
        public void XetVuongGoc(Vec2 chan)
            => XetCaXa(chan, OsnapMode.Per);

        /// <summary>Xét tâm <paramref name="tam"/> của vật.</summary>
        public void XetTamQuaVat(Vec2 tam, OsnapMode mode)
            => XetCaXa(tam, mode);

        /// <summary>Đoạn a–b có cắt ô ngắm không.</summary>
        public bool ChamDoan(Vec2 a, Vec2 b) => CatO(a, b - a, 0.0, 1.0);

        /// <summary>
        /// Đường <c>a + t·d</c>, t ∈ [t0, t1], có cắt ô ngắm không (Liang–Barsky).
        /// </summary>
        public bool CatO(Vec2 a, Vec2 d, double t0, double t1)
        {
            // Each call clips [t0, t1] against one side of the box; the segment touches the box
            // only if all four sides leave a non-empty range.
            if (!KepThamSo(-d.X, a.X - (P.X - Tol), ref t0, ref t1)) return false;
            if (!KepThamSo(d.X, P.X + Tol - a.X, ref t0, ref t1)) return false;
            if (!KepThamSo(-d.Y, a.Y - (P.Y - Tol), ref t0, ref t1)) return false;
            return KepThamSo(d.Y, P.Y + Tol - a.Y, ref t0, ref t1);
        }

        /// <summary>
        /// 4 góc ô ngắm, đổi về hệ của vật nếu không phải hệ gốc.
        /// </summary>
        public void GocOTrongHeVat(Span<Vec2> goc, PhepDongDang bd, bool laGoc)
        {
            // The box corners are mapped into the entity's frame, so block geometry is tested
            // against the box as it appears there, rotated or scaled.
            goc[0] = new Vec2(P.X - Tol, P.Y - Tol);
            goc[1] = new Vec2(P.X + Tol, P.Y - Tol);
            goc[2] = new Vec2(P.X + Tol, P.Y + Tol);
            goc[3] = new Vec2(P.X - Tol, P.Y + Tol);
            if (laGoc) return;
            for (int k = 0; k < 4; k++) goc[k] = bd.Vao(goc[k]);
        }

        /// <summary>
        /// Danh sách nét tạm, đã xoá rỗng.
        /// </summary>
        public List<NetBatDiem> NetTam()
        {
            // One list is shared: each call clears it, so the previous caller must be done with
            // it.
            var net = _netTam ??= new();
            net.Clear();
            return net;
        }

        /// <summary>
        /// Một bước kẹp khoảng tham số [lo, hi] của Liang–Barsky.
        /// </summary>
        internal static bool KepThamSo(double pp, double q, ref double lo, ref double hi)
        {
            // pp ≈ 0 means the line runs parallel to this side, so it is inside only if q ≥ 0.
            // Negative pp enters the side (raises lo); positive pp leaves it (lowers hi).
            if (Math.Abs(pp) < 1e-300) return q >= 0.0;
            double r = q / pp;
            if (pp < 0.0) { if (r > hi) return false; if (r > lo) lo = r; }
            else { if (r < lo) return false; if (r < hi) hi = r; }
            return true;
        }
    }

    /// <summary>
    /// Cung/đường tròn có chạm ô ngắm không (điểm gần nhất trong ô, hoặc cắt một cạnh ô trong phạm vi cung).
    /// </summary>
    private static bool CungChamO(SoGhiBatDiem ghi, ReadOnlySpan<Vec2> goc, Vec2 ganNhatBv, Vec2 tam, double r,
                                  CadArc? cung, double goc0, double quet)
    {
        if (ghi.TrongO(ganNhatBv)) return true;
        // If even the closest curve point is farther than the half-diagonal Tol·√2, the curve
        // cannot reach any part of the box.
        if (Vec2.Distance(ghi.P, ganNhatBv) > ghi.Tol * 1.4142136 + 1e-9) return false;
        for (int k = 0; k < 4; k++)
        {
            var dau = goc[k];
            var canh = goc[(k + 1) % 4] - dau;
            var w = dau - tam;
            double qa = Vec2.Dot(canh, canh);
            if (qa < 1e-24) continue;
            double qb = 2.0 * Vec2.Dot(w, canh);
            // Solves |dau + t·canh − tam|² = r² for each box edge; roots with t in [0,1] lie on
            // that edge.
            double qc = Vec2.Dot(w, w) - r * r;
            double delta = qb * qb - 4.0 * qa * qc;
            if (delta < 0.0) continue;
            double can = Math.Sqrt(delta);
            for (int j = 0; j < 2; j++)
            {
                double t = (-qb + (j == 0 ? -can : can)) / (2.0 * qa);
                if (t < 0.0 || t > 1.0) continue;
                var q = dau + canh * t;
                bool trenCung = cung != null
                    ? DiemTrenCung(cung, tam, q)
                    : Math.Abs(quet) >= 2 * Math.PI - 1e-12 || GocNamTrongQuet(q, tam, goc0, quet);
                if (trenCung) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Ellipse có chạm ô ngắm không — đổi cạnh ô về hệ đơn vị của ellipse rồi giải giao với đường tròn đơn vị.
    /// </summary>
    private static bool EllipseChamO(SoGhiBatDiem ghi, ReadOnlySpan<Vec2> goc, Vec2 ganNhatBv, CadEllipse e)
    {
        if (ghi.TrongO(ganNhatBv)) return true;
        if (Vec2.Distance(ghi.P, ganNhatBv) > ghi.Tol * 1.4142136 + 1e-9) return false;
        double ra = e.MajorRadius, rb = e.MinorRadius;
        if (ra < 1e-12 || rb < 1e-12) return false;
        var u = e.MajorAxisUnit;
        var v = e.MinorAxisUnit;
        // The affine map onto the ellipse's unit frame keeps straight edges straight, so
        // edge–ellipse hits become edge–unit-circle hits.
        Vec2 VeDonVi(Vec2 x)
            => new Vec2(Vec2.Dot(x - e.Center, u) / ra, Vec2.Dot(x - e.Center, v) / rb);

        for (int k = 0; k < 4; k++)
        {
            var dau = VeDonVi(goc[k]);
            var canh = VeDonVi(goc[(k + 1) % 4]) - dau;
            double qa = Vec2.Dot(canh, canh);
            if (qa < 1e-24) continue;
            double qb = 2.0 * Vec2.Dot(dau, canh);
            double qc = Vec2.Dot(dau, dau) - 1.0;
            double delta = qb * qb - 4.0 * qa * qc;
            if (delta < 0.0) continue;
            double can = Math.Sqrt(delta);
            for (int j = 0; j < 2; j++)
            {
                double t = (-qb + (j == 0 ? -can : can)) / (2.0 * qa);
                if (t < 0.0 || t > 1.0) continue;
                var m = dau + canh * t;
                if (e.ChuaThamSo(CadEllipse.ChuanHoaThamSo(Math.Atan2(m.Y, m.X)), 1e-9)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hai chân vuông góc từ <paramref name="from"/> lên đường tròn.
    /// </summary>
    public static IEnumerable<Vec2> PerpendicularOnCircle(Vec2 from, Vec2 center, double radius)
    {
        var dir = from - center;
        double len = dir.Length;
        // When from is at the center every direction is perpendicular, so no point is returned. A
        // non-positive radius also gives none.
        if (len < 1e-9 || radius <= 0) yield break;
        var u = new Vec2(dir.X / len, dir.Y / len);
        yield return center + u * radius;
        yield return center - u * radius;
    }

    private static bool DiemTrenCung(CadArc arc, Vec2 tam, Vec2 q)
    {
        double t0 = Math.Atan2(arc.Start.Y - tam.Y, arc.Start.X - tam.X);
        double t1 = Math.Atan2(arc.Mid.Y - tam.Y, arc.Mid.X - tam.X);
        double t2 = Math.Atan2(arc.End.Y - tam.Y, arc.End.X - tam.X);
        double t = Math.Atan2(q.Y - tam.Y, q.X - tam.X);
        // The mid point sets the direction: if it lies on the counter-clockwise span start→end,
        // the arc runs that way; otherwise the ends are swapped.
        return TrongKhoangNguocKim(t0, t2, t1) ? TrongKhoangNguocKim(t0, t2, t) : TrongKhoangNguocKim(t2, t0, t);
    }

    private static bool TrongKhoangNguocKim(double a0, double a1, double x)
    {
        // The C# % operator keeps the sign of the dividend, so 2π is added and % is applied again
        // to land in [0, 2π). Example: −π/2 becomes 3π/2.
        double rong = ((a1 - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        return ((x - a0) % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) <= rong + 1e-9;
    }

    private static bool GocNamTrongQuet(Vec2 q, Vec2 tam, double goc0, double quet)
    {
        double t = Math.Atan2(q.Y - tam.Y, q.X - tam.X);
        // A negative sweep is tested as the counter-clockwise span from goc0 + quet to goc0.
        return quet >= 0 ? TrongKhoangNguocKim(goc0, goc0 + quet, t) : TrongKhoangNguocKim(goc0 + quet, goc0, t);
    }

    /// <summary>
    /// Xét các nét thẳng (đoạn, tia, đường vô hạn): Nearest, ghi đoạn cho Intersection,
    /// và chân vuông góc từ <paramref name="fromWorld"/> nếu có nét chạm ô ngắm.
    /// Trả về true nếu có nét chạm ô ngắm.
    /// </summary>
    /// <param name="boQuaVuongGoc">Bỏ qua bước xét chân vuông góc.</param>
    private static bool XetCacNetThang(
        SoGhiBatDiem ghi,
        List<NetBatDiem> net,
        Vec2? fromWorld,
        bool doanKeoDai,
        bool boQuaVuongGoc = false)
    {
        var chonLoc = ghi.Modes;
        bool hasAny = false;

        foreach (var d in net)
        {
            var v = d.B - d.A;
            double l2 = v.X * v.X + v.Y * v.Y;

            Vec2 nghiem;
            double ratio = 0;
            // A near-zero-length line is treated as the point A.
            if (l2 < 1e-18)
            {
                nghiem = d.A;
            }
            else
            {
                ratio = Vec2.Dot(ghi.P - d.A, v) / l2;
                // The nearest point is clamped to [0,1] for segments and to t ≥ 0 for rays;
                // infinite lines are not clamped.
                double gio = d.Kieu switch
                {
                    KieuNetBatDiem.Doan => Math.Clamp(ratio, 0.0, 1.0),
                    KieuNetBatDiem.Tia => Math.Max(ratio, 0.0),
                    _ => ratio,
                };
                ratio = gio;
                nghiem = d.A + v * ratio;
            }

            var (tj, tk) = d.Kieu switch
            {
                KieuNetBatDiem.Doan => (0.0, 1.0),
                KieuNetBatDiem.Tia => (0.0, double.PositiveInfinity),
                _ => (double.NegativeInfinity, double.PositiveInfinity),
            };

            if (l2 < 1e-18 ? ghi.TrongO(d.A) : ghi.CatO(d.A, v, tj, tk))
            {
                hasAny = true;
                if ((chonLoc & OsnapMode.Nea) != 0)
                    ghi.Xet(nghiem, OsnapMode.Nea);

                // Ghi phần nét qua ô ngắm để tính giao
                if ((chonLoc & OsnapMode.Int) != 0)
                {
                    if (d.Kieu == KieuNetBatDiem.Doan)
                        ghi.GhiDoan(d.A, d.B);
                    else if (l2 >= 1e-18)
                    {
                        // Rays and infinite lines are recorded as a finite piece of ±2·Tol around
                        // the nearest point. Example: Tol 1, |v| 10 gives cong 0.2. Rays stay
                        // clipped at their start.
                        var cong = 2.0 * ghi.Tol / Math.Sqrt(l2);
                        var t0 = d.Kieu == KieuNetBatDiem.Tia ? Math.Max(ratio - cong, 0.0) : ratio - cong;
                        ghi.GhiDoan(d.A + v * t0, d.A + v * (ratio + cong));
                    }
                }
            }
        }

        // Perpendicular feet are tried only when some line touched the box. The foot may lie
        // outside the box and then acts only as a fallback.
        if (!boQuaVuongGoc && hasAny && (chonLoc & OsnapMode.Per) != 0 && fromWorld.HasValue)
        {
            var a = fromWorld.Value;
            foreach (var d in net)
            {
                var v = d.B - d.A;
                double l2 = v.X * v.X + v.Y * v.Y;
                if (l2 < 1e-18) continue;
                double ratio = Vec2.Dot(a - d.A, v) / l2;
                // For segments, feet beyond the ends are skipped unless doanKeoDai allows the
                // extension.
                if (d.Kieu == KieuNetBatDiem.Doan && !doanKeoDai && (ratio < 0.0 || ratio > 1.0)) continue;
                ghi.XetVuongGoc(d.A + v * ratio);
            }
        }

        return hasAny;
    }

    /// <summary>
    /// Xét một đường gấp khúc qua <see cref="XetCacNetThang"/>.
    /// </summary>
    private static bool XetGapKhuc(SoGhiBatDiem ghi, IReadOnlyList<Vec2> dinh, bool kin, PhepDongDang bd,
                                   bool laGoc, Vec2? fromWorld, bool boQuaVuongGoc = false)
    {
        var net = ghi.NetTam();
        ThemGapKhuc(net, dinh, kin, bd, laGoc);
        return XetCacNetThang(ghi, net, fromWorld, doanKeoDai: false, boQuaVuongGoc: boQuaVuongGoc);
    }

    private static void ThemGapKhuc(List<NetBatDiem> net, IReadOnlyList<Vec2> dinh, bool kin,
        PhepDongDang bd, bool laGoc)
    {
        for (int i = 0; i + 1 < dinh.Count; i++)
            net.Add(NetBatDiem.Doan(laGoc ? dinh[i] : bd.Ra(dinh[i]),
                                    laGoc ? dinh[i + 1] : bd.Ra(dinh[i + 1])));
        if (kin && dinh.Count > 2)
            net.Add(NetBatDiem.Doan(laGoc ? dinh[^1] : bd.Ra(dinh[^1]), laGoc ? dinh[0] : bd.Ra(dinh[0])));
    }

    /// <summary>
    /// Điểm gần <paramref name="p"/> nhất trên đường tròn; p trùng tâm thì lấy điểm ở góc 0.
    /// </summary>
    private static Vec2 GanNhatTrenTron(Vec2 p, Vec2 tam, double r)
    {
        var huong = p - tam;
        double d = huong.Length;
        // With p on the center there is no direction, so the point at angle 0 is used to keep the
        // result defined.
        return d < 1e-12 ? tam + new Vec2(r, 0) : tam + huong * (r / d);
    }

    /// <summary>Điểm gần nhất trên cung quét; ngoài phạm vi cung thì lấy đầu mút
    /// <paramref name="tu"/>/<paramref name="toi"/> gần hơn.</summary>
    private static Vec2 GanNhatTrenCungQuet(Vec2 p, Vec2 tam, double r, double goc0, double quet,
                                            Vec2 tu, Vec2 toi)
    {
        var trong = GanNhatTrenTron(p, tam, r);
        if (GocNamTrongQuet(trong, tam, goc0, quet)) return trong;
        // Outside the sweep, the nearer of the two given ends is returned.
        return Vec2.Distance(p, tu) <= Vec2.Distance(p, toi) ? tu : toi;
    }

    /// <summary>
    /// Điểm gần nhất trên ellipse: lấy mẫu đều theo tham số rồi tinh chỉnh bằng tìm kiếm tỉ lệ vàng.
    /// </summary>
    private static Vec2 GanNhatTrenEllipse(CadEllipse e, Vec2 p)
    {
        double t0 = e.StartParam, sweep = e.Sweep;
        double best = t0; double bestD = double.MaxValue;
        // 97 samples, ends included, locate the rough minimum. Golden-section search then refines
        // it within one step on either side.
        for (int i = 0; i <= MauEllipse; i++)
        {
            double t = t0 + sweep * i / MauEllipse;
            double d = Vec2.Distance(e.PointAt(t), p);
            if (d < bestD) { bestD = d; best = t; }
        }

        double step = sweep / MauEllipse;
        double lo = best - step, hi = best + step;
        // For a partial ellipse the bracket is clamped to the swept range.
        if (!e.IsFull) { lo = Math.Max(lo, Math.Min(t0, t0 + sweep)); hi = Math.Min(hi, Math.Max(t0, t0 + sweep)); }
        return e.PointAt(CatVang(t => Vec2.Distance(e.PointAt(t), p), lo, hi));
    }

    /// <summary>
    /// Chân vuông góc từ <paramref name="tu"/> lên ellipse: các cực tiểu/cực đại khoảng cách,
    /// tìm theo mẫu rồi tinh chỉnh.
    /// </summary>
    private static List<Vec2> ChanVuongGocEllipse(CadEllipse e, Vec2 tu)
    {
        var cd = new List<Vec2>(4);
        double t0 = e.StartParam, sweep = e.Sweep;
        bool kin = e.IsFull;
        // A full ellipse uses 96 samples with wrap-around neighbours. A partial one uses 97 and
        // skips its two ends, which have only one neighbour.
        int n = kin ? MauEllipse : MauEllipse + 1;
        var khoangCach = new double[n];
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            khoangCach[i] = Vec2.Distance(e.PointAt(t0 + sweep * i / MauEllipse), tu);
            lo = Math.Min(lo, khoangCach[i]);
            hi = Math.Max(hi, khoangCach[i]);
        }
        // Distance that is constant to a relative 1e-9 (from at the center of a circle) has no
        // distinct feet.
        if (hi - lo < 1e-9 * Math.Max(1.0, hi)) return cd;   // khoảng cách không đổi (tu ở tâm đường tròn)

        for (int i = 0; i < n; i++)
        {
            if (!kin && (i == 0 || i == n - 1)) continue;
            double hangXom = khoangCach[(i - 1 + n) % n], hangSau = khoangCach[(i + 1) % n];
            // Local minima and maxima of distance are the feet of perpendiculars. Each one is
            // refined between its neighbouring samples.
            bool cucTieu = khoangCach[i] <= hangXom && khoangCach[i] <= hangSau;
            bool cucDai = khoangCach[i] >= hangXom && khoangCach[i] >= hangSau;
            if (!cucTieu && !cucDai) continue;

            double loCua = t0 + sweep * (i - 1) / MauEllipse, haiCua = t0 + sweep * (i + 1) / MauEllipse;
            double tg = cucTieu ? CatVang(t => Vec2.Distance(e.PointAt(t), tu), loCua, haiCua)
                                : CatVang(t => -Vec2.Distance(e.PointAt(t), tu), loCua, haiCua);
            cd.Add(e.PointAt(tg));
        }
        return cd;
    }

    /// <summary>Vector tiếp tuyến của ellipse tại tham số <paramref name="t"/>.</summary>
    private static Vec2 TiepTuyenEllipse(CadEllipse e, double t)
    {
        double a = e.MajorRadius, b = e.MinorRadius;
        return e.MajorAxisUnit * (-a * Math.Sin(t)) + e.MinorAxisUnit * (b * Math.Cos(t));
    }

    /// <summary>
    /// Các nghiệm của <paramref name="g"/> trên [lo, hi]: lấy mẫu tìm đổi dấu rồi chia đôi.
    /// </summary>
    private static List<double> NghiemTrenDuongCong(Func<double, double> g, double lo, double hi,
                                                    bool tuanHoan)
    {
        const int soMau = 256;
        var ds = new List<double>(4);
        if (!(hi > lo)) return ds;

        var mau = new double[soMau + 1];
        for (int i = 0; i <= soMau; i++) mau[i] = g(lo + (hi - lo) * i / soMau);

        int n = tuanHoan ? soMau : soMau;
        for (int i = 0; i < n; i++)
        {
            double a = mau[i], b = mau[(i + 1) % (soMau + 1)];
            if (double.IsNaN(a) || double.IsNaN(b)) continue;
            if (a == 0.0)
            {
                // A sample that is exactly zero is taken as a root without bisection.
                ds.Add(lo + (hi - lo) * i / soMau);
                continue;
            }
            if ((a > 0.0) == (b > 0.0)) continue;           // không đổi dấu
            double l = lo + (hi - lo) * i / soMau, h = lo + (hi - lo) * (i + 1) / soMau;
            // At most 80 halvings, stopping when the bracket is below a relative 1e-12.
            for (int it = 0; it < 80 && h - l > 1e-12 * Math.Max(1.0, Math.Abs(h)); it++)
            {
                double m = 0.5 * (l + h), gm = g(m);
                if (double.IsNaN(gm)) break;
                if ((a > 0.0) == (gm > 0.0)) { l = m; a = gm; } else h = m;
            }
            ds.Add(0.5 * (l + h));
        }
        return ds;
    }

    /// <summary>Tìm cực tiểu của <paramref name="f"/> trên [lo, hi] bằng tìm kiếm tỉ lệ vàng.</summary>
    private static double CatVang(Func<double, double> f, double lo, double hi)
    {
        // Reversed bounds are swapped. Each step reuses one of the two evaluations, and 80 steps
        // shrink the range by about 0.618^80 ≈ 2e-17.
        if (hi < lo) (lo, hi) = (hi, lo);
        const double phi = 0.6180339887498949;
        double x1 = hi - phi * (hi - lo), x2 = lo + phi * (hi - lo);
        double f1 = f(x1), f2 = f(x2);
        for (int it = 0; it < 80 && hi - lo > 1e-13; it++)
        {
            if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - phi * (hi - lo); f1 = f(x1); }
            else { lo = x1; x1 = x2; f1 = f2; x2 = lo + phi * (hi - lo); f2 = f(x2); }
        }
        return 0.5 * (lo + hi);
    }

    /// <summary>4 điểm góc phần tư của đường tròn (0°, 90°, 180°, 270°).</summary>
    public static IEnumerable<Vec2> QuadrantPoints(Vec2 center, double radius)
    {
        // The order is 0°, 90°, 180°, 270° along the world axes, with no rotation.
        yield return center + new Vec2(radius, 0);
        yield return center + new Vec2(0, radius);
        yield return center + new Vec2(-radius, 0);
        yield return center + new Vec2(0, -radius);
    }

    /// <summary>Tangent points from external point (≥2 candidates).</summary>
    public static IEnumerable<Vec2> TangentPoints(Vec2 from, Vec2 center, double radius)
    {
        var d = from - center;
        double dist = d.Length;
        // from inside or on the circle gives none. Example: center origin, r 1, from (2,0): θ =
        // acos(0.5) = 60°, giving (0.5, ±0.866).
        if (dist <= radius + 1e-9 || radius <= 0) yield break;
        double baseAng = Math.Atan2(d.Y, d.X);
        double theta = Math.Acos(Math.Clamp(radius / dist, -1.0, 1.0));
        yield return center + new Vec2(Math.Cos(baseAng + theta), Math.Sin(baseAng + theta)) * radius;
        yield return center + new Vec2(Math.Cos(baseAng - theta), Math.Sin(baseAng - theta)) * radius;
    }

    /// <summary>Điểm Extension: chiếu con trỏ lên phần kéo dài (ngoài đoạn) của a–b, trong khẩu độ.</summary>
    public static Vec2? ExtensionPoint(Vec2 rubberFrom, Vec2 cursor, Vec2 a, Vec2 b, double aperture)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        if (l2 < 1e-18) return null;
        double palm = Vec2.Dot(cursor - a, v) / l2;
        // A cursor projecting onto the segment itself gives no extension point. Example: a(0,0),
        // b(10,0), cursor (12,0.3), aperture 0.5 gives (12,0).
        if (palm >= 0.0 && palm <= 1.0) return null;
        var perp = a + v * palm;
        if (Vec2.Distance(cursor, perp) > aperture) return null;
        return perp;
    }

    /// <summary>Điểm gần p nhất trên đoạn <paramref name="a"/>→<paramref name="b"/>.</summary>
    public static Vec2 ClosestOnSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        // A degenerate segment returns a.
        if (l2 < 1e-18) return a;
        double t = Math.Clamp(Vec2.Dot(p - a, v) / l2, 0, 1);
        return a + v * t;
    }

    /// <summary>Chân vuông góc từ <paramref name="from"/> lên đoạn a–b; null nếu nằm ngoài đoạn.</summary>
    public static Vec2? PerpendicularPoint(Vec2 from, Vec2 a, Vec2 b)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        if (l2 < 1e-18) return null;
        double t = Vec2.Dot(from - a, v) / l2;
        if (t < 0 || t > 1) return null;
        return a + v * t;
    }

    /// <summary>Giao của hai đoạn thẳng.</summary>
    public static bool TryIntersect(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, out Vec2 ip)
    {
        if (!TryIntersectInfinite(a1, a2, b1, b2, out ip, out double t, out double u))
            return false;
        // Endpoints count as intersections. Parallel or collinear segments return false.
        if (t < 0 || t > 1 || u < 0 || u > 1) return false;
        return true;
    }

    private static void XetKeoDaiCung(SoGhiBatDiem ghi, Vec2 tam, double r, double goc0, double quet)
    {
        // Written as !(r > …) so a NaN radius is rejected as well.
        if (!(r > 1e-9)) return;
        var trong = GanNhatTrenTron(ghi.P, tam, r);
        if (!ghi.TrongO(trong)) return;
        // A point on the arc itself is not an extension.
        if (GocNamTrongQuet(trong, tam, goc0, quet)) return; // nằm trên chính cung — không phải kéo dài
        ghi.Xet(trong, OsnapMode.Ext);
    }

    private static void XetKeoDaiNetNhat(SoGhiBatDiem ghi, Vec2 from, Vec2 a, Vec2 b)
    {
        if (ExtensionPoint(from, ghi.P, a, b, ghi.Tol) is { } pk)
            ghi.Xet(pk, OsnapMode.Ext);

        // Giao giữa phần kéo dài của a–b và các đoạn đã đi qua ô ngắm.
        if ((ghi.Modes & OsnapMode.Int) == 0 || ghi.DoanQuaONgam is not { } doanQua) return;

        // Nguon is reset to the extended line before each Xet, so every intersection is keyed as
        // (extended line, recorded segment).
        var macDinh = ghi.Nguon;
        foreach (var (c, d, nguon) in doanQua)
        {
            if (!TryIntersectInfinite(a, b, c, d, out var ip, out var t, out var u)) continue; // song song
            if (t >= 0 && t <= 1) continue;                                                   // nằm trên chính đoạn — không phải kéo dài
            // The intersection must lie on the other segment, ends included within 1e-9.
            if (u < -1e-9 || u > 1 + 1e-9) continue;                                           // ngoài đoạn kia
            ghi.Nguon = macDinh;
            ghi.Xet(ip, OsnapMode.Int, nguon);
        }
    }

    /// <summary>Giao của hai đường thẳng vô hạn.</summary>
    public static bool TryIntersectInfinite(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, out Vec2 ip)
        => TryIntersectInfinite(a1, a2, b1, b2, out ip, out _, out _);

    /// <summary>Giao của hai đường thẳng vô hạn, kèm tham số t (trên a) và u (trên b).</summary>
    public static bool TryIntersectInfinite(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, out Vec2 ip,
                                            out double t, out double u)
    {
        ip = default; t = u = 0;
        var da = a2 - a1; var db = b2 - b1;
        double cross = Vec2.Cross(da, db);
        if (Math.Abs(cross) < 1e-12) return false; // song song
        var w = b1 - a1;
        // t is the parameter on a (a1 at 0, a2 at 1) and u the parameter on b, likewise.
        t = Vec2.Cross(w, db) / cross;
        u = Vec2.Cross(w, da) / cross;
        ip = a1 + da * t;
        return true;
    }

    /// <summary>
    /// Giao biểu kiến (<see cref="OsnapMode.AppInt"/>): giao của hai đường kéo dài,
    /// chỉ khi hai đoạn không thực sự cắt nhau.
    /// </summary>
    public static bool TryApparentIntersect(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, out Vec2 ip)
    {
        ip = default;
        var da = a2 - a1; var db = b2 - b1;
        double cross = Vec2.Cross(da, db);
        if (Math.Abs(cross) < 1e-12) return false; // song song
        double t = Vec2.Cross(b1 - a1, db) / cross;
        double u = Vec2.Cross(b1 - a1, da) / cross;
        // Real crossings, ends included, are left to Int, so AppInt reports only crossings of the
        // extended lines.
        if (t >= 0 && t <= 1 && u >= 0 && u <= 1) return false; // giao thật — không phải biểu kiến
        ip = a1 + da * t;
        return true;
    }

    /// <summary>
    /// Điểm <see cref="OsnapMode.Par"/>: điểm trên tia từ <paramref name="from"/> song song với a–b,
    /// gần con trỏ trong khẩu độ.
    /// </summary>
    public static Vec2? ParallelPoint(Vec2 from, Vec2 cursor, Vec2 a, Vec2 b, double aperture)
    {
        var v = b - a;
        double l2 = v.X * v.X + v.Y * v.Y;
        if (l2 < 1e-18) return null;
        var dhUnit = v * (1.0 / Math.Sqrt(l2));

        // Chiếu hướng con trỏ lên hướng song song
        var cursorDir = cursor - from;
        double proj = Vec2.Dot(cursorDir, dhUnit);
        // A cursor straight across the reference direction projects to 0, so its full distance is
        // used along the +a→b direction.
        if (Math.Abs(proj) < 1e-9)
        {
            double len = cursorDir.Length;
            if (len < 1e-9) return null;
            proj = len;
        }
        var ip = from + dhUnit * proj;
        // The cursor must be within the aperture of the parallel ray.
        if (Vec2.Distance(cursor, ip) > aperture) return null;

        // Khoảng cách từ con trỏ tới đường tham chiếu a–b
        double cursorRatio = Vec2.Dot(cursor - a, v) / l2;
        var perp = a + v * cursorRatio;
        double dVuongGoc = Vec2.Distance(cursor, perp);
        // Con trỏ xa đường tham chiếu chỉ được chấp nhận khi hướng kéo gần song song với nó.
        bool suyDien = false;
        if (cursorDir.Length > 1e-9)
        {
            var rd = cursorDir * (1.0 / cursorDir.Length);
            // |sin| < 0.2 is within about 11.5° of parallel.
            suyDien = Math.Abs(Vec2.Cross(rd, dhUnit)) < 0.2;
        }
        // A cursor more than 3 apertures from the reference line is accepted only when the drag
        // direction is that close to parallel.
        if (dVuongGoc > aperture * 3 && !suyDien) return null;
        return ip;
    }
}
