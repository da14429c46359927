using System.Globalization;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.IO.DWG;
using ACadSharp.Tables;
using ACadSharp.XData;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Trao đổi DWG/DXF qua ACadSharp — phần bảng: ghi CadTable thành khối ẩn "*T{n}" + INSERT mang X-Data,
/// đổi INSERT đó thành ACAD_TABLE trong tệp DXF sau khi ghi; nhập lại bảng từ X-Data hoặc từ bảng gốc AutoCAD.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // Thành viên: xem phần ở ACadSharpDwgExchange.DxfWriters.cs (bản chèn, khối ẩn "*T{n}", bảng, kho kiểu).
    private sealed partial class BangGocCho
    {
    }

    /// <summary>Gắn X-Data của ứng dụng <paramref name="app"/> vào đối tượng, khai AppId nếu bản vẽ chưa có.</summary>
    private static void GanXData(ACadSharp.CadDocument cad, ACadSharp.Entities.Entity ac, string app, params ExtendedDataRecord[] ban)
    {
        if (!cad.AppIds.Contains(app))
        {
            cad.AppIds.Add(new AppId(app));
        }
        ac.ExtendedData.Add(cad.AppIds[app], new ExtendedData(ban));
    }

    /// <summary>Đánh dấu hình phụ của bảng bằng X-Data <c>AppBangPhu</c>.</summary>
    private static ACadSharp.Entities.Entity DanhDauPhu(ACadSharp.CadDocument cad, ACadSharp.Entities.Entity ac)
    {
        GanXData(cad, ac, AppBangPhu, new ExtendedDataInteger32(1));
        return ac;
    }

    /// <summary>Ký tự điều khiển (CR/LF/TAB/NUL) thay bằng khoảng trắng, cắt tối đa 250 ký tự — AutoCAD từ chối Insert bảng ("file corrupt") nếu lọt.</summary>
    private static string ChuHinhPhu(string s)
    {
        // Stops at 250 characters. Every control character, not only CR/LF/TAB/NUL, becomes one
        // space.
        StringBuilder b = new(Math.Min(s.Length, 250));
        foreach (char ky in s)
        {
            if (b.Length >= 250)
            {
                break;
            }
            b.Append(char.IsControl(ky) ? ' ' : ky);
        }
        return b.ToString();
    }

    /// <summary>Viết kho kiểu bảng hiện hành vào X-Data toàn cục (@STYLES, chuỗi UTF-8) — tùy chọn, tệp trao đổi AutoCAD
    /// thuần không có (NhapKieuBang sẽ hiện thị từ điển rỗng ⇒ bảng hiện hữu dùng kiểu hiện hành).</summary>
    private static void GhiKieuBang(ACadSharp.CadDocument cad, ProjectDocument doc)
    {
        TableStyleLibrary kho = doc.TableStyles;
        if (kho is null)
        {
            return;
        }
        bool coBang = doc.ModelEntities.OfType<CadTable>().Any();
        if (!coBang && kho.Styles.Count == 0)
        {
            return;
        }
        string json = JsonSerializer.Serialize(kho, JsonBang);
        // With no tables and a library that only matches a fresh library with Standard ensured,
        // nothing is stored.
        if (!coBang)
        {
            TableStyleLibrary moi = new();
            moi.EnsureStandard();
            if (json == JsonSerializer.Serialize(moi, JsonBang))
            {
                return;                        // bản vẽ tinh khiết — không phình tệp
            }
        }
        LuuChuoiVaoTuDien(cad, KhoaKieuBang, json);
    }

    private static bool LaHinhPhuCuaBang(ACadSharp.Entities.Entity ent) => ent.ExtendedData?.TryGet(AppBangPhu, out _) == true;

    /// <summary>Nhập một đối tượng DWG thành CadTable nếu mang X-Data <c>ZALLETIA_TABLE</c>: khóa trong X-Data trỏ tới JSON
    /// dữ liệu bảng trong từ điển; thiếu/hỏng → cảnh báo và trả null.</summary>
    private static CadTable NhapBang(ACadSharp.Entities.Entity ent, ACadSharp.CadDocument cad, Guid layerId, Guid levelId, List<string> canhBao)
    {
        if ((ent is not LwPolyline and not TableEntity) || ent.ExtendedData?.TryGet(AppBang, out ExtendedData xdata) != true)
        {
            return null;
        }
        string khoaDoc = xdata.Records.OfType<ExtendedDataString>().FirstOrDefault()?.Value;
        if (string.IsNullOrEmpty(khoaDoc))
        {
            return null;
        }
        string noiDung = DocChuoiTuTuDien(cad, khoaDoc);
        DuLieuBang bang = null;
        if (noiDung is not null)
        {
            try
            {
                bang = JsonSerializer.Deserialize<DuLieuBang>(noiDung, JsonBang);
            }
            catch (JsonException)
            {
                // tuột xuống cảnh báo bên dưới
            }
        }
        // Negative sizes, or more than 5,000,000 cells, count as damaged data. The object is then
        // left to import as an ordinary polyline.
        if (bang is null || bang.Rows < 0 || bang.Cols < 0 || (long)bang.Rows * bang.Cols > 5_000_000)
        {
            canhBao.Add($"Bảng '{khoaDoc}' trong tệp mất phần dữ liệu — chỉ còn khung ngoài, nhập thành đa tuyến thường.");
            return null;
        }
        CadTable bs = new()
        {
            Insertion = new Vec2(bang.X, bang.Y),
            Rows = bang.Rows,
            Cols = bang.Cols,
            CellWidth = bang.CellWidth,
            CellHeight = bang.CellHeight,
            TextHeightMm = bang.TextHeightMm,
            StyleName = bang.StyleName ?? "",
            HasTitleRow = bang.HasTitleRow,
            HasHeaderRow = bang.HasHeaderRow,
            RowCellStyles = bang.RowCellStyles?.Select(s => s ?? "").ToList(),
            Cells = (bang.Cells ?? new List<string>()).Select(s => s ?? "").ToList(),
            LayerId = layerId,
            LevelId = levelId,
        };
        // Cells from JSON may be fewer than Rows×Cols. EnsureCellCapacity is called before the
        // table is used.
        bs.EnsureCellCapacity();
        return bs;
    }

    /// <summary>
    /// Nạp kho kiểu bảng từ <c>@STYLES</c> (tùy chọn): gộp các kiểu vào tài liệu; kiểu hiện hành chỉ đổi khi bản vẽ chưa có đối tượng nào.
    /// </summary>
    private static void NhapKieuBang(ProjectDocument doc, ACadSharp.CadDocument cad, List<string> canhBao)
    {
        string noiDung = DocChuoiTuTuDien(cad, KhoaKieuBang);
        if (noiDung is null)
        {
            return;
        }
        TableStyleLibrary kho = null;
        try
        {
            kho = JsonSerializer.Deserialize<TableStyleLibrary>(noiDung, JsonBang);
        }
        catch (JsonException)
        {
            // tuột xuống cảnh báo bên dưới
        }
        if (kho is null)
        {
            canhBao.Add("Kho kiểu bảng trong tệp bị hỏng — bỏ qua, bảng vẽ theo kiểu hiện hành.");
            return;
        }
        // Checked before the merge. Imported styles overwrite same-key styles, and a blank Name
        // takes its key.
        bool banVeMoi = !doc.ModelEntities.Any();                            // chưa có đối tượng → chưa có bảng hiện hữu
        foreach ((string tenKey, TableStyleDefinition kieuNgoai) in kho.Styles)
        {
            if (string.IsNullOrWhiteSpace(tenKey) || kieuNgoai is null)
            {
                continue;
            }
            kieuNgoai.Name = string.IsNullOrWhiteSpace(kieuNgoai.Name) ? tenKey : kieuNgoai.Name;
            doc.TableStyles.Styles[tenKey] = kieuNgoai;
        }
        if (banVeMoi && !string.IsNullOrEmpty(kho.CurrentStyleName) && doc.TableStyles.Styles.ContainsKey(kho.CurrentStyleName))
        {
            doc.TableStyles.CurrentStyleName = kho.CurrentStyleName;
        }
    }

    /// <summary>Chỉ ghi bảng gốc khi đang trong một lượt ghi và bảng có ít nhất một dòng, một cột.</summary>
    private static bool CoTheGhiBangGoc(CadTable b) => _bangGocKhiGhi is not null && b.Rows >= 1 && b.Cols >= 1;

    /// <summary>
    /// BẢNG GỐC: nền ô, đường kẻ và chữ vào khối ẩn riêng "*T{n}"; INSERT trỏ khối mang X-Data bảng
    /// và được ghi nhận để đổi thành ACAD_TABLE sau khi ghi tệp.
    /// </summary>
    private static Insert TaoBangGoc(CadTable b, ProjectDocument doc, ACadSharp.CadDocument cad, string ma)
    {
        // Picks the lowest unused "*T{n}" number, starting at 1, so each table gets its own block.
        int stt = 1;
        while (cad.BlockRecords.Contains("*T" + stt))
        {
            stt++;
        }
        BlockRecord khoi = new("*T" + stt);
        Vec2 goc = b.Insertion;
        // Block geometry is stored relative to the insertion point. The INSERT places it back at
        // goc.
        CSMath.XYZ P(Vec2 x) => new(x.X - goc.X, x.Y - goc.Y, 0);
        TableLayout cuc = TableLayout.Build(b, doc.TableStyles);
        foreach (TableLayoutFill o in cuc.Fills)
        {
            Vec2 o1 = o.TopLeft, o2 = o.BottomRight;
            // The Solid corners run bottom-left, bottom-right, top-left, top-right. This is the
            // crossed order that fills a rectangle.
            khoi.Entities.Add(new ACadSharp.Entities.Solid
            {
                FirstCorner = P(new Vec2(o1.X, o2.Y)),
                SecondCorner = P(o2),
                ThirdCorner = P(o1),
                FourthCorner = P(new Vec2(o2.X, o1.Y)),
                Color = ToAcColor(o.ColorIndex),
            });
        }
        foreach (TableLayoutLine ex in cuc.Lines)
        {
            // Line weight in mm is turned into hundredths and snapped to the nearest allowed
            // weight, so 0.25 mm becomes 25. A weight of 0 or less falls back to ByLayer.
            khoi.Entities.Add(new ACadSharp.Entities.Line(P(ex.A), P(ex.B)) { Color = ToAcColor(ex.ColorIndex), LineWeight = ex.LineWeightMm > 0 ? (LineWeightType)BacBeDayGanNhat((int)Math.Round(ex.LineWeightMm * 100d)) : LineWeightType.ByLayer });
        }
        foreach (TableLayoutText itm in cuc.Texts)
        {
            TextEntity te = new()
            {
                Value = ChuHinhPhu(itm.Content),          // Insert.Block nhận giá trị từ MTEXT CHỈ mã chữ CÓ THỂ hiển thị; CR/LF/TAB/NUL ⇒ AutoCAD từ chối cả Insert ("file has been corrupted") dù TableBlock phổ biến
                Height = itm.HeightMm > 0 ? itm.HeightMm : CaoChuKetCau,
                Rotation = itm.RotationDeg * Math.PI / 180d,
                Color = ToAcColor(itm.ColorIndex),
            };
            GhiCanhLe(te, itm.Justify, TextVerticalJustify.Baseline, itm.Position - goc, itm.Position - goc);
            khoi.Entities.Add(te);
        }
        cad.BlockRecords.Add(khoi);

        // The INSERT carries the key 'ma' in X-Data, and NhapBang later uses that key to find the
        // JSON. It is queued so DoiBangGocTrongDxf can convert it after the file is written.
        Insert chen = new(khoi) { InsertPoint = new CSMath.XYZ(goc.X, goc.Y, 0) };
        GanXData(cad, chen, AppBang, new ExtendedDataInteger32(1), new ExtendedDataString(ma));
        _bangGocKhiGhi.Add(new BangGocCho { Chen = chen, Khoi = khoi, Bang = b, Kho = doc.TableStyles });
        return chen;
    }

    /// <summary>Khai lớp ACAD_TABLE (AcDbTable) khi lượt ghi có bảng gốc.</summary>
    private static void KhaiLopBangGoc(ACadSharp.CadDocument cad)
    {
        List<BangGocCho> giay = _bangGocKhiGhi;
        if (giay is null || giay.Count <= 0)
        {
            return;
        }
        cad.Classes.AddOrUpdate(new DxfClass
        {
            CppClassName = "AcDbTable",
            DxfName = "ACAD_TABLE",
            ApplicationName = "ObjectDBX Classes",
            ProxyFlags = ProxyFlags.EraseAllowed | ProxyFlags.DisablesProxyWarningDialog,
            IsAnEntity = true,
            ItemClassId = 498,
        });
    }

    /// <summary>Phân tích từng dòng bảng (gộp ô, cao chữ, căn chữ, định dạng số) kèm cờ ghi đè và cờ tắt dòng tiêu đề/đầu cột cho ACAD_TABLE.</summary>
    private static (int, bool, bool, HangBangGoc[]) PhanTichBangGoc(CadTable b, TableStyleLibrary kho)
    {
        HangBangGoc[] hang = new HangBangGoc[b.Rows];
        // With no style name or no library, every row is unmerged, BottomLeft and General, and
        // both title and header are turned off.
        if (string.IsNullOrEmpty(b.StyleName) || kho is null)
        {
            double cao = b.EffectiveTextHeightMm(kho, CaoChuKetCau);
            for (int d = 0; d < b.Rows; d++)
            {
                hang[d] = new HangBangGoc(false, cao, TableCellAlignment.BottomLeft, CellFormat.General);
            }
            return (3, true, true, hang);
        }
        TableStyleDefinition kieu = kho.ResolveStyle(b.StyleName);
        for (int d = 0; d < b.Rows; d++)
        {
            (string khoa, TableCellStyle oKieu, bool rieng) = b.CellStyleOfRow(d, kieu);
            // A row with its own cell style uses that style's merge flag. Otherwise only a row
            // whose key is "k:Title" merges, and only if the style's Title merges. A single column
            // never merges.
            bool gop = b.Cols > 1 && (rieng ? oKieu.MergeCells : khoa == "k:" + TableCellKind.Title.ToString() && kieu.Title.MergeCells);
            hang[d] = new HangBangGoc(gop, b.TextHeightMm > 0 ? b.TextHeightMm : oKieu.TextHeightMm, oKieu.Alignment, oKieu.GetCellFormat());
        }
        // The title row is kept only for downward tables whose first row is merged. The header row
        // is kept only if the title is kept or there is no title row. Bit 1 of the override flag
        // means the title is turned off and bit 2 the header, so both off gives 3.
        bool coTieuDe = b.HasTitleRow && kieu.Direction == TableDirection.Down && hang.Length != 0 && hang[0].Gop;
        bool coDauCot = b.HasHeaderRow && kieu.Direction == TableDirection.Down && (coTieuDe || !b.HasTitleRow);
        return ((coTieuDe ? 0 : 1) | (coDauCot ? 0 : 2), !coTieuDe, !coDauCot, hang);
    }

    /// <summary>
    /// Sau khi ghi DXF: đổi các INSERT bảng gốc ghi nhận trong lượt ghi thành thực thể ACAD_TABLE (nhóm AcDbTable
    /// với cao dòng, rộng cột và từng ô), đặt cờ khối ẩn cho khối "*T{n}" tương ứng. Giữ nguyên BOM và kiểu xuống dòng của tệp.
    /// </summary>
    internal static void DoiBangGocTrongDxf(string path, ACadSharp.CadDocument cad)
    {
        List<BangGocCho> giay = _bangGocKhiGhi;
        if (giay is null || giay.Count <= 0)
        {
            return;
        }
        // Keys are the INSERT handles as uppercase hex with no leading zeros, matching the group 5
        // value the DXF writer emitted; lookup ignores case. An INSERT whose handle is still 0 was
        // never written, so it gets no entry.
        Dictionary<string, BangGocCho> theoMa = new(StringComparer.OrdinalIgnoreCase);        // handle (hex) của INSERT → bảng
        HashSet<string> tenKhoi = new(StringComparer.OrdinalIgnoreCase);                       // tên khối ẩn "*T{n}"
        foreach (BangGocCho cho in giay)
        {
            if (cho.Chen.Handle != 0)
            {
                theoMa[cho.Chen.Handle.ToString("X", CultureInfo.InvariantCulture)] = cho;
                tenKhoi.Add(cho.Khoi.Name);
            }
        }
        if (theoMa.Count == 0)
        {
            return;
        }
        ACadSharp.Objects.TableStyle kieu = cad.TableStyles.FirstOrDefault(x => string.Equals(x.Name, "Standard", StringComparison.OrdinalIgnoreCase))
            ?? cad.TableStyles.FirstOrDefault();
        string handleKieu = kieu is null ? null : kieu.Handle.ToString("X", CultureInfo.InvariantCulture);
        byte[] theoByte = File.ReadAllBytes(path);
        // A UTF-8 BOM is detected, stripped before decoding and written back at the end. The line
        // ending follows the file: CRLF if any "\r\n" is present, else LF.
        bool boDau = theoByte.Length >= 3 && theoByte[0] == 0xEF && theoByte[1] == 0xBB && theoByte[2] == 0xBF;
        Encoding dwgUtf8 = new UTF8Encoding(false);
        string van = dwgUtf8.GetString(theoByte, boDau ? 3 : 0, theoByte.Length - (boDau ? 3 : 0));
        string xd = van.Contains("\r\n") ? "\r\n" : "\n";
        string[] v = van.Split('\n');
        for (int idx = 0; idx < v.Length; idx++)
        {
            if (v[idx].EndsWith('\r'))
            {
                v[idx] = v[idx][..^1];
            }
        }
        // Split on '\n' leaves an empty last element when the file ends with a newline. That
        // element is excluded so pairing stays even.
        int demCapEvrofen = v.Length;                                                               // không đếm dòng trống cuối sinh bởi Split (\n ở EOF)
        if (demCapEvrofen > 0 && v[demCapEvrofen - 1].Length == 0)
        {
            demCapEvrofen--;
        }
        StringBuilder ra = new(van.Length + theoMa.Count * 4096);
        void Ghi(string ma, string gt)
        {
            _ = ra.Append(ma).Append(xd).Append(gt).Append(xd);
        }

        // Group codes are right-aligned to width 3, for example " 70" and "343". The comparisons
        // above trim them, so the width only affects output.
        void G(int ma, string gt) => Ghi(ma.ToString(CultureInfo.InvariantCulture).PadLeft(3), gt);
        void GI(int ma, long gt) => G(ma, gt.ToString(CultureInfo.InvariantCulture));
        void GD(int ma, double gt)
        {
            // GD always prints a decimal point or exponent: 1 becomes "1.0" and 1E+20 stays as it
            // is. "R" keeps round-trip precision, and InvariantCulture keeps '.' as the decimal
            // separator whatever the locale.
            string t = gt.ToString("R", CultureInfo.InvariantCulture);
            G(ma, t.Contains('.') || t.Contains('E') ? t : t + ".0");
        }

        void PhanBang(BangGocCho cho)
        {
            CadTable b = cho.Bang;
            TableStyleLibrary kho = cho.Kho;
            var cach = PhanTichBangGoc(b, kho);
            int colorCot = cach.Item1;
            bool banColor = cach.Item2;
            bool coHeaderThem = cach.Item3;
            HangBangGoc[] cachHang = cach.Item4;
            G(100, "AcDbTable");
            GI(280, 0);
            if (handleKieu is not null)
            {
                G(342, handleKieu);                                                                 // handle kiểu bảng
            }
            G(343, cho.Khoi.Handle.ToString("X", CultureInfo.InvariantCulture));                     // handle khối ẩn chứa hình bảng
            GD(11, 1d); GD(21, 0d); GD(31, 0d);                                                     // hướng ngang (1,0,0)
            GI(90, 22);                                                                             // cờ bảng
            GI(91, b.Rows); GI(92, b.Cols); GI(93, colorCot); GI(94, 0); GI(95, 0); GI(96, 0);     // số dòng / số cột / cờ ghi đè
            if (banColor)
            {
                GI(280, 1);                                                                         // tắt dòng tiêu đề
            }
            if (coHeaderThem)
            {
                GI(281, 1);                                                                         // tắt dòng đầu cột
            }
            // Every row gets the same height and every column the same width. Group 141 repeats
            // Rows times and 142 repeats Cols times.
            for (int d = 0; d < b.Rows; d++)
            {
                GD(141, b.CellHeight);                                                              // cao từng dòng
            }
            for (int c = 0; c < b.Cols; c++)
            {
                GD(142, b.CellWidth);
            }
            for (int d = 0; d < b.Rows; d++)
            {
                HangBangGoc hang = cachHang[d];
                for (int c = 0; c < b.Cols; c++)
                {
                    // Hàng gộp: ô đầu trải hết số cột, các ô sau để trống và đánh dấu bị gộp.
                    bool opBentrai = hang.Gop && c > 0;
                    string nd = opBentrai ? "" : b.GetCell(d, c);
                    string hienthi = string.IsNullOrEmpty(nd) ? "" : ChuOBangGoc(CellFormatter.Format(nd, hang.DinhDang));  // chữ hiển thị đã định dạng, mã hoá kiểu MTEXT
                    GI(171, 1);                                                                     // loại ô: 1 = chữ
                    GI(172, 0);
                    GI(173, opBentrai ? 1 : 0);                                                     // ô bị gộp
                    GI(174, 0);
                    GI(175, hang.Gop && c == 0 ? b.Cols : 1);                                       // số cột trải
                    GI(176, 1);
                    GI(91, 33);
                    GI(178, 0);
                    GD(145, 0);                                                                    // góc xoay chữ
                    GD(140, hang.CaoChu > 0 ? hang.CaoChu : CaoChuKetCau);                         // cao chữ
                    GI(170, (int)hang.Canh + 1);                                                    // căn chữ (enum + 1)
                    GI(92, 0);
                    G(301, "CELL_VALUE");
                    // An empty cell writes value type 7 with empty strings and no text groups.
                    // Every cell still ends with ACVALUE_END so the cell sequence stays aligned.
                    if (hienthi.Length == 0)
                    {
                        GI(93, 7);
                        GI(90, 0);
                        GI(94, 0);
                        G(300, "");
                        G(302, "");
                        G(304, "ACVALUE_END");
                        continue;
                    }
                    GI(93, 6);
                    GI(90, 4);
                    int hoi = 0;
                    // A value over 250 characters goes out as full 250-character group 2 chunks,
                    // with the remainder in group 1. For example, 600 characters give 2, 2, 1 with
                    // lengths 250, 250, 100. An exact multiple such as 500 gives 2, 1 with lengths
                    // 250, 250. Groups 303 and 302 repeat the same split for the formatted text.
                    while (hienthi.Length - hoi > 250)                                                 // chuỗi dài: từng đoạn 250 ký tự, đoạn cuối riêng
                    {
                        G(2, hienthi.Substring(hoi, 250));
                        hoi += 250;
                    }
                    G(1, hienthi.Substring(hoi));
                    GI(94, 0);
                    G(300, "");
                    hoi = 0;
                    while (hienthi.Length - hoi > 250)
                    {
                        G(303, hienthi.Substring(hoi, 250));
                        hoi += 250;
                    }
                    G(302, hienthi.Substring(hoi));
                    G(304, "ACVALUE_END");
                }
            }
        }

        BangGocCho dangKet = null;
        bool dangKhoi = false;
        // Walks the file as (group code, value) pairs. An odd trailing line is never read and is
        // dropped from the output.
        for (int i = 0; i + 1 < demCapEvrofen; i += 2)
        {
            string ma = v[i];
            string gt = v[i + 1];
            string ms = ma.Trim();
            string ct = gt.Trim();
            if (ms == "0")
            {
                if (dangKet is not null)
                {
                    PhanBang(dangKet);
                    dangKet = null;
                }
                dangKhoi = ct == "BLOCK";
                // INSERT có handle của bảng gốc ⇒ ghi thành ACAD_TABLE.
                BangGocCho khaogiay = null;
                // An INSERT is matched only when its next pair is group 5 (handle) and that handle
                // is one recorded in this write pass. Only the entity type name is rewritten; its
                // other groups are copied through.
                if (ct == "INSERT" && i + 3 < demCapEvrofen
                    && v[i + 2].Trim() == "5"
                    && theoMa.TryGetValue(v[i + 3].Trim(), out khaogiay))
                {
                    dangKet = khaogiay;
                    Ghi(ma, "ACAD_TABLE");
                }
                else
                {
                    Ghi(ma, gt);
                }
                continue;
            }
            // Group 70 of a BLOCK is its flags. It is set to 1 only when the preceding pair is
            // group 2 naming one of this pass's "*T{n}" blocks. This check reads v[i - 2]; for a
            // block it is always at least index 2.
            if (dangKhoi && ms == "70" && i >= 1 && tenKhoi.Contains(v[i - 1].Trim()) && v[i - 2].Trim() == "2")
            {
                Ghi(ma, "     1");                                                                      // khối "*T" ẩn danh
                continue;
            }
            if (dangKet is not null)
            {
                // Inside a converted INSERT, groups 70/71 are forced to 0 so the table record
                // carries no insert-array counts.
                if (ms == "70" || ms == "71")
                {
                    Ghi(ma, "     0");                                                              // bỏ số cột/hàng của INSERT
                    continue;
                }
                // The AcDbTable section has to come before the first X-Data group (1001). If the
                // entity has no X-Data, it is written at the next group 0 instead, or after the
                // loop at end of file.
                if (ms == "1001")
                {
                    PhanBang(dangKet);                                                                  // bắt đầu X-Data ⇒ ghi phần bảng trước
                    dangKet = null;
                }
            }
            Ghi(ma, gt);
        }
        if (dangKet is not null)
        {
            PhanBang(dangKet);
        }
        byte[] ylai = dwgUtf8.GetBytes(ra.ToString());
        using FileStream vt = File.Create(path);
        if (boDau)
        {
            vt.Write(new byte[] { 0xEF, 0xBB, 0xBF });
        }
        vt.Write(ylai);
    }

    /// <summary>Nhập BẢNG KHÁCH (bảng gốc AutoCAD) thành CadTable — chỉ khi không quay/không co giãn, mọi dòng cao bằng nhau,
    /// mọi cột rộng bằng nhau và mỗi dòng đủ ô; ngược lại null. Cao chữ lấy từ chữ đầu tiên trong khối, không có thì = cao dòng/3.</summary>
    private static CadTable NhapBangKhach(TableEntity te, Guid layerId, Guid levelId)
    {
        int r = te.Rows.Count, c = te.Columns.Count;
        if (r < 1 || c < 1)
        {
            return null;
        }
        // Tolerance 1e-9 on rotation and scale. Row and column sizes below use a relative 1e-6,
        // with an absolute floor for sizes under 1.
        if (Math.Abs(te.Rotation) > 1e-9 || Math.Abs(te.XScale - 1) > 1e-9 || Math.Abs(te.YScale - 1) > 1e-9)
        {
            return null;                                                                                 // bảng quay/co giãn — không dựng lại được
        }
        double h = te.Rows[0].Height, w = te.Columns[0].Width;
        if (!(h > 0 && w > 0))
        {
            return null;
        }
        if (te.Rows.Any(row => Math.Abs(row.Height - h) > 1e-6 * Math.Max(1, h))
            || te.Columns.Any(col => Math.Abs(col.Width - w) > 1e-6 * Math.Max(1, w))
            || te.Rows.Any(row => row.Cells.Count != c))
        {
            return null;
        }
        CadTable bs = new()
        {
            Insertion = new Vec2(te.InsertPoint.X, te.InsertPoint.Y),
            Rows = r,
            Cols = c,
            CellWidth = w,
            CellHeight = h,
            LayerId = layerId,
            LevelId = levelId,
        };
        bs.EnsureCellCapacity();
        for (int row = 0; row < r; row++)
        {
            for (int col = 0; col < c; col++)
            {
                object thuoc = te.Rows[row].Cells[col].Content?.CadValue?.Value;
                // A string value is used as raw text. Other value types fall back to their
                // formatted text, and null becomes "".
                string nd = thuoc as string ?? te.Rows[row].Cells[col].Content?.CadValue?.FormattedValue ?? "";
                bs.SetCell(row, col, ChuOBangTuTep(nd));
            }
        }
        // Text height comes from the first MText or Text in the block with a positive height. For
        // example, a row height of 9 with no text gives 3.
        double chiaoo = te.Block?.Entities.Select(e => e is ACadSharp.Entities.MText mt ? mt.Height : e is ACadSharp.Entities.TextEntity tt ? tt.Height : 0d).FirstOrDefault(x => x > 0) ?? 0;
        bs.TextHeightMm = chiaoo > 0 ? chiaoo : h / 3;
        return bs;
    }
    /// <summary>Mã ô bình thường → văn bản trong tệp DWG/DXF (MTEXT "\P\\\{\}") ↔ ngược lại — an toàn khi dữ liệu gốc đa mã, lặp phép được.</summary>
    private static string ChuOBangGoc(string s)
    {
        StringBuilder o = new(s.Length + 8);
        for (int idx = 0; idx < s.Length; idx++)
        {
            char y = s[idx];
            switch (y)
            {
                case '\\': _ = o.Append("\\\\"); break;
                case '{': _ = o.Append("\\{"); break;
                case '}': _ = o.Append("\\}"); break;
                // CRLF, a lone CR and a lone LF each become a single \P. Backslash and braces are
                // escaped so ChuOBangTuTep can reverse them.
                case '\r':
                    if (idx + 1 < s.Length && s[idx + 1] == '\n')
                    {
                        idx++;
                    }
                    _ = o.Append("\\P"); break;
                case '\n': _ = o.Append("\\P"); break;
                default: _ = o.Append(char.IsControl(y) ? ' ' : y); break;                    // control còn lại — khoảng trắng
            }
        }
        return o.ToString();
    }

    /// <summary>Văn bản ô trong tệp → chữ ô (ngược với ChuOBangGoc) — phục hồi \P, \\, \{, \}; gạch chéo khác giữ nguyên.</summary>
    private static string ChuOBangTuTep(string s)
    {
        StringBuilder vai = new(s.Length);
        for (int idx = 0; idx < s.Length; idx++)
        {
            char y = s[idx];
            // A trailing lone backslash, or a backslash before any other character, is kept as it
            // is.
            if (y == '\\' && idx + 1 < s.Length)
            {
                char lai = s[idx + 1];
                if (lai is '\\' or '{' or '}')
                {
                    idx++;
                    _ = vai.Append(lai);
                    continue;
                }
                if (lai == 'P')
                {
                    idx++;
                    _ = vai.Append('\n');
                    continue;
                }
            }
            _ = vai.Append(y);
        }
        return vai.ToString();
    }
}
