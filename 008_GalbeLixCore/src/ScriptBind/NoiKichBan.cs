/*
 * Exposes CAD operations on a project document to a small script interpreter by registering
 * special forms and ordinary functions in a BangHam table. Each instance wraps one HamKichBan
 * session, and every registered closure reads, edits and deletes drawing objects through it. Chay
 * opens a session, builds the table, runs the source through BoThongDich, disposes the session,
 * and calls Undo once if a failed run left the undo stack deeper than it found it. Keyword-based
 * reads and writes (lay, sua) first try fixed keys, then reflect over public properties, using the
 * TenThat aliases. Every reflective write pushes a LambdaUndo onto the session's undo stack.
 */
using System.Globalization;
using System.Reflection;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Script;
using GalbeLix.Core.ScriptCad;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Sheets;

namespace GalbeLix.Core.ScriptBind;


 
/// <summary>
/// Holds no state beyond the session. Instances are only made through DungBangHam, so every
/// function registered on a table is bound to one session.
/// </summary>
public sealed class NoiKichBan
{
    /// <summary>
    /// Every CAD read and write made by the registered functions goes through this session,
    /// including undo grouping, document switching and the log.
    /// </summary>
    private readonly GalbeLix.Core.ScriptCad.HamKichBan _phien;


    /// <summary>
    /// Property lookups ignore case, so a candidate name such as "rong-o" or "Width" matches a
    /// property whose casing differs. Only public instance properties are seen.
    /// </summary>
    private const BindingFlags CoTheDoc = BindingFlags.IgnoreCase
                                         | BindingFlags.Instance
                                         | BindingFlags.Public;

    private NoiKichBan(GalbeLix.Core.ScriptCad.HamKichBan phien) => _phien = phien;


    /// <summary>
    /// Gives callers that built the table through DungBangHam access to the session it is bound to.
    /// </summary>
    public GalbeLix.Core.ScriptCad.HamKichBan Phien => _phien;


    /// <summary>
    /// Read from the session on each access, so it reflects whichever document the session reports
    /// as current at that moment, including inside a temporary document switch.
    /// </summary>
    private ProjectDocument TaiLieu => _phien.TaiLieu;

    /// <summary>
    /// The false value also serves as the "nothing found" result for lay, for missing dates and for
    /// skipped files.
    /// </summary>
    private static GiaTri Nil => LuanLy.Sai;

    /// <summary>
    /// Entry point that takes a bare document and undo stack. The session is only opened inside
    /// ChayTrenPhien, so failures while opening happen under its try/finally.
    /// </summary>
    public static KetQuaChayKichBan Chay(ProjectDocument taiLieu, UndoStack hoanTac,
        string tenKichBan, string nguon,
        HanMuc? hanMuc = null, IDongLenh? dongLenh = null,
        MocKichBan? moc = null)
    {
        ArgumentNullException.ThrowIfNull(taiLieu);
        ArgumentNullException.ThrowIfNull(hoanTac);
        // The factory lambda defers HamKichBan.Mo until ChayTrenPhien is ready to dispose whatever
        // it opens.
        return ChayTrenPhien(
            () => GalbeLix.Core.ScriptCad.HamKichBan.Mo(taiLieu, hoanTac, tenKichBan, moc),
            hoanTac, nguon, hanMuc, dongLenh);
    }

    /// <summary>
    /// Same run path, but the session is opened from a command context and ctx.Undo is the stack
    /// used for the failure rollback.
    /// </summary>
    public static KetQuaChayKichBan Chay(CommandContext ctx, string tenKichBan, string nguon,
        HanMuc? hanMuc = null, IDongLenh? dongLenh = null, MocKichBan? moc = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return ChayTrenPhien(
            () => GalbeLix.Core.ScriptCad.HamKichBan.Mo(ctx, tenKichBan, moc),
            ctx.Undo, nguon, hanMuc, dongLenh);
    }

    /// <summary>
    /// Opens the session, runs the script, releases the session, then rolls back and packages
    /// output. Exceptions thrown while opening or running are not caught here: they propagate after
    /// Dispose, and no rollback happens on that path.
    /// </summary>
    private static KetQuaChayKichBan ChayTrenPhien(Func<GalbeLix.Core.ScriptCad.HamKichBan> mo, UndoStack hoanTac,
        string nguon, HanMuc? hanMuc, IDongLenh? dongLenh)
    {
        // Keeps its own copy of every output line so the result can return them even when the
        // caller also supplied a sink.
        var nhatKy = new DongLenhGhiNho();


        // When the caller passes a sink, DongLenhKep writes each line to the local log first and
        // then to that sink.
        IDongLenh caNhatKyLanDongLenh = dongLenh is null
            ? nhatKy
            : new DongLenhKep(nhatKy, dongLenh);

        // Undo depth before the session opens. Comparing against it later tells whether the failed
        // run pushed anything.
        int caMocHoanTac = hoanTac.Depth;
        GalbeLix.Core.ScriptCad.HamKichBan? phien = null;
        KetQuaChay ket;
        IReadOnlyList<string> nhatKyPhien;
        try
        {

            // The session is created inside the try, so Dispose runs even if building the table or
            // interpreting the source throws.
            phien = mo();
            var bang = DungBangHam(phien, null);
            var chay = new BoThongDich(bang, hanMuc, caNhatKyLanDongLenh);
            ket = chay.Chay(nguon);
            // The session log is copied to an array here because the session is disposed in the
            // finally block.
            nhatKyPhien = phien.NhatKy.ToArray();
        }
        finally
        {

            phien?.Dispose();
        }

        bool daHoan = false;
        // Rolls back only when the run reported failure and the stack grew. This is a single Undo
        // call: for example, depth 4 before and 5 after a failed run brings it back to 4.
        if (!ket.ThanhCong && hoanTac.Depth > caMocHoanTac)
        {
            hoanTac.Undo();
            daHoan = true;
        }

        // Interpreter output comes first, followed by the session's log lines.
        var dongRa = new List<string>(ket.DongRa);
        dongRa.AddRange(nhatKyPhien);


        // On success the error description and kind are null, through the null-conditional access
        // on ket.Loi.
        return new KetQuaChayKichBan(
            ket.ThanhCong,


            ket.Loi?.MoTa,
            ket.Loi?.Loai,
            dongRa,

            ket.GiaTriChu, ket.SoBuocDaDung, daHoan);
    }


    /// <summary>
    /// With no base table, starts from BangHam.MacDinh(). A supplied table is filled in place and
    /// returned. Either way, the CAD functions are added by a fresh wrapper around the given
    /// session.
    /// </summary>
    public static BangHam DungBangHam(GalbeLix.Core.ScriptCad.HamKichBan phien, BangHam? nen = null)
    {
        ArgumentNullException.ThrowIfNull(phien);
        var bang = nen ?? BangHam.MacDinh();
        new NoiKichBan(phien).DangKyHamCad(bang);
        return bang;
    }

    /// <summary>
    /// Special forms registered with DangKyDangDacBiet receive the unevaluated call list and the
    /// environment. Functions registered with DangKyHam receive already-evaluated arguments within
    /// the given minimum and maximum arity. Extension functions from the registry are registered
    /// last, inside DangKyToVaTep.
    /// </summary>
    public void DangKyHamCad(BangHam b)
    {
        ArgumentNullException.ThrowIfNull(b);

        b.DangKyDangDacBiet("nhom-hoan-tac", NhomHoanTac);
        b.DangKyDangDacBiet("chon", Chon);
        b.DangKyDangDacBiet("lay", Lay);
        b.DangKyDangDacBiet("sua", Sua);
        b.DangKyDangDacBiet("them-chu", ThemChu);
        b.DangKyDangDacBiet("them-bang", ThemBang);
        b.DangKyDangDacBiet("lop-tao", LopTao);
        b.DangKyDangDacBiet("lop-sua", LopSua);
        b.DangKyDangDacBiet("ghi-csv", GhiCsv);
        b.DangKyDangDacBiet("soat-ho-tang", SoatHoTang);
        DangKyHinhHoc(b);
        DangKySoTay(b);
        DangKyToVaTep(b);
    }

    /// <summary>
    /// Evaluates its body forms as one undo group and returns the value of the last one. The call
    /// needs a group name plus at least one body form, so the list must hold at least three
    /// elements.
    /// </summary>
    private GiaTri NhomHoanTac(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 3)
            throw LoiTao.SaiSoThamSo(
                "dạng đúng là (nhom-hoan-tac \"tên\" thân…).", bt.Vi);

        string ten = ChuKichBan.Hien(nc.DinhTri(bt.Phan[1], mt));
        // A name that is blank after trimming falls back to "Kịch bản".
        if (ten.Trim().Length == 0) ten = "Kịch bản";

        // EndGroup sits in finally, so a body form that throws still closes the group and the
        // stack is not left inside an open group.
        _phien.HoanTac.BeginGroup();
        try
        {
            GiaTri cuoi = Nil;
            for (int i = 2; i < bt.Phan.Count; i++)
                cuoi = nc.DinhTri(bt.Phan[i], mt);
            return cuoi;
        }
        finally
        {

            _phien.HoanTac.EndGroup(ten);
        }
    }

    /// <summary>
    /// Takes keyword arguments only and builds the selection criteria from them. ":be-day" takes
    /// precedence over ":be-day-net". ":trong" can be either a drawing from mo-ban-ve or a set of
    /// objects.
    /// </summary>
    private GiaTri Chon(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "chon", KhoaChon);
        if (doi.TheoViTri.Count > 0)
            throw LoiTao.SaiSoThamSo(
                "chon chỉ nhận đối số có tên — " +
                "ví dụ (chon :loai \"AecDoor\" :tang :tat-ca).", bt.Vi);

        // When ":trong" holds a drawing, it selects the document to search rather than restricting
        // to a set, so Trong is left null in that case.
        var bangVe = doi.Lay(":trong") as BanVe;
        var dk = new TieuChiChon
        {
            Loai = doi.Chu(":loai"),
            Lop = doi.Chu(":lop"),
            Mau = doi.Chu(":mau"),
            KieuNet = doi.Chu(":kieu-net"),
            BeDayNet = doi.So(":be-day") ?? doi.So(":be-day-net"),
            TenKhoi = doi.Chu(":ten-khoi"),
            ThuocTinh = doi.Chu(":thuoc-tinh"),
            Tang = doi.Chu(":tang"),

            Trong = bangVe is null ? doi.TapCua(":trong") : null,
            Hoac = doi.Co(":hoac", false),
            KeCaKhoa = doi.Co(":ke-ca-khoa", false)
        };


        // Counts one interpreter step against the run's limit before any selection work.
        nc.MotBuoc(bt.Vi);
        if (bangVe is not null)
        {



            // DoiTaiLieuHienHanh returns the document that was current before, and the finally
            // block switches back to it, even if the selection fails.
            var ngoaiCanh = _phien.DoiTaiLieuHienHanh(bangVe.TaiLieu);
            try
            {
                var tapBangVe = Can(_phien.Chon(dk), bt.Vi);
                // The result set carries the drawing's document as its owner (nha), so later calls
                // that receive these ids can check which document they came from.
                return TapVat.Goi(tapBangVe, bt.Vi, nha: bangVe.TaiLieu);
            }
            finally
            {
                _phien.DoiTaiLieuHienHanh(ngoaiCanh);
            }
        }
        {
            var tap = Can(_phien.Chon(dk), bt.Vi);
            return TapVat.Goi(tap, bt.Vi);
        }
    }

    /// <summary>
    /// Bridge for session calls that return a value: a failed KetQua becomes a script error at the
    /// caller's source position, carrying the session's message.
    /// </summary>
    private static T Can<T>(GalbeLix.Core.ScriptCad.KetQua<T> kq, ViTri vi)
    {
        if (!kq.ThanhCong)
            throw LoiTao.NgoaiKhoang(kq.Loi, vi);
        return kq.GiaTri;
    }

    /// <summary>
    /// Overload for value-less results. Callers convert typed results with BoGiaTri to reuse it
    /// when only success matters.
    /// </summary>
    private static void Can(GalbeLix.Core.ScriptCad.KetQua kq, ViTri vi)
    {
        if (!kq.ThanhCong)
            throw LoiTao.NgoaiKhoang(kq.Loi, vi);
    }

    /// <summary>
    /// Accepts exactly one drawing object (MaVat), not a set. The object's owning document is
    /// passed to TraTrongBanVe before the id is returned.
    /// </summary>
    private Guid MotMa(GiaTri gt, string ham, ViTri vi)
    {
        if (gt is not MaVat ma)
            throw LoiTao.SaiKieu($"{ham} cần một vật của bản vẽ, nhận được «{gt.TenKieu}».", vi);
        _phien.TraTrongBanVe(ma.Nha);
        return ma.Ma;
    }

    /// <summary>
    /// Accepts whatever TapVat.ThuLayMa accepts and reports its error text prefixed with the
    /// function name. The owning document goes through TraTrongBanVe as in MotMa.
    /// </summary>
    private IReadOnlyList<Guid> TapMa(GiaTri gt, string ham, ViTri vi)
    {
        if (!TapVat.ThuLayMa(gt, out var ma, out var tep, out string loi))
            throw LoiTao.SaiKieu($"{ham}: {loi}", vi);
        _phien.TraTrongBanVe(tep);
        return ma;
    }

    /// <summary>
    /// Linear search across every document the session lists, then every construct, then every
    /// entity. The first match wins, and the cost grows with the total entity count.
    /// </summary>
    private bool ThuTimVat(Guid ma, out GalbeLix.Core.Entities.Entity? vat)
    {
        foreach (var doc in MoiTaiLieu())
        {
            foreach (var tang in doc.Constructs)
            foreach (var vTho in tang.Entities)
                if (vTho.Id == ma) { vat = vTho; return true; }
        }

        vat = null;
        return false;
    }

    private IEnumerable<ProjectDocument> MoiTaiLieu() => _phien.ThuTuTra();

    /// <summary>
    /// Throws when no document still holds the id, for example after the object was deleted earlier
    /// in the same script.
    /// </summary>
    private Entity CanVat(Guid ma, ViTri vi)
    {
        if (!ThuTimVat(ma, out var vat))
            throw LoiTao.NgoaiKhoang(
                $"đối tượng {ma} không còn trong bản vẽ (có thể đã bị xoá).", vi);
        return vat!;
    }


    /// <summary>
    /// Geometry functions. Points are Diem values, and bounding boxes are two-point lists produced
    /// by HopRa and read back by CanHop, so hop-bao output can be fed straight into giao-nhau and
    /// no-rong.
    /// </summary>
    private void DangKyHinhHoc(BangHam b)
    {


        // Both arguments must be numbers. (diem 3 4) gives a point with X 3 and Y 4.
        b.DangKyHam("diem", 2, 2, (_, ts, vi) => new Diem(
            TienIchKichBan.CanSo(ts[0], "diem", vi), TienIchKichBan.CanSo(ts[1], "diem", vi), vi));

        b.DangKyHam("diem-x", 1, 1, (_, ts, vi) => new SoThuc(CanDiem(ts[0], "diem-x", vi).X, vi));
        b.DangKyHam("diem-y", 1, 1, (_, ts, vi) => new SoThuc(CanDiem(ts[0], "diem-y", vi).Y, vi));

        b.DangKyHam("tam", 1, 1, (_, ts, vi) =>
        {
            var t = Can(_phien.Tam(MotMa(ts[0], "tam", vi)), vi);
            return new Diem(t.X, t.Y, vi);
        });

        b.DangKyHam("dien-tich", 1, 1, (_, ts, vi) =>
            new SoThuc(Can(_phien.DocDienTich(MotMa(ts[0], "dien-tich", vi)), vi), vi));
        b.DangKyHam("chieu-dai", 1, 1, (_, ts, vi) =>
            new SoThuc(Can(_phien.DocChuVi(MotMa(ts[0], "chieu-dai", vi)), vi), vi));


        // A single object uses DocHopBao. Anything else is treated as a set and gets the combined
        // box from HopBaoTap.
        b.DangKyHam("hop-bao", 1, 1, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            var hop = ts[0] is MaVat ma
                ? Can(_phien.DocHopBao(ma.Ma), vi)
                : Can(_phien.HopBaoTap(TapMa(ts[0], "hop-bao", vi)), vi);
            return HopRa(hop, vi);
        });
        // Pure box test through the static HamKichBan.GiaoNhau, with no session state involved.
        // The boolean result is turned into a script truth value.
        b.DangKyHam("giao-nhau", 2, 2, (_, ts, vi) => LuanLy.Cua(
            GalbeLix.Core.ScriptCad.HamKichBan.GiaoNhau(CanHop(ts[0], "giao-nhau", vi), CanHop(ts[1], "giao-nhau", vi))));
        b.DangKyHam("no-rong", 2, 2, (_, ts, vi) => HopRa(
            Can(_phien.NoRong(CanHop(ts[0], "no-rong", vi), TienIchKichBan.CanSo(ts[1], "no-rong", vi)), vi), vi));
        b.DangKyHam("trong-vung", 2, 2, (_, ts, vi) =>
        {
            var d = CanDiem(ts[0], "trong-vung", vi);
            return LuanLy.Cua(Can(_phien.TrongVung(new Vec2(d.X, d.Y), MotMa(ts[1], "trong-vung", vi)), vi));
        });


        // Returns the number the session reports for the deletion as an integer value.
        b.DangKyHam("xoa", 1, 1, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            return new SoEvrofen(Can(_phien.Xoa(TapMa(ts[0], "xoa", vi)), vi), vi);
        });
    }

    /// <summary>
    /// Min corner first, then max corner. A box from (0,0) to (10,5) becomes a list of (diem 0 0)
    /// and (diem 10 5).
    /// </summary>
    private static DanhSach HopRa(GalbeLix.Core.ScriptCad.HopBao h, ViTri vi) =>
        new(new GiaTri[] { new Diem(h.Min.X, h.Min.Y, vi), new Diem(h.Max.X, h.Max.Y, vi) }, vi);

    private static Diem CanDiem(GiaTri gt, string ham, ViTri vi) => gt as Diem
        ?? throw LoiTao.SaiKieu(
            $"{ham} cần một điểm — dùng (diem x y). Nhận được «{gt.TenKieu}».", vi);

    /// <summary>
    /// Accepts any two-element list whose items are both points and treats the first as Min and the
    /// second as Max. The order of the corners is not checked.
    /// </summary>
    private static GalbeLix.Core.ScriptCad.HopBao CanHop(GiaTri gt, string ham, ViTri vi)
    {

        if (gt is DanhSach ds && ds.Phan is { Count: 2 } c2
                              && c2[0] is Diem dMin && c2[1] is Diem dMax)
            return new GalbeLix.Core.ScriptCad.HopBao(new Vec2(dMin.X, dMin.Y), new Vec2(dMax.X, dMax.Y));
        throw LoiTao.SaiKieu(
            $"{ham} cần một hộp bao — kết quả của (hop-bao …). Nhận được «{gt.TenKieu}».", vi);
    }


    /// <summary>
    /// Listing and table functions on the current document. The records returned by tang-ds, lop-ds
    /// and kieu-chu-ds keep their source object, so lay and sua can later read and write it live.
    /// </summary>
    private void DangKySoTay(BangHam b)
    {

        b.DangKyHam("tang-ds", 0, 0, (nc, _, vi) =>
        {
            nc.MotBuoc(vi);
            return new DanhSach(TaiLieu.Levels.Select(t => (GiaTri)TangRa(t, vi)).ToArray(), vi);
        });

        b.DangKyHam("lop-ds", 0, 0, (nc, _, vi) =>
        {
            nc.MotBuoc(vi);
            return new DanhSach(TaiLieu.Layers.Select(l => (GiaTri)LopRa(l, vi)).ToArray(), vi);
        });

        b.DangKyHam("kieu-chu-ds", 0, 0, (nc, _, vi) =>
        {
            nc.MotBuoc(vi);
            return new DanhSach(TaiLieu.TextStyles.Styles.Values
                .Select(k => (GiaTri)KieuChuRa(k, vi)).ToArray(), vi);
        });

        b.DangKyHam("khoi-ds", 0, 0, (nc, _, vi) =>
        {
            nc.MotBuoc(vi);
            // khoi-ds returns block names from the session as a list of strings.
            return ChuoiRa(Can(_phien.LietKeKhoi(), vi), vi);
        });


        // Takes two layer names and returns the session's count as an integer.
        b.DangKyHam("lop-gop", 2, 2, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            return new SoEvrofen(Can(_phien.GopLop(ChuKichBan.Hien(ts[0]), ChuKichBan.Hien(ts[1])), vi), vi);
        });

        // Unlike most functions here, it counts no interpreter step.
        b.DangKyHam("lay-the", 2, 2, (_, ts, vi) =>
        {

            return new Chuoi(Can(_phien.LayThe(
                MotMa(ts[0], "lay-the", vi), ChuKichBan.Hien(ts[1])), vi), vi);
        });

        // Returns the object passed in, so calls can be chained.
        b.DangKyHam("sua-the", 3, 3, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            var ma = MotMa(ts[0], "sua-the", vi);
            Can(_phien.SuaThe(ma, ChuKichBan.Hien(ts[1]), ChuKichBan.Hien(ts[2])).BoGiaTri(), vi);
            return ts[0];
        });

        b.DangKyHam("tep-ds", 2, 2, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            return ChuoiRa(Can(_phien.LietKeTep(
                ChuKichBan.Hien(ts[0]), ChuKichBan.Hien(ts[1])), vi), vi);
        });

        // The result is a list of rows, and each row is a list of strings.
        b.DangKyHam("doc-csv", 1, 1, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            var dong = Can(_phien.DocCsv(ChuKichBan.Hien(ts[0])), vi);
            return new DanhSach(dong.Select(h => (GiaTri)ChuoiRa(h, vi)).ToArray(), vi);
        });
    }

    /// <summary>
    /// Wraps each string as a Chuoi at the same source position.
    /// </summary>
    private static DanhSach ChuoiRa(IReadOnlyList<string> ds, ViTri vi)
        => new(ds.Select(s => (GiaTri)new Chuoi(s, vi)).ToArray(), vi);

    /// <summary>
    /// :tai is required, the content defaults to empty, and the height defaults to the text-style
    /// height from GetEffectiveHeightMm(250). The entity is created and put on its layer first.
    /// :kieu, :goc and :can-le are then applied by reflection, and each write is skipped silently
    /// if the new text has no matching writable property.
    /// </summary>
    private GiaTri ThemChu(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "them-chu", KhoaThemChu);
        var tai = doi.DiemCua(":tai")
                  ?? throw LoiTao.SaiSoThamSo("them-chu thiếu :tai (điểm đặt chữ).", bt.Vi);
        string noiDung = doi.Chu(":noi-dung") ?? "";
        double cao = doi.So(":cao") ?? TaiLieu.TextStyles.GetEffectiveHeightMm(250);

        nc.MotBuoc(bt.Vi);
        var ma = Can(_phien.TaoChu(tai.X, tai.Y, cao, noiDung), bt.Vi);
        DatLopChoVatMoi(ma, doi.Chu(":lop"), bt.Vi);


        // GhiOCoKieu works on a list, so the single new entity is wrapped in a one-element array.
        var cv = new[] { CanVat(ma, bt.Vi) };
        string? kieu = doi.Chu(":kieu");
        if (kieu is not null) GhiOCoKieu(cv, ":kieu", new Chuoi(kieu), bt.Vi);
        double? goc = doi.So(":goc");
        if (goc is { } g) GhiOCoKieu(cv, ":goc", new SoThuc(g), bt.Vi);
        string? canLe = doi.Chu(":can-le");
        if (canLe is not null)
            GhiOCoKieu(cv, ":can-le", new Chuoi(TenCanLe(canLe, doi.ViCua(":can-le"))), bt.Vi);

        return new MaVat(ma, bt.Vi);
    }

    /// <summary>
    /// Accepts the alignment with or without a leading colon: ":giua" and "giua" both give
    /// "Center". Any other word is a type error at the argument's position.
    /// </summary>
    private static string TenCanLe(string tuKhoa, ViTri vi) => tuKhoa switch
    {
        ":trai" or "trai" => "Left",
        ":giua" or "giua" => "Center",
        ":phai" or "phai" => "Right",
        _ => throw LoiTao.SaiKieu(
            $"'{tuKhoa}' không phải một cách căn lề. Dùng :trai, :giua hoặc :phai.", vi)
    };

    /// <summary>
    /// The optional header row goes first, followed by the :dong rows, and at least one row must
    /// exist. The layer and level are changed only while the table is built, then restored. Cell
    /// width and height are applied afterwards by reflection.
    /// </summary>
    private GiaTri ThemBang(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "them-bang", KhoaThemBang);
        var tai = doi.DiemCua(":tai")
                  ?? throw LoiTao.SaiSoThamSo("them-bang thiếu :tai (góc trên-trái).", bt.Vi);

        var hang = new List<IReadOnlyList<string>>();
        var tieuDe = doi.HangChu(":tieu-de");
        if (tieuDe is not null) hang.Add(tieuDe);
        var dong = doi.BangCua(":dong");
        if (dong is not null) hang.AddRange(dong);
        if (hang.Count == 0)
            throw LoiTao.SaiSoThamSo(
                "them-bang không có hàng nào — cần :tieu-de hoặc :dong.", bt.Vi);

        nc.MotBuoc(bt.Vi);
        // Saved before any change so the finally block can restore them, even when the level
        // lookup or table creation throws.
        Guid lopXuaBang = TaiLieu.CurrentLayerId;
        Guid tangXuaBang = TaiLieu.ActiveLevelId;
        Guid ma;
        Entity[] cv;
        try
        {
            string? lop = doi.Chu(":lop");
            if (lop is not null)
            {
                // A missing layer is created here, and that layer stays after the current layer is
                // restored.
                TaoLopNeuThieu(lop, bt.Vi);
                var layer = TaiLieu.Layers.FirstOrDefault(l =>
                    string.Equals(l.Name, lop, StringComparison.OrdinalIgnoreCase));
                if (layer is not null)
                    TaiLieu.CurrentLayerId = layer.Id;
            }

            string? tenTang = doi.Chu(":tang");
            if (tenTang is not null)
            {
                // The level must already exist. The error message lists every level name in the
                // document.
                var tang = TaiLieu.Levels.FirstOrDefault(l =>
                    string.Equals(l.Name, tenTang, StringComparison.OrdinalIgnoreCase))
                           ?? throw LoiTao.NgoaiKhoang(
                               $"them-bang: không thấy tầng '{tenTang}'. " +
                               $"Bản vẽ đang có: {string.Join(", ", TaiLieu.Levels.Select(l => $"'{l.Name}'"))}.",
                               doi.ViCua(":tang"));
                TaiLieu.ActiveLevelId = tang.Id;
            }

            ma = Can(_phien.DungBang(tai.X, tai.Y, hang), bt.Vi);
        }
        finally
        {
            TaiLieu.CurrentLayerId = lopXuaBang;
            TaiLieu.ActiveLevelId = tangXuaBang;
        }
        // Runs after the restore. A failed table creation throws from inside the try, so this line
        // is reached only with a valid id.
        cv = new[] { CanVat(ma, bt.Vi) };
        if (doi.So(":rong-o") is { } r) GhiOCoKieu(cv, ":rong-o", new SoThuc(r), bt.Vi);
        if (doi.So(":cao-o") is { } c) GhiOCoKieu(cv, ":cao-o", new SoThuc(c), bt.Vi);
        return new MaVat(ma, bt.Vi);
    }

    /// <summary>
    /// Does nothing when no layer is given. Otherwise it makes sure the layer exists and then moves
    /// the one new object onto it.
    /// </summary>
    private void DatLopChoVatMoi(Guid ma, string? lop, ViTri vi)
    {
        if (lop is null) return;
        TaoLopNeuThieu(lop, vi);
        Can(_phien.DatLop([ma], lop).BoGiaTri(), vi);
    }

    /// <summary>
    /// Names are compared ignoring case, so "Tuong" and "TUONG" count as the same layer and no
    /// second layer is created.
    /// </summary>
    private void TaoLopNeuThieu(string ten, ViTri vi)
    {
        if (TaiLieu.Layers.Any(l =>
            string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase)))
            return;

        Can(_phien.TaoLop(ten).BoGiaTri(), vi);
    }

    /// <summary>
    /// Takes exactly one positional name. If the layer already exists, no error is raised and the
    /// options are simply applied to it, so lop-tao works as create-or-update.
    /// </summary>
    private GiaTri LopTao(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "lop-tao", KhoaLopTao);
        if (doi.TheoViTri.Count != 1)
            throw LoiTao.SaiSoThamSo("dạng đúng là (lop-tao \"tên\" :mau … :in …).", bt.Vi);
        string ten = ChuKichBan.Hien(doi.TheoViTri[0]);

        nc.MotBuoc(bt.Vi);
        if (!TaiLieu.Layers.Any(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase)))
            Can(_phien.TaoLop(ten).BoGiaTri(), bt.Vi);
        return ApDungLop(doi, ten, bt.Vi);
    }

    /// <summary>
    /// Same options as lop-tao plus :khoa and :tat, but the layer must already exist.
    /// </summary>
    private GiaTri LopSua(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "lop-sua", KhoaLopSua);
        if (doi.TheoViTri.Count != 1)
            throw LoiTao.SaiSoThamSo("dạng đúng là (lop-sua \"tên\" :mau … :khoa …).", bt.Vi);
        string ten = ChuKichBan.Hien(doi.TheoViTri[0]);


        if (!TaiLieu.Layers.Any(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase)))
            throw LoiTao.NgoaiKhoang($"không thấy lớp '{ten}' để sửa.", bt.Vi);

        nc.MotBuoc(bt.Vi);
        return ApDungLop(doi, ten, bt.Vi);
    }

    /// <summary>
    /// Each option is applied only when given. :tat is stored inverted through DatHienLop, so :tat
    /// true means hidden. :in has no session setter and is written through the record path instead.
    /// </summary>
    private GiaTri ApDungLop(DoiSo ds, string ten, ViTri vi)
    {
        if (ds.Chu(":mau") is { } mau) Can(_phien.DatMauLop(ten, mau).BoGiaTri(), vi);
        if (ds.Chu(":kieu-net") is { } net) Can(_phien.DatKieuNetLop(ten, net).BoGiaTri(), vi);
        if ((ds.So(":be-day") ?? ds.So(":be-day-net")) is { } be)
            Can(_phien.DatBeDayNetLop(ten, be).BoGiaTri(), vi);
        // The :khoa value, defaulting to false, is read only when ds.Co(":khoa") holds.
        if (ds.Co(":khoa")) Can(_phien.DatKhoaLop(ten, ds.Co(":khoa", false)).BoGiaTri(), vi);

        if (ds.Co(":tat")) Can(_phien.DatHienLop(ten, !ds.Co(":tat", false)).BoGiaTri(), vi);

        // Both callers have created or checked the layer by this point, so First finds it.
        var layer = TaiLieu.Layers.First(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase));
        // This record only carries the :in write. A new record is built afterwards so the returned
        // fields reflect every change.
        var bg = LopRa(layer, vi);
        if (ds.Co(":in")) SuaBanGhi(bg, ":in", LuanLy.Cua(ds.Co(":in", true)), vi);
        return LopRa(layer, vi);
    }

    /// <summary>
    /// Needs a path and a list of rows, where each row is itself a list whose cells are turned to
    /// text. :bom defaults to true and :ngan to a comma. Returns the session's count as an integer.
    /// </summary>
    private GiaTri GhiCsv(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "ghi-csv", KhoaGhiCsv);
        if (doi.TheoViTri.Count != 2)
            throw LoiTao.SaiSoThamSo(
                "dạng đúng là (ghi-csv \"đường-dẫn\" các-hàng :bom t :ngan \",\").", bt.Vi);
        string duong = ChuKichBan.Hien(doi.TheoViTri[0]);
        var ds = TienIchKichBan.CanDanhSach(doi.TheoViTri[1], "ghi-csv", bt.Vi);

        var cac = new List<IReadOnlyList<string>>(ds.Phan.Count);
        foreach (var gt in ds.Phan)
        {
            // One step is counted per row, so a large export uses up the run's step budget in
            // proportion to its size.
            nc.MotBuoc(bt.Vi);
            cac.Add(TienIchKichBan.CanDanhSach(gt, "ghi-csv", bt.Vi).Phan.Select(ChuKichBan.Hien).ToArray());
        }

        return new SoEvrofen(Can(_phien.GhiCsv(duong, cac,
            doi.Co(":bom", true), doi.Chu(":ngan") ?? ","), bt.Vi), bt.Vi);
    }

    /// <summary>
    /// Passes :mac-dinh, or 3000 when it is omitted, to the session. The resulting records have no
    /// source object, so sua rejects them as read-only.
    /// </summary>
    private GiaTri SoatHoTang(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "soat-ho-tang", KhoaSoatHoTang);
        nc.MotBuoc(bt.Vi);
        var ho = Can(_phien.SoatHoTang(doi.So(":mac-dinh") ?? 3000), bt.Vi);
        return new DanhSach(ho.Select(h => (GiaTri)HoTangRa(h, bt.Vi)).ToArray(), bt.Vi);
    }


    /// <summary>
    /// Yields candidate property names in order: aliases from TenThat, then the key without its
    /// colon, then a capitalised form with the hyphens removed. For ":dinh-tuong" that gives
    /// "dinh-tuong" and then "DinhTuong". A bare ":" yields aliases only.
    /// </summary>
    private static IEnumerable<string> UngVienTen(string khoa)
    {
        if (TenThat.TryGetValue(khoa, out var chuan))
            foreach (var t in chuan) yield return t;

        string tho = khoa.StartsWith(':') ? khoa[1..] : khoa;
        if (tho.Length == 0) yield break;
        yield return tho;


        var hoa = new System.Text.StringBuilder(tho.Length);
        bool keTu = true;
        foreach (char c in tho)
        {
            if (c == '-') { keTu = true; continue; }
            hoa.Append(keTu ? char.ToUpperInvariant(c) : c);
            keTu = false;
        }

        string viet = hoa.ToString();
        // Skipped when capitalising changes nothing, such as for an uppercase key, so the same
        // name is not tried twice.
        if (!string.Equals(viet, tho, StringComparison.Ordinal)) yield return viet;
    }

    /// <summary>
    /// Returns the first candidate that is a non-indexed, readable property of a supported type,
    /// and also writable when caiDeGhi is set. Returns null when none qualifies.
    /// </summary>
    private static System.Reflection.PropertyInfo? TimO(object chu, string khoa, bool caiDeGhi)
    {
        foreach (var ten in UngVienTen(khoa))
        {
            var o = chu.GetType().GetProperty(ten, CoTheDoc);
            if (o is null || o.GetIndexParameters().Length > 0) continue;
            if (caiDeGhi && !o.CanWrite) continue;
            if (!o.CanRead || !KieuDungDuoc(o.PropertyType, caiDeGhi)) continue;
            return o;
        }

        return null;
    }

    /// <summary>
    /// Nullable types are unwrapped first, so an int? property counts as int.
    /// </summary>
    private static bool KieuDungDuoc(Type t, bool deGhi)
    {
        var nen = Nullable.GetUnderlyingType(t) ?? t;
        if (nen.IsEnum || nen == typeof(string) ||
            nen == typeof(double) || nen == typeof(float) ||
            nen == typeof(int) || nen == typeof(long) ||
            nen == typeof(bool) || nen == typeof(Guid) ||
            nen == typeof(Vec2))
            return true;

        return LaDanhSachSo(nen);
    }

    /// <summary>
    /// Only these two exact types count as numeric lists. Other collections are not accepted for
    /// reflective access.
    /// </summary>
    private static bool LaDanhSachSo(Type t) =>
        t == typeof(List<double>) || t == typeof(IList<double>);


    /// <summary>
    /// Resolves in order: a record, then the fixed session-backed keys, then a plain string key for
    /// custom properties, then reflection, then axis counts, then the :dai fallback, then custom
    /// properties with the colon removed. Nil is returned when nothing matches.
    /// </summary>
    private GiaTri Lay(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var ts = DoiSo.TheoThuTu(nc, bt, mt);
        if (ts.Count != 2)
            throw LoiTao.SaiSoThamSo("dạng đúng là (lay vật khoá).", bt.Vi);
        string khoa = ChuKichBan.Hien(ts[1]);
        var vi = bt.Vi;


        if (ts[0] is BanGhi bgHoanUng)
            return LayTuBanGhi(bgHoanUng, khoa, vi);

        Guid ma = MotMa(ts[0], "lay", vi);
        // These keys are answered by the session directly and never reach reflection.
        switch (khoa)
        {




            case ":loai": return new Chuoi(Can(_phien.DocLoai(ma), vi), vi);
            case ":lop": return new Chuoi(Can(_phien.DocLop(ma), vi), vi);
            case ":nhan": return new Chuoi(Can(_phien.DocNhan(ma), vi), vi);
            case ":ma": return new Chuoi(ma.ToString(), vi);
            case ":dien-tich": return new SoThuc(Can(_phien.DocDienTich(ma), vi), vi);
            case ":chieu-dai": return new SoThuc(Can(_phien.DocChuVi(ma), vi), vi);
            case ":dinh":
                return new DanhSach(Can(_phien.DocToaDo(ma), vi)
                    .Select(p => (GiaTri)new Diem(p.X, p.Y, vi)).ToArray(), vi);
        }

        var vat = CanVat(ma, vi);

        // A string literal without a colon, as in (lay v "Tag"), reads only the custom Properties
        // dictionary, while (lay v :tag) tries the Tag property first.
        if (ts[1] is Chuoi && !khoa.StartsWith(':'))
        {
            return vat.Properties.TryGetValue(khoa, out string? tho)
                ? new Chuoi(tho, vi)
                : Nil;
        }

        var prop = TimO(vat, khoa, caiDeGhi: false);
        if (prop is not null)
        {
            // An exception thrown inside the getter is swallowed, so lookup falls through to the
            // later steps.
            try { return TuClr(prop.GetValue(vat), vi); }
            catch (TargetInvocationException) { }
        }

        if (SoTruc(vat, khoa) is { } soTruc) return new SoEvrofen(soTruc, vi);
        if (khoa == ":dai")
        {

            // Used only when no LengthMm or Length property answered. A failed perimeter read
            // falls through to custom properties.
            var chuVi = _phien.DocChuVi(ma);
            if (chuVi.ThanhCong) return new SoThuc(chuVi.GiaTri, vi);
        }

        string ten = khoa.StartsWith(':') ? khoa[1..] : khoa;
        return vat.Properties.TryGetValue(ten, out string? val)
            ? new Chuoi(val, vi)
            : Nil;
    }


    /// <summary>
    /// Axis count for the two axis keys is the number of spacings plus one: SpacingsX with 3
    /// entries gives 4. Any other key, or a missing or non-enumerable property, gives null.
    /// </summary>
    private static long? SoTruc(object chu, string khoa)
    {
        string? ngan = khoa switch
        {
            ":so-truc-so" => ":buoc-truc-so",
            ":so-truc-chu" => ":buoc-truc-chu",
            _ => null
        };
        if (ngan is null) return null;
        if (TimO(chu, ngan, false)?.GetValue(chu) is not System.Collections.IEnumerable buoc) return null;


        long n = 0;
        foreach (var _ in buoc) n++;
        return n + 1;
    }


    /// <summary>
    /// Records with a source object are read live through reflection, so values reflect later
    /// edits. The stored field map O is the fallback, and it is the only source for records without
    /// a source object.
    /// </summary>
    private static GiaTri LayTuBanGhi(BanGhi bg, string khoa, ViTri vi)
    {
        if (bg.Goc is not null)
        {

            if (SoTruc(bg.Goc, khoa) is { } soTruc) return new SoEvrofen(soTruc, vi);


            var prop = TimO(bg.Goc, khoa, caiDeGhi: false);
            if (prop is not null) return TuClr(prop.GetValue(bg.Goc), vi);


            // :tat is derived by negating the property found for :bat, and a null value there
            // counts as true, giving false.
            if (khoa == ":tat")
            {
                var bat = TimO(bg.Goc, ":bat", caiDeGhi: false);
                if (bat is not null)
                    return LuanLy.Cua(!((bool?)bat.GetValue(bg.Goc) ?? true));
            }
        }

        return bg.O.TryGetValue(khoa, out var gt) ? gt : Nil;
    }

    /// <summary>
    /// Case order matters: string and Enum come before the IEnumerable case, so text and enums are
    /// not turned into lists. Whole numbers become SoEvrofen, floating-point values become SoThuc,
    /// and anything unknown falls back to its ToString text.
    /// </summary>
    private static GiaTri TuClr(object? v, ViTri vi) => v switch
    {
        null => Nil,

        double gia => new SoThuc(gia, vi),
        float kct => new SoThuc(kct, vi),
        int nn => new SoEvrofen(nn, vi),
        long dn => new SoEvrofen(dn, vi),
        bool dung => LuanLy.Cua(dung),
        string s => new Chuoi(s, vi),
        Guid guid => new Chuoi(guid.ToString(), vi),
        Vec2 vec => new Diem(vec.X, vec.Y, vi),

        Enum tKe => new Chuoi(tKe.ToString(), vi),
        System.Collections.IEnumerable set => new DanhSach(DoiDaySo(set, vi), vi),
        _ => new Chuoi(v.ToString() ?? "", vi)
    };

    /// <summary>
    /// Converts each element through TuClr, so nested collections become nested lists.
    /// </summary>
    private static GiaTri[] DoiDaySo(System.Collections.IEnumerable ds, ViTri vi)
    {
        var ra = new List<GiaTri>();
        foreach (var phan in ds) ra.Add(TuClr(phan, vi));
        return ra.ToArray();
    }

    /// <summary>
    /// Needs an object or set, a key and a value, and returns the first argument for chaining.
    /// Records are edited in place. For objects, four style keys go to session setters for the
    /// whole set. Other keys require every entity to exist and not be on a locked layer.
    /// </summary>
    private GiaTri Sua(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var ts = DoiSo.TheoThuTu(nc, bt, mt);
        if (ts.Count != 3)
            throw LoiTao.SaiSoThamSo("dạng đúng là (sua vật khoá giá-trị).", bt.Vi);
        string khoa = ChuKichBan.Hien(ts[1]);
        var moi = ts[2];
        var vi = bt.Vi;

        // One step is counted per call, whatever the size of the set.
        nc.MotBuoc(vi);


        if (ts[0] is BanGhi ghiBg)
        {
            SuaBanGhi(ghiBg, khoa, moi, vi);
            return ghiBg;
        }

        var ids = TapMa(ts[0], "sua", vi);

        // These setters apply to every id at once and run before the entity and lock checks below.
        switch (khoa)
        {
            case ":lop":
            {
                var kq = _phien.DatLop(ids, ChuKichBan.Hien(moi));
                Can(kq.BoGiaTri(), vi);
                return ts[0];
            }
            case ":mau":
            {
                var kq = _phien.DatMau(ids, ChuKichBan.Hien(moi));
                Can(kq.BoGiaTri(), vi);
                return ts[0];
            }
            case ":kieu-net":
            {
                var kq = _phien.DatKieuNet(ids, ChuKichBan.Hien(moi));
                Can(kq.BoGiaTri(), vi);
                return ts[0];
            }
            case ":be-day-net":
            {
                var kq = _phien.DatBeDayNet(ids, TienIchKichBan.CanSo(moi, "sua :be-day-net", vi));
                Can(kq.BoGiaTri(), vi);
                return ts[0];
            }
        }

        var vat = new List<Entity>(ids.Count);
        foreach (var ma in ids) vat.Add(CanVat(ma, vi));
        // An entity on a locked layer stops the whole call before anything is written.
        CanKhongKhoa(vat, "sửa", vi);


        // A plain string key without a colon always targets custom properties, even if a typed
        // property has that name.
        if (ts[1] is Chuoi && !khoa.StartsWith(':'))
        {
            var kq = _phien.DatThuocTinh(ids, khoa, ChuKichBan.Hien(moi));
            Can(kq.BoGiaTri(), vi);
            return ts[0];
        }

        // A typed write succeeds only when the first entity has a writable property for the key.
        // Otherwise the call falls through to a custom property.
        if (GhiOCoKieu(vat, khoa, moi, vi)) return ts[0];


        // The colon is removed, so (sua v :ghi-chu "x") passes "ghi-chu" to DatThuocTinh.
        string ten = khoa.StartsWith(':') ? khoa[1..] : khoa;
        var ketQuaThuoc = _phien.DatThuocTinh(ids, ten, ChuKichBan.Hien(moi));
        Can(ketQuaThuoc.BoGiaTri(), vi);
        return ts[0];
    }


    /// <summary>
    /// Returns false when the list is empty or the first entity lacks a writable property. All
    /// lookups and conversions run before any write, so a type mismatch or bad value throws with
    /// nothing changed. The writes are then applied together and recorded as one undo entry.
    /// </summary>
    private bool GhiOCoKieu(IReadOnlyList<Entity> vat, string khoa, GiaTri moi, ViTri vi)
    {
        if (vat.Count == 0) return false;
        if (TimO(vat[0], khoa, caiDeGhi: true) is null) return false;

        var cu = new List<(Entity vat, PropertyInfo o, object? gia)>(vat.Count);
        var sau = new List<(Entity vat, PropertyInfo o, object? gia)>(vat.Count);
        foreach (var v in vat)
        {
            var o = TimO(v, khoa, caiDeGhi: true)
                    ?? throw LoiTao.SaiKieu(
                        $"sua: {v.EntityType} không có thuộc tính '{khoa}' để ghi, " +
                        "trong khi vật khác trong cùng tập thì có. " +
                        "Tách hai loại ra rồi sửa riêng.", vi);
            // The value is converted per entity because the matched property and its type can
            // differ between entity kinds.
            object? g = DoiSangClr(moi, o.PropertyType, khoa, vi);
            // The old value is captured before any write so undo can restore exactly what each
            // entity held.
            cu.Add((v, o, o.GetValue(v)));
            sau.Add((v, o, g));
        }


        foreach (var (v, o, g) in sau) o.SetValue(v, g);
        // Undo writes back the captured old values and redo reapplies the converted new ones, both
        // for the same property objects.
        _phien.HoanTac.Push(new LambdaUndo(
            "KICHBAN-SUA-" + khoa,
            () => { foreach (var (v, o, g) in cu) o.SetValue(v, g); },
            () => { foreach (var (v, o, g) in sau) o.SetValue(v, g); }));
        return true;
    }


    /// <summary>
    /// Converts a script value to the property's type, after unwrapping Nullable. Text uses the
    /// display string, booleans use truthiness, enums parse ignoring case, and Guids come from an
    /// object or its text. Whole-number types round half away from zero.
    /// </summary>
    private static object? DoiSangClr(GiaTri gt, Type kieu, string khoa, ViTri vi)
    {
        var nen = Nullable.GetUnderlyingType(kieu) ?? kieu;

        if (nen == typeof(string))
            return ChuKichBan.Hien(gt);
        if (nen == typeof(bool))
            return GiaTri.LaDung(gt);
        if (nen.IsEnum)
        {
            string tu = ChuKichBan.Hien(gt);
            if (Enum.TryParse(nen, tu, ignoreCase: true, out var ke))
                return ke;
            throw LoiTao.SaiKieu(
                $"'{tu}' không phải một giá trị hợp lệ của '{khoa}'. " +
                $"Nhận được: {string.Join(", ", Enum.GetNames(nen))}.", vi);
        }
        if (nen == typeof(Vec2))
        {
            var d = CanDiem(gt, "sua " + khoa, vi);
            return new Vec2(d.X, d.Y);
        }
        if (nen == typeof(Guid))
        {
            if (gt is MaVat mv) return mv.Ma;
            string tuMa = ChuKichBan.Hien(gt);
            if (Guid.TryParse(tuMa, out var g)) return g;
            throw LoiTao.SaiKieu(
                $"'{tuMa}' không phải một mã hợp lệ cho '{khoa}'.", vi);
        }






        // Every element must be a number. A fresh List<double> is built and written in place of
        // the old value.
        if (nen == typeof(List<double>) || nen == typeof(IList<double>))
        {
            var set = TienIchKichBan.CanDanhSach(gt, "sua " + khoa, vi);
            var ra = new List<double>(set.Phan.Count);
            foreach (var phan in set.Phan)
                ra.Add(TienIchKichBan.CanSo(phan, "sua " + khoa, vi));
            return ra;
        }

        double so = TienIchKichBan.CanSo(gt, "sua " + khoa, vi);
        if (nen == typeof(double)) return so;
        if (nen == typeof(float)) return (float)so;
        // Rounding goes away from zero, so 2.5 gives 3 and -2.5 gives -3.
        if (nen == typeof(int)) return (int)Math.Round(so, MidpointRounding.AwayFromZero);
        if (nen == typeof(long)) return (long)Math.Round(so, MidpointRounding.AwayFromZero);
        throw LoiTao.SaiKieu(
            $"sua: không ghi được kiểu {nen.Name} cho '{khoa}'.", vi);
    }

    /// <summary>
    /// An entity whose layer id matches no layer is allowed through. Only a found, locked layer
    /// raises the error.
    /// </summary>
    private void CanKhongKhoa(IReadOnlyList<Entity> vat, string viec, ViTri vi)
    {
        foreach (var v in vat)
        {
            var lop = TaiLieu.Layers.FirstOrDefault(l => l.Id == v.LayerId);
            if (lop is not null && lop.IsLocked)
                throw LoiTao.NgoaiKhoang(
                    $"không {viec} được — {v.EntityType} nằm trên lớp '{lop.Name}' đang khoá. " +
                    "Mở khoá lớp rồi chạy lại.", vi);
        }
    }

    /// <summary>
    /// Records built without a source object are read-only. :tat is written by storing the negated
    /// truth value into the property found for :bat, when one exists. Any other key needs a
    /// writable property on the source object.
    /// </summary>
    private void SuaBanGhi(BanGhi bg, string khoa, GiaTri moi, ViTri vi)
    {
        if (bg.Goc is null)
            throw LoiTao.NgoaiKhoang($"{bg.Loai} chỉ đọc, không sửa được.", vi);



        if (khoa == ":tat" && TimO(bg.Goc, ":bat", caiDeGhi: true) is { } bat)
        {
            GhiOSo(bg, bat, !GiaTri.LaDung(moi), khoa, vi);
            return;
        }
        var o = TimO(bg.Goc, khoa, caiDeGhi: true)
                ?? throw LoiTao.NgoaiKhoang(
                    $"{bg.Loai} không có ô '{khoa}' để ghi.", vi);

        GhiOSo(bg, o, DoiSangClr(moi, o.PropertyType, khoa, vi), khoa, vi);
    }

    /// <summary>
    /// The source object is non-null here because SuaBanGhi checked it. The record's field map O is
    /// not updated, but LayTuBanGhi reads the live property first, so later reads see the new
    /// value.
    /// </summary>
    private void GhiOSo(BanGhi bg, PropertyInfo o, object? gia, string khoa, ViTri vi)
    {
        object chu = bg.Goc!;
        object? cu = o.GetValue(chu);
        o.SetValue(chu, gia);
        _phien.HoanTac.Push(new LambdaUndo(
            "KICHBAN-SUA-" + bg.Loai + "-" + khoa,
            () => o.SetValue(chu, cu),
            () => o.SetValue(chu, gia)));
    }


    /// <summary>
    /// Snapshot records keyed by ordinal keywords. The source object is kept alongside so reads and
    /// writes through lay and sua stay live.
    /// </summary>
    private static BanGhi TangRa(Level t, ViTri vi) => new("tầng", t, new(StringComparer.Ordinal)
    {
        [":ten"] = new Chuoi(t.Name, vi),
        [":cao-do"] = new SoThuc(t.ElevationMm, vi),
        [":cao-tang"] = new SoThuc(t.HeightMm, vi),
        [":day-san"] = new SoThuc(t.SlabThicknessMm, vi)
    }, vi);

    /// <summary>
    /// :tat is stored as the negation of IsOn, matching how lop-sua sets visibility.
    /// </summary>
    private static BanGhi LopRa(Layer l, ViTri vi) => new("lớp", l, new(StringComparer.Ordinal)
    {
        [":ten"] = new Chuoi(l.Name, vi),
        [":mau"] = new SoEvrofen(l.ColorIndex, vi),
        [":kieu-net"] = new Chuoi(l.Linetype, vi),
        [":be-day-net"] = new SoThuc(l.LineweightMm, vi),
        [":in"] = LuanLy.Cua(l.IsPlottable),
        [":khoa"] = LuanLy.Cua(l.IsLocked),
        [":tat"] = LuanLy.Cua(!l.IsOn)
    }, vi);

    private static BanGhi KieuChuRa(TextStyleDefinition k, ViTri vi) => new("kiểu chữ", k, new(StringComparer.Ordinal)
    {
        [":ten"] = new Chuoi(k.Name, vi),
        [":cao"] = new SoThuc(k.HeightMm, vi)
    }, vi);

    /// <summary>
    /// No source object is kept, which makes these records read-only for sua.
    /// </summary>
    private static BanGhi HoTangRa(GalbeLix.Core.ScriptCad.HoTang h, ViTri vi) => new("chỗ hở tầng", null, new(StringComparer.Ordinal)
    {
        [":tang-duoi"] = new Chuoi(h.TangDuoi, vi),
        [":tang-tren"] = new Chuoi(h.TangTren, vi),
        [":dinh-tuong"] = new SoThuc(h.DinhTuongMm, vi),
        [":day-san-tren"] = new SoThuc(h.DaySanTrenMm, vi),
        [":ho"] = new SoThuc(h.HoMm, vi)
    }, vi);


    /// <summary>
    /// Registers the command, sheet and file functions, the special forms for sheets, blocks,
    /// dimensions, PDF output and per-drawing runs, and finally the external registry functions.
    /// </summary>
    private void DangKyToVaTep(BangHam b)
    {

        // Needs at least a command name. Each remaining argument is turned to its display text
        // before being passed to ChayLenh.
        b.DangKyHam("lenh", 1, null, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);


            // Math.Max keeps the capacity from going negative, even though the arity rule already
            // requires at least one argument.
            var doi = new List<string>(Math.Max(0, ts.Count - 1));
            for (int i = 1; i < ts.Count; i++) doi.Add(ChuKichBan.Hien(ts[i]));
            return new SoEvrofen(Can(_phien.ChayLenh(ChuKichBan.Hien(ts[0]), doi), vi), vi);
        });

        b.DangKyHam("to-ds", 0, 0, (nc, _, vi) =>
        {
            nc.MotBuoc(vi);
            var ds = Can(_phien.DanhSachTo(), vi);
            return new DanhSach(ds.Select(t => (GiaTri)ToRa(t, vi)).ToArray(), vi);
        });

        // Needs an object and two numeric indices, each rounded by ChiSo. Returns the intersection
        // point.
        b.DangKyHam("giao-truc", 3, 3, (_, ts, vi) =>
        {
            var giao = Can(_phien.GiaoTruc(
                MotMa(ts[0], "giao-truc", vi), ChiSo(ts[1], "giao-truc", vi), ChiSo(ts[2], "giao-truc", vi)), vi);
            return new Diem(giao.X, giao.Y, vi);
        });



        // Opens the drawing with the flag set to true, unlike voi-ban-ve, and wraps the document
        // as a BanVe value for chon :trong and luu-ban-ve.
        b.DangKyHam("mo-ban-ve", 1, 1, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            var mo = Can(_phien.MoBanVe(ChuKichBan.Hien(ts[0]), true), vi);
            return new BanVe(mo, vi);
        });
        b.DangKyHam("luu-ban-ve", 2, 2, (nc, ts, vi) =>
        {
            nc.MotBuoc(vi);
            // The first argument must be a drawing from mo-ban-ve, and the second is the path
            // passed to LuuBanVe.
            var ban = CanBanVe(ts[0], "luu-ban-ve", vi);
            return new Chuoi(Can(_phien.LuuBanVe(ban, ChuKichBan.Hien(ts[1])), vi), vi);
        });


        b.DangKyDangDacBiet("to-danh-so", ToDanhSo);
        b.DangKyDangDacBiet("them-khoi", ThemKhoi);
        b.DangKyDangDacBiet("them-kich-thuoc", ThemKichThuoc);
        b.DangKyDangDacBiet("in-pdf", InPdf);
        b.DangKyDangDacBiet("voi-ban-ve", VoiBanVe);
        DangKyHamTangTren(b);
    }


    /// <summary>
    /// Every name listed by the registry that ThuLay also resolves becomes a special form. Each
    /// closure captures its own name and delegate, because foreach creates a fresh variable on each
    /// iteration.
    /// </summary>
    private void DangKyHamTangTren(BangHam b)
    {
        foreach (var ten in SoDangKyHamKichBan.TenDaKhai())
        {
            if (!SoDangKyHamKichBan.ThuLay(ten, out var ham)) continue;
            b.DangKyDangDacBiet(ten, (nc, bt, mt) =>
                GoiHamTangTren(ten, ham, nc, bt, mt));
        }
    }

    /// <summary>
    /// Evaluates arguments left to right. A keyword followed by a non-keyword forms a named pair,
    /// and a repeated keyword overwrites the earlier value. A keyword followed by another keyword,
    /// or at the end, becomes a text-only positional flag. For (f x :n 3 :flag), x and the :flag
    /// entry are positional and the value 3 is stored under the symbol's name.
    /// </summary>
    private GiaTri GoiHamTangTren(string ten, HamCadNgoai ham,
        INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var ds = new List<DoiSoHamCad>();
        var tuKhoa = new Dictionary<string, DoiSoHamCad>(StringComparer.Ordinal);

        for (int i = 1; i < bt.Phan.Count;)
        {
            var tu = bt.Phan[i];

            if (DoiSo.LaTuKhoa(tu) && i + 1 < bt.Phan.Count
                                    && !DoiSo.LaTuKhoa(bt.Phan[i + 1]))
            {
                tuKhoa[((KyHieu)tu).Ten] = DoiSoRa(nc.DinhTri(bt.Phan[i + 1], mt));
                i += 2;
                continue;
            }

            ds.Add(DoiSo.LaTuKhoa(tu)
                ? new DoiSoHamCad(null, null, ((KyHieu)tu).Ten)
                : DoiSoRa(nc.DinhTri(tu, mt)));
            i++;
        }

        nc.MotBuoc(bt.Vi);
        var ketQua = Can(ham(new LoiGoiHamCad
        {
            Phien = _phien,
            TaiLieu = TaiLieu,
            TheoViTri = ds,
            TuKhoa = tuKhoa
        }), bt.Vi);

        // Result fields are checked in fixed order: number, then point, then objects, then text. A
        // result with none of them set gives Nil.
        if (ketQua.So is { } n) return new SoThuc(n, bt.Vi);
        if (ketQua.Diem is { } d) return new Diem(d.X, d.Y, bt.Vi);
        if (ketQua.Vat is { } ids) return TapVat.Goi(ids, bt.Vi);
        if (ketQua.Chu is { } s) return new Chuoi(s, bt.Vi);
        return Nil;
    }

    /// <summary>
    /// Each argument carries the object id if it is an object, its numeric value if it is numeric,
    /// and always its display text.
    /// </summary>
    private static DoiSoHamCad DoiSoRa(GiaTri gt)
    {
        var ma = gt is MaVat mv ? (Guid?)mv.Ma : null;
        double? so = GiaTri.LaSo(gt) ? GiaTri.SoThucCua(gt) : null;
        return new DoiSoHamCad(ma, so, ChuKichBan.Hien(gt));
    }

    /// <summary>
    /// Keyword arguments only. The numbers go through Math.Round with its default to-even midpoint
    /// rule, so 2.5 becomes 2 and 3.5 becomes 4. Returns the session's count as an integer.
    /// </summary>
    private GiaTri ToDanhSo(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "to-danh-so", KhoaToDanhSo);
        if (doi.TheoViTri.Count > 0)
            throw LoiTao.SaiSoThamSo(
                "to-danh-so chỉ nhận đối số có tên — " +
                "(to-danh-so :tien-to \"KT-\" :bat-dau 1 :so-chu-so 2).", bt.Vi);

        nc.MotBuoc(bt.Vi);
        int so = Can(_phien.DanhSoTo(
            doi.Chu(":tien-to"),
            doi.So(":bat-dau") is { } b ? (int?)Math.Round(b) : null,
            doi.So(":so-chu-so") is { } c ? (int?)Math.Round(c) : null), bt.Vi);
        return new SoEvrofen(so, bt.Vi);
    }

    /// <summary>
    /// Both the sheet name (:to) and the output path (:ra) are required. Returns the integer the
    /// session reports.
    /// </summary>
    private GiaTri InPdf(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "in-pdf", KhoaInPdf);
        string to = doi.Chu(":to")
                    ?? throw LoiTao.SaiSoThamSo("in-pdf thiếu :to (tên tờ cần in).", bt.Vi);
        string ra = doi.Chu(":ra")
                    ?? throw LoiTao.SaiSoThamSo("in-pdf thiếu :ra (đường dẫn tệp PDF).", bt.Vi);

        nc.MotBuoc(bt.Vi);
        int trang = Can(_phien.InToRaPdf(to, ra), bt.Vi);
        return new SoEvrofen(trang, bt.Vi);
    }

    /// <summary>
    /// The date is formatted as yyyy-MM-dd with the invariant culture. A sheet with no date yields
    /// Nil for :ngay.
    /// </summary>
    private static BanGhi ToRa(SheetRecord t, ViTri vi) => new("tờ", t, new(StringComparer.Ordinal)
    {
        [":ten"] = new Chuoi(t.LayoutName, vi),
        [":ma"] = new Chuoi(t.Number, vi),
        [":ten-to"] = new Chuoi(t.Title, vi),
        [":ti-le"] = new Chuoi(t.Scale, vi),
        [":nguoi-ve"] = new Chuoi(t.DrawnBy, vi),
        [":nguoi-kiem"] = new Chuoi(t.CheckedBy, vi),
        [":ngay"] = t.Date is { } d
            ? new Chuoi(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), vi)
            : Nil
    }, vi);



    /// <summary>
    /// Needs a block name and an insertion point. Scale defaults to 1 and angle to 0. The current
    /// layer and level are switched only during insertion, and a layer created for :lop remains
    /// afterwards.
    /// </summary>
    private GiaTri ThemKhoi(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "them-khoi", KhoaThemKhoi);
        string ten = doi.Chu(":ten") ?? throw LoiTao.SaiSoThamSo("them-khoi thiếu :ten (tên khối).", bt.Vi);
        var tai = doi.DiemCua(":tai") ?? throw LoiTao.SaiSoThamSo("them-khoi thiếu :tai (điểm chèn).", bt.Vi);

        nc.MotBuoc(bt.Vi);
        Guid lopXua = TaiLieu.CurrentLayerId;
        Guid tangXua = TaiLieu.ActiveLevelId;
        Guid ma;
        try
        {
            if (doi.Chu(":lop") is { } lop) DatLopHienHanhTam(lop, bt.Vi);
            if (doi.Chu(":tang") is { } tang) DatTangHienHanhTam(tang, doi.ViCua(":tang"));
            ma = Can(_phien.ChenKhoi(ten, tai.X, tai.Y,
                doi.So(":ti-le") ?? 1, doi.So(":goc") ?? 0), bt.Vi);
        }
        finally
        {
            // Restored in finally, so a failed insertion or an unknown level still leaves the
            // document's current layer and level as they were.
            TaiLieu.CurrentLayerId = lopXua;
            TaiLieu.ActiveLevelId = tangXua;
        }
        return new MaVat(ma, bt.Vi);
    }


    /// <summary>
    /// Requires three points: start, end, and a point on the dimension line. :kieu and :ghi-de are
    /// passed through as null when absent.
    /// </summary>
    private GiaTri ThemKichThuoc(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        var doi = DoiSo.Doc(nc, bt, mt, "them-kich-thuoc", KhoaThemKichThuoc);
        var tu = doi.DiemCua(":tu") ?? throw LoiTao.SaiSoThamSo("them-kich-thuoc thiếu :tu (điểm đầu).", bt.Vi);
        var den = doi.DiemCua(":den") ?? throw LoiTao.SaiSoThamSo("them-kich-thuoc thiếu :den (điểm cuối).", bt.Vi);
        var tren = doi.DiemCua(":duong-dim")
                   ?? throw LoiTao.SaiSoThamSo("them-kich-thuoc thiếu :duong-dim (điểm đường ghi số).", bt.Vi);

        nc.MotBuoc(bt.Vi);
        Guid lopXua = TaiLieu.CurrentLayerId;
        Guid tangXua = TaiLieu.ActiveLevelId;
        Guid ma;
        try
        {
            if (doi.Chu(":lop") is { } lop) DatLopHienHanhTam(lop, bt.Vi);
            if (doi.Chu(":tang") is { } tang) DatTangHienHanhTam(tang, doi.ViCua(":tang"));
            ma = Can(_phien.ThemKichThuoc(
                new Vec2(tu.X, tu.Y), new Vec2(den.X, den.Y), new Vec2(tren.X, tren.Y),
                doi.Chu(":kieu"), doi.Chu(":ghi-de")), bt.Vi);
        }
        finally
        {
            TaiLieu.CurrentLayerId = lopXua;
            TaiLieu.ActiveLevelId = tangXua;
        }
        return new MaVat(ma, bt.Vi);
    }

    /// <summary>
    /// Creates the layer if needed and makes it current. Callers must save and restore
    /// CurrentLayerId around this call.
    /// </summary>
    private void DatLopHienHanhTam(string ten, ViTri vi)
    {
        TaoLopNeuThieu(ten, vi);
        var lop = TaiLieu.Layers.FirstOrDefault(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase));
        if (lop is not null) TaiLieu.CurrentLayerId = lop.Id;
    }

    /// <summary>
    /// Never creates a level. An unknown name raises an error listing every level in the document.
    /// </summary>
    private void DatTangHienHanhTam(string ten, ViTri vi)
    {
        var tang = TaiLieu.Levels.FirstOrDefault(l => string.Equals(l.Name, ten, StringComparison.OrdinalIgnoreCase))
                   ?? throw LoiTao.NgoaiKhoang(
                       $"không thấy tầng '{ten}'. Bản vẽ đang có: " +
                       $"{string.Join(", ", TaiLieu.Levels.Select(l => $"'{l.Name}'"))}.", vi);
        TaiLieu.ActiveLevelId = tang.Id;
    }

    /// <summary>
    /// Opens the file at the evaluated path, runs the body with that drawing as the current
    /// document, and saves it back to the same path. Open or save failures are logged and give Nil
    /// instead of an error. The previous document is restored in finally.
    /// </summary>
    private GiaTri VoiBanVe(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 3)
            throw LoiTao.SaiSoThamSo(
                "dạng đúng là (voi-ban-ve \"đường-dẫn\" thân…).", bt.Vi);

        string duong = ChuKichBan.Hien(nc.DinhTri(bt.Phan[1], mt));


        nc.MotBuoc(bt.Vi);
        var mo = _phien.MoBanVe(duong, false);
        if (!mo.ThanhCong)
        {
            _phien.GhiNhatKy($"BỎ QUA '{duong}' — {mo.Loi}");
            return Nil;
        }

        var ban = mo.GiaTri!;
        // The body forms evaluated below see this drawing as the session's current document until
        // the finally block switches back.
        var ngoaiCanh = _phien.DoiTaiLieuHienHanh(ban);
        try
        {
            GiaTri cuoi = Nil;
            for (int i = 2; i < bt.Phan.Count; i++)
                cuoi = nc.DinhTri(bt.Phan[i], mt);
            // Saving happens only after every body form has finished without throwing.
            var luu = _phien.LuuBanVe(ban, duong);
            if (!luu.ThanhCong)
            {
                _phien.GhiNhatKy($"KHÔNG LƯU ĐƯỢC '{duong}' — {luu.Loi}");
                return Nil;
            }
            return cuoi;
        }
        catch (LoiKichBanException ex) when (BoQuaDuoc(ex))
        {
            // Because the save comes after the body, a script error skips saving, which is why the
            // log line says the file was not changed.
            _phien.GhiNhatKy($"BỎ QUA '{duong}' — {ex.Loi.MoTa}. Tệp KHÔNG bị sửa.");
            return Nil;
        }
        finally { _phien.DoiTaiLieuHienHanh(ngoaiCanh); }
    }


    /// <summary>
    /// Errors of kind VuotHanMuc or DungCoBao are not caught and end the whole run. Every other
    /// script error only skips the current file.
    /// </summary>
    private static bool BoQuaDuoc(LoiKichBanException ex) =>
        ex.Loi.Loai is not (LoaiLoi.VuotHanMuc or LoaiLoi.DungCoBao);


    /// <summary>
    /// Non-numbers are a type error. Rounding goes half away from zero, so 1.5 gives 2 and -1.5
    /// gives -2.
    /// </summary>
    private static int ChiSo(GiaTri gt, string ham, ViTri vi)
    {
        if (!GiaTri.LaSo(gt))
            throw LoiTao.SaiKieu(
                $"{ham} cần chỉ số là con số, nhận được «{gt.TenKieu}».", vi);
        return (int)Math.Round(GiaTri.SoThucCua(gt), MidpointRounding.AwayFromZero);
    }


    /// <summary>
    /// Accepts only a BanVe value and returns the document it wraps.
    /// </summary>
    private static ProjectDocument CanBanVe(GiaTri gt, string ham, ViTri vi)
    {
        if (gt is not BanVe bv)
            throw LoiTao.SaiKieu(
                $"{ham} cần một bản vẽ — kết quả của (mo-ban-ve …). " +
                $"Nhận được «{gt.TenKieu}».", vi);
        return bv.TaiLieu;
    }

    /// <summary>
    /// Keyword lists handed to DoiSo.Doc for each special form, one list per form.
    /// </summary>
    private static readonly string[] KhoaChon =
    {
        ":loai", ":lop", ":mau", ":kieu-net", ":be-day", ":be-day-net",
        ":ten-khoi", ":thuoc-tinh", ":tang", ":trong", ":hoac", ":ke-ca-khoa"
    };

    private static readonly string[] KhoaThemChu = { ":tai", ":noi-dung", ":cao", ":lop", ":kieu", ":goc", ":can-le" };

    private static readonly string[] KhoaThemBang = { ":tai", ":tieu-de", ":dong", ":lop", ":tang", ":rong-o", ":cao-o" };

    private static readonly string[] KhoaLopTao =
    {
        ":mau", ":be-day", ":be-day-net", ":kieu-net", ":in"
    };
    private static readonly string[] KhoaLopSua =
    {
        ":mau", ":be-day", ":be-day-net", ":kieu-net", ":in", ":khoa", ":tat"
    };

    private static readonly string[] KhoaGhiCsv = { ":bom", ":ngan" };

    private static readonly string[] KhoaSoatHoTang = { ":mac-dinh" };
    /// <summary>
    /// Candidate property names per keyword, tried in the listed order before the raw and
    /// capitalised forms, with key lookup ignoring case. For example, ":ten" checks Name, then
    /// SpaceName, and so on, and the first qualifying property wins.
    /// </summary>
    private static readonly Dictionary<string, string[]> TenThat = new(StringComparer.OrdinalIgnoreCase)
    {


        [":rong"] = new[] { "Width", "WidthMm" },
        [":cao"] = new[] { "HeightMm", "Height" },
        [":be"] = new[] { "SillMm", "SillHeightMm" },
        [":kieu"] = new[] { "StyleName", "Style", "TextStyleName" },
        [":tag"] = new[] { "Tag" },
        [":noi-dung"] = new[] { "Content", "Text" },
        [":goc"] = new[] { "RotationDeg", "Rotation", "AngleDeg" },
        [":ten-khoi"] = new[] { "BlockName" },
        [":ten"] = new[] { "Name", "SpaceName", "StyleName", "BlockName", "LayoutName" },
        [":ma"] = new[] { "Number" },
        [":ten-to"] = new[] { "Title" },
        [":ti-le"] = new[] { "Scale" },
        [":nguoi-ve"] = new[] { "DrawnBy" },
        [":nguoi-kiem"] = new[] { "CheckedBy" },
        [":ngay"] = new[] { "Date" },
        [":cao-chu"] = new[] { "TextHeightMm", "TextHeight" },
        [":co-mui-ten"] = new[] { "ArrowSizeMm", "ArrowSize" },

        [":cao-do"] = new[] { "ElevationMm", "Elevation" },
        [":cao-tang"] = new[] { "HeightMm" },
        [":day-san"] = new[] { "SlabThicknessMm" },
        [":be-day"] = new[] { "Thickness", "ThicknessMm" },
        [":day"] = new[] { "Thickness", "ThicknessMm" },
        [":sau"] = new[] { "Depth", "DepthMm" },
        [":dai"] = new[] { "LengthMm", "Length" },
        [":buoc-truc-so"] = new[] { "SpacingsX" },
        [":buoc-truc-chu"] = new[] { "SpacingsY" },
        [":ban-kinh"] = new[] { "Radius" },
        [":rong-o"] = new[] { "CellWidth" },
        [":cao-o"] = new[] { "CellHeight" },
        [":mau"] = new[] { "ColorIndex" },
        [":in"] = new[] { "IsPlottable" },
        [":khoa"] = new[] { "IsLocked" },
        [":kieu-net"] = new[] { "Linetype", "LinetypeName" },
        [":be-day-net"] = new[] { "LineweightMm" }
    };


    private static readonly string[] KhoaToDanhSo = { ":tien-to", ":bat-dau", ":so-chu-so" };
    private static readonly string[] KhoaInPdf = { ":to", ":ra" };
    private static readonly string[] KhoaThemKhoi = { ":ten", ":tai", ":ti-le", ":goc", ":lop", ":tang" };
    private static readonly string[] KhoaThemKichThuoc = { ":tu", ":den", ":duong-dim", ":kieu", ":lop", ":ghi-de", ":tang" };

    /// <summary>
    /// Forwards every line to a first and then to b.
    /// </summary>
    private sealed class DongLenhKep(IDongLenh a, IDongLenh b) : IDongLenh
    {
        public void Ghi(string dong) { a.Ghi(dong); b.Ghi(dong); }
    }
}
