/*
 * Helpers for exchanging a ProjectDocument with DWG/DXF data, grouped by small context structs
 * that each caller passes by ref so a helper can read its settings and write back into shared
 * buffers and caches. On export, the MaG/MaN/MaI/MaD writers append group-code/value pairs to a
 * StringBuilder, and GhiBangGoc uses them to emit a table object cell by cell. ThemDongMau builds
 * scaled, rotated hatch pattern lines, and GhiVaoKhoi adds entities to a block record. On import,
 * XuLyChenDong resolves each insert of an anonymous dynamic-block instance: it first guesses
 * parameter values, then falls back to a separate block built by KhoiRieng from VatBanThe, and
 * otherwise leaves the insert static, counting each outcome. Dictionary lookup over parsed pairs,
 * xref block creation with warnings and a plan index of AEC entities complete the set.
 */
using System.Globalization;
using System.Text;
using ACadSharp;
using ACadSharp.Objects.Evaluations;
using GalbeLix.Core;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using CSMath;
using Color = ACadSharp.Color;
using LineWeightType = ACadSharp.LineWeightType;
using Entity = GalbeLix.Core.Entities.Entity;
using AcEntity = ACadSharp.Entities.Entity;
using AcBlockRecord = ACadSharp.Tables.BlockRecord;
using AcLineType = ACadSharp.Tables.LineType;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Đổi DWG ↔ ProjectDocument bằng ACadSharp.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>Bit "có danh sách giá trị" trong kiểu của tập giá trị tham số.</summary>
    private const int CoDanhSachGiaTri = 4;

    /// <summary>Gốc khối đang ghi.</summary>
    private struct CtxGoc
    {
        /// <summary>
        /// Subtracted from every exported point by Nho, so a point equal to the origin becomes
        /// (0,0,0).
        /// </summary>
        public Vec2 goc;
    }

    /// <summary>Chỗ ghi mã nhóm/giá trị của một đối tượng bảng.</summary>
    private struct Ctx
    {
        /// <summary>
        /// Output buffer shared by all Ma* writers; each pair is appended in order, so call order
        /// is the file order.
        /// </summary>
        public StringBuilder ra;
        /// <summary>
        /// Separator appended after both the code and the value of every pair.
        /// </summary>
        public string xd;
        /// <summary>
        /// Written as group 342 by GhiBangGoc only when not null; otherwise the group is omitted.
        /// </summary>
        public string? handleKieu;
    }

    private struct CtxTron
    {
        public ACadSharp.Entities.Circle tron;
    }

    private struct CtxMaChu
    {
        /// <summary>
        /// When false, MaHoaChu returns the text unchanged and bangMa is not used.
        /// </summary>
        public bool choDuoc;
        public LegacyEncoding bangMa;
    }

    private struct CtxMau
    {
        /// <summary>
        /// Multiplies every length in ThemDongMau: spacing, shift, both offsets and each dash.
        /// </summary>
        public double tiLe;
        /// <summary>
        /// In radians, added to each line's own angle after that angle is converted from degrees.
        /// </summary>
        public double xoay;
        public CadHatch hatch;
        public ACadSharp.Entities.HatchPattern mau;
    }

    private struct CtxKhoi
    {
        /// <summary>
        /// Line type assigned to every entity added by GhiVaoKhoi.
        /// </summary>
        public AcLineType theoKhoi;
        public AcBlockRecord ghi;
    }

    /// <summary>Trạng thái khi nạp bản chèn khối động từ tệp.</summary>
    private struct CtxNap
    {
        public CadDocument cad;
        public ProjectDocument doc;
        public bool kieuDaoDocDuoc;
        /// <summary>
        /// A cached null records that the anonymous block could not be read, so it is not read
        /// again.
        /// </summary>
        public Dictionary<string, (List<Entity> Vat, List<bool> An, Vec2 Goc)?> vatBanThe;
        /// <summary>
        /// Per anonymous name, the separate block built for it, or null when building failed.
        /// </summary>
        public Dictionary<string, string?> rieng;
        public Dictionary<string, KhoiDongNguon> nguonTheoTen;
        public Dictionary<string, string> nguonCuaAnDanh;
        /// <summary>
        /// Per anonymous name, the guessed parameter values, or null when guessing failed; shared
        /// by every insert of that block.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>?> doan;
        public Dictionary<string, BlockDefinition> dong;
        /// <summary>
        /// Anonymous names whose inserts must be mirrored across the X axis when retargeted.
        /// </summary>
        public HashSet<string> latDuongCua;
        /// <summary>
        /// Anonymous names whose inserts must be shifted by the stored offset when retargeted.
        /// </summary>
        public Dictionary<string, Vec2> doiTrongKhoi;
        /// <summary>
        /// Count of inserts retargeted to their source block with parameter values.
        /// </summary>
        public int giuDuoc;
        /// <summary>
        /// Count of inserts redirected to a separate block.
        /// </summary>
        public int khoiRieng;
        /// <summary>
        /// Count of inserts left pointing at the anonymous block.
        /// </summary>
        public int deTinh;
    }

    private struct CtxGhi
    {
        public StringBuilder ra;
        public string xd;
    }

    /// <summary>Đối tượng đang đọc từ danh sách cặp mã/giá trị.</summary>
    private struct CtxDoc
    {
        public string? loai;
        public string? handle;
        public List<(string Ma, string GiaTri)>? cap;
        /// <summary>
        /// Keyed by handle; LuuDoiTuong overwrites an earlier object with the same handle.
        /// </summary>
        public Dictionary<string, (string Loai, List<(string Ma, string GiaTri)> Cap)> doiTuong;
    }

    private struct CtxXref
    {
        /// <summary>
        /// Maps each xref prefix to its block name and collects the warnings shown to the user.
        /// </summary>
        public XrefKhiGhi ke;
        /// <summary>
        /// Path first seen for each prefix, used to detect a second, different path under the same
        /// name.
        /// </summary>
        public Dictionary<string, string> duongTheoTienTo;
        public CadDocument cad;
        public ProjectDocument doc;
    }

    /// <summary>
    /// Điểm đã trừ gốc khối, để xuất trong toạ độ local của khối.
    /// </summary>
    private static XYZ Nho(Vec2 v, ref CtxGoc c) =>
        new(v.X - c.goc.X, v.Y - c.goc.Y, 0);

    /// <summary>
    /// Appends code, separator, value, separator; MaN left-pads the code to width 3, so 8 becomes "
    /// 8" and 100 stays "100".
    /// </summary>
    private static void MaG(string ma, string gt, ref Ctx a) => a.ra.Append(ma).Append(a.xd).Append(gt).Append(a.xd);
    private static void MaN(int ma, string gt, ref Ctx a) => MaG(ma.ToString(CultureInfo.InvariantCulture).PadLeft(3), gt, ref a);
    private static void MaI(int ma, long gt, ref Ctx a) => MaN(ma, gt.ToString(CultureInfo.InvariantCulture), ref a);
    private static void MaD(int ma, double gt, ref Ctx a)
    {
        // "R" gives a string that parses back to the same double; 5 gives "5", which the next line
        // turns into "5.0", while 2.5 and 1E+20 are kept as they are.
        string s = gt.ToString("R", CultureInfo.InvariantCulture);   // round-trip, phần thập phân tiếng Anh
        MaN(ma, s.Contains('.') || s.Contains('E') ? s : s + ".0", ref a);  // tiêu chuẩn yêu cầu có phần thập phân
    }

    /// <summary>
    /// Ghi bảng thành AcDbTable: kích thước hàng (141) và cột (142), rồi từng ô
    /// kiểu giá trị, có gộp ngang cả hàng khi hàng được đánh dấu gộp. Chữ dài
    /// hơn 250 ký tự được chia khúc.
    /// </summary>
    private static void GhiBangGoc(BangGocCho cho, ref Ctx a)
    {
        CadTable bang = cho.Bang;
        // The per-row formats are indexed by row below, so they must cover bang.Rows entries.
        var (coGhiDe, anTieuDe, anDauCot, hang) = PhanTichBangGoc(bang, cho.Kho);
        MaN(100, "AcDbTable", ref a);
        MaI(280, 0, ref a);
        if (a.handleKieu != null)
            MaN(342, a.handleKieu, ref a);
        MaN(343, cho.Khoi.Handle.ToString("X", CultureInfo.InvariantCulture), ref a);
        // Groups 11/21/31 carry the table's horizontal direction vector, here (1,0,0).
        MaD(11, 1, ref a);
        MaD(21, 0, ref a);
        MaD(31, 0, ref a);
        MaI(90, 22, ref a);
        MaI(91, bang.Rows, ref a);
        MaI(92, bang.Cols, ref a);
        MaI(93, coGhiDe, ref a);
        MaI(94, 0, ref a);
        MaI(95, 0, ref a);
        MaI(96, 0, ref a);
        if (anTieuDe)
            MaI(280, 1, ref a);
        if (anDauCot)
            MaI(281, 1, ref a);
        // CadTable has one cell height and one width, so each of the Rows 141 values and Cols 142
        // values repeats it.
        for (int r = 0; r < bang.Rows; r++)
            MaD(141, bang.CellHeight, ref a);
        for (int c = 0; c < bang.Cols; c++)
            MaD(142, bang.CellWidth, ref a);
        for (int r = 0; r < bang.Rows; r++)
        {
            HangBangGoc h = hang[r];
            for (int c = 0; c < bang.Cols; c++)
            {
                // In a merged row only column 0 keeps text and gets a span of Cols; e.g. with 4
                // columns cell 0 spans 4 and cells 1–3 are flagged merged and written empty.
                bool biGop = h.Gop && c > 0;
                string tho = biGop ? "" : bang.GetCell(r, c);
                // Empty raw text skips formatting so the empty-cell branch below is taken.
                string chu = string.IsNullOrEmpty(tho) ? "" : ChuOBangGoc(CellFormatter.Format(tho, h.DinhDang));
                MaI(171, 1, ref a);
                MaI(172, 0, ref a);
                MaI(173, biGop ? 1 : 0, ref a);
                MaI(174, 0, ref a);
                MaI(175, h.Gop && c == 0 ? bang.Cols : 1, ref a);
                MaI(176, 1, ref a);
                MaI(91, 33, ref a);
                MaI(178, 0, ref a);
                MaD(145, 0, ref a);
                // A row text height of zero or less falls back to CaoChuKetCau.
                MaD(140, h.CaoChu > 0 ? h.CaoChu : CaoChuKetCau, ref a);
                // Alignment enum values are written shifted up by one.
                MaI(170, (int)h.Canh + 1, ref a);
                MaI(92, 0, ref a);
                MaN(301, "CELL_VALUE", ref a);
                if (chu.Length == 0)
                {
                    MaI(93, 7, ref a);
                    MaI(90, 0, ref a);
                    MaI(94, 0, ref a);
                    MaN(300, "", ref a);
                    MaN(302, "", ref a);
                    MaN(304, "ACVALUE_END", ref a);
                }
                else
                {
                    MaI(93, 6, ref a);
                    MaI(90, 4, ref a);
                    int p = 0;
                    // Text longer than 250 characters is split: 600 characters give two
                    // 250-character group-2 pieces and a final 100-character group 1; exactly 250
                    // gives one group 1, since the test is strictly greater.
                    for (; chu.Length - p > 250; p += 250)
                        MaN(2, chu.Substring(p, 250), ref a);
                    MaN(1, chu.Substring(p), ref a);
                    MaI(94, 0, ref a);
                    MaN(300, "", ref a);
                    // The same text is written again in 303/302 pieces, so the chunk index starts
                    // over.
                    p = 0;
                    for (; chu.Length - p > 250; p += 250)
                        MaN(303, chu.Substring(p, 250), ref a);
                    MaN(302, chu.Substring(p), ref a);
                    MaN(304, "ACVALUE_END", ref a);
                }
            }
        }
    }

    /// <summary>Số làm tròn 2 chữ số; cộng 0.0 để -0 thành 0.</summary>
    internal static string SoGon(double v) =>
        (Math.Round(v, 2) + 0d).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Point on the circle at an angle in radians, as "x,y" rounded by SoGon; centre (0,0), radius
    /// 2, angle 0 gives "2,0".
    /// </summary>
    private static string DiemTrenTron(double goc, ref CtxTron a) =>
        SoGon(a.tron.Center.X + a.tron.Radius * Math.Cos(goc)) + "," + SoGon(a.tron.Center.Y + a.tron.Radius * Math.Sin(goc));

    private static string MaHoaChu(string? s, ref CtxMaChu a)
    {
        // A null text becomes "" in both branches.
        if (!a.choDuoc)
            return s ?? "";
        return LegacyVietnameseFont.Encode(s ?? "", a.bangMa);
    }

    /// <summary>Thêm một đường mẫu tô (đã nhân tỷ lệ và xoay) vào mẫu đang dựng.</summary>
    private static void ThemDongMau(double gocDo, double buocMm, double truotHangMm, double lechDocMm, double lechVuongMm, IReadOnlyList<double>? doanNet, ref CtxMau a)
    {
        double buoc = buocMm * a.tiLe;
        // A scaled spacing that is near zero, NaN or infinite adds nothing to the pattern.
        if (!(Math.Abs(buoc) > 1e-9) || !double.IsFinite(buoc))
            return;
        // Degrees to radians plus the hatch rotation: 90° with rotation 0 gives π/2.
        double goc = gocDo * Math.PI / 180d + a.xoay;
        double cos = Math.Cos(goc);
        double sin = Math.Sin(goc);
        // Unit normal 90° counterclockwise from the line direction (cos, sin).
        double vuongX = -sin;
        double vuongY = cos;
        double lechDoc = lechDocMm * a.tiLe;
        double lechVuong = lechVuongMm * a.tiLe;
        double truot = truotHangMm * a.tiLe;
        // Every line's base point is measured from the hatch's pattern origin, moved lechDoc along
        // the line and lechVuong across it.
        Vec2 gocMau = a.hatch.PatternOrigin;
        var dong = new ACadSharp.Entities.HatchPattern.Line
        {
            Angle = goc,
            BasePoint = new XY(gocMau.X + cos * lechDoc + vuongX * lechVuong, gocMau.Y + sin * lechDoc + vuongY * lechVuong),
            Offset = new XY(cos * truot + vuongX * buoc, sin * truot + vuongY * buoc),
        };
        // A null list leaves DashLengths empty, giving a continuous line.
        if (doanNet != null)
        {
            foreach (double n in doanNet)
                dong.DashLengths.Add(n * a.tiLe);
        }
        a.mau.Lines.Add(dong);
    }

    private static void GhiVaoKhoi(AcEntity e, ref CtxKhoi a)
    {
        // Colour and line weight follow the block insert; line type comes from theoKhoi.
        e.Color = Color.ByBlock;
        e.LineWeight = LineWeightType.ByBlock;
        e.LineType = a.theoKhoi;
        a.ghi.Entities.Add(e);
    }

    /// <summary>Vật của khối ẩn danh (đã đưa về gốc khối), có nhớ đệm; null nếu không đọc được.</summary>
    private static (List<Entity> Vat, List<bool> An, Vec2 Goc)? VatBanThe(string tenAnDanh, ref CtxNap a)
    {
        // Cached results, including null for a failed read, are returned without touching the file
        // model.
        if (a.vatBanThe.TryGetValue(tenAnDanh, out var daCo))
            return daCo;
        (List<Entity> Vat, List<bool> An, Vec2 Goc)? kq = null;
        try
        {
            // Any exception in this block leaves kq null, and that null is cached below.
            AcBlockRecord khoi = a.cad.BlockRecords[tenAnDanh];
            var vat = new List<Entity>();
            var an = new List<bool>();
            foreach (AcEntity e in khoi.Entities)
            {
                // Layers named by file entities are created in the document when missing.
                Layer lop = a.doc.GetOrCreateLayer(TenLopTuTep(e.Layer?.Name));
                vat.Add(MapAcEntity(e, lop.Id, a.doc.ActiveLevelId, a.kieuDaoDocDuoc));
                // An runs parallel to vat, so index i of both refers to the same entity.
                an.Add(e.IsInvisible);
            }
            // Entities are moved so the block's base point becomes the origin; the base point is
            // returned as Goc.
            Vec2 goc = DiemGocKhoi(khoi);
            DoiVeGocKhoi(vat, goc);
            kq = (vat, an, goc);
        }
        catch (Exception)
        {
        }
        // Stored even when null, so a failing block is attempted once per import.
        a.vatBanThe[tenAnDanh] = kq;
        return kq;
    }

    /// <summary>Dựng khối riêng từ bản thể ẩn danh của khối động; có nhớ đệm, null nếu không dựng được.</summary>
    private static string? KhoiRieng(string tenAnDanh, string tenNguon, ref CtxNap a)
    {
        if (a.rieng.TryGetValue(tenAnDanh, out string? daCo))
            return daCo;
        string? ten = null;
        try
        {
            if (VatBanThe(tenAnDanh, ref a) is { } banThe)
            {
                // Source "A" and anonymous "*U5" give "A [U5]", then "A [U5-2]", "A [U5-3]" while
                // the name is already taken.
                string tenMoi = tenNguon + " [" + tenAnDanh.TrimStart('*') + "]";
                int so = 2;
                while (a.doc.Blocks.ContainsKey(tenMoi))
                {
                    tenMoi = $"{tenNguon} [{tenAnDanh.TrimStart('*')}-{so}]";
                    so++;
                }
                // A missing source name throws here and is caught, leaving the result null.
                BlockDefinition? dinhNghia = KhoiDongNgoai.DungTuBanThe(a.nguonTheoTen[tenNguon], tenMoi, banThe.Vat, banThe.An);
                if (dinhNghia != null)
                {
                    // The block keeps the instance's base point and records its source block name.
                    dinhNghia.BasePoint = banThe.Goc;
                    dinhNghia.TenKhoiGoc = tenNguon;
                    a.doc.Blocks[tenMoi] = dinhNghia;
                    ten = tenMoi;
                }
            }
        }
        catch (Exception)
        {
        }
        // Cached even when null, so later inserts of the same anonymous block skip the build.
        a.rieng[tenAnDanh] = ten;
        return ten;
    }

    /// <summary>
    /// Bản chèn trỏ khối ẩn danh của khối động: đoán giá trị tham số để trỏ lại
    /// khối nguồn; không đoán được thì dùng khối riêng, hết cách thì để tĩnh.
    /// </summary>
    private static void XuLyChenDong(CadBlockReference chen, ref CtxNap a)
    {
        // Inserts whose block is not an anonymous instance of a known dynamic source are left as
        // they are and not counted.
        if (!a.nguonCuaAnDanh.TryGetValue(chen.BlockName, out string? nguon))
            return;
        string tenAnDanh = chen.BlockName;
        if (!a.doan.TryGetValue(tenAnDanh, out Dictionary<string, string>? giaTri))
        {
            giaTri = null;
            // If the anonymous block is not in the document, giaTri stays null and that null is
            // cached.
            if (a.doc.Blocks.TryGetValue(tenAnDanh, out BlockDefinition? dinhNghia))
            {
                (List<Entity> Vat, List<bool> An, Vec2 Goc)? banThe =
                    a.dong[nguon].Parameters.Any(p => p.Kind is BlockParamKind.Linear or BlockParamKind.Polar or BlockParamKind.XY)
                        ? VatBanThe(tenAnDanh, ref a)
                        : null;
                // Attributes on the source, on the instance or on this insert make this true; the
                // guesser receives its negation.
                bool coThuocTinh = a.dong[nguon].Entities.OfType<CadAttributeDef>().Any()
                    || dinhNghia.Entities.OfType<CadAttributeDef>().Any()
                    || chen.AttributeValues.Count > 0;
                giaTri = KhoiDongNgoai.DoanGiaTriDayDu(a.nguonTheoTen[nguon], a.dong[nguon], banThe?.Vat, dinhNghia.Entities, out bool latCua, out Vec2 doi, !coThuocTinh);
                if (giaTri != null)
                    KhoiDongNgoai.GanNhanBangTra(a.dong[nguon], giaTri);
                if (latCua)
                    a.latDuongCua.Add(tenAnDanh);
                // Offsets of length 1e-12 or less are treated as no shift and not stored.
                if (doi.Length > 1e-12)
                    a.doiTrongKhoi[tenAnDanh] = doi;
            }
            a.doan[tenAnDanh] = giaTri;
        }
        if (giaTri != null)
        {
            chen.BlockName = nguon;
            // Each insert gets its own case-insensitive copy, so changing one insert's values does
            // not affect others.
            chen.ParameterValues = new Dictionary<string, string>(giaTri, StringComparer.OrdinalIgnoreCase);
            // Mirroring and shifting are stored per anonymous name but applied to every insert
            // retargeted from it.
            if (a.latDuongCua.Contains(tenAnDanh))
                KhoiDongNgoai.LatBanChenQuaTrucX(chen);
            if (a.doiTrongKhoi.TryGetValue(tenAnDanh, out Vec2 doiKhoi))
                KhoiDongNgoai.DoiBanChenTheoKhoi(chen, doiKhoi);
            a.giuDuoc++;
            return;
        }
        // Reached only when guessing failed; a separate block is tried next, then the insert stays
        // static.
        string? rieng = KhoiRieng(tenAnDanh, nguon, ref a);
        if (rieng != null)
        {
            chen.BlockName = rieng;
            a.khoiRieng++;
            return;
        }
        a.deTinh++;
    }

    /// <summary>
    /// True only for a non-null connection whose Id matches; LaNoiRa applies the same test.
    /// </summary>
    internal static bool LaNoiVao(EvalConnection? noi, int id) => noi != null && noi.Id == id;

    internal static bool LaNoiRa(EvalConnection? noi, int id) => noi != null && noi.Id == id;

    /// <summary>Vị trí điểm theo tên: "End…" là 1, "Base…" là 0, khác thì null.</summary>
    internal static double? HeSoDiem(string? ten)
    {
        if (ten == null)
            return null;
        // Prefix match ignores case: "EndPoint" gives 1, "basepoint" gives 0, "Mid" gives null.
        if (ten.StartsWith("End", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (ten.StartsWith("Base", StringComparison.OrdinalIgnoreCase))
            return 0;
        return null;
    }

    /// <summary>
    /// Type 5 gives 5 &amp; 4 = 4, so true; Type 3 gives false; null gives false.
    /// </summary>
    internal static bool CoDanhSach(ParameterValueSet? v) =>
        v != null && ((int)v.Type & CoDanhSachGiaTri) != 0;

    /// <summary>
    /// Same layout as MaG, but the code is written as given, without padding.
    /// </summary>
    private static void GhiMa(string ma, string gt, ref CtxGhi a) => a.ra.Append(ma).Append(a.xd).Append(gt).Append(a.xd);

    private static void LuuDoiTuong(ref CtxDoc a)
    {
        // An object is kept only when its type, handle and pairs are all set.
        if (a.loai != null && a.handle != null && a.cap != null)
            a.doiTuong[a.handle] = (a.loai, a.cap);
    }

    /// <summary>Handle của mục <paramref name="ten"/> trong từ điển <paramref name="tuDien"/>; null nếu không có.</summary>
    private static string? TraTuDien(string tuDien, string ten, ref CtxDoc a)
    {
        // A missing handle or an object that is not a DICTIONARY yields null.
        if (!a.doiTuong.TryGetValue(tuDien, out var dt) || dt.Loai != "DICTIONARY")
            return null;
        // An entry is a group 3 name, compared after trimming and case-sensitively, immediately
        // followed by a 350 or 360 handle pair.
        for (int i = 0; i + 1 < dt.Cap.Count; i++)
        {
            if (dt.Cap[i].Ma == "3" && dt.Cap[i].GiaTri.Trim() == ten && dt.Cap[i + 1].Ma is "350" or "360")
                return dt.Cap[i + 1].GiaTri.Trim();
        }
        return null;
    }

    /// <summary>Khối tham chiếu ngoài cho một tiền tố; tạo mới nếu chưa có và ghi cảnh báo khi cần.</summary>
    private static string KhoiXref(string ten, string duong, bool phu, ref CtxXref a)
    {
        // A prefix maps to one block; a second path under the same name only adds a warning and
        // reuses the first block.
        if (a.ke.KhoiTheoTienTo.TryGetValue(ten, out string? daCo))
        {
            if (!CungDuong(a.duongTheoTienTo[ten], duong))
                a.ke.CanhBao.Add($"Hai tham chiếu ngoài cùng tên '{ten}' trỏ hai tệp khác nhau ('{a.duongTheoTienTo[ten]}', '{duong}') — "
                    + "tệp ghi ra chỉ giữ tệp thứ nhất; đổi tên một tệp nền để bên nhận thấy đủ.");
            return daCo;
        }
        // The returned name may differ from the prefix, and that rename is reported.
        string tenKhoi = TenKhoiXrefHopLe(ten, a.cad, a.doc);
        if (!string.Equals(tenKhoi, ten, StringComparison.Ordinal))
            a.ke.CanhBao.Add($"Tham chiếu ngoài '{ten}' ghi ra tệp dưới tên khối '{tenKhoi}' (tên gốc có ký tự tệp CAD không nhận, hoặc trùng tên khối).");
        // The new block record carries the referenced path and the phu flag.
        a.cad.BlockRecords.Add(new AcBlockRecord(tenKhoi, duong, phu));
        a.ke.KhoiTheoTienTo[ten] = tenKhoi;
        a.duongTheoTienTo[ten] = duong;
        // A non-.dwg path still gets its block; only a warning is added.
        if (!duong.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            a.ke.CanhBao.Add($"Tham chiếu ngoài '{ten}' trỏ tệp '{Path.GetFileName(duong)}' — phần mềm CAD khác chỉ nạp được nền .dwg; "
                + "muốn bên nhận thấy nền thì gắn bản .dwg của tệp ấy.");
        return tenKhoi;
    }

    /// <summary>Dữ liệu bảng thô: tâm X/Y, số hàng/cột, cỡ ô, cỡ chữ (mm), kiểu bảng và nội dung các ô.</summary>
    private sealed class DuLieuBang
    {
        public double X { get; set; }
        public double Y { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }

        public double CellWidth { get; set; }
        public double CellHeight { get; set; }
        public double TextHeightMm { get; set; }
        public bool HasTitleRow { get; set; }
        public bool HasHeaderRow { get; set; }
        public List<string>? RowCellStyles { get; set; }

        public string StyleName { get; set; } = "";
        public List<string> Cells { get; set; } = [];
    }

    /// <summary>Bảng chờ ghi thành AcDbTable cùng bản chèn và khối hiển thị của nó.</summary>
    private sealed partial class BangGocCho
    {
        public required ACadSharp.Entities.Insert Chen { get; init; }
        public required AcBlockRecord Khoi { get; init; }
        public required CadTable Bang { get; init; }
        public required TableStyleLibrary Kho { get; init; }
    }

    /// <summary>Định dạng một hàng bảng khi ghi: gộp cả hàng, cao chữ, căn lề, định dạng ô.</summary>
    private sealed record HangBangGoc(bool Gop, double CaoChu, TableCellAlignment Canh, CellFormat DinhDang);

    private sealed partial class AecPlanIndex
    {
        /// <summary>
        /// Null when the document has no walls.
        /// </summary>
        public WallMiter.JointIndex? Joints { get; private init; }
        public WallPlanGeometry.OpeningIndex Openings { get; private init; }

        public static AecPlanIndex Build(ProjectDocument doc)
        {
            // Walls are collected first because the joint index needs them all at once.
            List<AecWall> tuong = doc.ModelEntities.OfType<AecWall>().ToList();
            var cauKien = new Dictionary<Guid, Entity>();
            var daiTheoCauKien = new Dictionary<Guid, AecStirrup>();
            var ong = new Dictionary<Guid, AecPipeRun>();
            foreach (Entity e in doc.ModelEntities)
            {
                // The first pipe run with a given Id is kept.
                if (e is AecPipeRun tuyenOng)
                    ong.TryAdd(tuyenOng.Id, tuyenOng);
                // Columns and beams are keyed by Id; only the first stirrup for each host member
                // is kept.
                if (e is AecColumn or AecBeam)
                    cauKien[e.Id] = e;
                else if (e is AecStirrup dai && !daiTheoCauKien.ContainsKey(dai.HostMemberId))
                    daiTheoCauKien[dai.HostMemberId] = dai;
            }
            return new AecPlanIndex
            {
                Joints = tuong.Count > 0 ? WallMiter.JointIndex.Build(tuong) : null,
                Openings = WallPlanGeometry.OpeningIndex.Build(doc.ModelEntities),
                Members = cauKien,
                StirrupByMember = daiTheoCauKien,
                Circuits = NhanDocTuyen.ChiMucMach(doc.ModelEntities),
                Pipes = ong,
                NhayVuot = NhayVuotTuyen.Tinh(doc.ModelEntities, doc.NhayVuot, doc.Layers),
            };
        }
    }
}
