using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

/// <summary>Dò va chạm giữa các tuyến MEP với nhau và giữa tuyến MEP với dầm, trên tầng đang mở.</summary>
public static class MepClash
{
    /// <summary>Dung sai (mm). Hở ngang và lệch cao độ cùng không quá số này thì cặp tuyến là chồng lấn.
    /// Tuyến chỉ bị coi là đâm dầm khi cắm vào thân dầm sâu hơn số này.</summary>
    public const double DungSaiMm = 1.0;

    /// <summary>Khoá thuộc tính lưu cao độ ĐÁY của tuyến (mm).</summary>
    public const string KhoaCaoDoDay = "CaoDoDayMm";

    /// <summary>
    /// Every level other than overlap and beam penetration is labelled as a tight gap.
    /// </summary>
    public static string NhanMuc(MucVaCham muc) => muc switch
    {
        MucVaCham.ChongLan => "CHỒNG LẤN",
        MucVaCham.DamKetCau => "ĐÂM KẾT CẤU",
        _ => "hở hẹp"
    };

    /// <summary>Thứ tự theo ĐỘ NẶNG CÔNG VIỆC, không phải theo chuỗi:
    /// đục một dầm là quyết định lại KẾT CẤU — nặng hơn rõ rệt so với chỉ chỉnh một chỗ lắp.</summary>
    public static int ThuTuNang(MucVaCham muc) => muc switch
    {
        MucVaCham.ChongLan => 2,
        MucVaCham.DamKetCau => 3,
        _ => 1
    };

    /// <summary>Khai cao độ ĐÁY cho một tuyến (mm, so với cao độ cốt sàn hoàn thiện của tầng).</summary>
    public static void KhaiCaoDoDay(Entity tuyen, double dayMm)
    {
        // Written with the invariant culture so the value reads back through the first parse
        // attempt on any machine.
        tuyen.Properties[KhoaCaoDoDay] = dayMm.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>Cao độ đáy ở đầu và cuối tuyến: ưu tiên cao độ khai riêng từng đầu, không có thì dùng cao độ đáy chung.</summary>
    public static bool TryDocDayTuyen(Entity tuyen, out double dauMm, out double cuoiMm, out string? thoGhi)
    {
        thoGhi = null;
        dauMm = cuoiMm = 0;
        (double? a, double? b) = tuyen switch
        {
            AecPipeRun p => (p.DeclaredStartInvertMm, p.DeclaredEndInvertMm),
            AecDuctRun d => (d.DeclaredStartInvertMm, d.DeclaredEndInvertMm),
            AecWireRun w => (w.DeclaredStartInvertMm, w.DeclaredEndInvertMm),
            AecCableTray t => (t.DeclaredStartInvertMm, t.DeclaredEndInvertMm),
            _ => ((double?)null, (double?)null)
        };
        // If only one end is declared, the run is flat at that elevation. A declared end always
        // takes priority over the shared bottom property.
        if (a.HasValue || b.HasValue)
        {
            // Thiếu một đầu thì lấy cao độ của đầu đã khai.
            dauMm = a ?? b!.Value;
            cuoiMm = b ?? a!.Value;
            return true;
        }
        // Không khai riêng hai đầu: đọc cao độ đáy chung, tuyến phẳng một cao độ.
        if (!TryDocCaoDoDay(tuyen, out double z, out thoGhi)) return false;
        dauMm = cuoiMm = z;
        return true;
    }

    /// <summary>Đọc cao độ đáy của tuyến. Trả <c>false</c> khi KHÔNG khai hay khai mà phép dò không đọc được —
    /// hai trường hợp phép dò phải nói thẳng, không ôm <c>0</c> làm số mặc định.</summary>
    public static bool TryDocCaoDoDay(Entity tuyen, out double dayMm, out string? thoGhi)
    {
        dayMm = 0;
        thoGhi = null;
        if (!tuyen.Properties.TryGetValue(KhoaCaoDoDay, out string? giaTri) || string.IsNullOrWhiteSpace(giaTri))
            return false;
        thoGhi = giaTri.Trim();
        // The invariant culture is tried first, so "2.5" is read the same on every machine. Then
        // the current culture is tried, then the text with commas turned into dots, so that "2,5"
        // also reads as 2.5.
        return double.TryParse(thoGhi, NumberStyles.Float, CultureInfo.InvariantCulture, out dayMm)
            || double.TryParse(thoGhi, NumberStyles.Float, CultureInfo.CurrentCulture, out dayMm)
            || double.TryParse(thoGhi.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out dayMm);
    }

    /// <summary>Dò trên tầng đang mở. Tuyến chưa khai cao độ đáy THÌ KHÔNG bị bỏ qua — vào danh sách
    /// <see cref="ChuaDoDuoc"/> mà nói thẳng, vì im lặng thì dễ bị hiểu là "không đâm".</summary>
    public static KetQuaVaCham Do(ProjectDocument doc, double drawingDefaultMm, NguongVaCham? nguong = null)
    {
        Level? tang = doc.ActiveLevel;
        // The storey height is only used to place beam tops.
        double sanMm = GalbeLix.Core.Document.LevelHeights.StoreyHeightMm(tang, drawingDefaultMm);
        return Do(doc.ActiveEntities.ToList(), tang, sanMm, nguong);
    }

    public static KetQuaVaCham Do(IReadOnlyList<Entity> vat, Level? tang, double storeyHeightMm, NguongVaCham? nguong = null)
    {
        // The default thresholds apply when the caller passes none.
        NguongVaCham ng = nguong ?? new NguongVaCham(25, 50, 300);
        List<ChuaDoDuoc> ben = [];
        var tuyens = new List<HoSoTuyen>();
        var dams = new List<HoSoDam>();

        // Không có tầng đang mở thì không quy được cao độ — báo từng tuyến thay vì trả kết quả rỗng.
        if (tang is null)
        {
            foreach (Entity e in vat.Where(LaTuyenMep))
                ben.Add(new ChuaDoDuoc(e.Id, Nhan(e), "bản vẽ chưa có tầng đang mở nên không quy được cao độ về cốt chuẩn."));
            // With no active level the counts are zero and every MEP run is listed as unchecked.
            // Beams are not listed.
            return new KetQuaVaCham([], ben, 0, 0, 0);
        }

        foreach (Entity entity in vat)
        {
            // Dầm có hồ sơ riêng để dò tuyến đâm kết cấu.
            if (entity is AecBeam dam)
            {
                HoSoDam? hoDam = LapHoSoDam(dam, tang, storeyHeightMm);
                if (hoDam.HasValue) dams.Add(hoDam.Value);
                continue;
            }

            if (!LaTuyenMep(entity)) continue;
            (HoSoTuyen? ho, string? ly) = LapHoSoTuyen(entity, tang.ElevationMm);
            if (ho.HasValue) { tuyens.Add(ho.Value); continue; }
            ben.Add(new ChuaDoDuoc(entity.Id, Nhan(entity), ly ?? ""));
        }

        var ketQua = new List<VaCham>();
        int capDaSo = 0;
        SoTuyenVoiTuyen(tuyens, ng, ketQua, ref capDaSo);
        SoTuyenVoiDam(tuyens, dams, ketQua, ref capDaSo);

        // Nặng hơn đứng trước; cùng cấp thì số mm lớn hơn đứng trước.
        List<VaCham> theoMuc = ketQua
            .OrderByDescending(v => ThuTuNang(v.Muc))
            .ThenByDescending(v => v.ChongLanMm)
            .ToList();
        return new KetQuaVaCham(theoMuc, ben, tuyens.Count, dams.Count, capDaSo);
    }

    private static bool LaTuyenMep(Entity e) =>
        e is AecPipeRun or AecDuctRun or AecWireRun or AecCableTray;

    /// <summary>Hồ sơ một tuyến: độ dài luỹ tích theo các điểm, nửa rộng, cao độ đáy tuyệt đối hai đầu và bề cao.
    /// Trả lý do khi KHÔNG dựng được hồ sơ.</summary>
    public static (HoSoTuyen? Ho, string? LyDo) LapHoSoTuyen(Entity e, double sanMm, bool keBaoOn = true)
    {
        IReadOnlyList<Vec2> pts = e switch
        {
            AecPipeRun p => p.Path,
            AecDuctRun d => d.Path,
            AecWireRun w => w.Path,
            AecCableTray t => t.Path,
            _ => []
        };
        // A run needs at least two points to have any segment to compare.
        if (pts.Count < 2) return (null, "tuyến mới có dưới hai điểm nên chưa có đường để so trên mặt bằng.");

        if (!TryDocDayTuyen(e, out double dayDauMm, out double dayCuoiMm, out string? thoGhi))
            return (null, LyDoChuaKhai(thoGhi, TenLoaiTuyen(e)));

        // Lớp bảo ôn chỉ tính cho ống gió, và chỉ khi keBaoOn.
        double keBao = 0;
        HeMep he;
        double bang, nuaRong;
        switch (e)
        {
            case AecPipeRun p:
                he = HeMep.Nuoc;
                bang = Math.Max(0, p.DiameterMm);
                nuaRong = bang / 2;
                break;
            case AecDuctRun d:
                he = HeMep.Gio;
                if (keBaoOn) keBao = Math.Max(0, d.InsulationThicknessMm);
                bang = (d.Shape == DuctShape.Round ? Math.Max(0, d.DiameterMm)
                                                   : Math.Max(0, d.HeightMm)) + 2 * keBao;
                // For ducts the plan half-width comes from the plan width, while the vertical
                // extent comes from the diameter or height, so rectangular ducts are not treated
                // as square.
                nuaRong = d.PlanWidthMm / 2 + keBao;
                break;
            // Dây điện: lấy theo đường kính ống luồn (không có ống luồn thì bằng 0).
            case AecWireRun w:
                he = HeMep.Dien;
                bang = Math.Max(0, w.ConduitDiameterMm);
                nuaRong = bang / 2;
                break;
            case AecCableTray c:
                he = HeMep.Dien;
                // A non-finite tray height becomes 0, so the tray is checked as a flat band and
                // the result is not NaN.
                bang = double.IsFinite(c.HeightMm) ? Math.Max(0, c.HeightMm) : 0.0;
                nuaRong = c.NuaRongMm;
                break;
            default:
                return (null, "loại tuyến này chưa nằm trong phép dò.");
        }

        // This builds cumulative length at each point. Points at 0, 3000 and 5000 mm along the run
        // give [0, 3000, 5000], with a total of 5000.
        var quyUoc = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++) quyUoc[i] = quyUoc[i - 1] + Vec2.Distance(pts[i - 1], pts[i]);
        return (new HoSoTuyen(e, Nhan(e), he, pts, quyUoc,
                              quyUoc[^1], nuaRong,
                              sanMm + dayDauMm - keBao, sanMm + dayCuoiMm - keBao, bang), null);
    }

    private static string TenLoaiTuyen(Entity e) => e switch
    {
        AecPipeRun => "ống nước",
        AecDuctRun => "ống gió",
        AecWireRun => "tuyến dây",
        AecCableTray => "máng cáp",
        _ => "tuyến",
    };

    /// <summary>Lý do bỏ qua một tuyến vì cao độ đáy. Chưa khai thì nói rõ là chưa kết luận được —
    /// không dò được không có nghĩa là sạch.</summary>
    private static string LyDoChuaKhai(string? thoGhi, string loai) => thoGhi is null
        ? "chưa khai cao độ đáy, nên phép dò KHÔNG kết luận được — không phải là sạch. "
          + $"Lúc vẽ {loai} gõ Z để khai cao độ ĐÁY so với cốt sàn tầng (mm)."
        : $"cao độ đáy đang ghi \"{thoGhi}\" — không đọc ra số mm nào.";

    /// <summary>Hồ sơ dầm trên cao độ tuyệt đối. Dầm CHƯA khai <c>TopOffsetMm</c> thì mặt trên lấy theo
    /// quy ước ngầm — phép dò gắn cờ <c>QuyUocNgam</c> để nói thẳng ra.
    /// Trả <c>null</c> khi nhịp dầm gần như bằng 0 hoặc chiều cao tiết diện <c>≤ 0</c>.</summary>
    private static HoSoDam? LapHoSoDam(AecBeam dam, Level tang, double storeyHeightMm)
    {
        // Beams of near-zero span or zero depth are dropped and are not listed as unchecked.
        if (Vec2.Distance(dam.Start, dam.End) <= 1e-9) return null;
        if (dam.SectionDepthMm <= 0) return null;
        double dinh = dam.TopElevationMm(tang.ElevationMm, storeyHeightMm);
        double day = dam.SoffitElevationMm(tang.ElevationMm, storeyHeightMm);
        double nuaRong = Math.Max(0, dam.Width) / 2;
        // The flag is set when TopOffsetMm is null, so reports can say the top elevation was
        // assumed.
        return new HoSoDam(dam, Nhan(dam), day, dinh, nuaRong, dam.TopOffsetMm is null);
    }

    private static string Nhan(Entity e) => e switch
    {
        AecPipeRun p => string.IsNullOrWhiteSpace(p.Name) ? $"ống {p.SystemLabel} D{p.DiameterMm:0}" : $"{p.Name} (ống {p.SystemLabel} D{p.DiameterMm:0})",
        AecDuctRun d => string.IsNullOrWhiteSpace(d.Tag) ? $"ống gió {d.SizeLabel}" : $"{d.Tag} (ống gió {d.SizeLabel})",
        AecWireRun w => $"tuyến dây {w.RouteLabel}" + (w.ConduitDiameterMm > 0 ? $", ống luồn D{w.ConduitDiameterMm:0}" : ""),
        AecCableTray t => string.IsNullOrWhiteSpace(t.Tag) ? $"máng/thang cáp {t.SizeLabel}" : $"{t.Tag} (máng/thang cáp {t.SizeLabel})",
        AecBeam b => $"dầm {b.SectionLabel}",
        _ => e.EntityType
    };

    /// <summary>Tuyến × tuyến: mỗi cặp ở gần nhau trên mặt bằng chỉ xét một lần, dò bằng <see cref="SoCapTuyen"/>.</summary>
    private static void SoTuyenVoiTuyen(List<HoSoTuyen> tuyens, NguongVaCham ng, List<VaCham> ra, ref int soCap)
    {
        if (tuyens.Count < 2) return;

        // Chỉ mục không gian để chỉ xét các tuyến ở gần nhau.
        var chiSo = new GalbeLix.Core.Spatial.SpatialIndex(2000);
        chiSo.Rebuild(tuyens.Select(t => t.Vat));
        var viTri = new Dictionary<Guid, int>();
        for (int i = 0; i < tuyens.Count; i++) viTri[tuyens[i].Vat.Id] = i;
        double nuaRongLonNhat = tuyens.Max(t => t.NuaRongMm);

        for (int ia = 0; ia < tuyens.Count; ia++)
        {
            HoSoTuyen ht = tuyens[ia];
            // Hộp bao nới nửa rộng của tuyến, cộng nửa rộng lớn nhất trong danh sách và ngưỡng lớn nhất.
            var (mn, mx) = HopBao(ht.Duong, ht.NuaRongMm + nuaRongLonNhat + ng.LonNhatMm);
            foreach (Entity ung in chiSo.Query(mn, mx))
            {
                // Requiring ib > ia checks each pair once and skips a run against itself. Hits
                // that are not in the run list are ignored.
                if (!viTri.TryGetValue(ung.Id, out int ib) || ib <= ia) continue;
                soCap++;
                SoCapTuyen(ht, tuyens[ib], ng, ra);
            }
        }
    }

    /// <summary>Tuyến × dầm: lọc các dầm gần mỗi tuyến theo hộp bao rồi dò bằng <see cref="SoTuyenDam"/>.</summary>
    private static void SoTuyenVoiDam(List<HoSoTuyen> tuyens, List<HoSoDam> dams, List<VaCham> ra, ref int soCap)
    {
        if (tuyens.Count == 0 || dams.Count == 0) return;

        var chiSo = new GalbeLix.Core.Spatial.SpatialIndex(2000);
        chiSo.Rebuild(dams.Select(d => d.Dam));
        var tam = dams.ToDictionary(d => d.Dam.Id);

        foreach (HoSoTuyen ht in tuyens)
        {
            // The padding uses the widest beam in the list, so the query cannot miss a wide beam
            // near the run. The cost is that it returns some beams that are too far away, and the
            // exact test then rejects them.
            var (mn, mx) = HopBao(ht.Duong, ht.NuaRongMm + dams.Max(d => d.NuaRongMm));
            foreach (Entity ung in chiSo.Query(mn, mx))
            {
                if (!tam.TryGetValue(ung.Id, out HoSoDam hd)) continue;
                soCap++;
                SoTuyenDam(ht, hd, ra);
            }
        }
    }

    /// <summary>Hộp bao của đường gấp, nới <paramref name="pad"/> mỗi phía.</summary>
    private static (Vec2 Min, Vec2 Max) HopBao(IReadOnlyList<Vec2> pts, double pad)
    {
        double x0 = pts[0].X, x1 = pts[0].X, y0 = pts[0].Y, y1 = pts[0].Y;
        foreach (Vec2 q in pts)
        {
            x0 = Math.Min(x0, q.X); x1 = Math.Max(x1, q.X);
            y0 = Math.Min(y0, q.Y); y1 = Math.Max(y1, q.Y);
        }
        return (new Vec2(x0 - pad, y0 - pad), new Vec2(x1 + pad, y1 + pad));
    }

    /// <summary>Cặp KHÔNG xét: dây đi trên máng cáp, và hai máng cáp nối với nhau
    /// (<see cref="PhuKienMangCapDem.NoiNhau"/>).</summary>
    private static bool BoQuaCap(HoSoTuyen a, HoSoTuyen b) => (a.Vat, b.Vat) switch
    {
        (AecCableTray, AecWireRun) or (AecWireRun, AecCableTray) => true,
        (AecCableTray ca, AecCableTray cb) => PhuKienMangCapDem.NoiNhau(ca, cb),
        _ => false
    };

    /// <summary>Dò một cặp tuyến theo từng đôi đoạn thẳng và giữ va chạm nặng nhất;
    /// cùng cấp thì giữ cái có số mm lớn hơn.</summary>
    private static void SoCapTuyen(HoSoTuyen a, HoSoTuyen b, NguongVaCham ng, List<VaCham> ra)
    {
        // These skipped pairs produce neither reports nor unchecked entries, but they are still
        // counted in the pair total.
        if (BoQuaCap(a, b)) return;

        VaCham? tot = null;
        for (int ia = 0; ia + 1 < a.Duong.Count; ia++)
        for (int ib = 0; ib + 1 < b.Duong.Count; ib++)
        {
            var (bd, diem, t, u) = GanNhat(a.Duong[ia], a.Duong[ia + 1], b.Duong[ib], b.Duong[ib + 1]);

            // Hở hẹp tính trên MẶT BẰNG.
            double hoNgang = bd - a.NuaRongMm - b.NuaRongMm;
            // Pairs farther apart in plan than the largest threshold can never fall under any
            // threshold, so the elevation work is skipped for them.
            if (hoNgang > ng.LonNhatMm) continue;

            ElevationBand daiA = a.DaiTai(a.ThamSo(ia, t));
            ElevationBand daiB = b.DaiTai(b.ThamSo(ib, u));

            // Độ chồng theo cao độ tại điểm gần nhất.
            double chong = Math.Min(daiA.TopMm, daiB.TopMm) - Math.Max(daiA.BottomMm, daiB.BottomMm);
            // Positive means a vertical gap between the two bands and negative means they overlap
            // in elevation. This keeps the same sign convention as the plan gap.
            double lechTrenDuoi = -chong;

            MucVaCham muc;
            double soMm;
            double nguong = 0;

            // Both the plan and the elevation must overlap, or sit within the tolerance, to count
            // as an overlap. A pair that overlaps in only one of the two goes to the gap check
            // instead.
            if (hoNgang <= DungSaiMm && lechTrenDuoi <= DungSaiMm)
            {
                muc = MucVaCham.ChongLan;      // chồng cả trên mặt bằng lẫn theo cao độ
                soMm = chong;
            }
            else
            {
                double xa = Math.Max(0, hoNgang), xb = Math.Max(0, lechTrenDuoi);
                // Plan gap and vertical gap combine as the sides of a right triangle. A 30 mm plan
                // gap and a 40 mm vertical gap give a 50 mm surface-to-surface gap. A negative
                // side is clamped to 0, so a pair that overlaps in plan but is apart vertically
                // uses only the vertical gap.
                double khe = Math.Sqrt(xa * xa + xb * xb);     // khe Euclide giữa hai bề MẶT
                nguong = ChonNguong(a, b, daiA, daiB, ng);
                // The tolerance is taken off the threshold, so a gap within 1 mm of the threshold
                // counts as enough. With a 50 mm threshold, a 49.5 mm gap is not reported.
                if (khe >= nguong - DungSaiMm) continue;       // đủ khe hở thì không báo
                muc = MucVaCham.HoHep;
                soMm = -khe;
            }

            VaCham vc = DungVaCham(a, b, muc, diem, soMm, hoNgang, nguong);

            if (tot is VaCham cu)
            {
                // Keep the heaviest level first. A later segment pair with a lower level never
                // replaces it, whatever its millimetres, so a pair that overlaps somewhere is
                // never reported as only a tight gap.
                if (ThuTuNang(muc) < ThuTuNang(cu.Muc)) continue;
                // At the same level the larger value wins. For overlaps that is the deeper
                // overlap. For tight gaps the value is minus the gap, so the narrowest gap wins.
                if (ThuTuNang(muc) == ThuTuNang(cu.Muc) && soMm <= cu.ChongLanMm) continue;
            }
            tot = vc;
        }

        if (tot is VaCham kq) ra.Add(kq);
    }

    /// <summary>Khe hở tối thiểu giữa hai bề mặt: cùng hệ, ống nước nằm trên tuyến điện, hoặc khác hệ.</summary>
    private static double ChonNguong(HoSoTuyen a, HoSoTuyen b, ElevationBand daiA, ElevationBand daiB, NguongVaCham ng)
    {
        // Same-system pairs use the same-system threshold, whatever their elevations.
        if (a.He == b.He) return ng.HoCungHeMm;

        ElevationBand? nuoc = null, dien = null;
        if (a.He == HeMep.Nuoc && b.He == HeMep.Dien)
        {
            nuoc = daiA;
            dien = daiB;
        }
        else if (b.He == HeMep.Nuoc && a.He == HeMep.Dien)
        {
            nuoc = daiB;
            dien = daiA;
        }
        // Water counts as above electrical when its bottom is within the tolerance of the
        // electrical top or higher. Any other mixed pair uses the different-system threshold.
        if (nuoc.HasValue && dien.HasValue && nuoc.Value.BottomMm >= dien.Value.TopMm - DungSaiMm)
            return ng.HoNuocTrenDienMm;
        return ng.HoKhacHeMm;
    }

    private static VaCham DungVaCham(HoSoTuyen a, HoSoTuyen b, MucVaCham muc, Vec2 diem, double soMm, double hoNgang, double nguongMm)
    {
        string tai = $"tại ({diem.X:0}, {diem.Y:0})";
        string ket = muc == MucVaCham.ChongLan
            ? $"[{NhanMuc(muc)}] {a.Ten} × {b.Ten} {tai} — chồng {soMm:0} mm theo cao độ" +
              $", bóng mặt bằng chồng {-hoNgang:0} mm. Phải dời một trong hai."
            : $"[{NhanMuc(muc)}] {a.Ten} × {b.Ten} {tai} — chỉ còn {-soMm:0} mm, " +
              $"dưới ngưỡng gợi ý {nguongMm:0} mm. Ngưỡng là quy ước dựng hồ sơ của ZalleTia, " +
              "không phải điều khoản tiêu chuẩn.";
        return new VaCham(muc, a.Vat.Id, b.Vat.Id, a.Ten, b.Ten, diem, soMm, hoNgang, false, ket);
    }

    /// <summary>Một tuyến với MỘT DẦM. Được xếp cấp <see cref="MucVaCham.DamKetCau"/> — nặng nghề nhất, xếp trên
    /// <c>ChongLan</c> lẫn <c>HoHep</c>: đục dầm là quyết định KẾT CẤU, còn hai cấp dưới là chỉnh một chỗ lắp.
    /// Chỉ báo khi tuyến cắm vào thân dầm sâu hơn <see cref="DungSaiMm"/>; sát mép thì không báo.</summary>
    private static void SoTuyenDam(HoSoTuyen a, HoSoDam dam, List<VaCham> ra)
    {
        VaCham? tot = null;
        for (int ia = 0; ia + 1 < a.Duong.Count; ia++)
        {
            var (bd, diem, t, _) = GanNhat(a.Duong[ia], a.Duong[ia + 1], dam.Dam.Start, dam.Dam.End);
            double hoNgang = bd - a.NuaRongMm - dam.NuaRongMm;
            // The plan test for beams uses only the tolerance, not a clearance threshold. Only
            // actual plan contact with the beam is considered.
            if (hoNgang > DungSaiMm) continue;

            ElevationBand dai = a.DaiTai(a.ThamSo(ia, t));
            double khe = Math.Min(dai.TopMm, dam.DinhMm) - Math.Max(dai.BottomMm, dam.DayMm);
            // The run must cut into the beam body by more than the tolerance. A run that only
            // touches the soffit or the top is not reported.
            if (khe <= DungSaiMm) continue;

            string ghiChu = dam.QuyUocNgam
                ? " Dầm chưa khai TopOffsetMm nên mặt trên lấy theo quy ước ngầm (đáy sàn tầng trên); dầm hạ hay dầm ngược thì khai TopOffsetMm để chốt số thật."
                : "";
            string ket = $"[{NhanMuc(MucVaCham.DamKetCau)}] {a.Ten} × {dam.Ten} " +
                         $"tại ({diem.X:0}, {diem.Y:0}) — đâm vào thân dầm {khe:0} mm theo cao độ " +
                         $"(dầm chiếm +{dam.DayMm:0}…+{dam.DinhMm:0} mm). " +
                         "Đục dầm là quyết định kết cấu, " +
                         "không phải việc sửa trên bản vẽ." + ghiChu;

            // Cùng một dầm: giữ đoạn đâm sâu nhất.
            var vc = new VaCham(MucVaCham.DamKetCau, a.Vat.Id, dam.Dam.Id,
                                a.Ten, dam.Ten, diem, khe, hoNgang, dam.QuyUocNgam, ket);
            // For one run against one beam, only the deepest penetration is kept, so one report is
            // produced per pair.
            if (tot is VaCham cu && khe <= cu.ChongLanMm) continue;
            tot = vc;
        }
        if (tot is VaCham kq) ra.Add(kq);
    }

    /// <summary>Khoảng cách gần nhất giữa hai đoạn thẳng trên mặt bằng, điểm giữa cặp điểm gần nhất,
    /// và tham số tương ứng trên từng đoạn. Hai đoạn cắt nhau thì khoảng cách bằng 0.</summary>
    private static (double KhoangCach, Vec2 Diem, double T, double U) GanNhat(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)
    {
        Vec2 da = a1 - a0;
        Vec2 db = b1 - b0;
        Vec2 w = a0 - b0;
        double cheo = Vec2.Cross(da, db);
        // Near-parallel or degenerate segments skip the intersection test and fall back to the
        // endpoint projections.
        if (Math.Abs(cheo) > 1e-12)
        {
            double t = -Vec2.Cross(w, db) / cheo;
            double u = -Vec2.Cross(w, da) / cheo;
            if (t >= 0 && t <= 1 && u >= 0 && u <= 1)
                return (0, a0 + da * t, t, u);
        }

        (double KhoangCach, Vec2 Diem, double T, double U) tot = (double.MaxValue, a0, 0, 0);
        void Xet(Vec2 p, double tp, Vec2 q0, Vec2 q1, bool pThuocA)
        {
            var (tq, chan) = ChieuLen(p, q0, q1);
            double kc = Vec2.Distance(p, chan);
            if (kc >= tot.KhoangCach) return;
            // The reported point is the midpoint of the closest pair. The parameters are swapped
            // back so that T always belongs to segment a and U to segment b.
            tot = (kc, (p + chan) * 0.5, pThuocA ? tp : tq, pThuocA ? tq : tp);
        }

        Xet(a0, 0, b0, b1, true);
        Xet(a1, 1, b0, b1, true);
        Xet(b0, 0, a0, a1, false);
        Xet(b1, 1, a0, a1, false);
        return tot;
    }

    /// <summary>Chiếu điểm <paramref name="p"/> lên đoạn <paramref name="a"/>–<paramref name="b"/>: tham số bị kẹp
    /// vào <c>[0,1]</c> và trả luôn điểm nằm trên đoạn. Một hàm, dùng CHO CẢ HAI CHIỀU.</summary>
    private static (double T, Vec2 Diem) ChieuLen(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 v = b - a;
        double mau = Vec2.Dot(v, v);
        // A zero-length segment projects every point onto its start.
        if (mau <= 1e-12) return (0, a);
        double ts = Math.Clamp(Vec2.Dot(p - a, v) / mau, 0, 1);
        return (ts, a + v * ts);
    }

    /// <summary>Hồ sơ một tuyến MEP: đường trên mặt bằng, độ dài luỹ tích, nửa rộng, cao độ đáy hai đầu và bề cao.</summary>
    public readonly record struct HoSoTuyen(
        Entity Vat,
        string Ten,
        HeMep He,
        IReadOnlyList<Vec2> Duong,
        IReadOnlyList<double> CongDon,
        double TongDaiMm,
        double NuaRongMm,
        double DayDauMm,
        double DayCuoiMm,
        double CaoMm)
    {
        /// <summary>Dải cao độ của tuyến tại tham số <paramref name="s"/> (0 = đầu, 1 = cuối), nội suy tuyến tính.</summary>
        public ElevationBand DaiTai(double s)
        {
            // Bottom elevation is interpolated linearly between the two ends. Ends at 2800 and
            // 2600 give 2700 at s = 0.5.
            double day = DayDauMm + (DayCuoiMm - DayDauMm) * Math.Clamp(s, 0, 1);
            return new ElevationBand(day, day + CaoMm);
        }

        /// <summary>Đổi tham số <paramref name="t"/> trên đoạn thứ <paramref name="i"/> sang tham số trên cả tuyến.</summary>
        public double ThamSo(int i, double t) =>
            TongDaiMm <= 1e-9 ? 0 : (CongDon[i] + t * (CongDon[i + 1] - CongDon[i])) / TongDaiMm;

        /// <summary>Từng đoạn của tuyến: hộp bao trên mặt bằng (đã nới nửa rộng) và dải cao độ bao cả đoạn.</summary>
        public IEnumerable<(Vec2 Min, Vec2 Max, ElevationBand Dai)> Doan()
        {
            for (int i = 0; i + 1 < Duong.Count; i++)
            {
                var (mn, mx) = HopBao([Duong[i], Duong[i + 1]], NuaRongMm);
                ElevationBand dau = DaiTai(ThamSo(i, 0));
                ElevationBand cuoi = DaiTai(ThamSo(i, 1));
                // On a sloped segment the band spans both ends, so it covers the whole segment.
                yield return (mn, mx, new ElevationBand(Math.Min(dau.BottomMm, cuoi.BottomMm), Math.Max(dau.TopMm, cuoi.TopMm)));
            }
        }
    }

    /// <summary>Hồ sơ một dầm: cao độ đáy/đỉnh tuyệt đối, nửa rộng, và cờ mặt trên lấy theo quy ước ngầm.</summary>
    private readonly record struct HoSoDam(
        AecBeam Dam,
        string Ten,
        double DayMm,
        double DinhMm,
        double NuaRongMm,
        bool QuyUocNgam);
}
