using System.Globalization;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Standards;

/// <summary>
/// So sánh hai bản vẽ theo hình học.
///
/// Cách làm: mỗi thực thể được mã thành một "đầu" = loại + dãy số hình học + thuộc tính theo cấu hình.
/// Hai thực thể khớp khi cùng loại, tâm nằm trong các ô lưới lân cận và mọi số lệch nhau dưới dung
/// sai. Khối chèn mang thêm dấu hình học của định nghĩa khối. Phần chỉ có ở một bên được gom thành
/// cụm và dựng đám mây sửa đổi; kết quả lưu vào <see cref="KetQuaSoSanh"/>.
/// </summary>
public static class SoSanhHinhHoc
{
    /// <summary>Góc ở tâm của mỗi cung mây, tính bằng độ.</summary>
    public const double GocCungMayDo = 110d;

    private const int SauKhoiToiDa = 8;

    /// <summary>
    /// So sánh bản này với bản kia. Thực thể bản kia được xếp vào lưới băm theo (loại, ô của tâm);
    /// mỗi thực thể bản này tìm trong chín ô quanh tâm một thực thể cùng loại có các số lệch dưới dung sai.
    /// </summary>
    public static KetQuaSoSanh So(ProjectDocument banNay, ProjectDocument banKia, CaiDatSoSanh cd)
    {
        var kq = new KetQuaSoSanh();
        double dungSai = cd.DungSai;
        // The grid cell is twice the tolerance but never under 1 unit. A matching partner then
        // lies in the same cell or an adjacent one, so nine cells suffice. Example: tolerance 0.8
        // gives a 1.6-unit cell, and tolerance 0.2 gives a 1-unit cell.
        double o = Math.Max(1d, dungSai * 2d);
        var lopNay = banNay.Layers.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var lopKia = banKia.Layers.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var khoiNay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var khoiKia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var luoi = new Dictionary<(string, long, long), List<(Entity Vat, Dau Ma)>>();
        var conLai = new HashSet<Entity>(ReferenceEqualityComparer.Instance);

        foreach (var e in banKia.ModelEntities)
        {
            if (e is null) continue;
            if (e is CadHatch && !cd.SoMangTo) { kq.SoMangToBoQua++; continue; }
            var dau = LayDau(banKia, e, lopKia, khoiKia, cd);
            // The key holds the type string, so only entities with an identical type and
            // configured-attribute string can ever meet in one bucket.
            var khoa = (dau.Loai, (long)Math.Floor(dau.Tam.X / o), (long)Math.Floor(dau.Tam.Y / o));
            if (!luoi.TryGetValue(khoa, out var ds)) luoi[khoa] = ds = new();
            ds.Add((e, dau));
            conLai.Add(e);
        }

        foreach (var e in banNay.ModelEntities)
        {
            if (e is null) continue;
            if (e is CadHatch && !cd.SoMangTo)
            {
                // Hatches that are skipped still count as common, so they get no cloud and do not
                // appear in the this-only list.
                kq.NhomCua[e] = NhomSoSanh.Chung;
                kq.SoMangToBoQua++;
                continue;
            }
            var dau = LayDau(banNay, e, lopNay, khoiNay, cd);
            long ox = (long)Math.Floor(dau.Tam.X / o);
            long oy = (long)Math.Floor(dau.Tam.Y / o);
            Entity? khop = null;
            // The loops stop at the first match rather than the closest one, so the pairing
            // depends on cell and list order.
            for (int dx = -1; dx <= 1 && khop is null; dx++)
                for (int dy = -1; dy <= 1 && khop is null; dy++)
                {
                    if (!luoi.TryGetValue((dau.Loai, ox + dx, oy + dy), out var ds)) continue;
                    for (int k = 0; k < ds.Count; k++)
                        if (BangNhau(ds[k].Ma.So, dau.So, dungSai))
                        {
                            khop = ds[k].Vat;
                            // The matched entity is removed from its bucket, so each entity of the
                            // other drawing pairs with at most one entity of this drawing.
                            // Duplicates pair one to one, in order of appearance.
                            ds.RemoveAt(k);
                            break;
                        }
                }
            if (khop is not null)
            {
                conLai.Remove(khop);
                kq.NhomCua[e] = NhomSoSanh.Chung;
                kq.SoChung++;
            }
            else
            {
                kq.NhomCua[e] = NhomSoSanh.ChiBanNay;
                kq.ChiBanNay.Add(e);
            }
        }

        // Walking the other drawing again, instead of the set, keeps the other-only list in
        // drawing order. The reference-equality set stops overridden Equals from merging distinct
        // entities.
        foreach (var e in banKia.ModelEntities)
            if (e is not null && conLai.Contains(e))
            {
                kq.ChiBanKia.Add(e);
                // Other-only entities are stored exploded, because their bounding boxes are later
                // taken without access to the other drawing's blocks.
                MoRa(banKia, e, kq.HinhChiBanKia, 0);
            }

        DungMay(banNay, kq, cd);
        return kq;
    }

    private static bool BangNhau(double[] a, double[] b, double tol)
    {
        // Arrays of different length never match. A polyline with one extra vertex, or a block
        // whose Y scale changes to or from 1, therefore counts as different.
        if (a.Length != b.Length) return false;
        for (var i = 0; i < a.Length; i++)
            if (!(Math.Abs(a[i] - b[i]) < tol)) return false;
        return true;
    }

    private sealed record Dau(string Loai, double[] So, Vec2 Tam);

    private static Dau LayDau(ProjectDocument doc, Entity e,
        Dictionary<Guid, string> lop, Dictionary<string, string> dauKhoi, CaiDatSoSanh cd)
    {
        var so = new List<double>(8);
        var loai = new StringBuilder(e.EntityType);
        void Them(Vec2 p) { so.Add(p.X); so.Add(p.Y); }

        switch (e)
        {
            case CadLine l:
            {
                // Đoạn đổi chiều vẫn là cùng một hình: xếp hai đầu theo (x, y) trước khi lập dấu.
                var (a, b) = XepCap(l.Start, l.End);
                Them(a); Them(b);
                break;
            }
            case CadArc a:
            {
                // Same (x, y) ordering as lines, so an arc with swapped endpoints still matches.
                // The midpoint stays fixed in the middle.
                var (s, ketThuc) = a.Start.X < a.End.X || (a.Start.X == a.End.X && a.Start.Y <= a.End.Y)
                    ? (a.Start, a.End) : (a.End, a.Start);
                Them(s); Them(a.Mid); Them(ketThuc);   // hai đầu xếp theo (x, y), điểm giữa ở giữa
                break;
            }
            case CadCircle c:
                Them(c.Center); so.Add(c.Radius);   // các số được so từng cái theo vị trí
                break;
            case CadPoint p:
                Them(p.Position);
                break;
            case CadPolyline pl:
                loai.Append(pl.IsClosed ? "|kin" : "|ho");
                // Các đỉnh theo thứ tự, rồi độ phồng của từng đoạn.
                foreach (var v in pl.Vertices) Them(v);
                foreach (var b in pl.Bulges) so.Add(b);
                break;
            case CadEllipse el:
                Them(el.Center); Them(el.MajorAxisEnd);        // tâm và điểm cuối trục chính
                so.Add(el.MinorRadius);
                if (!el.IsFull)    // cung elip: tham số đầu đã chuẩn hóa và góc quét
                {
                    so.Add(CadEllipse.ChuanHoaThamSo(el.StartParam));
                    so.Add(el.Sweep);
                }
                break;
            case CadText t:
                // Nội dung, chữ đè và kiểu chữ đi qua thuộc tính; số chỉ giữ điểm đặt.
                Them(t.Position);
                break;
            case CadHatch h:
                // Chỉ đường biên vào số.
                foreach (var d in h.Boundary) Them(d);
                break;
            case CadBlockReference r:
            {
                // Tên khối, dấu hình học của định nghĩa khối và cờ lật vào loại; số = điểm chèn,
                // tỉ lệ, góc xoay, thêm tỉ lệ Y/Z khi khác 1.
                loai.Append("|khoi=").Append(r.BlockName.ToUpperInvariant())
                    .Append('#').Append(DauKhoi(doc, r.BlockName, dauKhoi))
                    .Append(r.SoiGuong ? "|lat" : "");
                Them(r.Insertion);
                so.Add(r.Scale); so.Add(r.RotationRad);
                // Y and Z scales are added only when they differ from 1. This keeps the array
                // length the same as for blocks with plain uniform scale.
                if (Math.Abs(r.TiLeY - 1) > 1e-12) so.Add(r.TiLeY);
                if (Math.Abs(r.TiLeZ - 1) > 1e-12) so.Add(r.TiLeZ);
                break;
            }
            case CadXref x:
                // Tên tệp tham chiếu vào loại; số = điểm chèn, tỉ lệ, góc xoay.
                loai.Append("|xref=").Append(Path.GetFileName(x.Path ?? "").ToUpperInvariant());
                Them(x.Insertion);
                so.Add(x.Scale); so.Add(x.RotationRad);
                break;
            default:
            {
                // Loại khác: lấy các điểm bắt; không có điểm bắt thì lấy hộp bao.
                bool coDo = false;
                foreach (var d in e.GetSnapPoints()) { Them(d); coDo = true; }
                if (!coDo && e.TryGetBounds(out var mn, out var mx)) { Them(mn); Them(mx); }
                break;
            }
        }

        // Thuộc tính lấy từ EntityFingerprint; chỉ giữ nhãn được bật trong cấu hình.
        var tenLop = lop.TryGetValue(e.LayerId, out var t1) ? t1 : "";
        foreach (var (nhan, giaTri) in EntityFingerprint.Attributes(e, tenLop, ""))
            if (SoNhan(nhan, cd)) loai.Append('|').Append(nhan).Append('=')
                .Append(ChuanHoaGiaTri(nhan, giaTri));

        // The grid centre comes from the first two numbers. For lines and arcs that is the sorted
        // first endpoint, not the true centre.
        return new Dau(loai.ToString(), so.ToArray(), TamCua(e, so));
    }

    private static bool SoNhan(string nhan, CaiDatSoSanh cd) => nhan switch
    {
        // Tầng không bao giờ được so.
        "tầng" => false,
        "lớp" => (cd.SoThuocTinh & 2) != 0,
        "màu" or "kiểu nét" or "độ trong" or "bề dày nét" or "giai đoạn" or "ẩn"
            => (cd.SoThuocTinh & 1) != 0,
        "nội dung" or "chữ đè" => cd.SoChu,
        _ => true,
    };

    private static string ChuanHoaGiaTri(string nhan, string giaTri)
    {
        // Kiểu chữ trống hoặc mặc định được coi là Standard.
        if (nhan != "kiểu chữ") return giaTri;
        var k = (giaTri ?? "").Trim();
        if (k.Length == 0 || k == "(mặc định)") k = "Standard";
        return k.ToUpperInvariant();
    }

    /// <summary>Dấu hình học của một định nghĩa khối (bỏ lớp và tầng), lưu đệm theo tên khối.</summary>
    private static string DauKhoi(ProjectDocument doc, string ten, Dictionary<string, string> dem)
    {
        if (dem.TryGetValue(ten, out var dau)) return dau;
        if (!doc.Blocks.TryGetValue(ten, out var khoi) || khoi?.Entities is not { } ds)
            return dem[ten] = "";
        return dem[ten] = string.Join(";", ds.Where(x => x is not null)
            .Select(x => EntityFingerprint.Geometry(x) + "~"
                + EntityFingerprint.AttributeKey(
                    EntityFingerprint.Attributes(x, "", "").Where(a => a.Item1 is not ("lớp" or "tầng")).ToList()))
            .OrderBy(s => s, StringComparer.Ordinal));
    }

    private static (Vec2 A, Vec2 B) XepCap(Vec2 a, Vec2 b)
        => a.X < b.X || (a.X == b.X && a.Y <= b.Y) ? (a, b) : (b, a);

    /// <summary>Tâm dùng cho lưới: hai số đầu; không có thì tâm hộp bao; cuối cùng là gốc tọa độ.</summary>
    private static Vec2 TamCua(Entity e, List<double> so)
        => so.Count >= 2 ? new Vec2(so[0], so[1])
            : e.TryGetBounds(out var mn, out var mx) ? new Vec2((mn.X + mx.X) / 2, (mn.Y + mx.Y) / 2)
            : Vec2.Zero;

    // ───────────────────────── Mở khối / XREF đệ quy ─────────────────────────

    /// <summary>Mở một thực thể thành các nét thường, đệ quy qua XREF và khối chèn tới độ sâu giới hạn;
    /// phần không mở được thì giữ nguyên.</summary>
    public static void MoRa(ProjectDocument nguon, Entity vat, List<Entity> ra, int sau)
    {
        if (vat is CadXref x)
        {
            // An empty XREF, or one reached at the depth limit, is kept whole. Content items are
            // cloned before recursion, so the XREF's own list is never changed.
            if (x.Content.Count == 0 || sau >= SauKhoiToiDa) { ra.Add(vat.CloneEntity()); return; }
            foreach (var e in x.Content) if (e is not null) MoRa(nguon, e.CloneEntity(), ra, sau + 1);
            return;
        }
        if (vat is CadBlockReference br && sau < SauKhoiToiDa
            && nguon.Blocks.TryGetValue(br.BlockName, out var khoi) && khoi?.Entities is { Count: > 0 } ds)
        {
            var lop0 = nguon.Layers.FirstOrDefault(l => string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase))?.Id;
            // Entities are cloned (or built from attribute definitions) before being transformed.
            // This leaves the block definition unchanged.
            foreach (var ct in KhoiDong.ApThamSo(khoi, br))
            {
                if (ct is null) continue;
                Entity e = ct is CadAttributeDef tt ? br.ThuocTinhTheoBanChen(tt) : ct.CloneEntity();
                e.Transform(br.RaToaDoBanVe);
                br.DuaChuTheoBanChen(e, lat: false);   // đưa chữ theo phép chèn
                // Nét không lớp hoặc trên lớp 0 nhận lớp của khối chèn; màu ByBlock nhận màu khối chèn.
                if (e.LayerId == Guid.Empty || (lop0 is { } l0 && e.LayerId == l0)) e.LayerId = br.LayerId;
                // Colour index 0 is treated as ByBlock here.
                if (e.ColorIndex == 0) e.ColorIndex = br.ColorIndex;
                e.LevelId = br.LevelId;   // tầng luôn theo khối chèn
                MoRa(nguon, e, ra, sau + 1);
            }
            return;
        }
        // Only the top-level entity is cloned. Deeper entities are already fresh copies made
        // above.
        ra.Add(sau == 0 ? vat.CloneEntity() : vat);
    }

    /// <summary>Hộp bao của một thực thể. Khối chèn và XREF lấy hợp hộp bao các nét đã mở ra;
    /// không mở ra được nét nào thì lấy điểm chèn.</summary>
    public static bool HopBao(ProjectDocument nguon, Entity e, out Vec2 min, out Vec2 max)
    {
        if (e is not (CadBlockReference or CadXref))
            return e.TryGetBounds(out min, out max) || DiemBao(e, out min, out max);

        var ra = new List<Entity>();
        MoRa(nguon, e, ra, 0);
        bool co = false; Vec2 min0 = default, max0 = default;
        foreach (var nvat in ra)
        {
            // Nested references that stayed unexpanded at the depth limit are skipped, so they add
            // nothing to the box.
            if (nvat is CadBlockReference or CadXref) continue;
            if (!nvat.TryGetBounds(out var hMin, out var hMax) && !DiemBao(nvat, out hMin, out hMax)) continue;
            if (!co) { min0 = hMin; max0 = hMax; co = true; }
            else
            {
                min0 = new Vec2(Math.Min(min0.X, hMin.X), Math.Min(min0.Y, hMin.Y));
                max0 = new Vec2(Math.Max(max0.X, hMax.X), Math.Max(max0.Y, hMax.Y));
            }
        }
        if (!co)   // không mở ra được nét nào: tụt về điểm chèn để luôn xếp được
        {
            // Falling back to the insertion point means a block with no usable geometry still
            // yields a degenerate box and still gets a cloud.
            if (e is CadBlockReference rr) { min = max = rr.Insertion; return true; }
            if (e is CadXref xx) { min = max = xx.Insertion; return true; }
            min = max = default; return false;
        }
        min = min0; max = max0; return true;
    }

    /// <summary>Hộp bao dựng từ các điểm bắt, cho thực thể không tự cho hộp bao.</summary>
    private static bool DiemBao(Entity e, out Vec2 min, out Vec2 max)
    {
        bool co = false;
        min = max = default;
        foreach (var d in e.GetSnapPoints())
        {
            if (!co) { max = min = d; co = true; continue; }
            min = new Vec2(Math.Min(min.X, d.X), Math.Min(min.Y, d.Y));
            max = new Vec2(Math.Max(max.X, d.X), Math.Max(max.Y, d.Y));
        }
        return co;
    }

    // ───────────────────────── Dựng mây ─────────────────────────

    /// <summary>
    /// Gom phần khác biệt thành cụm và dựng đám mây sửa đổi.
    ///
    /// Mỗi hộp bao được nở thêm một lề (phần nghìn đường chéo của toàn vùng, theo cấu hình); các hộp
    /// chạm nhau vào cùng một cụm, rồi các cụm có hộp bao chồng nhau được gộp đến khi không còn cặp
    /// nào. Mỗi cụm cho một đường bao (hình chữ nhật hoặc bao lồi) và một đường mây dọc đường bao.
    /// </summary>
    private static void DungMay(ProjectDocument banNay, KetQuaSoSanh kq, CaiDatSoSanh cd)
    {
        var hopBao = new List<(Vec2 Min, Vec2 Max)>();
        foreach (var e in kq.ChiBanNay)
            if (HopBao(banNay, e, out var hMin, out var hMax)) hopBao.Add((hMin, hMax));
        foreach (var e in kq.HinhChiBanKia)
            if (e.TryGetBounds(out var hMin, out var hMax) || DiemBao(e, out hMin, out hMax))
                hopBao.Add((hMin, hMax));
        if (hopBao.Count == 0) return;

        var goc = new Vec2(hopBao.Min(h => h.Min.X), hopBao.Min(h => h.Min.Y));
        double leMay = (new Vec2(hopBao.Max(h => h.Max.X), hopBao.Max(h => h.Max.Y)) - goc).Length;
        // The margin setting is clamped to 1–20 thousandths of the diagonal. Example: a diagonal
        // of 5000 with setting 4 gives a margin of 20. A zero or NaN diagonal falls back to 1.
        double le = Math.Clamp(cd.LeMay, 1, 20) / 1000d * leMay;
        if (!(le > 1e-9)) le = 1;
        kq.LeMay = le;

        // Hộp nở thêm lề mỗi phía: hai nét chạm nhau trở thành hai hộp chồng nhau.
        var no = hopBao.Select(h => (new Vec2(h.Min.X - le, h.Min.Y - le), new Vec2(h.Max.X + le, h.Max.Y + le))).ToList();
        var cha = Enumerable.Range(0, no.Count).ToArray();
        // Union-find with path halving.
        int Goc(int i) { while (cha[i] != i) i = cha[i] = cha[cha[i]]; return i; }
        // Quét theo min.X, giữ danh sách hộp còn chạm theo X; chạm cả theo Y thì gộp cụm.
        var hoatDong = new List<int>();
        foreach (var i in Enumerable.Range(0, no.Count).OrderBy(k => no[k].Item1.X).ToList())
        {
            // Boxes whose max X lies left of the current min X can never touch later boxes,
            // because boxes are visited in ascending min X.
            hoatDong.RemoveAll(j => no[j].Item2.X < no[i].Item1.X);
            foreach (var j in hoatDong)
                if (no[j].Item1.Y <= no[i].Item2.Y && no[i].Item1.Y <= no[j].Item2.Y)
                    cha[Goc(i)] = Goc(j);
            hoatDong.Add(i);
        }
        var cum = Enumerable.Range(0, no.Count).GroupBy(Goc).Select(g => g.ToList()).ToList();

        (Vec2 Min, Vec2 Max) HopCum(List<int> c) => (
            new Vec2(c.Min(k => no[k].Item1.X), c.Min(k => no[k].Item1.Y)),
            new Vec2(c.Max(k => no[k].Item2.X), c.Max(k => no[k].Item2.Y)));

        // Hai cụm có hộp bao chồng nhau thì gộp, lặp đến khi không còn cặp nào.
        bool ggThe; do { ggThe = false;
        var gg = cum.Select(c => HopCum(c)).ToList();
        for (int a = 0; a < cum.Count && !ggThe; a++)
            for (int b = a + 1; b < cum.Count && !ggThe; b++)
                if (gg[a].Min.X <= gg[b].Max.X && gg[b].Min.X <= gg[a].Max.X
                    && gg[a].Min.Y <= gg[b].Max.Y && gg[b].Min.Y <= gg[a].Max.Y)
                {
                    // After each merge the pair scan starts again with fresh cluster boxes,
                    // because the merged box can now overlap clusters already checked.
                    cum[a].AddRange(cum[b]); cum.RemoveAt(b); ggThe = true;
                }
        } while (ggThe && cum.Count > 1);

        var chokhac = new List<ChoKhac>();
        foreach (var cc in cum)
        {
            // Hộp bao của cụm; đường bao là bao lồi hoặc hình chữ nhật theo cấu hình.
            Vec2 min = new Vec2(cc.Min(i => no[i].Item1.X), cc.Min(i => no[i].Item1.Y));
            Vec2 max = new Vec2(cc.Max(i => no[i].Item2.X), cc.Max(i => no[i].Item2.Y));
            // The convex hull is built over the corners of the expanded boxes, so the outline
            // already includes the margin.
            var duongBao = cd.HinhMay == 1
                ? BaoLoi(cc.SelectMany(i => new[] { no[i].Item1, new Vec2(no[i].Item1.X, no[i].Item2.Y),
                    no[i].Item2, new Vec2(no[i].Item2.X, no[i].Item1.Y) }).ToList())
                : new List<Vec2> { min, new Vec2(min.X, max.Y), max, new Vec2(max.X, min.Y) };
            chokhac.Add(new ChoKhac
            {
                Min = min, Max = max, DuongBao = duongBao,
                May = DungDuongMay(duongBao, le), SoVat = cc.Count,
            });
        }
        // Sắp từ trên xuống, rồi từ trái sang phải.
        kq.ChoKhac.AddRange(chokhac.OrderByDescending(d => Math.Round(d.Max.Y, 6)).ThenBy(d => d.Min.X));
    }

    /// <summary>
    /// Dựng đường mây kín dọc đường bao: mỗi cạnh được chia thành các cung dài khoảng hai lần lề,
    /// mọi cung cùng một độ phồng.
    /// </summary>
    public static CadPolyline DungDuongMay(IReadOnlyList<Vec2> bao, double le)
    {
        var dinh = new List<Vec2>();
        // Độ phồng = -tan(góc cung / 4): cung theo chiều kim đồng hồ.
        double la = -Math.Tan(Math.PI * GocCungMayDo / 180 / 4);
        double buoc = Math.Max(2 * le, 1e-9);
        for (int i = 0; i < bao.Count; i++)
        {
            var a = bao[i]; var b = bao[(i + 1) % bao.Count];
            double dd = (b - a).Length;
            // Example: an edge of 100 with margin 10 (step 20) gives 5 arcs. Edges shorter than
            // half a step still get one arc, and zero-length edges are skipped.
            int n; if (dd < 1e-12) continue; n = Math.Max(1, (int)Math.Round(dd / buoc, MidpointRounding.AwayFromZero));
            // Only the start of each edge is added. The next edge, or the closing segment,
            // supplies the end point.
            for (int k = 0; k < n; k++) dinh.Add(a + (b - a) * ((double)k / n));
        }
        return new CadPolyline { Vertices = dinh, Bulges = Enumerable.Repeat(la, dinh.Count).ToList(), IsClosed = true };
    }

    private static List<Vec2> BaoLoi(List<Vec2> diem)
    {
        var d = diem.Distinct().OrderBy(v => v.X).ThenBy(v => v.Y).ToList();
        double X(Vec2 o, Vec2 h, Vec2 i) => (h.X - o.X) * (i.Y - o.Y) - (h.Y - o.Y) * (i.X - o.X);
        // With fewer than three distinct points no hull is possible, so the points are returned as
        // they are.
        if (d.Count < 3) return d;
        var duoi = new List<Vec2>(); foreach (var p in d) { while (duoi.Count >= 2 && X(duoi[^2], duoi[^1], p) <= 0) duoi.RemoveAt(duoi.Count - 1); duoi.Add(p); }
        var tren = new List<Vec2>(); for (int i = d.Count - 1; i >= 0; i--) { var p = d[i]; while (tren.Count >= 2 && X(tren[^2], tren[^1], p) <= 0) tren.RemoveAt(tren.Count - 1); tren.Add(p); }
        duoi.RemoveAt(duoi.Count - 1); tren.RemoveAt(tren.Count - 1);
        // The monotone chain yields a counter-clockwise loop. Reversing it makes the loop
        // clockwise, to match the clockwise cloud bulge.
        var vong = duoi.Concat(tren).ToList(); vong.Reverse(); return vong;
    }

    /// <summary>Đọc số màu ACI (1–255); sai dạng hoặc ngoài khoảng thì trả giá trị mặc định.</summary>
    public static int MauAci(string? giaTri, int macDinh)
    {
        if (!int.TryParse((giaTri ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var k)
            || k is < 1 or > 255) return macDinh;
        return k;
    }
}
