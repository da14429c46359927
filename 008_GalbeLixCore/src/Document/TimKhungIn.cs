using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Document;

/// <summary>
/// Tìm các khung in tự động — khối hay hình chữ nhật đánh dấu từng tờ. Có
/// hai cách: chải cả bản vẽ theo TÊN khối hoặc lấy mọi hình chữ nhật trên một lớp. Hai cách
/// dùng chung đúng một phần sau việc ra danh sách khung: cắt theo vùng, bỏ khung vẽ chồng
/// hai lần và khung lọt trong khung khác, rồi xếp thứ tự.
/// </summary>
public static class TimKhungIn
{
    /// <summary>Thẻ số tờ thường gặp ở khối in sẵn — chính tả không dấu, đã lọc ký tự để chịu được cả SHEET_NO lẫn SHEET.NO.</summary>
    private static readonly HashSet<string> TheSoTo = new(StringComparer.Ordinal)
    {
        "SOTO", "SOBANVE", "BANVESO", "SOHIEUBANVE", "KYHIEUBANVE", "KYHIEUTO",
        "MASOBANVE", "SHEET", "SHEETNO", "SHEETNUM", "SHEETNUMBER", "DRAWINGNO", "DWGNO",
    };

    /// <summary>Tách chuỗi nhập ở hộp thoại (mỗi tên cách nhau bởi ';' hoặc ',') thành danh sách tên khối.</summary>
    public static IReadOnlyList<string> TachTenKhoi(string chuoi)
    {
        var ds = new List<string>();
        // A null input yields an empty list instead of throwing.
        foreach (var d in (chuoi ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var ten = d.Trim();
            // Duplicates are found by normalized name, ignoring case, and the first spelling typed
            // is kept.
            if (ten.Length == 0 || ds.Any(t => string.Equals(ChuanTen(t), ChuanTen(ten), StringComparison.OrdinalIgnoreCase)))
                continue;
            ds.Add(ten);
        }

        return ds;
    }

    /// <summary>
    /// Khung của mọi bản chèn thuộc một (hoặc nhiều) khối — tên khối có thể chứa
    /// <c>*</c> và <c>?</c>.
    /// </summary>
    public static KetQuaTimKhung TheoKhoi(ProjectDocument doc, IEnumerable<string> tenKhoi,
        PlotRect? vung = null, ThuTuTrang thuTu = ThuTuTrang.TheoThuTuVe)
    {
        var ghiChu = new List<string>();
        // Blank names are dropped here, but duplicates are not, so a pattern typed twice is
        // matched twice.
        var mau = tenKhoi.Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        if (mau.Count == 0)
        {
            ghiChu.Add("Chưa nhập tên khối khung tên nào.");
            return new KetQuaTimKhung(Array.Empty<KhungIn>(), ghiChu);
        }

        var boKhop = mau.Select(TaoBoKhop).ToList();
        for (int i = 0; i < mau.Count; i++)
        {
            // A pattern with no matching block definition only adds a warning; the search still
            // runs with the other patterns.
            if (!doc.Blocks.Keys.Any(boKhop[i]))
                ghiChu.Add(string.Format("Không có khối nào tên \"{0}\" trong bản vẽ.", mau[i]));
        }

        var khung = new List<KhungIn>();
        int thuTuVe = 0;
        var khoiKhongCoHinh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entity in doc.ModelEntities)
        {
            // Every model entity is counted, not only matches. ThuTuVe is therefore the position
            // in the whole drawing, which later breaks ties and decides which duplicate survives.
            int v = thuTuVe++;
            if (entity is not CadBlockReference chen || !boKhop.Any(k => k(chen.BlockName)))
                continue;
            var k = KhungCuaBanChen(doc, chen, v);
            // The set ignores case, so each empty block is reported once however many insertions
            // it has.
            if (k is null) khoiKhongCoHinh.Add(chen.BlockName);
            else khung.Add(k);
        }

        // Đúng một lời cảnh báo cho mỗi khối khớp tên mà không có hình nào.
        foreach (var ten in khoiKhongCoHinh)
            ghiChu.Add(string.Format("Khối \"{0}\" không có hình nào để làm khung — bỏ qua các bản chèn của nó.", ten));

        return HoanTat(khung, vung, thuTu, ghiChu, "khối " + string.Join(", ", mau.Select(t => $"\"{t}\"")));
    }

    /// <summary>Mọi hình chữ nhật kín trên một lớp (tên khớp tuyệt đối, không phân biệt hoa thường).</summary>
    public static KetQuaTimKhung TheoLop(ProjectDocument doc, string tenLop,
        PlotRect? vung = null, ThuTuTrang thuTu = ThuTuTrang.TheoThuTuVe)
    {
        var ghiChu = new List<string>();
        var ten = (tenLop ?? "").Trim();
        var lop = doc.Layers.FirstOrDefault(l => string.Equals(ChuanTen(l.Name), ChuanTen(ten), StringComparison.OrdinalIgnoreCase));
        if (lop is null)
        {
            ghiChu.Add(ten.Length == 0 ? "Chưa chọn lớp chứa khung." : string.Format("Không có lớp nào tên \"{0}\" trong bản vẽ.", ten));
            return new KetQuaTimKhung(Array.Empty<KhungIn>(), ghiChu);
        }

        var khung = new List<KhungIn>();
        int thuTuVe = 0;
        foreach (var entity in doc.ModelEntities)
        {
            int v = thuTuVe++;
            // Entities are matched by layer Id, so the name lookup above only has to find the
            // layer.
            if (entity is not CadPolyline pl || pl.LayerId != lop.Id)
                continue;
            var k = KhungCuaHinhChuNhat(pl, lop.Name, v);
            if (k is not null)
                khung.Add(k);
        }

        return HoanTat(khung, vung, thuTu, ghiChu, string.Format("hình chữ nhật trên lớp \"{0}\"", lop.Name));
    }

    /// <summary>
    /// Cắt theo vùng (và báo nếu quét mà rỗng), bỏ khung trùng khít / khung lọt, xếp thứ tự.
    /// Khi có <paramref name="vung"/>, chỉ giữ khung có hộp bao nằm trọn trong vùng.
    /// </summary>
    private static KetQuaTimKhung HoanTat(List<KhungIn> khung, PlotRect? vung, ThuTuTrang thuTu, List<string> ghiChu, string moTa)
    {
        bool vungRong = false;
        if (vung is PlotRect v)
        {
            int choTruoc = khung.Count;
            // The test uses the axis-aligned bounding box, so a rotated frame is kept only if its
            // whole box fits inside the region.
            khung = khung.Where(k => NamTrong(k.HopBao, v)).ToList();
            // This flag stops the general "not found" note below from repeating this more specific
            // one.
            if (choTruoc > 0 && khung.Count == 0)
            {
                ghiChu.Add(string.Format("Có {0} khung theo {1} nhưng không khung nào nằm trọn trong vùng quét.", choTruoc, moTa));
                vungRong = true;
            }
        }

        // Duplicates are removed after clipping, so a frame outside the region can never remove
        // one inside it.
        var (sachKung, soTrung, soLot) = BoTrungVaLongNhau(khung);
        khung = sachKung;
        if (soTrung > 0)
            ghiChu.Add(string.Format("Bỏ {0} khung trùng khít với khung khác (vẽ chồng hai lần) — mỗi tờ chỉ in một lần.", soTrung));
        if (soLot > 0)
            ghiChu.Add(string.Format("Bỏ {0} khung nằm lọt trong khung lớn hơn — nó đã được in cùng tờ chứa nó.", soLot));
        if (khung.Count == 0 && !vungRong)
            ghiChu.Add(string.Format("Không tìm thấy khung nào theo {0}.", moTa));
        return new KetQuaTimKhung(SapXep(khung, thuTu), ghiChu);
    }

    /// <summary>
    /// Khung khổ giấy của một bản chèn: hộp bao các điểm của nó trong hệ của khối (chưa xoay).
    /// <c>null</c> khi khối không có điểm nào hoặc hộp bao suy biến.
    /// </summary>
    public static KhungIn? KhungCuaBanChen(ProjectDocument doc, CadBlockReference chen, int thuTuVe = 0)
    {
        double xoay = chen.RotationRad;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool coHinh = false;
        foreach (var p in DiemKhungNhin.Cua(doc, chen))
        {
            // Points are undone by the insertion's rotation so the box follows the sheet edges.
            // For a rotated insertion, an axis-aligned world box would be too large.
            var c = (p - chen.Insertion).Rotate(-xoay);   // về hệ của khối, chưa xoay
            coHinh = true;
            minX = Math.Min(minX, c.X); minY = Math.Min(minY, c.Y);
            maxX = Math.Max(maxX, c.X); maxY = Math.Max(maxY, c.Y);
        }
        if (!coHinh) return null;

        double rong = maxX - minX, cao = maxY - minY;
        // The limit is absolute. A zero-width or zero-height block, such as a lone line, cannot
        // describe a sheet.
        if (rong <= 1e-6 || cao <= 1e-6) return null;          // suy biến: khối 1D cũng không làm khổ giấy được

        var tamCuc = new Vec2((minX + maxX) / 2, (minY + maxY) / 2);
        // The centre is rotated back into world space. Example: insertion (100,0), rotation 90°,
        // local centre (10,5) gives a world centre of (95,10).
        return new KhungIn(chen.Insertion + tamCuc.Rotate(xoay), rong, cao, xoay, chen.BlockName, SoToCua(chen), thuTuVe, chen.Id);
    }

    /// <summary>
    /// Khung của một hình chữ nhật vẽ ngang/nghiêng: khung khổ giấy KHỚP GÓC nó (kể cả
    /// nghiêng — tờ giấy xoay cùng một góc). <c>null</c> khi không phải hình khung chữ nhật
    /// (cung tròn, không đủ 4 đỉnh, cạnh suy biến, không vuông góc).
    /// </summary>
    public static KhungIn? KhungCuaHinhChuNhat(CadPolyline pl, string nguon, int thuTuVe = 0)
    {
        if (pl.HasArcs) return null;

        var dinh = pl.Vertices.ToList();
        // Khung vẽ tay khép kín hai cách: 5 đỉnh (đỉnh cuối trùng đỉnh đầu)
        // hay 4 đỉnh "đóng" bằng cờ — cả hai là một hình chữ nhật, khác cách lưu.
        if (dinh.Count == 5 && Vec2.Distance(dinh[0], dinh[4]) <= 1e-6 * Math.Max(1, CoLon(dinh)))
            dinh.RemoveAt(4);
        else if (!pl.IsClosed)
            return null;
        if (dinh.Count != 4)
            return null;

        // Bốn cạnh vuông góc từng cặp (liền kề).
        for (int i = 0; i < 4; i++)
        {
            var canh = dinh[(i + 1) % 4] - dinh[i];
            var canhSau = dinh[(i + 2) % 4] - dinh[(i + 1) % 4];
            if (canh.Length <= 1e-6 || canhSau.Length <= 1e-6) return null;   // cạnh suy biến
            // This allows a cosine of at most 1e-3 between adjacent edges, roughly 0.06° away from
            // a right angle.
            if (Math.Abs(Vec2.Dot(canh, canhSau)) > 1e-3 * canh.Length * canhSau.Length)
                return null;                                  // lệch vuông góc quá dung sai
        }

        // Góc xoay = hướng cạnh đầu, dồn về khoảng (-45°, 45°].
        var canh0 = dinh[1] - dinh[0];
        // The angle is folded into 90° steps. A rectangle whose first edge runs at 100° gets a
        // rotation of 10°, and a vertical first edge gives 0.
        double xoay = Math.Atan2(canh0.Y, canh0.X);
        while (xoay > Math.PI / 4 + 1e-9) xoay -= Math.PI / 2;
        while (xoay <= -Math.PI / 4 + 1e-9) xoay += Math.PI / 2;
        // Near-zero results are snapped to exactly 0, so axis-aligned frames report no rotation.
        if (Math.Abs(xoay) < 1e-9) xoay = 0;

        // For four rectangle corners, the mean equals the point where the diagonals cross.
        var tam = new Vec2(dinh.Average(p => p.X), dinh.Average(p => p.Y));   // = tâm đường chéo
        var ux = new Vec2(Math.Cos(xoay), Math.Sin(xoay));
        var uy = new Vec2(-ux.Y, ux.X);
        // Width is measured along the folded axis, not along the first edge. A 420 × 297
        // axis-aligned frame drawn starting with its vertical edge still gets a width of 420.
        double rong = dinh.Max(p => Vec2.Dot(p - tam, ux)) - dinh.Min(p => Vec2.Dot(p - tam, ux));
        double cao = dinh.Max(p => Vec2.Dot(p - tam, uy)) - dinh.Min(p => Vec2.Dot(p - tam, uy));

        return new KhungIn(tam, rong, cao, xoay, nguon, null, thuTuVe, pl.Id);
    }

    /// <summary>Kích thước lớn nhất của một tập điểm — chỉ để so dung sai tương đối, không cần chính xác.</summary>
    private static double CoLon(IReadOnlyList<Vec2> pts)
        => pts.Count == 0
            ? 0
            : Math.Max(pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y));

    /// <summary>
    /// Bỏ khung trùng KHÍT nhau (hai khung cùng nằm trong nhau trong một dung sai nhỏ —
    /// khung dạng bản chèn và đường viền vẽ chồng nhau) và khung LỌT trong khung lớn hơn (ô
    /// bên trong một tờ lớn hơn — đã được in cùng tờ đó). Khi trùng khít, giữ khung vẽ TRƯỚC (thứ tự ghi).
    /// </summary>
    /// <returns>(khung giữ lại, số khung trùng bỏ, số khung lọt bỏ).</returns>
    public static (List<KhungIn> SachKung, int SoTrung, int SoLot) BoTrungVaLongNhau(IReadOnlyList<KhungIn> khung)
    {
        var bi = new bool[khung.Count];
        int soTrung = 0, soLot = 0;
        // Every pair is compared, so the cost is O(n²) in the number of frames.
        for (int i = 0; i < khung.Count; i++)
        {
            if (bi[i]) continue;
            for (int j = 0; j < khung.Count; j++)
            {
                if (i == j || bi[j]) continue;
                var ki = khung[i];
                var kj = khung[j];
                // The relative part covers large coordinates, and the added 1e-6 gives tiny frames
                // some slack.
                double dungSai = 1e-6 * Math.Max(Math.Max(ki.Rong, ki.Cao), Math.Max(kj.Rong, kj.Cao)) + 1e-6;
                bool kjTrongKi = kj.Goc.All(p => ki.Chua(p, dungSai));
                if (!kjTrongKi) continue;
                bool kiTrongKj = ki.Goc.All(p => kj.Chua(p, dungSai));
                // If each frame contains the other, they are duplicates. If only kj lies inside
                // ki, kj is nested.
                if (kiTrongKj)
                {
                    // Trùng khít: giữ khung vẽ TRƯỚC (thứ tự ghi).
                    int bo = ki.ThuTuVe <= kj.ThuTuVe ? j : i;
                    bi[bo] = true;
                    soTrung++;
                    // If j was dropped, i keeps scanning. If i was dropped, it can remove nothing
                    // more.
                    if (bo != i) continue;           // khung i vừa bị bỏ: thôi so, qua khung kế
                    break;
                }
                // The outer loop visits every frame, so a nested frame is removed whichever of the
                // pair comes first.
                bi[j] = true;                        // khung j nằm hẳn trong i → lọt
                soLot++;
            }
        }

        var sach = new List<KhungIn>();
        for (int i = 0; i < khung.Count; i++)
            if (!bi[i]) sach.Add(khung[i]);
        return (sach, soTrung, soLot);
    }

    /// <summary>
    /// Xếp khung theo thứ tự trang:
    /// <list type="bullet">
    ///   <item>Trái → phải: gom thành hàng (trên xuống), trong hàng trái → phải.</item>
    ///   <item>Trên → dưới: gom thành cột (trái → phải), trong cột trên xuống.</item>
    /// </list>
    /// Các cách khác giữ thứ tự ghi vào bản vẽ.
    /// </summary>
    public static IReadOnlyList<KhungIn> SapXep(IReadOnlyList<KhungIn> khung, ThuTuTrang thuTu) => thuTu switch
    {
        ThuTuTrang.TraiSangPhai => GomNhom(
                khung.OrderByDescending(k => k.HopBao.Max.Y).ThenBy(k => k.HopBao.Min.X).ThenBy(k => k.ThuTuVe),
                k => (k.HopBao.Min.Y, k.HopBao.Max.Y))
            .SelectMany(h => h.OrderBy(k => k.HopBao.Min.X).ThenBy(k => k.ThuTuVe)).ToList(),
        ThuTuTrang.TrenXuongDuoi => GomNhom(
                khung.OrderBy(k => k.HopBao.Min.X).ThenByDescending(k => k.HopBao.Max.Y).ThenBy(k => k.ThuTuVe),
                k => (k.HopBao.Min.X, k.HopBao.Max.X))
            .SelectMany(c => c.OrderByDescending(k => k.HopBao.Max.Y).ThenBy(k => k.ThuTuVe)).ToList(),
        _ => khung.OrderBy(k => k.ThuTuVe).ToList(),   // không chỉ định: giữ thứ tự ghi vào bản vẽ
    };

    /// <summary>
    /// Gom các khung đã sắp thành hàng/cột: mỗi khung vào nhóm đầu tiên mà đoạn của nó chồng
    /// với đoạn của khung ĐẦU nhóm ít nhất nửa đoạn ngắn hơn; không thì mở nhóm mới.
    /// </summary>
    private static List<List<KhungIn>> GomNhom(IEnumerable<KhungIn> daSap, Func<KhungIn, (double Min, double Max)> doan)
    {
        // Each frame is compared only with the first member of a group. The result therefore
        // depends on the pre-sort done in SapXep.
        var nhom = new List<List<KhungIn>>();
        foreach (var k in daSap)
        {
            var (dMin, dMax) = doan(k);
            List<KhungIn>? chon = null;
            foreach (var g in nhom)
            {
                var (gMin, gMax) = doan(g[0]);
                // Chồng ≥ 1/2 đoạn NGẮN hơn thì cùng hàng/cột.
                double chong = Math.Min(dMax, gMax) - Math.Max(dMin, gMin);
                // Example: spans [0,100] and [40,200] overlap by 60. The shorter span is 100, and
                // 60 ≥ 50, so they share a row.
                if (chong >= 0.5 * Math.Min(dMax - dMin, gMax - gMin) - 1e-9)
                {
                    chon = g;
                    break;
                }
            }
            // Groups keep their creation order, so rows or columns come out in the order of the
            // pre-sort.
            if (chon is null) nhom.Add([k]); else chon.Add(k);
        }
        return nhom;
    }

    /// <summary>Hộp bao nằm trọn trong vùng — dung sai nhỏ cho sai số làm tròn.</summary>
    private static bool NamTrong(PlotRect trong, PlotRect ngoai)
    {
        // Dung sai tương đối theo cỡ vùng, bù sai số làm tròn ở tọa độ lớn.
        double dungSai = 1e-9 * Math.Max(ngoai.Width, ngoai.Height);
        // The tolerance is 1e-9 of the region's larger side. A zero-sized region gets none.
        return trong.Min.X >= ngoai.Min.X - dungSai && trong.Min.Y >= ngoai.Min.Y - dungSai
            && trong.Max.X <= ngoai.Max.X + dungSai && trong.Max.Y <= ngoai.Max.Y + dungSai;
    }

    /// <summary>
    /// Giá trị của ô thuộc tính đầu tiên có thẻ là số tờ (so thẻ sau khi bỏ dấu, bỏ mọi ký tự
    /// không phải chữ/số, viết hoa); <c>null</c> khi không có.
    /// </summary>
    public static string? SoToCua(CadBlockReference chen)
    {
        // The first matching attribute in AttributeValues order wins, and blank values are
        // skipped.
        foreach (var (the, val) in chen.AttributeValues)
            if (!string.IsNullOrWhiteSpace(val) && TheSoTo.Contains(ChuanThe(the)))
                return val.Trim();
        return null;
    }

    /// <summary>Chuẩn hóa tên lớp/khối để so khớp: bỏ khoảng trắng hai đầu, dựng dấu về dạng ghép sẵn.
    /// </summary>
    public static string ChuanTen(string ten) => (ten ?? "").Trim().Normalize(NormalizationForm.FormC);

    private static string ChuanThe(string the)
    {
        var sb = new StringBuilder();
        // FormD splits accented letters into a base letter and marks, which are dropped below. For
        // example, "Số tờ" becomes "SOTO" and "SHEET_NO" becomes "SHEETNO".
        string goc = the.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < goc.Length; i++)
        {
            var ky = goc[i];
            if (CharUnicodeInfo.GetUnicodeCategory(ky) == UnicodeCategory.NonSpacingMark) continue;
            // 'đ' and 'Đ' do not decompose, so they are mapped to 'D' explicitly.
            char c = ky is 'đ' or 'Đ' ? 'D' : char.ToUpperInvariant(ky);
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Khớp tên theo <c>*</c> (mọi đoạn) và <c>?</c> (đúng một ký tự), không phân biệt
    /// hoa thường, trùng khít từ đầu đến cuối.
    /// </summary>
    public static Func<string, bool> TaoBoKhop(string mau)
    {
        string t = ChuanTen(mau);
        // A name without wildcards uses plain comparison, with no regex built.
        if (t.IndexOfAny(['*', '?']) < 0)
            return ten => string.Equals(ChuanTen(ten), t, StringComparison.OrdinalIgnoreCase);
        // Escape turns * and ? into \* and \?, which are then replaced by regex wildcards. Anchors
        // force a whole-name match, so "KHUNG*" matches "KHUNG_A3" but not "A_KHUNG".
        var re = new Regex(
            "^" + Regex.Escape(t).Replace("\\*", ".*").Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        // Candidate names are normalized the same way as the pattern.
        return ten => re.IsMatch(ChuanTen(ten));
    }
}
