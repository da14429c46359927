using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.ScriptCad;

/// <summary>
/// Phép thao tác của một kịch bản — phần mà mã soạn ra được dùng để vẽ.
///
/// Mỗi lỗi — danh mục dữ liệu sai, toạ độ nằm ngoài bản vẽ, đối tượng đã bị xoá
/// từ trước — bỏ cả cái phép gọi ấy mà không đụng tới bản vẽ, và nói rõ về sau.
/// </summary>
public sealed class HamKichBan : IDisposable
{
    private readonly CommandContext _ctx;
    private readonly string _ten;
    private readonly List<string> _nhatKy;
    private readonly MocKichBan _moc;

    /// <summary>Bộ lệnh tự dựng khi ngữ cảnh không có sẵn bộ lệnh.</summary>
    private CommandEngine? _boLenhTuDung;

    /// <summary>
    /// Numbers are formatted through SoKichBan, the same formatting used for filter values below.
    /// </summary>
    public static string So(double giaTri) => SoKichBan.RaChu(giaTri);

    // ---------------- Bảng danh mục ---------------------------------------

    /// <summary>
    /// Dựng một bảng từ danh mục và đặt vào bản vẽ, theo kiểu bảng đang hiện hành.
    /// <para/>
    /// <paramref name="hang"/> là các hàng, ô dòng đầu là các nhãn cột, xếp trái sang phải. Mỗi ô là
    /// CHUỖI. Bảng mới lên lớp hiện hành và được thêm qua lịch sử hoàn tác.
    /// </summary>
    /// <param name="x">Toạ độ X góc trên trái của bảng, trong mặt phẳng bản vẽ.</param>
    /// <param name="y">Toạ độ Y góc trên trái của bảng, trong mặt phẳng bản vẽ.</param>
    /// <param name="hang">Các hàng của danh mục; ô dòng đầu là nhãn cột.</param>
    /// <returns>Mã của bảng vừa dựng.</returns>
    public KetQua<Guid> DungBang(double x, double y, IReadOnlyList<IReadOnlyList<string>> hang) =>
        An(() =>
        {
            if (!ToaDoHopLe(out var loi, x, y)) return KetQua<Guid>.Hong(loi);
            if (hang is null || hang.Count == 0) return KetQua<Guid>.Hong($"{_ten}: bảng không có hàng nào.");
            if (TaiLieu.CurrentLayer is { IsLocked: true } lop)
                return KetQua<Guid>.Hong($"{_ten}: lớp hiện hành '{lop.Name}' đang khoá — không dựng được bảng.");
            if (TaiLieu.ActiveConstruct is null)
                return KetQua<Guid>.Hong($"{_ten}: bản vẽ chưa có tầng nào đang mở.");
            // A null row becomes an empty row and is kept, not skipped, so the row count matches
            // the input.
            var cells = hang.Select(h => (h ?? Array.Empty<string>()).ToArray()).ToArray();
            // The table is built on the current layer and active level. The locked-layer and
            // active-construct checks above mirror ThemVat because this path adds directly.
            var bang = TableImportCommand.BuildTableFromCells(
                new Vec2(x, y), cells, TaiLieu.CurrentLayerId, TaiLieu.ActiveLevelId);
            // The current table style is applied before AddWithUndo, so the undo entry records the
            // table already styled.
            TableStyleCommand.ApplyCurrentStyle(bang, _ctx);
            _ctx.AddWithUndo(bang, _ten + "-BANG");
            return KetQua<Guid>.Xong(bang.Id);
        });

    /// <summary>
    /// Đọc nội dung một bảng — theo thứ tự hàng trên trước, cột trái trước, như một bảng tính.
    /// </summary>
    public KetQua<IReadOnlyList<IReadOnlyList<string>>> DocBang(Guid ma) =>
        An(() =>
        {
            if (!TimBang(ma, out var bang, out var loi)) return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Hong(loi);
            // Capacity is ensured before GetCell so that Rows and Cols can be read cell by cell
            // without going out of range.
            bang!.EnsureCellCapacity();
            var hang = new List<IReadOnlyList<string>>(bang.Rows);
            for (var i = 0; i < bang.Rows; i++)
            {
                var o = new string[bang.Cols];
                for (var j = 0; j < bang.Cols; j++) o[j] = bang.GetCell(i, j);
                hang.Add(o);
            }
            return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Xong(hang);
        });

    /// <summary>
    /// Đặt nội dung một ô của bảng, có hoàn tác.
    /// </summary>
    public KetQua<int> DatOBang(Guid ma, int hang, int cot, string giaTri) =>
        An(() =>
        {
            if (!TimBang(ma, out var bang, out var loi)) return KetQua<int>.Hong(loi);
            if (!KhongCoLopKhoa([bang!], "sửa ô bảng", out loi)) return KetQua<int>.Hong(loi);
            if (hang < 0 || hang >= bang!.Rows || cot < 0 || cot >= bang.Cols)
                return KetQua<int>.Hong(
                    $"{_ten}: ô ({hang},{cot}) nằm ngoài bảng {bang.Rows}×{bang.Cols}.");
            var moi = giaTri ?? "";
            var truoc = bang.GetCell(hang, cot);
            bang.SetCell(hang, cot, moi);
            // The cell is set before Ghi pushes the step, so pushing never needs to run redo to
            // apply the change.
            Ghi("OBANG", () => bang.SetCell(hang, cot, truoc), () => bang.SetCell(hang, cot, moi));
            return KetQua<int>.Xong(1);
        });

    /// <summary>
    /// Ghi các hàng ra tệp CSV UTF-8 có BOM — để Excel mở đúng dấu tiếng Việt; tệp cũ bị ghi đè.
    /// <para/>
    /// Ô có dấu nháy kép, dấu phẩy hoặc xuống dòng thì đặt trong nháy kép, nháy gấp đôi. Ô dòng đầu là
    /// nhãn cột.
    /// <para/>
    /// Ghi ra một tệp không ghi lịch sử hoàn tác. Một đường dẫn rỗng hay thư mục không có được nói rõ,
    /// và không ghi gì.
    /// </summary>
    public KetQua<int> GhiCsv(string duongDan, IReadOnlyList<IReadOnlyList<string>> hang) =>
        GhiCsv(duongDan, hang, bom: true, ",");

    /// <summary>Xuất CSV. <paramref name="bom"/>: ghi Byte Order Mark để Excel tự nhận UTF-8.
    /// <paramref name="ngan"/>: dấu phân cách cột — "," chuẩn, ";" cho Excel vùng dùng dấu phẩy thập phân.</summary>
    public KetQua<int> GhiCsv(string duongDan, IReadOnlyList<IReadOnlyList<string>> hang,
        bool bom, string ngan) =>
        An(() =>
        {
            if (!DuongDanGhiHopLe(duongDan, out var duong, out var loi)) return KetQua<int>.Hong(loi);
            if (hang is null || hang.Count == 0) return KetQua<int>.Hong($"{_ten}: không có hàng nào để ghi.");
            var dau = ngan ?? "";
            // The separator must be exactly one character. A quote or line break as the separator
            // would make the quoting in BocO ambiguous.
            if (dau.Length != 1 || dau[0] is '"' or '\r' or '\n')
                return KetQua<int>.Hong(
                    $"{_ten}: dấu ngăn cột phải là một ký tự, không phải nháy kép hay xuống dòng.");

            var nd = new System.Text.StringBuilder();
            foreach (var h in hang)
            {
                // A null row is written as an empty line, so row count and line count still match.
                var o = (h ?? Array.Empty<string>()).Select(v => BocO(v, dau[0]));
                // Every row ends with CRLF, including the last.
                nd.Append(string.Join(dau, o)).Append("\r\n");     // CRLF: Excel chuẩn
            }
            return GhiTep(duong!, nd.ToString(), hang.Count, bom);
        });

    /// <summary>Chỉ bọc nháy khi ô cần.</summary>
    private static string BocO(string o, char ngan)
    {
        var v = o ?? "";
        // Quotes are added only when needed. a"b becomes "a""b", and a,b becomes "a,b". Plain text
        // is written unchanged.
        if (v.IndexOf('"') < 0 && v.IndexOf(ngan) < 0 &&
            v.IndexOf('\r') < 0 && v.IndexOf('\n') < 0) return v;
        return "\"" + v.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Xuất ma trận của một bảng vẽ trong bản vẽ ra CSV.
    /// </summary>
    public KetQua<int> GhiBangRaCsv(Guid ma, string duongDan) =>
        An(() =>
        {
            if (!TimBang(ma, out var bang, out var loi)) return KetQua<int>.Hong(loi);
            if (!DuongDanGhiHopLe(duongDan, out var duong, out loi)) return KetQua<int>.Hong(loi);
            return GhiTep(
                duong!, TableExportCommand.FormatCsv(bang!), bang!.Rows);
        });

    /// <summary>
    /// Đọc một tệp CSV về thành ma trận ô. Ngược chiều với GhiCsv.
    /// </summary>
    public KetQua<IReadOnlyList<IReadOnlyList<string>>> DocCsv(string duongDan) =>
        An(() =>
        {
            var f = (duongDan ?? "").Trim();
            if (f.Length == 0) return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Hong($"{_ten}: đường dẫn tệp rỗng.");
            if (!File.Exists(f)) return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Hong($"{_ten}: không thấy tệp '{f}'.");
            var nd = File.ReadAllText(f);
            // An empty file is rejected rather than returned as zero rows.
            if (nd.Length == 0) return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Hong($"{_ten}: tệp '{f}' rỗng.");
            // Parsing is left to the same routine the table import command uses, so the result
            // reads back what import would.
            var hang = TableImportCommand.ParseCsv(nd).Select(h => (IReadOnlyList<string>)h).ToList();
            return KetQua<IReadOnlyList<IReadOnlyList<string>>>.Xong(hang);
        });

    /// <summary>Tìm một bảng theo mã — mọi đường đọc/ghi bảng qua đây để báo lỗi như nhau.</summary>
    private bool TimBang(Guid ma, out CadTable? bang, out string loi)
    {
        bang = null;
        // Lookup goes through TimVat, so tables in kept documents can also be found.
        if (!TimVat(ma, out var v, out loi)) return false;
        if (v is not CadTable b)
        {
            loi = $"{_ten}: đối tượng {ma} là {v!.EntityType}, không phải bảng.";
            return false;
        }

        bang = b;
        return true;
    }

    /// <summary>Kiểm một đường dẫn đủ điều kiện để ghi: có đuôi .csv và thư mục của nó có thật. Dùng chung
    /// cho GhiCsv và GhiBangRaCsv để lỗi đường dẫn ở đâu cũng báo như nhau.</summary>
    private bool DuongDanGhiHopLe(string duongDan, out string? duong, out string loi)
    {
        duong = (duongDan ?? "").Trim();
        loi = "";
        if (duong.Length == 0)
        {
            loi = $"{_ten}: đường dẫn tệp rỗng.";
            return false;
        }

        if (!duong.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            loi = $"{_ten}: tệp xuất phải có đuôi .csv.";
            return false;
        }

        // GetFullPath resolves a relative path against the process working directory before the
        // folder check. A bare "x.csv" checks the working directory.
        var thuMuc = Path.GetDirectoryName(Path.GetFullPath(duong));
        // An empty directory part, such as a root-only path, skips the existence check.
        if (!string.IsNullOrEmpty(thuMuc) && !Directory.Exists(thuMuc))
        {
            loi = $"{_ten}: không thấy thư mục '{thuMuc}'.";
            return false;
        }

        return true;
    }

    /// <summary>Ghi đè nội dung ra tệp UTF-8 (bom quyết định BOM), rồi báo số hàng và đường dẫn đã ghi.</summary>
    private KetQua<int> GhiTep(string duong, string noiDung, int soHang, bool bom = true)
    {
        // The BOM flag controls only the three-byte preamble. The encoding is UTF-8 either way,
        // and an existing file is replaced.
        File.WriteAllText(duong, noiDung, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: bom));
        Noi($"đã ghi {soHang} hàng ra '{duong}'.");
        return KetQua<int>.Xong(soHang);
    }

    // ---------------- Chọn lựa --------------------------------------------

    /// <summary>Chọn mọi đối tượng chọn được trong bản vẽ.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonTatCa() =>
        An(() => ApBoLoc(new SelectionFilterSet(), SelectionFilterScope.Drawing));

    public KetQua<IReadOnlyList<Guid>> ChonTheoLoai(string loai) =>
        An(() =>
        {
            var k = (loai ?? "").Trim();
            if (k.Length == 0)
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: chưa nêu loại đối tượng.");
            if (!SelectionFilterEngine.IsKnownTypeName(TaiLieu, k))
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: không nhận diện loại '{k}'.");
            return ApBoLoc(BoLoc(SelectionFilterProperty.EntityType, k), SelectionFilterScope.Drawing);
        });

    public KetQua<IReadOnlyList<Guid>> ChonTheoLop(string tenLop) =>
        An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<IReadOnlyList<Guid>>.Hong(loi);
            return ApBoLoc(BoLoc(SelectionFilterProperty.Layer, lop!.Name), SelectionFilterScope.Drawing);
        });

    public KetQua<IReadOnlyList<Guid>> ChonTheoMau(string mau) =>
        An(() =>
        {
            if (!AciColor.TryParse(mau ?? "", out var aci, out _))
                return KetQua<IReadOnlyList<Guid>>.Hong(
                    $"{_ten}: màu '{mau}' không hợp lệ — dùng 0, 1–255, 256 hoặc tên màu.");
            // The parsed colour is turned back into its number, so names and numbers filter alike.
            return ApBoLoc(BoLoc(SelectionFilterProperty.Color, SoKichBan.RaChu(aci)), SelectionFilterScope.Drawing);
        });

    public KetQua<IReadOnlyList<Guid>> ChonTheoKieuNet(string kieuNet) =>
        An(() =>
        {
            var k = (kieuNet ?? "").Trim();
            if (k.Length == 0)
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: chưa nêu kiểu nét.");
            return ApBoLoc(BoLoc(SelectionFilterProperty.Linetype, k), SelectionFilterScope.Drawing);
        });

    public KetQua<IReadOnlyList<Guid>> ChonTheoBeDayNet(double mm) =>
        An(() =>
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm) || mm < 0)
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: bề dày nét phải là số mm không âm.");
            return ApBoLoc(BoLoc(SelectionFilterProperty.Lineweight, SoKichBan.RaChu(mm)), SelectionFilterScope.Drawing);
        });

    /// <summary>Chọn theo một dòng điều kiện dạng KHÓA=GIÁ TRỊ, như bộ lọc trên dòng lệnh.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonTheoTieuChi(string dieuKien) =>
        An(() => ChayDong(dieuKien, false));

    /// <summary>Chọn theo một bộ lọc đã lưu trong bản vẽ.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonTheoBoLocDaLuu(string tenBoLoc) =>
        An(() =>
        {
            var k = (tenBoLoc ?? "").Trim();
            if (k.Length == 0)
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: chưa nêu tên bộ lọc.");
            if (!TaiLieu.SelectionFilters.TryGet(k, out var boLoc))
                return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: bản vẽ không có bộ lọc tên '{k}'.");
            return ApBoLoc(boLoc, SelectionFilterScope.Drawing);
        });

    /// <summary>Chọn các vật nằm trọn trong cửa sổ.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonTrongCuaSo(double x1, double y1, double x2, double y2) =>
        An(() => ChonTheoKhung(x1, y1, x2, y2, true));

    /// <summary>Chọn các vật nằm trong hoặc cắt cửa sổ.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonGiaoCuaSo(double x1, double y1, double x2, double y2) =>
        An(() => ChonTheoKhung(x1, y1, x2, y2, false));

    /// <summary>Lọc thêm trong một tập đã có theo một dòng điều kiện.</summary>
    public KetQua<IReadOnlyList<Guid>> LocThem(IReadOnlyList<Guid>? tap, string dieuKien) =>
        An(() => DatTapChonNoiBo(tap, out var loi)
            ? ChayDong(dieuKien, true)
            : KetQua<IReadOnlyList<Guid>>.Hong(loi));

    /// <summary>
    /// This returns ids in the document's selection order.
    /// </summary>
    public KetQua<IReadOnlyList<Guid>> DangChon() =>
        An(() => KetQua<IReadOnlyList<Guid>>.Xong(MaDangChon()));

    public KetQua<int> DatTapChon(IReadOnlyList<Guid>? tap) =>
        An(() => DatTapChonNoiBo(tap, out var loi)
            ? KetQua<int>.Xong(MaDangChon().Count)
            : KetQua<int>.Hong(loi));

    public KetQua<int> BoChon() =>
        An(() =>
        {
            TaiLieu.ClearSelection();
            return KetQua<int>.Xong(0);
        });

    /// <summary>
    /// This builds a single equality condition, the same shape the dialog and command line produce.
    /// </summary>
    private static SelectionFilterSet BoLoc(SelectionFilterProperty thuocTinh, string giaTri) =>
        new() { Conditions = { new SelectionFilterCondition(thuocTinh, SelectionFilterOperator.Equal, giaTri) } };

    /// <summary>
    /// Áp một bộ lọc qua <see cref="SelectionFilterEngine"/> — cùng đường với hộp thoại và dòng lệnh —
    /// rồi trả các mã đang chọn.
    /// </summary>
    private KetQua<IReadOnlyList<Guid>> ApBoLoc(SelectionFilterSet boLoc, SelectionFilterScope phamVi)
    {
        SelectionFilterEngine.Select(TaiLieu, boLoc, phamVi);
        return KetQua<IReadOnlyList<Guid>>.Xong(MaDangChon());
    }

    /// <summary>Phân tích một dòng điều kiện (có nhóm hoặc không) rồi chọn; <paramref name="epTrongTapDangChon"/>
    /// giới hạn phạm vi trong tập đang chọn.</summary>
    private KetQua<IReadOnlyList<Guid>> ChayDong(string? dieuKien, bool epTrongTapDangChon)
    {
        var dk = (dieuKien ?? "").Trim();
        if (dk.Length == 0)
            return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: chưa có điều kiện nào — gõ dạng KHÓA=GIÁ TRỊ.");

        if (GroupedSelectionFilter.HasGroup(dk))
        {
            if (!GroupedSelectionFilter.TryParse(dk, TaiLieu, _ten, out var nhom, out var phamViNhom, out var loiNhom))
                return KetQua<IReadOnlyList<Guid>>.Hong(loiNhom ?? $"{_ten}: điều kiện không hợp lệ.");
            // In LocThem, the scope from the parsed text is overridden so the filter narrows only
            // the current selection.
            if (epTrongTapDangChon) phamViNhom = SelectionFilterScope.CurrentSelection;
            GroupedSelectionFilter.Select(TaiLieu, nhom, phamViNhom);
            return KetQua<IReadOnlyList<Guid>>.Xong(MaDangChon());
        }

        if (!SelectionFilterParser.TryParse(dk, TaiLieu, _ten, out var boLoc, out var phamVi, out var loi))
            return KetQua<IReadOnlyList<Guid>>.Hong(loi ?? $"{_ten}: điều kiện không hợp lệ.");
        if (epTrongTapDangChon) phamVi = SelectionFilterScope.CurrentSelection;
        return ApBoLoc(boLoc, phamVi);
    }

    /// <summary>Chọn bằng khung chữ nhật; <paramref name="trongTron"/> chỉ lấy vật nằm trọn trong khung.</summary>
    private KetQua<IReadOnlyList<Guid>> ChonTheoKhung(double x1, double y1, double x2, double y2, bool trongTron)
    {
        if (!LaSoThat(x1) || !LaSoThat(y1) || !LaSoThat(x2) || !LaSoThat(y2))
            return KetQua<IReadOnlyList<Guid>>.Hong($"{_ten}: toạ độ cửa sổ không phải số hợp lệ.");
        SelectionService.SelectByRect(TaiLieu, new Vec2(x1, y1), new Vec2(x2, y2),
            SelectionMode.Replace, trongTron);
        return KetQua<IReadOnlyList<Guid>>.Xong(MaDangChon());
    }

    /// <summary>Đặt tập đang chọn đúng bằng tập mã đã cho.</summary>
    private bool DatTapChonNoiBo(IReadOnlyList<Guid>? tap, out string loi)
    {
        if (!TimTap(tap, out var vat, out loi)) return false;
        TaiLieu.ClearSelection();
        // After ClearSelection, only the listed objects are marked. Duplicate ids are harmless
        // here.
        foreach (var v in vat) v.IsSelected = true;
        return true;
    }

    private static bool LaSoThat(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>Chọn đối tượng theo tiêu chí — trả về mã các vật trùng, không đổi tập đang chọn.</summary>
    public KetQua<IReadOnlyList<Guid>> Chon(TieuChiChon tieuChi) =>
        An(() =>
        {
            var t = tieuChi ?? new TieuChiChon();
            if (!GomUngVien(t, out var ungVien, out var loi)) return KetQua<IReadOnlyList<Guid>>.Hong(loi);
            if (!DungTieuChi(t, out var luat, out loi)) return KetQua<IReadOnlyList<Guid>>.Hong(loi);

            var maTrung = new List<Guid>();
            foreach (var v in ungVien!)
                if ((t.KeCaKhoa || SelectionFilterEngine.IsSelectable(TaiLieu, v)) && Trung(luat!, v, t.Hoac))
                    maTrung.Add(v.Id);
            return KetQua<IReadOnlyList<Guid>>.Xong(maTrung);
        });

    /// <summary>Mọi vật một loại trên mọi tầng — viết gọn của Chon với tầng :tat-ca.</summary>
    public KetQua<IReadOnlyList<Guid>> ChonLoaiMoiTang(string loai) =>
        Chon(new TieuChiChon { Loai = loai, Tang = ":tat-ca" });

    /// <summary>
    /// Liệt kê tên mọi tầng của bản vẽ, theo thứ tự trong bản vẽ.
    /// </summary>
    public KetQua<IReadOnlyList<string>> LietKeTang() =>
        An(() => KetQua<IReadOnlyList<string>>.Xong(TaiLieu.Levels.Select(l => l.Name).ToList()));

    /// <summary>
    /// Gom ứng viên: tập đã cho thắng tầng; không nêu tầng thì lấy tầng đang mở.
    /// </summary>
    private bool GomUngVien(TieuChiChon tc, out List<Entity> ungVien, out string loi)
    {
        ungVien = new List<Entity>();
        loi = "";
        // An explicit set beats the level name. Tang is ignored entirely when Trong is not null.
        if (tc.Trong is not null)
        {
            // Set lookup uses TimTap, so it is limited to the current document like every other
            // set operation.
            if (!TimTap(tc.Trong, out ungVien, out loi)) return false;
            return true;
        }

        var tang = (tc.Tang ?? "").Trim();
        if (tang.Length == 0)
        {
            ungVien = TaiLieu.ActiveEntities.ToList();
            return true;
        }

        // Both ":tat-ca" and "tat-ca" mean every construct, regardless of level. This is checked
        // before the level-name lookup, so a level named "tat-ca" cannot be selected by name.
        if (LaMoiTang(tang))
        {
            foreach (var cong in TaiLieu.Constructs) ungVien.AddRange(cong.Entities);
            return true;
        }

        // Level names are matched ignoring case. The first match wins.
        var lop = TaiLieu.Levels.FirstOrDefault(l => string.Equals(l.Name, tang, StringComparison.OrdinalIgnoreCase));
        if (lop is null)
        {
            var co = string.Join(", ", TaiLieu.Levels.Select(l => $"'{l.Name}'"));
            // The hint lists existing level names only when there are any.
            loi = $"{_ten}: không thấy tầng '{tang}'." + (co.Length > 0 ? $" Bản vẽ đang có: {co}." : "");
            return false;
        }

        foreach (var cong in TaiLieu.Constructs)
            if (cong.LevelId == lop.Id) ungVien.AddRange(cong.Entities);
        return true;
    }

    /// <summary>Có phải tiêu chí "mọi tầng" — ":tat-ca", hoặc viết trần "tat-ca".</summary>
    private static bool LaMoiTang(string tang) =>
        string.Equals(tang, ":tat-ca", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(tang, ":tat-ca".TrimStart(':'), StringComparison.OrdinalIgnoreCase);

    /// <summary>Đổi tiêu chí chuỗi thành vị từ lên từng đối tượng. Loại phải nhận diện, màu phải phân tích được, bề dày phải là số.</summary>
    private bool DungTieuChi(TieuChiChon tc, out List<Func<Entity, bool>>? luat, out string loi)
    {
        luat = new List<Func<Entity, bool>>();
        loi = "";

        if (!string.IsNullOrWhiteSpace(tc.Loai))
        {
            var k = tc.Loai.Trim();
            // Có ký tự mẫu thì so mẫu với tên loại, cả khi có và không có tiền tố "Cad".
            if (MauTen.CoKyTuMau(k))
                luat.Add(e => MauTen.Khop(k, e.EntityType) || MauTen.Khop("Cad" + k, e.EntityType));
            else
            {
                // Without wildcards, an unknown type name is rejected. One that occurs among the
                // candidates is still accepted.
                if (!LaLoaiCoThat(tc, k))
                {
                    loi = $"{_ten}: không nhận diện loại '{k}'.";
                    return false;
                }

                luat.Add(e => SelectionFilterEngine.MatchesTypeName(e, TaiLieu, k));
            }
        }

        if (!string.IsNullOrWhiteSpace(tc.Lop))
        {
            var k = tc.Lop.Trim();
            // Tên lớp có ký tự mẫu thì không đòi lớp ấy phải có thật.
            if (!MauTen.CoKyTuMau(k) && !TimLop(k, out _, out loi)) return false;
            luat.Add(e => MauTen.Khop(k, TenLopCua(e)));
        }

        if (!string.IsNullOrWhiteSpace(tc.Mau))
        {
            if (!AciColor.TryParse(tc.Mau.Trim(), out var aci, out _))
            {
                loi = $"{_ten}: màu '{tc.Mau}' không hợp lệ — dùng 0, 1–255, 256 hoặc tên màu.";
                return false;
            }
            // Colour is compared as the raw ACI index. An object set to ByLayer (256) does not
            // match the layer's actual colour.
            luat.Add(e => e.ColorIndex == aci);
        }

        if (!string.IsNullOrWhiteSpace(tc.KieuNet))
        {
            var k = tc.KieuNet.Trim();
            luat.Add(e => MauTen.Khop(k, e.LinetypeName));
        }

        if (tc.BeDayNet is { } day)
        {
            if (double.IsNaN(day) || double.IsInfinity(day) || day < 0)
            {
                loi = $"{_ten}: bề dày nét phải là số mm không âm.";
                return false;
            }
            // Lineweights within 1e-6 mm count as equal, so 0.25 matches a stored 0.2500000001.
            luat.Add(e => Math.Abs(e.LineweightMm - day) < 1e-6);
        }

        if (!string.IsNullOrWhiteSpace(tc.TenKhoi))
        {
            var k = tc.TenKhoi.Trim();
            luat.Add(e => e is CadBlockReference br && MauTen.Khop(k, br.BlockName));
        }

        if (!string.IsNullOrWhiteSpace(tc.ThuocTinh))
        {
            // A criterion "KEY" alone leaves giaTri null and means the key only has to exist.
            // "KEY=VAL" also pattern-matches the value.
            SelectionFilterCondition.SplitProperty(tc.ThuocTinh.Trim(), out var khoa, out var giaTri);
            if (khoa.Length == 0)
            {
                loi = $"{_ten}: tiêu chí thuộc tính rỗng — gõ dạng KHÓA hoặc KHÓA=GIÁ TRỊ.";
                return false;
            }

            luat.Add(e => e.Properties.TryGetValue(khoa, out var gt)
                          && (giaTri is null || MauTen.Khop(giaTri, gt)));
        }

        return true;
    }

    /// <summary>Tên loại hợp lệ: loại mà bộ lọc biết, hoặc loại có thật trong số ứng viên.</summary>
    private bool LaLoaiCoThat(TieuChiChon tc, string loai)
    {
        if (SelectionFilterEngine.IsKnownTypeName(TaiLieu, loai)) return true;

        // This gathers candidates a second time with the same criteria. A failure here only makes
        // the name unknown; its error text is dropped.
        if (!GomUngVien(tc, out var ungVien, out _))
            return false;
        return ungVien!.Any(e => string.Equals(e.EntityType, loai, StringComparison.OrdinalIgnoreCase) ||
                                 string.Equals(e.EntityType, "Cad" + loai, StringComparison.OrdinalIgnoreCase));
    }

    private string TenLopCua(Entity e) =>
        TaiLieu.Layers.FirstOrDefault(l => l.Id == e.LayerId)?.Name ?? "";

    /// <summary>Mọi tiêu chí cùng nghĩa là VÀ — <paramref name="hoac"/> đổi thành HOẶC.</summary>
    private static bool Trung(List<Func<Entity, bool>> luat, Entity e, bool hoac) =>
        luat.Count == 0 ? true :
        !hoac ? luat.All(f => f(e)) : luat.Any(f => f(e));

    // ---------------- Nhiều bản vẽ cùng lúc ----------------
    //
    // Một đoàn có thể giữ thêm các bản vẽ đã mở, nên một kịch bản đọc được vật của
    // bản vẽ nào cũng được. Phép sửa và lịch sử hoàn tác đi theo bản vẽ hiện hành.

    /// <summary>Các bản vẽ kịch bản đã mở và giữ lại trong đoàn.</summary>
    private readonly List<ProjectDocument> _banVeDaMo = new();

    private HamKichBan(CommandContext ctx, string tenKichBan, List<string> nhatKy, MocKichBan? moc)
    {
        _ctx = ctx;
        _ten = string.IsNullOrWhiteSpace(tenKichBan) ? "KICHBAN" : tenKichBan.Trim();
        _nhatKy = nhatKy;
        _moc = moc ?? MocKichBan.MacDinh;
        // The undo group opened here stays open for the whole life of the instance and is closed
        // only in Dispose. Every Ghi and AddWithUndo in between lands in this one group, so a
        // single undo reverses the whole script. Forgetting Dispose leaves the group open on a
        // stack the caller owns.
        _ctx.Undo.BeginGroup();
    }

    /// <summary>Tài liệu hiện hành của đoàn — chính là ctx.Document; đổi qua DoiTaiLieuHienHanh.</summary>
    public ProjectDocument TaiLieu => _ctx.Document;

    /// <summary>Bộ lịch sử hoàn tác của ngữ cảnh.</summary>
    public UndoStack HoanTac => _ctx.Undo;

    public IReadOnlyList<string> NhatKy => _nhatKy;

    /// <summary>Mọi bản vẽ kịch bản đã mở và còn giữ trong đoàn.</summary>
    public IReadOnlyList<ProjectDocument> BanVeDaMo => _banVeDaMo;

    /// <summary>Bản vẽ được tra trước tiên khi tìm vật theo mã.</summary>
    private ProjectDocument? _nhaUuTien;

    /// <summary>Đặt bản vẽ được tra trước tiên khi tìm vật theo mã.</summary>
    public void TraTrongBanVe(ProjectDocument nha) => _nhaUuTien = nha;
    
    internal void GiuBanVe(ProjectDocument doc)
    {
        // The current document and documents already kept are skipped, so each document is listed
        // once.
        if (ReferenceEquals(doc, _ctx.Document)) return;
        foreach (var giu in _banVeDaMo)
        {
            if (ReferenceEquals(giu, doc)) return;
        }

        _banVeDaMo.Add(doc);
    }

    /// <summary>Mở đoàn kịch bản và bật nhóm hoàn tác.</summary>
    public static HamKichBan Mo(
        ProjectDocument taiLieu, UndoStack hoanTac, string tenKichBan, MocKichBan? moc = null)
    {
        ArgumentNullException.ThrowIfNull(taiLieu);
        ArgumentNullException.ThrowIfNull(hoanTac);
        var nhatKy = new List<string>();
        var ctx = new CommandContext
        {
            Document = taiLieu,
            Settings = new Drafting.DraftingSettings(),
            Snap = new Drafting.SnapEngine(),
            Undo = hoanTac,
            Camera = new View.Camera2D(),
            WriteMessage = nhatKy.Add,
            LoadProjectDocument   = (moc ?? MocKichBan.MacDinh).MoTaiLieu,
            SaveProjectDocument   = (moc ?? MocKichBan.MacDinh).LuuTaiLieu,
            Commands              = (moc ?? MocKichBan.MacDinh).BoLenh,
        };
        return new HamKichBan(ctx, tenKichBan, nhatKy, moc);
    }

    /// <summary>Mở đoàn kịch bản trên một ngữ cảnh đã dựng sẵn, dùng chung bộ lệnh và lịch sử hoàn tác của ngữ cảnh ấy.</summary>
    /// <param name="ctx">Ngữ cảnh thuộc về người gọi.</param>
    /// <param name="tenKichBan">Tên dùng trong tin nhắn lỗi.</param>
    /// <param name="moc">Móc I/O — mặc định <see cref="MocKichBan.MacDinh"/>.</param>
    public static HamKichBan Mo(
        CommandContext ctx, string tenKichBan, MocKichBan? moc = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return new HamKichBan(ctx, tenKichBan, new List<string>(), moc);
    }

    /// <summary>Chạy một thân kịch bản với đoàn bao ngoài và dọn đoàn sau đó.</summary>
    public static KetQua Chay(
        ProjectDocument taiLieu, UndoStack hoanTac,
        string tenKichBan, Action<HamKichBan> than)
    {
        HamKichBan? doan = null;
        try
        {
            doan = Mo(taiLieu, hoanTac, tenKichBan);
            than(doan);
            return KetQua.Xong();
        }
        catch (Exception ex)
        {
            // The body runs outside An, so a throw from script code lands here and not in a
            // per-call result. Edits made before the throw stay in the undo group, which Dispose
            // in finally still closes as one step.
            return KetQua.Hong($"{tenKichBan}: kịch bản dừng giữa chừng — {MoTaLoi(ex)}");
        }
        finally
        {
            // doan is null only when Mo itself threw. In that case no group was opened and there
            // is nothing to end.
            doan?.Dispose();
        }
    }

    public void Dispose()
    {
        // This guard makes Dispose safe to call more than once. EndGroup must match the single
        // BeginGroup from the constructor exactly once, or a second call would close a group that
        // belongs to someone else.
        if (_daDong) return;
        _daDong = true;
        _ctx.Undo.EndGroup(_ten);
    }

    private bool _daDong;

    /// <summary>Chạy một phép, đổi mọi ngoại lệ thành một kết quả hỏng có lời mô tả.</summary>
    private KetQua<T> An<T>(Func<KetQua<T>> than)
    {
        try
        {
            return than();
        }
        catch (Exception ex)
        {
            // Every public operation funnels through here, so no exception escapes to the script.
            // A half-done step that threw before its Ghi call leaves no undo entry for that step.
            return KetQua<T>.Hong($"{_ten}: {MoTaLoi(ex)}");
        }
    }

    /// <summary>Mô tả lỗi ngắn gọn, riêng cho các lỗi đọc/ghi tệp.</summary>
    private static string MoTaLoi(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "không có quyền đọc/ghi tệp.",
        DirectoryNotFoundException  => "không thấy thư mục chứa tệp.",
        FileNotFoundException       => "không thấy tệp.",
        IOException io              => $"lỗi đọc/ghi tệp — {io.Message}",
        _                           => $"lỗi bất ngờ — {ex.GetType().Name}: {ex.Message}",
    };

    // ---------------- Nền chung ----------------

    private IEnumerable<(Construct tang, Entity v)> MoiVat()
    {
        foreach (var cong in _ctx.Document.Constructs)
            foreach (var v in cong.Entities)
                yield return (cong, v);
    }

    /// <summary>Tìm một vật theo mã trên mọi tầng của các bản vẽ, theo <see cref="ThuTuTra"/>.</summary>
    private bool TimVat(Guid ma, out Entity? vat, out string loi)
    {
        vat = null;
        loi = "";
        if (ma == Guid.Empty)
        {
            loi = $"{_ten}: mã đối tượng rỗng.";
            return false;
        }

        foreach (var nha in ThuTuTra())
            foreach (var cong in nha.Constructs)
                foreach (var v in cong.Entities)
                    if (v.Id == ma) { vat = v; return true; }

        loi = $"{_ten}: đối tượng {ma} không còn trong bản vẽ (có thể đã bị xoá).";
        return false;
    }

    /// <summary>
    /// Thứ tự tra bản vẽ: bản ưu tiên (nếu có), rồi bản hiện hành, rồi các bản đã mở khác — mỗi bản một lần.
    /// </summary>
    internal IEnumerable<Document.ProjectDocument> ThuTuTra()
    {
        // With no preferred document, ReferenceEquals(null, current) is false, so the current
        // document is still yielded second. When the preferred document is the current one, it is
        // yielded only once.
        if (_nhaUuTien is not null) yield return _nhaUuTien;
        if (!ReferenceEquals(_nhaUuTien, _ctx.Document)) yield return _ctx.Document;
        // Kept documents that equal the preferred or current one are skipped, so each document is
        // searched once. Earlier documents win when the same id appears twice.
        foreach (var nha in _banVeDaMo)
            if (!ReferenceEquals(nha, _nhaUuTien) && !ReferenceEquals(nha, _ctx.Document))
                yield return nha;
    }

    /// <summary>Tìm cả tập vật theo mã trong bản vẽ hiện hành; một mã hỏng làm hỏng cả tập.</summary>
    private bool TimTap(IReadOnlyList<Guid>? tap, out List<Entity> vat, out string loi)
    {
        vat = new List<Entity>();
        loi = "";
        if (tap is null)
        {
            loi = $"{_ten}: chưa có tập đối tượng nào.";
            return false;
        }

        if (tap.Count == 0) return true;

        var theoMa = new Dictionary<Guid, Entity>();
        // TimTap looks only in the current document's constructs, while TimVat searches every
        // document in ThuTuTra order. An id found by a single-object call may therefore fail
        // inside a set.
        foreach (var (_, v) in MoiVat()) theoMa[v.Id] = v;

        // Duplicate ids are kept, so the same entity can appear twice in vat. A set of [a, a]
        // counts as 2 in DatThuocTinh and DoiTruong.
        foreach (var ma in tap)
        {
            if (ma == Guid.Empty)
            {
                loi = $"{_ten}: mã đối tượng rỗng.";
                return false;
            }

            // One bad id fails the whole set before anything changes. Callers rely on this so a
            // mutation is applied either to all listed objects or to none.
            if (!theoMa.TryGetValue(ma, out var timThay))
            {
                loi = $"{_ten}: đối tượng {ma} không còn trong bản vẽ (có thể đã bị xoá).";
                return false;
            }

            vat.Add(timThay);
        }

        return true;
    }

    /// <summary>Từ chối khi có vật nằm trên lớp đang khoá.</summary>
    private bool KhongCoLopKhoa(IReadOnlyList<Entity> vat, string viec, out string loi)
    {
        loi = "";
        foreach (var v in vat)
        {
            var lop = _ctx.Document.Layers.FirstOrDefault(l => l.Id == v.LayerId);
            if (lop is { IsLocked: true })
            {
                loi = $"{_ten}: không {viec} được — đối tượng {v.EntityType} nằm trên lớp " +
                      $"'{lop.Name}' đang khoá. Mở khoá lớp rồi chạy lại.";
                return false;
            }
        }

        return true;
    }

    /// <summary>Tìm một lớp theo tên, không phân biệt hoa thường.</summary>
    private bool TimLop(string? ten, out Layer? lop, out string loi)
    {
        lop = null;
        loi = "";
        var k = (ten ?? "").Trim();
        if (k.Length == 0)
        {
            loi = $"{_ten}: tên lớp rỗng.";
            return false;
        }

        var timThay = _ctx.Document.Layers.FirstOrDefault(l => string.Equals(l.Name, k, StringComparison.OrdinalIgnoreCase));
        if (timThay is null)
        {
            loi = $"{_ten}: không thấy lớp '{k}'.";
            return false;
        }

        lop = timThay;
        return true;
    }

    /// <summary>Ghi một bước vào lịch sử hoàn tác.</summary>
    private void Ghi(string ten, Action hoanTac, Action lamLai) =>
        _ctx.Undo.Push(new LambdaUndo($"{_ten}-{ten}", hoanTac, lamLai));

    private void Noi(string cau) => _ctx.Msg($"{_ten}: {cau}");

    public void GhiNhatKy(string cau) => Noi(cau);

    private List<Guid> MaDangChon() =>
        _ctx.Document.SelectedEntities().Select(e => e.Id).ToList();

    // ---------------- Đo và vị trí ----------------

    /// <summary>
    /// Điểm đại diện của một vật: thuộc tính điểm đầu tiên có được (<see cref="DiemDaiDien"/>), rồi
    /// trung điểm của đoạn thẳng, rồi tâm hộp bao.
    /// </summary>
    public KetQua<Vec2> Tam(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<Vec2>.Hong(loi);
            // Named point properties are tried in DiemDaiDien order before any geometry. An entity
            // with both Centroid and Center reports Centroid.
            foreach (var ten in DiemDaiDien)
            {
                if (ThuocTinhDoiTuong.TryDoc(v!, ten, out var gt) && gt is Vec2 d) return KetQua<Vec2>.Xong(d);
            }

            // A line's midpoint: (0,0)-(10,4) gives (5,2).
            if (v is CadLine dt) return KetQua<Vec2>.Xong(new Vec2((dt.Start.X + dt.End.X) / 2, (dt.Start.Y + dt.End.Y) / 2));

            if (v!.TryGetBounds(out var mTam, out var mCan)) return KetQua<Vec2>.Xong(new Vec2((mTam.X + mCan.X) / 2, (mTam.Y + mCan.Y) / 2));
            return KetQua<Vec2>.Hong($"{_ten}: {v.EntityType} không xác định được điểm đại diện.");
        });

    /// <summary>
    /// Hộp bao gộp của một tập. Vật không xác định được hộp bao bị bỏ ra và được báo lại;
    /// tập rỗng hoặc không vật nào có hộp bao thì hỏng.
    /// </summary>
    public KetQua<HopBao> HopBaoTap(IReadOnlyList<Guid>? tap) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<HopBao>.Hong(loi);
            if (vat!.Count == 0) return KetQua<HopBao>.Hong($"{_ten}: tập rỗng, không có hộp bao.");

            var coGia = false;
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            var khongXacDinh = 0;
            foreach (var v in vat)
            {
                // Objects without bounds are counted and skipped. They do not reset or widen the
                // box.
                if (!v.TryGetBounds(out var a, out var b)) { khongXacDinh++; continue; }
                // The first object with bounds seeds the box, so no sentinel min and max values
                // are needed.
                if (!coGia) { minX = a.X; minY = a.Y; maxX = b.X; maxY = b.Y; coGia = true; continue; }
                minX = Math.Min(minX, a.X); minY = Math.Min(minY, a.Y);
                maxX = Math.Max(maxX, b.X); maxY = Math.Max(maxY, b.Y);
            }

            if (!coGia)
                return KetQua<HopBao>.Hong($"{_ten}: không vật nào trong {vat.Count} vật xác định được hộp bao.");
            if (khongXacDinh > 0)
                Noi($"{khongXacDinh}/{vat.Count} vật không xác định được hộp bao, đã bỏ ra ngoài phép gộp.");
            return KetQua<HopBao>.Xong(new HopBao(new Vec2(minX, minY), new Vec2(maxX, maxY)));
        });

    /// <summary>Hai hộp bao có giao nhau không — chạm nhau cũng tính giao.</summary>
    public static bool GiaoNhau(HopBao a, HopBao b) =>
        a.Min.X <= b.Max.X && b.Min.X <= a.Max.X &&
        a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y;

    /// <summary>
    /// Nới hộp bao ra mọi phía <paramref name="mm"/> (số âm thì thu hẹp); thu hẹp đến lộn ngược thì hỏng.
    /// </summary>
    public KetQua<HopBao> NoRong(HopBao hop, double mm)
    {
        return An(() =>
        {
            if (double.IsNaN(mm) || double.IsInfinity(mm))
                return KetQua<HopBao>.Hong($"{_ten}: khoảng nới không phải số hợp lệ.");
            var min = new Vec2(hop.Min.X - mm, hop.Min.Y - mm);
            var max = new Vec2(hop.Max.X + mm, hop.Max.Y + mm);
            // Negative mm shrinks the box. A 0–10 square with mm = -5 becomes the single point
            // (5,5) and is accepted. With mm = -6 min passes max, and it is rejected.
            if (min.X > max.X || min.Y > max.Y)
                return KetQua<HopBao>.Hong($"{_ten}: thu hẹp {SoKichBan.RaChu(-mm)} mm làm hộp bao lộn ngược.");
            return KetQua<HopBao>.Xong(new HopBao(min, max));
        });
    }

    /// <summary>
    /// Điểm có nằm trong vùng kín của một vật không: đường tròn, đa tuyến khép kín, hoặc vật có
    /// đường biên <c>Boundary</c>, <c>Outline</c> hay <c>Vertices</c>.
    /// </summary>
    public KetQua<bool> TrongVung(Vec2 diem, Guid maVung)
    {
        return An(() =>
        {
            if (!TimVat(maVung, out var v, out var loi)) return KetQua<bool>.Hong(loi);
            // A circle with radius 0 or less falls through to the boundary search. The test
            // includes the rim.
            if (v is CadCircle trong && trong.Radius > 0)
                return KetQua<bool>.Xong(Vec2.Distance(diem, trong.Center) <= trong.Radius);
            if (!TryBienKin(v!, out var bien))
                return KetQua<bool>.Hong(
                    $"{_ten}: {v!.EntityType} không có vùng kín để xét (cần đa tuyến khép kín, tròn, hoặc phòng).");
            return KetQua<bool>.Xong(BoundaryDetector.PointInPolygon(diem, bien));
        });
    }

    /// <summary>
    /// Lấy đường biên kín của một vật: đa tuyến khép kín, hoặc thuộc tính Boundary / Outline / Vertices
    /// có ít nhất 3 đỉnh.
    /// </summary>
    private static bool TryBienKin(Entity v, out IReadOnlyList<Vec2> bien)
    {
        bien = Array.Empty<Vec2>();
        if (v is CadPolyline d)
        {
            // An open polyline or one with fewer than 3 vertices is rejected outright. Boundary
            // properties are not tried for polylines.
            if (!d.IsClosed || d.Vertices.Count < 3) return false;
            bien = d.Vertices;
            return true;
        }

        foreach (var ten in new[] { "Boundary", "Outline", "Vertices" })
        {
            // Property names are matched by reflection ignoring case. The first readable Vec2
            // sequence with at least 3 points wins, in the order Boundary, Outline, Vertices.
            var p = v.GetType().GetProperty(ten,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.IgnoreCase);
            if (p is null || !p.CanRead) continue;
            if (p.GetValue(v) is IEnumerable<Vec2> chuoi)
            {
                var dinh = chuoi.ToList();
                if (dinh.Count < 3) continue;
                bien = dinh;
                return true;
            }
        }
        return false;
    }

    public KetQua<IReadOnlyList<ThongTinTang>> DanhSachTang() =>
        An(() => KetQua<IReadOnlyList<ThongTinTang>>.Xong(
            TaiLieu.Levels.Select(l => new ThongTinTang(l.Name, l.ElevationMm, l.HeightMm, l.SlabThicknessMm)).ToList()));

    /// <summary>Soát các hở giữa hai tầng liền nhau.</summary>
    public KetQua<IReadOnlyList<HoTang>> SoatHoTang(double macDinhMm)
    {
        return An(() =>
        {
            if (double.IsNaN(macDinhMm) || double.IsInfinity(macDinhMm) || macDinhMm <= 0)
                return KetQua<IReadOnlyList<HoTang>>.Hong($"{_ten}: chiều cao tầng mặc định phải là số mm dương.");
            var hos = LevelHeights.FindGaps(TaiLieu.Levels, macDinhMm);
            return KetQua<IReadOnlyList<HoTang>>.Xong(
                hos.Select(g => new HoTang(g.Below.Name, g.Above.Name, g.TopMm, g.SlabMm, g.GapMm)).ToList());
        });
    }

    /// <summary>Tên các khối đã định nghĩa ở bản vẽ hiện hành.</summary>
    public KetQua<IReadOnlyList<string>> LietKeKhoi() =>
        An(() => KetQua<IReadOnlyList<string>>.Xong(
            TaiLieu.Blocks.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()));

    /// <summary>Tên các kiểu chữ của bản vẽ hiện hành.</summary>
    public KetQua<IReadOnlyList<string>> LietKeKieuChu() =>
        An(() => KetQua<IReadOnlyList<string>>.Xong(
            TaiLieu.TextStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()));

    /// <summary>Giá trị của một thẻ trên một bản chèn khối; không có thì nêu các thẻ đang có.</summary>
    public KetQua<string> LayThe(Guid ma, string the) =>
        An(() =>
        {
            if (!TimBanChen(ma, the, out var br, out var khoa, out var loi)) return KetQua<string>.Hong(loi);
            return br!.AttributeValues.TryGetValue(khoa!, out var gt)
                ? KetQua<string>.Xong(gt)
                : KetQua<string>.Hong($"{_ten}: bản chèn khối '{br.BlockName}' không có thẻ '{khoa}'.{MoTaTheDangCo(br)}");
        });

    /// <summary>Sửa một thẻ trên một bản chèn khối, có hoàn tác.</summary>
    public KetQua<int> SuaThe(Guid ma, string the, string? giaTri)
    {
        return An(() =>
        {
            if (!TimBanChen(ma, the, out var br, out var khoa, out var loi)) return KetQua<int>.Hong(loi);
            if (!KhongCoLopKhoa([br!], "sửa thẻ", out loi)) return KetQua<int>.Hong(loi);
            var moi = giaTri ?? "";
            var coTruoc = br!.AttributeValues.TryGetValue(khoa!, out var truoc);
            // Writing the value a tag already has is a no-op returning 0, and it pushes no undo
            // step.
            if (coTruoc && string.Equals(truoc, moi, StringComparison.Ordinal)) return KetQua<int>.Xong(0);
            br.AttributeValues[khoa!] = moi;
            // If the tag did not exist before, undo removes it rather than setting it to an empty
            // string.
            Ghi("SUATHE",
                () => { if (coTruoc) br.AttributeValues[khoa!] = truoc!; else br.AttributeValues.Remove(khoa!); },
                () => br.AttributeValues[khoa!] = moi);
            _ctx.Redraw();
            return KetQua<int>.Xong(1);
        });
    }

    /// <summary>Tìm bản chèn khối theo mã vật và chuẩn hoá tên thẻ; thông báo lỗi rõ ràng.</summary>
    private bool TimBanChen(Guid ma, string the, out CadBlockReference? br, out string? khoa, out string loi)
    {
        br = null; khoa = "";
        if (!TimVat(ma, out var v, out loi)) return false;
        if (v is not CadBlockReference b)
        {
            loi = $"{_ten}: đối tượng {ma} là {v!.EntityType}, không phải bản chèn khối.";
            return false;
        }

        // Tag names are only trimmed. Case is kept as given, and matching is left to the
        // dictionary.
        khoa = (the ?? "").Trim();
        if (khoa.Length == 0) { loi = $"{_ten}: tên thẻ rỗng."; return false; }
        br = b;
        return true;
    }

    /// <summary>Gợi ý các thẻ đang có trên bản chèn.</summary>
    private static string MoTaTheDangCo(CadBlockReference br) =>
        br.AttributeValues.Count == 0
            ? " Bản chèn này chưa có thẻ nào."
            : " Thẻ đang có: " + string.Join(", ", br.AttributeValues.Keys.OrderBy(k => k)) + ".";

    /// <summary>
    /// Liệt kê đường dẫn các tệp trong một thư mục khớp mẫu tên, theo ABC.
    /// </summary>
    public KetQua<IReadOnlyList<string>> LietKeTep(string? thuMuc, string? mau)
    {
        return An(() =>
        {
            var dir = (thuMuc ?? "").Trim();
            if (dir.Length == 0)
                return KetQua<IReadOnlyList<string>>.Hong($"{_ten}: đường dẫn thư mục rỗng.");
            if (!Directory.Exists(dir))
                return KetQua<IReadOnlyList<string>>.Hong($"{_ten}: không thấy thư mục '{dir}'.");
            var kieu = (mau ?? "").Trim();
            // An empty pattern is refused rather than treated as "all".
            if (kieu.Length == 0)
                return KetQua<IReadOnlyList<string>>.Hong($"{_ten}: chưa nêu mẫu tên tệp — gõ '*' nếu muốn lấy tất cả.");
            // Only files directly in the folder are listed. Names are matched by MauTen and sorted
            // ignoring case.
            var tep = Directory.EnumerateFiles(dir)
                .Where(p => MauTen.Khop(kieu, Path.GetFileName(p)))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return KetQua<IReadOnlyList<string>>.Xong(tep);
        });
    }

    /// <summary>
    /// Chạy một lệnh trong bộ lệnh, trả lời các câu hỏi của lệnh theo danh sách dòng cho trước.
    /// Dòng trống là Enter.
    /// </summary>
    public KetQua<int> ChayLenh(string ten, IReadOnlyList<string>? dong)
    {
        return An(() =>
        {
            var k = (ten ?? "").Trim();
            if (k.Length == 0)
                return KetQua<int>.Hong($"{_ten}: chưa nêu tên lệnh.");
            // Bộ lệnh của ngữ cảnh trước; không có thì dựng một bộ lõi riêng, một lần.
            var bo = _ctx.Commands ?? _boLenhTuDung ?? (_boLenhTuDung = DungBoLenh());
            if (!bo.IsRegistered(k))
                return KetQua<int>.Hong($"{_ten}: không có lệnh '{k}'. Kiểm lại chính tả tên lệnh.");

            // Các dòng trước dòng trống đầu tiên chạy liền với lệnh; từ dòng trống trở đi
            // là trả lời cho lệnh còn đang hỏi.
            var gom = (dong ?? Array.Empty<string>()).Select(d => d ?? "").ToList();
            // Only the first empty line marks the split. For ["A","B","","C",""]: A and B run
            // together with the command, then the empty line is sent as Enter, then C as text,
            // then another Enter. Null lines were turned into empty ones above, so a null also
            // counts as the split.
            var diem = gom.FindIndex(string.IsNullOrEmpty);
            var sau = diem < 0 ? gom : gom.Take(diem).ToList();
            // Skip starts at the empty line itself, so the first reply sent is always an Enter.
            var sieu = diem < 0 ? new List<string>() : gom.Skip(diem).ToList();

            var lenh = new List<string> { k };
            lenh.AddRange(sau);
            var kq = GalbeLix.Core.Commands.ScriptRunner.Run(bo, _ctx, lenh);

            foreach (var kich in sieu)
            {
                // Replies stop as soon as no command is active. Lines left over after the command
                // finishes are never sent to another command.
                if (bo.Active is null) break;
                if (kich.Length == 0) bo.SubmitEnter(_ctx);
                else bo.SubmitText(kich, _ctx);
            }
            // Lệnh còn hỏi khi đã hết dòng trả lời thì nhả ra rồi báo.
            var hoiDap = bo.Active?.Name;
            // Releasing unconditionally keeps an unanswered prompt from swallowing input from the
            // next ChayLenh call on the same engine.
            bo.ReleaseActive();

            // Errors from the script run are checked before the pending prompt. A rejected line is
            // reported as the failure even when the command is also still asking.
            if (kq.Errors > 0 || kq.Fatal)
                return KetQua<int>.Hong(
                    $"{_ten}: lệnh '{k}' không chạy trọn — {kq.FatalDetail ?? "lệnh từ chối một dòng trả lời."}");
            if (hoiDap is not null)
                return KetQua<int>.Hong(
                    $"{_ten}: lệnh '{hoiDap}' còn đang hỏi thêm mà kịch bản đã hết dòng trả lời. " +
                    "Thêm dòng trả lời vào (lenh …).");
            return KetQua<int>.Xong(kq.CommandsStarted);
        });
    }

    /// <summary>Bộ lệnh tự dựng khi ngữ cảnh không có bộ lệnh — mọi lệnh lõi đã đăng ký.</summary>
    private static CommandEngine DungBoLenh()
    {
        var bo = new CommandEngine();
        CommandBootstrap.RegisterCore(bo);
        return bo;
    }

    // ---------------- Bộ hồ sơ: đánh số và in tờ ----------------

    /// <summary>Liệt kê mọi tờ trong bộ hồ sơ.</summary>
    public KetQua<IReadOnlyList<SheetRecord>> DanhSachTo() =>
        An(() => KetQua<IReadOnlyList<SheetRecord>>.Xong(SheetsSession.SheetSet(TaiLieu).Sheets.ToList()));

    /// <summary>Đánh số lại các tờ; trả số tờ đã đổi mã.</summary>
    public KetQua<int> DanhSoTo(string? tienTo, int? batDau, int? soChuSo)
    {
        return An(() =>
        {
            // Zero or negative digit counts are rejected up front. A null value leaves the current
            // setting unchanged.
            if (soChuSo is { } s && s < 1)
                return KetQua<int>.Hong($"{_ten}: số chữ số của mã tờ phải từ 1 trở lên.");
            var bo = SheetsSession.SheetSet(TaiLieu);
            if (bo.Count == 0)
                return KetQua<int>.Hong($"{_ten}: bản vẽ chưa có tờ nào trong bộ hồ sơ — chưa có gì để đánh số.");

            var tienToCu = bo.Prefix;
            var batDauCu = bo.StartNumber;
            var soChuSoCu = bo.Digits;
            var maCu = bo.Sheets.Select(s => s.Number).ToArray();
            // Manual flags are captured because Renumber may change them. Undo restores both the
            // numbers and the flags.
            var tay = bo.Sheets.Select(s => s.NumberIsManual).ToArray();

            // Trailing dashes and spaces are trimmed, so "A- " becomes "A". This implies the
            // separator comes from the sheet set's own numbering.
            if (tienTo is not null) bo.Prefix = tienTo.TrimEnd('-', ' ');
            if (batDau is { } bd) bo.StartNumber = bd;
            if (soChuSo is { } cs) bo.Digits = cs;

            var doi = bo.Renumber();
            // A call that renumbers nothing and changes no setting returns 0 without pushing an
            // undo step.
            if (doi == 0 &&
                tienToCu == bo.Prefix && batDauCu == bo.StartNumber && soChuSoCu == bo.Digits)
                return KetQua<int>.Xong(0);

            var maMoi = bo.Sheets.Select(s => s.Number).ToArray();
            Ghi("DANHSOTO",
                () =>
                {
                    bo.Prefix = tienToCu;
                    bo.StartNumber = batDauCu;
                    bo.Digits = soChuSoCu;
                    // Both loops are bounded by the captured array length, in case the sheet count
                    // differs when undo or redo runs.
                    for (var i = 0; i < bo.Sheets.Count && i < maCu.Length; i++)
                    {
                        bo.Sheets[i].Number = maCu[i];
                        bo.Sheets[i].NumberIsManual = tay[i];
                    }
                },
                () =>
                {
                    // Redo reapplies only the arguments that were given. Omitted ones keep
                    // whatever the set holds at redo time.
                    bo.Prefix = tienTo?.TrimEnd('-', ' ') ?? tienToCu;
                    if (batDau is { } b) bo.StartNumber = b;
                    if (soChuSo is { } c) bo.Digits = c;
                    for (var i = 0; i < bo.Sheets.Count && i < maMoi.Length; i++)
                        bo.Sheets[i].Number = maMoi[i];
                });
            return KetQua<int>.Xong(doi);
        });
    }

    /// <summary>
    /// In đúng một tờ ra tệp PDF: tạm bỏ các tờ khác khỏi bản vẽ, gọi bộ ghi PDF,
    /// rồi trả các tờ về như cũ.
    /// </summary>
    public KetQua<int> InToRaPdf(string? tenTo, string? duongDan)
    {
        return An(() =>
        {
            var f = (duongDan ?? "").Trim();
            if (f.Length == 0)
                return KetQua<int>.Hong($"{_ten}: đường dẫn tệp PDF rỗng.");
            if (!f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return KetQua<int>.Hong($"{_ten}: tệp in ra phải có đuôi .pdf.");
            var thuMuc = Path.GetDirectoryName(Path.GetFullPath(f));
            if (!string.IsNullOrEmpty(thuMuc) && !Directory.Exists(thuMuc))
                return KetQua<int>.Hong($"{_ten}: không thấy thư mục '{thuMuc}'.");

            var to = (tenTo ?? "").Trim();
            if (to.Length == 0)
                return KetQua<int>.Hong($"{_ten}: chưa nêu tờ cần in.");
            // Only existing layout names are accepted. The error lists the names that do exist.
            if (!TaiLieu.NamedLayouts.ContainsKey(to))
                return KetQua<int>.Hong($"{_ten}: bản vẽ không có tờ '{to}'. Đang có: " +
                                        string.Join(", ", TaiLieu.NamedLayouts.Keys.Select(k => $"'{k}'")) + ".");
            var ghiPdf = _moc.GhiPdf;
            if (ghiPdf is null)
                return KetQua<int>.Hong($"{_ten}: chưa nối bộ ghi PDF — không in được tờ '{to}'.");

            // Lưu tờ hiện hành, in đúng một tờ, rồi trả lại như cũ.
            NamedLayoutLibrary.CommitCurrent(TaiLieu);
            // This snapshot keeps every layout, including the one being printed, in the
            // dictionary's enumeration order. The finally block rebuilds the dictionary from it.
            var moi = TaiLieu.NamedLayouts.ToList();
            // The name match here ignores case. A sheet named "a1" keeps layout "A1" and removes
            // all others, as long as ContainsKey above accepted the name.
            var chiTo = moi.Where(kv => !string.Equals(kv.Key, to, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var kv in chiTo) TaiLieu.NamedLayouts.Remove(kv.Key);
            try
            {
                // At this point the document holds only the requested layout, so the PDF writer
                // cannot emit any other sheet.
                var trang = ghiPdf(TaiLieu, f);
                if (trang <= 0)
                    return KetQua<int>.Hong($"{_ten}: bộ ghi PDF không ghi được trang nào cho tờ '{to}'.");
                Noi($"đã in tờ '{to}' ra '{f}'.");
                return KetQua<int>.Xong(trang);
            }
            finally
            {
                // The dictionary is rebuilt only when something was removed. Clear and re-add
                // restore the original enumeration order, not just the set of keys. This runs even
                // when the writer throws or reports zero pages.
                if (chiTo.Count > 0)
                {
                    TaiLieu.NamedLayouts.Clear();
                    foreach (var kv in moi) TaiLieu.NamedLayouts[kv.Key] = kv.Value;
                }
            }
        });
    }

    // ---------------- Khối, kích thước, lưới trục ----------------

    /// <summary>Chèn một khối đã định nghĩa trong bản vẽ, đồng bộ thẻ theo định nghĩa khối.</summary>
    public KetQua<Guid> ChenKhoi(string tenKhoi, double x, double y, double tiLe, double gocDo) =>
        An(() =>
        {
            if (!ToaDoHopLe(out var loi, x, y, tiLe, gocDo)) return KetQua<Guid>.Hong(loi);
            var ten = (tenKhoi ?? "").Trim();
            if (ten.Length == 0)
                return KetQua<Guid>.Hong($"{_ten}: chưa nêu tên khối.");
            // The scale is checked after the finite test, so NaN reports as an invalid number
            // rather than a bad scale.
            if (tiLe <= 0)
                return KetQua<Guid>.Hong($"{_ten}: tỉ lệ chèn phải lớn hơn 0.");
            if (!TaiLieu.Blocks.TryGetValue(ten, out var khoi))
                return KetQua<Guid>.Hong(
                    $"{_ten}: bản vẽ chưa có khối '{ten}'. Chèn khối ấy vào bản vẽ hoặc nạp từ thư viện trước khi chạy kịch bản.");
            var br = new CadBlockReference
            {
                BlockName = khoi.Name,
                Insertion = new Vec2(x, y),
                Scale = tiLe,
                RotationRad = gocDo * Math.PI / 180.0,
            };
            // Tags are synced against the block's attribute definitions before insertion. The undo
            // entry therefore records an instance that already has its tags.
            AttsyncCommand.SyncInsert(br, AttsyncCommand.CollectAttdefs(khoi));
            return ThemVat(br);
        });

    /// <summary>Thêm một kích thước thẳng giữa hai điểm, đường kích thước qua <paramref name="duongDim"/>.</summary>
    public KetQua<Guid> ThemKichThuoc(Vec2 tu, Vec2 den, Vec2 duongDim, string? kieu, string? ghiDe) =>
        An(() =>
        {
            if (!ToaDoHopLe(out var loi, tu.X, tu.Y, den.X, den.Y, duongDim.X, duongDim.Y))
                return KetQua<Guid>.Hong(loi);
            if (Vec2.Distance(tu, den) < 1e-9)
                return KetQua<Guid>.Hong($"{_ten}: hai điểm ghi kích thước trùng nhau.");
            var kt = new CadDimension
            {
                Start = tu,
                End = den,
                DimLinePoint = duongDim,
                Aligned = false,
                TextOverride = string.IsNullOrWhiteSpace(ghiDe) ? null : ghiDe,
            };
            // A given style name is set before the current style is applied.
            if (!string.IsNullOrWhiteSpace(kieu)) kt.StyleName = kieu.Trim();
            var kq = ThemVat(kt);
            // The dimension style is applied only after a successful add. A rejected add leaves
            // the new object unstyled and unused.
            if (!kq.ThanhCong) return kq;
            DimStyleCommand.ApplyCurrentStyle(kt, _ctx);
            return kq;
        });

    /// <summary>Giao điểm của trục thứ <paramref name="ix"/> và trục thứ <paramref name="iy"/> trên một lưới trục.</summary>
    public KetQua<Vec2> GiaoTruc(Guid maLuoi, int ix, int iy) =>
        An(() =>
        {
            if (!TimVat(maLuoi, out var v, out var loi)) return KetQua<Vec2>.Hong(loi);
            // The lookup is by shape, not by type: any entity exposing public bool
            // TryIntersection(int, int, out Vec2) is treated as an axis grid.
            var phep = v!.GetType().GetMethod("TryIntersection",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null,
                new[] { typeof(int), typeof(int), typeof(Vec2).MakeByRefType() }, null);
            if (phep is null || phep.ReturnType != typeof(bool))
                return KetQua<Vec2>.Hong(
                    $"{_ten}: {v.EntityType} không phải một lưới trục — lấy lưới bằng (chon :loai \"AecAxisGrid\").");
            // The third slot holds the out value after Invoke. It starts null and is read back
            // from the array, not from a local.
            var thamSo = new object?[] { ix, iy, null };
            // Pattern "is not true" also covers a null return from Invoke.
            if (phep.Invoke(v, thamSo) is not true)
                return KetQua<Vec2>.Hong(
                    $"{_ten}: lưới trục không có giao điểm ({ix}, {iy}) — chỉ số đếm từ 0 và " + "phải nhỏ hơn số trục.");
            if (thamSo[2] is not Vec2 giao)
                return KetQua<Vec2>.Hong($"{_ten}: lưới trục trả về một giao điểm không đọc được.");
            return KetQua<Vec2>.Xong(giao);
        });

    // ---------------- Mở và lưu bản vẽ ----------------

    /// <summary>Mở một tệp bản vẽ qua bộ đọc của ngữ cảnh; <paramref name="giuLai"/> giữ nó trong đoàn để tra vật.</summary>
    public KetQua<ProjectDocument> MoBanVe(string duongDan, bool giuLai = true) =>
        An(() =>
        {
            var f = (duongDan ?? "").Trim();
            if (f.Length == 0)
                return KetQua<ProjectDocument>.Hong($"{_ten}: đường dẫn tệp bản vẽ rỗng.");
            if (!File.Exists(f))
                return KetQua<ProjectDocument>.Hong($"{_ten}: không thấy tệp '{f}'.");
            var nap = _ctx.LoadProjectDocument;
            if (nap is null)
                return KetQua<ProjectDocument>.Hong($"{_ten}: chưa nối bộ đọc tệp bản vẽ — không mở được '{f}'.");
            var banVe = nap(f);
            if (banVe is null)
                return KetQua<ProjectDocument>.Hong($"{_ten}: bộ đọc không trả về bản vẽ nào từ '{f}'.");
            // A reader that already set FilePath keeps its value. Only a missing one is filled
            // with the opened path.
            banVe.FilePath ??= f;
            // A kept document joins the lookup order for TimVat but does not become current. Edits
            // and undo still go to the current document.
            if (giuLai) GiuBanVe(banVe);
            return KetQua<ProjectDocument>.Xong(banVe);
        });

    /// <summary>Lưu một bản vẽ qua bộ ghi của ngữ cảnh.</summary>
    public KetQua<string> LuuBanVe(ProjectDocument taiLieu, string duongDan) =>
        An(() =>
        {
            if (taiLieu is null)
                return KetQua<string>.Hong($"{_ten}: chưa có tài liệu để lưu.");
            var f = (duongDan ?? "").Trim();
            if (f.Length == 0)
                return KetQua<string>.Hong($"{_ten}: đường dẫn lưu rỗng.");
            var thuMuc = Path.GetDirectoryName(Path.GetFullPath(f));
            if (!string.IsNullOrEmpty(thuMuc) && !Directory.Exists(thuMuc))
                return KetQua<string>.Hong($"{_ten}: không thấy thư mục '{thuMuc}'.");
            var luu = _ctx.SaveProjectDocument;
            if (luu is null)
                return KetQua<string>.Hong($"{_ten}: chưa nối bộ ghi tệp bản vẽ — không lưu được '{f}'.");
            luu(taiLieu, f);
            return KetQua<string>.Xong(f);
        });

    /// <summary>
    /// Đổi bản vẽ hiện hành của đoàn; trả về bản vẽ trước đó.
    /// </summary>
    public ProjectDocument DoiTaiLieuHienHanh(ProjectDocument taiLieuMoi)
    {
        ArgumentNullException.ThrowIfNull(taiLieuMoi);
        var cu = _ctx.Document;
        // Switching documents pushes no undo step, and the undo stack stays the same. Later edits
        // on the new document join the same group.
        _ctx.Document = taiLieuMoi;
        return cu;
    }

    // ---------------- Soát vật ----------------

    public KetQua<string> DocLoai(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi) ? KetQua<string>.Xong(v!.EntityType) : KetQua<string>.Hong(loi));

    /// <summary>
    /// Tên lớp của một vật, tìm theo cùng thứ tự bản vẽ như khi tìm vật.
    /// </summary>
    public KetQua<string> DocLop(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<string>.Hong(loi);
            // The layer is looked up in every document in the same order as the object, because
            // the object may belong to a document other than the current one.
            foreach (var nha in ThuTuTra())
            {
                var lop = nha.Layers.FirstOrDefault(l => l.Id == v!.LayerId);
                if (lop is not null) return KetQua<string>.Xong(lop.Name);
            }
            return KetQua<string>.Hong(
                $"{_ten}: đối tượng {ma} trỏ vào một lớp không còn trong bản vẽ.");
        });

    /// <summary>
    /// Màu của một vật, dưới dạng số ACI (0=ByBlock, 1–255, 256=ByLayer).
    /// </summary>
    public KetQua<int> DocMau(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi)
            ? KetQua<int>.Xong(v!.ColorIndex) : KetQua<int>.Hong(loi));

    public KetQua<string> DocKieuNet(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi)
            ? KetQua<string>.Xong(v!.LinetypeName) : KetQua<string>.Hong(loi));

    public KetQua<double> DocBeDayNet(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi)
            ? KetQua<double>.Xong(v!.LineweightMm) : KetQua<double>.Hong(loi));

    /// <summary>Các điểm bắt của một vật.</summary>
    public KetQua<IReadOnlyList<Vec2>> DocToaDo(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi)
            ? KetQua<IReadOnlyList<Vec2>>.Xong(v!.GetSnapPoints().ToList())
            : KetQua<IReadOnlyList<Vec2>>.Hong(loi));

    public KetQua<HopBao> DocHopBao(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<HopBao>.Hong(loi);
            return v!.TryGetBounds(out var min, out var max)
                ? KetQua<HopBao>.Xong(new HopBao(min, max))
                : KetQua<HopBao>.Hong($"{_ten}: {v.EntityType} không xác định được hộp bao.");
        });

    /// <summary>Diện tích của một vật khép kín: đo hình học trước, rồi tròn, elip đủ vòng, rồi diện tích khai sẵn.</summary>
    public KetQua<double> DocDienTich(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<double>.Hong(loi);
            // Geometric area is tried first and used only when positive. A zero result falls
            // through to the circle, ellipse and declared-area cases.
            if (MeasureGeomGeometry.TryGetArea(v!, out var dt) && dt > 0) return KetQua<double>.Xong(dt);
            if (v is CadCircle tron && tron.Radius > 0)
                return KetQua<double>.Xong(Math.PI * tron.Radius * tron.Radius);
            if (v is CadEllipse elip && elip.IsFull)
            {
                // Semi-axes a = 3 and b = 2 give 6π, about 18.85.
                var banTrucLon = Vec2.Distance(elip.Center, elip.MajorAxisEnd);
                if (banTrucLon > 0 && elip.MinorRadius > 0)
                    return KetQua<double>.Xong(Math.PI * banTrucLon * elip.MinorRadius);
            }

            // The declared area is used only when it is a positive double. Other numeric types are
            // not accepted here.
            if (ThuocTinhDoiTuong.TryDoc(v!, "AreaMm2", out var gt) && gt is double khai && khai > 0)
                return KetQua<double>.Xong(khai);
            return KetQua<double>.Hong(
                $"{_ten}: {v!.EntityType} không tính được diện tích (cần đa tuyến khép kín, tròn, elip hoặc vật có khai diện tích).");
        });

    /// <summary>Chu vi (hoặc chiều dài) của đoạn thẳng, đa tuyến, tròn hoặc cung.</summary>
    public KetQua<double> DocChuVi(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<double>.Hong(loi);
            if (v is CadLine dt) return KetQua<double>.Xong(Vec2.Distance(dt.Start, dt.End));
            if (v is CadPolyline dtu && dtu.Vertices.Count >= 2)
                return KetQua<double>.Xong(AreaCommand.Perimeter(dtu.Vertices, dtu.IsClosed));
            if (v is CadCircle tron && tron.Radius > 0) return KetQua<double>.Xong(2 * Math.PI * tron.Radius);
            if (v is CadArc cung) return KetQua<double>.Xong(CadDimension.ComputeArcLength(cung.Start, cung.Mid, cung.End));
            return KetQua<double>.Hong(
                $"{_ten}: {v!.EntityType} không tính được chu vi (cần đoạn thẳng, đa tuyến, tròn hoặc cung).");
        });

    /// <summary>Nhãn của một vật: nội dung chữ, hoặc thuộc tính NHAN.</summary>
    public KetQua<string> DocNhan(Guid ma) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<string>.Hong(loi);
            if (v is CadText chu) return KetQua<string>.Xong(chu.Content);
            if (ThuocTinhDoiTuong.TryDoc(v!, "NHAN", out var gt))
            {
                var nhan = ThuocTinhDoiTuong.RaChu(gt);
                if (nhan.Length > 0) return KetQua<string>.Xong(nhan);
            }
            return KetQua<string>.Hong($"{_ten}: {v!.EntityType} không có nhãn nào để đọc.");
        });

    public KetQua<string> DocThuocTinhChu(Guid ma, string ten) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<string>.Hong(loi);
            if (!ThuocTinhDoiTuong.TryDoc(v!, ten ?? "", out var gt))
                return KetQua<string>.Hong(KhongCoThuocTinh(v!, ten));
            return KetQua<string>.Xong(ThuocTinhDoiTuong.RaChu(gt));
        });

    public KetQua<double> DocThuocTinhSo(Guid ma, string ten) =>
        An(() =>
        {
            if (!TimVat(ma, out var v, out var loi)) return KetQua<double>.Hong(loi);
            if (!ThuocTinhDoiTuong.TryDoc(v!, ten ?? "", out var gt))
                return KetQua<double>.Hong(KhongCoThuocTinh(v!, ten));
            // Integer and float values widen to double. Strings are accepted only when SoKichBan
            // can parse them.
            return gt switch
            {
                double d => KetQua<double>.Xong(d),
                float f => KetQua<double>.Xong(f),
                int i => KetQua<double>.Xong(i),
                long l => KetQua<double>.Xong(l),
                string s when SoKichBan.TryDoc(s, out var so) => KetQua<double>.Xong(so),
                _ => KetQua<double>.Hong($"{_ten}: thuộc tính '{ten}' của {v!.EntityType} không phải số."),
            };
        });

    public KetQua<IReadOnlyList<string>> LietKeThuocTinh(Guid ma) =>
        An(() => TimVat(ma, out var v, out var loi)
            ? KetQua<IReadOnlyList<string>>.Xong(ThuocTinhDoiTuong.LietKe(v!))
            : KetQua<IReadOnlyList<string>>.Hong(loi));

    // ---------------- Sửa vật ----------------

    public KetQua<int> DatLop(IReadOnlyList<Guid>? tap, string tenLop) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            if (!TimLop(tenLop, out var lop, out loi)) return KetQua<int>.Hong(loi);
            if (!KhongCoLopKhoa(vat, "đổi lớp", out loi)) return KetQua<int>.Hong(loi);
            // Both the objects' current layers and the target layer must be unlocked.
            if (lop!.IsLocked)
                return KetQua<int>.Hong($"{_ten}: lớp đích '{lop.Name}' đang khoá — không chuyển vật vào lớp khoá.");
            return DoiTruong(vat, "DATLOP", e => e.LayerId, (e, v) => e.LayerId = v, _ => lop.Id);
        });

    public KetQua<int> DatMau(IReadOnlyList<Guid>? tap, string mau) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            if (!AciColor.TryParse(mau ?? "", out var aci, out var loiMau))
                return KetQua<int>.Hong($"{_ten}: {loiMau ?? "màu '" + mau + "' không hợp lệ."}");
            if (!KhongCoLopKhoa(vat, "đổi màu", out loi)) return KetQua<int>.Hong(loi);
            return DoiTruong(vat, "DATMAU", e => e.ColorIndex, (e, v) => e.ColorIndex = v, _ => aci);
        });

    public KetQua<int> DatKieuNet(IReadOnlyList<Guid>? tap, string kieuNet) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            var k = (kieuNet ?? "").Trim();
            if (k.Length == 0)
                return KetQua<int>.Hong($"{_ten}: chưa nêu kiểu nét.");
            if (!KhongCoLopKhoa(vat, "đổi kiểu nét", out loi)) return KetQua<int>.Hong(loi);
            return DoiTruong(vat, "DATNET", e => e.LinetypeName, (e, v) => e.LinetypeName = v, _ => k);
        });

    public KetQua<int> DatBeDayNet(IReadOnlyList<Guid>? tap, double mm) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            if (double.IsNaN(mm) || double.IsInfinity(mm) || mm < 0)
                return KetQua<int>.Hong($"{_ten}: bề dày nét phải là số mm không âm.");
            if (!KhongCoLopKhoa(vat, "đổi bề dày nét", out loi)) return KetQua<int>.Hong(loi);
            return DoiTruong(vat, "DATDAY", e => e.LineweightMm, (e, v) => e.LineweightMm = v, _ => mm);
        });

    /// <summary>
    /// Sửa nội dung một đối tượng chữ, có hoàn tác.
    /// </summary>
    public KetQua<int> DatNoiDungChu(Guid ma, string noiDung)
    {
        return An(() =>
        {
            // Text editing requires a CadText. Other entities with text-like properties are
            // refused.
            if (!TimVat(ma, out var v, out var loi)) return KetQua<int>.Hong(loi);
            if (v is not CadText chu)
                return KetQua<int>.Hong($"{_ten}: {v!.EntityType} không phải đối tượng chữ.");
            if (noiDung is null)
                return KetQua<int>.Hong($"{_ten}: nội dung chữ rỗng.");
            if (!KhongCoLopKhoa([v], "sửa chữ", out loi)) return KetQua<int>.Hong(loi);

            var truoc = chu.Content;
            chu.Content = noiDung;
            Ghi("DATCHU", () => chu.Content = truoc, () => chu.Content = noiDung);
            return KetQua<int>.Xong(1);
        });
    }

    public KetQua<int> DatThuocTinh(IReadOnlyList<Guid> tap, string ten, string giaTri) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            // The key is normalized before use, so names differing only as NormalizeKey folds them
            // address the same property.
            var khoa = EntityPropertyStore.NormalizeKey(ten);
            if (khoa.Length == 0)
                return KetQua<int>.Hong($"{_ten}: tên thuộc tính rỗng — cả bảng thống kê sẽ có một cột không tên.");
            if (!KhongCoLopKhoa(vat, "gán thuộc tính", out loi)) return KetQua<int>.Hong(loi);

            var moi = giaTri ?? "";
            // The snapshot is taken before the loop overwrites the values. Undo restores each
            // object's previous state for this key through Restore.
            var truoc = EntityPropertyStore.Snapshot(vat!, khoa);
            foreach (var v in vat!) v.Properties[khoa] = moi;
            Ghi("DATTT", () => EntityPropertyStore.Restore(truoc),
                () => { foreach (var v in vat) v.Properties[khoa] = moi; });
            return KetQua<int>.Xong(vat!.Count);
        });

    /// <summary>
    /// Bỏ một khóa thuộc tính khỏi tập đối tượng; trả số vật thật sự có khóa ấy.
    /// </summary>
    public KetQua<int> XoaThuocTinh(IReadOnlyList<Guid> tap, string ten) =>
        An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            var khoa = EntityPropertyStore.NormalizeKey(ten);
            if (khoa.Length == 0)
                return KetQua<int>.Hong($"{_ten}: tên thuộc tính rỗng.");
            if (!KhongCoLopKhoa(vat, "xoá thuộc tính", out loi)) return KetQua<int>.Hong(loi);

            // Only objects that actually held the key are snapshotted. The returned count is the
            // number of real removals, not the size of the set.
            var truoc = EntityPropertyStore.Snapshot(vat!, khoa).Where(s => s.OldValue is not null).ToList();
            foreach (var v in vat!) v.Properties.Remove(khoa);
            // No undo step is pushed when no object had the key.
            if (truoc.Count > 0)
                Ghi("XOATT", () => EntityPropertyStore.Restore(truoc),
                () => { foreach (var s in truoc) s.Entity.Properties.Remove(s.Key); });
            return KetQua<int>.Xong(truoc.Count);
        });

    /// <summary>Thông báo cho thuộc tính không thấy, nêu rõ vật có những thuộc tính nào.</summary>
    private string KhongCoThuocTinh(Entity v, string ten)
    {
        var khoa = ThuocTinhDoiTuong.LietKe(v);
        var goi = khoa.Count == 0
            ? ""
            : " Có: " + string.Join(", ", khoa.Take(12)) + (khoa.Count > 12 ? "…" : "") + ".";
        return $"{_ten}: {v.EntityType} không có thuộc tính '{ten}'.{goi}";
    }

    /// <summary>
    /// Áp một cặp đọc - ghi cho mọi vật trong tập, gộp thành một bước hoàn
    /// tác. Các hàm đổi thuộc tính của vật đều đi qua đây: chúng chỉ khác
    /// nhau bởi trường nào được đổi và đổi bằng gì.
    /// </summary>
    private KetQua<int> DoiTruong<T>(
        List<Entity> vat, string tenBuoc, Func<Entity, T> doc,
        Action<Entity, T> ghi, Func<Entity, T> giaTriMoi)
    {
        // The old and new values are captured before any write. This way a giaTriMoi that reads
        // the entity still sees the untouched value.
        var truoc = vat.Select(doc).ToArray();
        var sau = vat.Select(giaTriMoi).ToArray();
        // Chụp tập vật một lần để hoàn tác và làm lại ghi đúng vào chính các vật ấy.
        var chup = vat.ToArray();

        // Duplicated entities are written twice with the same value. Undo replays the old values
        // in order, so the last write, the original value, wins.
        for (var i = 0; i < chup.Length; i++) ghi(chup[i], sau[i]);
        // The spatial index is invalidated after the forward writes and after each undo and redo.
        // Layer or lineweight changes can alter what the index holds.
        TaiLieu.InvalidateSpatialIndex();
        Ghi(tenBuoc,
            () => { for (var i = 0; i < chup.Length; i++) ghi(chup[i], truoc[i]); TaiLieu.InvalidateSpatialIndex(); },
            () => { for (var i = 0; i < chup.Length; i++) ghi(chup[i], sau[i]); TaiLieu.InvalidateSpatialIndex(); });
        return KetQua<int>.Xong(chup.Length);
    }

    // ---------------- Dựng hình ----------------

    /// <summary>
    /// Dựng đoạn thẳng từ hai cặp toạ độ.
    /// </summary>
    public KetQua<Guid> TaoDoanThang(double x1, double y1, double x2, double y2)
    {
        return An(() =>
        {
            if (!ToaDoHopLe(out var loi, x1, y1, x2, y2)) return KetQua<Guid>.Hong(loi);
            var dau = new Vec2(x1, y1);
            var cuoi = new Vec2(x2, y2);
            if (Vec2.Distance(dau, cuoi) < 1e-9)
                return KetQua<Guid>.Hong($"{_ten}: đoạn thẳng có hai đầu trùng nhau.");
            return ThemVat(new CadLine { Start = dau, End = cuoi });
        });
    }

    /// <summary>Dựng đa tuyến từ dãy điểm; <paramref name="kin"/> nối đỉnh cuối về đỉnh đầu.</summary>
    public KetQua<Guid> TaoDaTuyen(IReadOnlyList<Vec2>? dinh, bool kin)
    {
        return An(() =>
        {
            if (dinh is null || dinh.Count < 2)
                return KetQua<Guid>.Hong($"{_ten}: đa tuyến cần ít nhất 2 đỉnh.");
            foreach (var d in dinh)
                if (!ToaDoHopLe(out var loi, d.X, d.Y)) return KetQua<Guid>.Hong(loi);
            // A closed polyline needs 3 vertices. An open one needs only 2.
            if (kin && dinh.Count < 3)
                return KetQua<Guid>.Hong($"{_ten}: đa tuyến khép kín cần ít nhất 3 đỉnh.");
            return ThemVat(new CadPolyline { Vertices = dinh.ToList(), IsClosed = kin });
        });
    }

    public KetQua<Guid> TaoTron(double xTam, double yTam, double banKinh)
    {
        return An(() =>
        {
            if (!ToaDoHopLe(out var loi, xTam, yTam, banKinh)) return KetQua<Guid>.Hong(loi);
            if (banKinh <= 0)
                return KetQua<Guid>.Hong($"{_ten}: bán kính phải lớn hơn 0.");
            return ThemVat(new CadCircle { Center = new Vec2(xTam, yTam), Radius = banKinh });
        });
    }

    /// <summary>
    /// Dựng cung từ tâm, bán kính, góc đầu và góc ôm, qua <c>ArcCommand.TryArcFromCenterAngle</c>
    /// như lệnh vẽ cung.
    /// <para/>
    /// <paramref name="gocDauDo"/>: góc điểm đầu cung tính từ trục x +, đơn vị độ. <paramref name="gocOmDo"/>:
    /// số dương = ngược chiều kim đồng hồ, số âm = cùng chiều. Giá trị ngoài (-360, 360) bị chối.
    /// </summary>
    public KetQua<Guid> TaoCung(double xTam, double yTam, double banKinh, double gocDauDo, double gocOmDo)
    {
        return An(() =>
        {
            if (!ToaDoHopLe(out var loi, xTam, yTam, banKinh, gocDauDo, gocOmDo)) return KetQua<Guid>.Hong(loi);
            if (banKinh <= 0)
                return KetQua<Guid>.Hong($"{_ten}: bán kính phải lớn hơn 0.");
            if (Math.Abs(gocOmDo) < 1e-9)
                return KetQua<Guid>.Hong($"{_ten}: góc ôm cung bằng 0.");
            // A full 360° sweep or more is refused because its start and end would coincide.
            if (Math.Abs(gocOmDo) >= 360.0)
                return KetQua<Guid>.Hong(
                    $"{_ten}: góc ôm cung phải nhỏ hơn 360 độ — vòng tròn đủ thì dùng hàm vẽ tròn.");

            var tam = new Vec2(xTam, yTam);
            var goc = gocDauDo * Math.PI / 180.0;
            // The start point lies on the circle at the start angle. Centre (0,0), r = 10, 90°
            // gives (0,10). The sweep sign picks the direction.
            var truc = new Vec2(tam.X + banKinh * Math.Cos(goc), tam.Y + banKinh * Math.Sin(goc));
            if (!ArcCommand.TryArcFromCenterAngle(tam, truc, gocOmDo, out var dau, out var mid, out var cuoi))
                return KetQua<Guid>.Hong($"{_ten}: không dựng được cung từ tâm và góc đã cho.");
            return ThemVat(new CadArc { Start = dau, Mid = mid, End = cuoi });
        });
    }

    public KetQua<Guid> TaoChu(double x, double y, double cao, string noiDung)
    {
        return An(() =>
        {
            if (!ToaDoHopLe(out var loi, x, y, cao)) return KetQua<Guid>.Hong(loi);
            if (cao <= 0)
                return KetQua<Guid>.Hong($"{_ten}: chiều cao chữ phải lớn hơn 0.");
            if (string.IsNullOrEmpty(noiDung))
                return KetQua<Guid>.Hong($"{_ten}: nội dung chữ rỗng.");
            return ThemVat(new CadText { Position = new Vec2(x, y), Height = cao, Content = noiDung });
        });
    }

    /// <summary>
    /// Xoá cả tập vật, theo từng tầng. Phần hoàn tác trả lại vật <b>vào đúng tầng</b>
    /// qua <c>RestoreEntities</c> rồi nối lại các tham chiếu đã gỡ.
    /// </summary>
    public KetQua<int> Xoa(IReadOnlyList<Guid>? tap)
    {
        return An(() =>
        {
            if (!TimTap(tap, out var vat, out var loi)) return KetQua<int>.Hong(loi);
            // An empty set returns 0 with no undo step and no redraw.
            if (vat!.Count == 0) return KetQua<int>.Xong(0);
            if (!KhongCoLopKhoa(vat, "xoá", out loi)) return KetQua<int>.Hong(loi);

            // Removal is done per construct, and each construct gets its own undo step. Undo of
            // the whole script reverses them in reverse order.
            foreach (var (tang, me) in NhomTheoTang(vat))
            {
                // The returned handle records the references unlinked by the removal.
                var maNoiBo = _ctx.Document.RemoveEntitiesIn(tang, me, true);
                Ghi("XOA",
                    () =>
                    {
                        // Entities are restored before relinking, so the references that
                        // maNoiBo.Undo reconnects point at objects that are back in the construct.
                        _ctx.Document.RestoreEntities(tang, me);
                        maNoiBo.Undo();
                    },
                    () => _ctx.Document.RemoveEntitiesIn(tang, me, false));
            }

            _ctx.Redraw();
            return KetQua<int>.Xong(vat!.Count);
        });
    }

    /// <summary>
    /// Gom vật theo tầng mang chúng; vật không thấy tầng thì bỏ qua. Trả danh sách cặp
    /// thay vì từ điển để giữ thứ tự gặp đầu tiên.
    /// </summary>
    private List<KeyValuePair<Construct, List<Entity>>> NhomTheoTang(
        IReadOnlyList<Entity> vat)
    {
        var tenTang = new Dictionary<Guid, Construct>();
        foreach (var (tang, v) in MoiVat()) tenTang[v.Id] = tang;

        var nhom = new List<KeyValuePair<Construct, List<Entity>>>();
        // Groups are keyed by construct id and keep first-seen order. For entities on constructs
        // P, Q, P, the result is [P:{1st,3rd}, Q:{2nd}].
        var viTri = new Dictionary<Guid, int>();
        foreach (var v in vat)
        {
            // An entity whose construct is no longer found is left out of every group, so it is
            // never removed. The returned count still includes it.
            if (!tenTang.TryGetValue(v.Id, out var tang)) continue;
            if (!viTri.TryGetValue(tang.Id, out var i))
            {
                i = nhom.Count;
                viTri[tang.Id] = i;
                nhom.Add(new KeyValuePair<Construct, List<Entity>>(tang, new List<Entity>()));
            }

            nhom[i].Value.Add(v);
        }

        return nhom;
    }

    // ---------------- Lớp ----------------

    public KetQua<IReadOnlyList<string>> LietKeLop() =>
        An(() => KetQua<IReadOnlyList<string>>.Xong(
            TaiLieu.Layers.Select(l => l.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()));

    public KetQua<string> TaoLop(string ten)
    {
        return An(() =>
        {
            var k = (ten ?? "").Trim();
            if (k.Length == 0)
                return KetQua<string>.Hong($"{_ten}: tên lớp rỗng.");
            if (TaiLieu.Layers.Any(l => string.Equals(l.Name, k, StringComparison.OrdinalIgnoreCase)))
                return KetQua<string>.Hong($"{_ten}: lớp '{k}' đã có.");

            var lop = new Layer { Name = k };
            TaiLieu.Layers.Add(lop);
            Ghi("TAOLOP", () => TaiLieu.Layers.RemoveAll(l => l.Id == lop.Id),
                () => { if (TaiLieu.Layers.All(l => l.Id != lop.Id)) TaiLieu.Layers.Add(lop); });
            return KetQua<string>.Xong(lop.Name);
        });
    }

    /// <summary>
    /// Xoá một lớp thường — có đủ chốt chống lỗi của LayDelCommands: lớp được bảo vệ
    /// hay lớp còn đối tượng đều bị từ chối, kèm lý do cụ thể.
    /// </summary>
    public KetQua<string> XoaLop(string ten)
    {
        return An(() =>
        {
            if (!TimLop(ten, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            if (LayDelCommands.IsProtected(lop!, TaiLieu))
                return KetQua<string>.Hong($"{_ten}: không xoá được lớp '{lop!.Name}' (lớp hệ thống, lớp hiện hành hoặc lớp đang khoá).");
            // A layer that still holds objects is refused, so deleting a layer never orphans
            // entities.
            if (LayDelCommands.HasEntities(TaiLieu, lop!))
                return KetQua<string>.Hong($"{_ten}: lớp '{lop!.Name}' còn đối tượng — chuyển hoặc xoá chúng trước.");

            var viTri = TaiLieu.Layers.IndexOf(lop!);
            TaiLieu.Layers.Remove(lop!);
            Ghi("XOALOP",
                () => { if (TaiLieu.Layers.All(l => l.Id != lop!.Id)) TaiLieu.Layers.Insert(Math.Min(viTri, TaiLieu.Layers.Count), lop!); },
                () => TaiLieu.Layers.RemoveAll(l => l.Id == lop!.Id));
            return KetQua<string>.Xong(lop!.Name);
        });
    }

    public KetQua<string> DoiTenLop(string tenCu, string tenMoi)
    {
        return An(() =>
        {
            if (!DocumentRename.TryRenameLayer(TaiLieu, tenCu ?? "", tenMoi ?? "", out var loi))
                return KetQua<string>.Hong($"{_ten}: {loi}");
            // Undo and redo use the trimmed names. Undo renames the new name back to the old one.
            var cu = (tenCu ?? "").Trim();
            var moi = (tenMoi ?? "").Trim();
            Ghi("DOITENLOP",
                () => DocumentRename.TryRenameLayer(TaiLieu, moi, cu, out _),
                () => DocumentRename.TryRenameLayer(TaiLieu, cu, moi, out _));
            return KetQua<string>.Xong(moi);
        });
    }

    public KetQua<int> GopLop(string tenNguon, string tenDich)
    {
        return An(() =>
        {
            if (!TimLop(tenNguon, out var nguon, out var loi)) return KetQua<int>.Hong(loi);
            if (!TimLop(tenDich, out var dich, out loi)) return KetQua<int>.Hong(loi);
            if (nguon!.Id == dich!.Id)
                return KetQua<int>.Hong($"{_ten}: lớp nguồn và lớp đích trùng nhau.");
            if (nguon.IsLocked) return KetQua<int>.Hong($"{_ten}: lớp nguồn '{nguon.Name}' đang khoá.");
            if (dich.IsLocked) return KetQua<int>.Hong($"{_ten}: lớp đích '{dich.Name}' đang khoá.");

            // The count is taken before the merge, since afterwards the source layer holds
            // nothing.
            var soVat = LayMrgCommand.CollectEntitiesOnLayer(TaiLieu, nguon.Id).Count;
            var ketqua = LayMrgCommand.ApplyMerge(_ctx, nguon, dich);
            if (ketqua != Commands.CommandResult.Completed)
                return KetQua<int>.Hong($"{_ten}: không gộp được lớp '{nguon.Name}' vào '{dich.Name}'.");
            return KetQua<int>.Xong(soVat);
        });
    }

    /// <param name="tenLop">Tên lớp.</param>
    /// <param name="mau">"1"–"255" hoặc tên màu.</param>
    public KetQua<string> DatMauLop(string tenLop, string mau)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            if (!AciColor.TryParse(mau ?? "", out var aci, out var loiMau))
                return KetQua<string>.Hong($"{_ten}: {loiMau ?? "màu '" + mau + "' không hợp lệ."}");
            // Only true colours 1–255 are allowed for a layer. 0 (ByBlock) and 256 (ByLayer) are
            // refused.
            if (aci is < 1 or > 255)
                return KetQua<string>.Hong($"{_ten}: màu lớp phải trong khoảng 1–255.");
            return DoiTruongLop(lop!, "MAULOP", l => l.ColorIndex, (l, v) => l.ColorIndex = v, aci);
        });
    }

    public KetQua<string> DatKhoaLop(string tenLop, bool khoa)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            return DoiTruongLop(lop!, "KHOALOP", l => l.IsLocked, (l, v) => l.IsLocked = v, khoa);
        });
    }

    public KetQua<string> DatHienLop(string tenLop, bool hien)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            return DoiTruongLop(lop!, "HIENLOP", l => l.IsOn, (l, v) => l.IsOn = v, hien);
        });
    }

    public KetQua<string> DatBeDayNetLop(string tenLop, double mm)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            if (double.IsNaN(mm) || double.IsInfinity(mm) || mm < 0)
                return KetQua<string>.Hong($"{_ten}: bề dày nét phải là số mm không âm.");
            return DoiTruongLop(lop!, "DAYLOP", l => l.LineweightMm, (l, v) => l.LineweightMm = v, mm);
        });
    }

    public KetQua<string> DatKieuNetLop(string tenLop, string kieuNet)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            var k = (kieuNet ?? "").Trim();
            if (k.Length == 0)
                return KetQua<string>.Hong($"{_ten}: chưa nêu kiểu nét.");
            return DoiTruongLop(lop!, "NETLOP", l => l.Linetype, (l, v) => l.Linetype = v, k);
        });
    }

    /// <summary>
    /// Đặt lớp hiện hành — vật dựng sau đó sẽ vào lớp này. Lớp đang khoá bị từ chối.
    /// </summary>
    /// <param name="tenLop">Tên lớp dưới dạng chuỗi.</param>
    public KetQua<string> DatLopHienHanh(string tenLop)
    {
        return An(() =>
        {
            if (!TimLop(tenLop, out var lop, out var loi)) return KetQua<string>.Hong(loi);
            if (lop!.IsLocked)
                return KetQua<string>.Hong($"{_ten}: lớp '{lop.Name}' đang khoá.");
            var truoc = TaiLieu.CurrentLayerId;
            // Choosing the layer that is already current returns without an undo step.
            if (truoc == lop.Id) return KetQua<string>.Xong(lop.Name);
            TaiLieu.CurrentLayerId = lop.Id;
            Ghi("LOPHIENHANH", () => TaiLieu.CurrentLayerId = truoc, () => TaiLieu.CurrentLayerId = lop.Id);
            return KetQua<string>.Xong(lop.Name);
        });
    }

    /// <summary>
    /// Thêm vật mới vào bản vẽ hiện hành: lớp <c>CurrentLayerId</c>, tầng
    /// <c>ActiveLevelId</c>, qua lịch sử hoàn tác.
    /// </summary>
    private KetQua<Guid> ThemVat(Entity vat)
    {
        // Adding to a locked current layer is refused, and nothing is added.
        if (TaiLieu.CurrentLayer is { IsLocked: true } lop)
            return KetQua<Guid>.Hong($"{_ten}: lớp hiện hành '{lop.Name}' đang khoá — không vẽ được lên lớp khoá.");
        if (TaiLieu.ActiveConstruct is null)
            return KetQua<Guid>.Hong($"{_ten}: bản vẽ chưa có tầng nào đang mở.");
        // Layer and level are set from the document before AddWithUndo, so undo and redo keep this
        // placement.
        vat.LayerId = TaiLieu.CurrentLayerId;
        vat.LevelId = TaiLieu.ActiveLevelId;
        _ctx.AddWithUndo(vat, _ten + "-TAO");
        return KetQua<Guid>.Xong(vat.Id);
    }

    /// <summary>
    /// Áp một cặp đọc - ghi đổi một thuộc tính của một lớp, có hoàn tác.
    /// </summary>
    private KetQua<string> DoiTruongLop<T>(
        Layer lop, string tenBuoc, Func<Layer, T> doc, Action<Layer, T> ghi, T giaTriMoi)
    {
        // The old value is read before writing. Undo restores it even when the new value equals
        // it.
        var truoc = doc(lop);
        ghi(lop, giaTriMoi);
        Ghi(tenBuoc, () => ghi(lop, truoc), () => ghi(lop, giaTriMoi));
        return KetQua<string>.Xong(lop.Name);
    }

    /// <summary>
    /// Kiểm mọi toạ độ / kích thước là số hữu hạn trước khi dựng gì.
    /// </summary>
    private bool ToaDoHopLe(out string loi, params double[] so)
    {
        loi = "";
        foreach (var c in so)
        {
            if (!LaSoThat(c))
            {
                loi = $"{_ten}: toạ độ / kích thước không phải số hợp lệ.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Tên các thuộc tính điểm dùng làm điểm đại diện, theo thứ tự ưu tiên.
    /// </summary>
    private static readonly string[] DiemDaiDien = { "Centroid", "Insertion", "Position", "Center" };
}
