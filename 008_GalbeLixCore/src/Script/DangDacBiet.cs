namespace GalbeLix.Core.Script;

/// <summary>Dạng đặc biệt — cấu trúc văn phạm chạm vào ngôn ngữ, không phải hàm thường.</summary>
/// <remarks>
/// Các dạng: «trích-dẫn» · «nếu» · «chọn» · «gán» · «định-nghĩa» · «hàm» · «tuần-tự» · «lặp-khi» ·
/// «lặp-đếm» · «và» · «hoặc» · «cuc-bo» · «voi-moi» · «khi», kèm các bí danh không dấu.
/// </remarks>
public static class DangDacBiet
{
    /// <summary>Đăng ký mọi dạng cùng bí danh không dấu vào bảng hàm.</summary>
    public static void DangKyTatCa(BangHam b)
    {
        b.DangKyDangDacBiet("trích-dẫn", TrichDan);
        b.DangKyDangDacBiet("nếu", Neu);
        b.DangKyDangDacBiet("chọn", Chon);
        b.DangKyDangDacBiet("gán", Gan);
        b.DangKyDangDacBiet("định-nghĩa", DinhNghia);
        b.DangKyDangDacBiet("hàm", Ham);
        b.DangKyDangDacBiet("tuần-tự", TuanTu);
        b.DangKyDangDacBiet("lặp-khi", LapKhi);
        b.DangKyDangDacBiet("lặp-đếm", LapDem);
        b.DangKyDangDacBiet("và", Va);
        b.DangKyDangDacBiet("hoặc", Hoac);
        b.DangKyDangDacBiet("cuc-bo", CucBo);
        b.DangKyDangDacBiet("voi-moi", VoiMoi);
        b.DangKyDangDacBiet("khi", Khi);
        // Bí danh không dấu: mỗi bí danh phải trỏ tới một dạng đã đăng ký ở trên.
        foreach (var (boDau, khacBia) in TenDang.BiDanhKhongDau)
        {
            if (!b.DatBiDanhDangDacBiet(boDau, khacBia))
            {
                throw new InvalidOperationException(
                    "bảng bí danh dạng đặc biệt trỏ tới «" + khacBia + "» nhưng chưa đăng ký tên ấy.");
            }
        }
    }

    /// <summary>«(trích-dẫn biểu-thức)» — trả về nguyên văn, KHÔNG đánh giá.</summary>
    private static GiaTri TrichDan(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        DoiDungSoPhan(bt, 2, "(trích-dẫn biểu-thức)");
        // Returned unevaluated, so the quoted list is handed over as it was read.
        return bt.Phan[1];
    }

    /// <summary>«(nếu điều-kiện nhánh-đúng [nhánh-sai])»</summary>
    /// <remarks>Thiếu nhánh-sai thì trả rỗng.</remarks>
    private static GiaTri Neu(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count is < 3 or > 4)
        {
            throw SaiDang(bt, "(nếu điều-kiện nhánh-đúng [nhánh-sai])");
        }
        // Only the chosen branch is evaluated.
        return GiaTri.LaDung(nc.DinhTri(bt.Phan[1], mt))
            ? nc.DinhTri(bt.Phan[2], mt)
            : bt.Phan.Count == 4 ? nc.DinhTri(bt.Phan[3], mt) : GiaTri.Rong;
    }

    /// <summary>
    /// «(chọn (điều-kiện thân…) (điều-kiện thân…) … (ngược-lại thân…))» — phép rẽ theo điều kiện,
    /// phần tử đầu của mỗi mệnh đề là điều kiện, khớp mệnh đề đầu đúng thì chạy THÂN của nó.
    /// </summary>
    /// <remarks>
    /// «ngược-lại» (hoặc «nguoc-lai») luôn khớp. Không mệnh đề nào khớp thì trả rỗng — y «nếu» thiếu nhánh-sai.
    /// </remarks>
    private static GiaTri Chon(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        for (var i = 1; i < bt.Phan.Count; i++)
        {
            // Clauses are checked one at a time, so a malformed clause after a match is never
            // reached.
            if (bt.Phan[i] is not DanhSach boDk || boDk.Phan.Count == 0)
            {
                throw SaiDang(bt, "(chọn (điều-kiện thân…) … (ngược-lại thân…)) — mỗi nhánh phải là một danh sách bắt đầu bằng điều kiện");
            }
            // The default keyword is matched as a symbol before evaluation and so can appear
            // anywhere; clauses after it never run.
            if (boDk.Phan[0] is KyHieu dk && dk.Ten is "ngược-lại" or "nguoc-lai")
            {
                // A clause with only a condition yields rỗng, not the condition's value.
                return ChayDay(nc, boDk.Phan, 1, mt);
            }
            if (GiaTri.LaDung(nc.DinhTri(boDk.Phan[0], mt)))
            {
                return ChayDay(nc, boDk.Phan, 1, mt);
            }
        }
        return GiaTri.Rong;
    }

    /// <summary>«(gán tên giá-trị)» — sửa chỗ đã có tên ấy; chưa có ở đâu thì đặt vào môi trường hiện tại.</summary>
    private static GiaTri Gan(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        DoiDungSoPhan(bt, 3, "(gán tên giá-trị)");
        if (bt.Phan[1] is not KyHieu ten)
        {
            throw new LoiKichBanException(
                LoaiLoi.SaiKieu, "«" + GiaTri.ChuoiVietRa(bt.Phan[1]) + "» không phải một cái tên nên không gán được.", bt.Phan[1].Vi);
        }
        // The name is checked before the value is evaluated, so a bad name produces no side
        // effects.
        KiemTenDatDuoc(ten);
        var gt = nc.DinhTri(bt.Phan[2], mt);
        // Updates the nearest existing binding, even in an outer scope.
        if (!mt.ThuSuaChoCu(ten.Ten, gt))
        {
            // Không tìm thấy ở đâu trong chuỗi môi trường: đặt mới tại đây, KHÔNG ném lỗi.
            mt.DatTaiDay(ten.Ten, gt);
        }
        return gt;
    }

    /// <summary>«(định-nghĩa (tên tham-số…) thân…)» → giá trị «<c>hàm</c>», dính tên ngay tức thì.</summary>
    private static GiaTri DinhNghia(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 3 || bt.Phan[1] is not DanhSach bieu || bieu.Phan.Count == 0)
        {
            throw SaiDang(bt, "(định-nghĩa (tên tham-số…) thân…)");
        }
        if (bieu.Phan[0] is not KyHieu ten)
        {
            throw new LoiKichBanException(LoaiLoi.SaiKieu, "tên hàm phải là một ký hiệu.", bieu.Phan[0].Vi);
        }
        KiemTenDatDuoc(ten);
        // Parameters start after the name at index 1; for (f a b) they are a and b.
        var tham = DocThamSo(bieu.Phan, 1);
        var gt = new HamNguoiDung(ten.Ten, tham, LayThan(bt, 2), mt, bt.Vi);
        // Dính tên vào môi trường hiện tại — cũng là môi trường hàm bắt giữ, nên hàm gọi đệ quy được.
        mt.DatTaiDay(ten.Ten, gt);
        return gt;
    }

    /// <summary>«(hàm (tham-số…) thân…)» — giá trị hạng nhất, không dính tên.</summary>
    private static GiaTri Ham(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 3 || bt.Phan[1] is not DanhSach tham)
        {
            throw SaiDang(bt, "(hàm (tham-số…) thân…)");
        }
        // Body from index 2; an anonymous function captures the current environment without
        // binding a name.
        return new HamNguoiDung("không tên", DocThamSo(tham.Phan, 0), LayThan(bt, 2), mt, bt.Vi);
    }

    /// <summary>
    /// «(tuần-tự b1 … bn)» — chạy theo đúng thứ tự, giá trị là giá trị của bn (rỗng nếu không có vế nào).
    /// </summary>
    private static GiaTri TuanTu(INgonCanhChay nc, DanhSach bt, MoiTruong mt) => ChayDay(nc, bt.Phan, 1, mt);

    /// <summary>
    /// «(lặp-khi điều-kiện thân…)» — lặp chừng điều-kiện còn đúng; giá trị là giá trị của lần
    /// <b>cuối cùng</b> chạy thân, chưa chạy lần nào thì là rỗng. Mỗi vòng qua
    /// <see cref="INgonCanhChay.MotBuoc"/> nên kịch bản không tự dừng sẽ bị chặn bởi hạn mức bước.
    /// </summary>
    private static GiaTri LapKhi(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 2)
        {
            throw SaiDang(bt, "(lặp-khi điều-kiện thân…)");
        }
        GiaTri cuoi = GiaTri.Rong;
        while (true)
        {
            // A step is charged before each condition check, including the final false one, so
            // zero iterations still cost one step.
            nc.MotBuoc(bt.Vi);
            if (!GiaTri.LaDung(nc.DinhTri(bt.Phan[1], mt)))
            {
                return cuoi;
            }
            cuoi = ChayDay(nc, bt.Phan, 2, mt);
        }
    }

    /// <summary>«(lặp-đếm (biến đầu cuối) thân…)» — đếm từ đầu tới cuối (kể cả cuối), cộng một mỗi vòng.</summary>
    private static GiaTri LapDem(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 2 || bt.Phan[1] is not DanhSach mau || mau.Phan.Count != 3)
        {
            throw SaiDang(bt, "(lặp-đếm (biến đầu cuối) thân…)");
        }
        if (mau.Phan[0] is not KyHieu bien)
        {
            throw new LoiKichBanException(LoaiLoi.SaiKieu, "tên biến đếm phải là một ký hiệu.", mau.Phan[0].Vi);
        }
        KiemTenDatDuoc(bien);
        // Both bounds are evaluated once, before the loop; if the body changes them, the count
        // does not change.
        var dau = DoiSoEvrofen(nc.DinhTri(mau.Phan[1], mt), "giá trị đầu", mau.Phan[1].Vi);
        var cuoi = DoiSoEvrofen(nc.DinhTri(mau.Phan[2], mt), "giá trị cuối", mau.Phan[2].Vi);
        // Một môi trường con cho cả vòng: biến đếm không lọt ra ngoài.
        var mtVong = new MoiTruong(mt);
        GiaTri rap = GiaTri.Rong;
        // If dau > cuoi the body never runs and the result is rỗng; i++ could overflow only when
        // cuoi is long.MaxValue.
        for (var i = dau; i <= cuoi; i++)
        {
            nc.MotBuoc(bt.Vi); // khoảng chênh lớn là nguồn vòng chạy lâu
            // A fresh SoEvrofen each round replaces any assignment the body made to the counter.
            mtVong.DatTaiDay(bien.Ten, new SoEvrofen(i));
            rap = ChayDay(nc, bt.Phan, 2, mtVong);
        }
        return rap;
    }

    /// <summary>«(cuc-bo ((tên giá-trị)…) thân…)» — khai tuần tự trong một môi trường con rồi chạy thân.</summary>
    private static GiaTri CucBo(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 2 || bt.Phan[1] is not DanhSach khai)
        {
            throw SaiDang(bt, "(cuc-bo ((tên giá-trị)…) thân…)");
        }
        var mtCon = new MoiTruong(mt);
        foreach (var o in khai.Phan)
        {
            if (o is not DanhSach cap || cap.Phan.Count != 2 || cap.Phan[0] is not KyHieu ten)
            {
                throw new LoiKichBanException(
                    LoaiLoi.CuPhap, "mỗi mục khai của «cuc-bo» phải là (tên giá-trị).", o.Vi);
            }
            KiemTenDatDuoc(ten);
            // Evaluated in mtCon, so later entries see earlier ones; ((a 1) (b a)) gives b = 1.
            mtCon.DatTaiDay(ten.Ten, nc.DinhTri(cap.Phan[1], mtCon));
        }
        return ChayDay(nc, bt.Phan, 2, mtCon);
    }

    /// <summary>«(voi-moi (biến danh-sách) thân…)» — duyệt từng phần tử của một danh sách.</summary>
    private static GiaTri VoiMoi(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 2 || bt.Phan[1] is not DanhSach mau || mau.Phan.Count != 2)
        {
            throw SaiDang(bt, "(voi-moi (biến danh-sách) thân…)");
        }
        if (mau.Phan[0] is not KyHieu bien)
        {
            throw new LoiKichBanException(LoaiLoi.SaiKieu, "tên biến duyệt phải là một ký hiệu.", mau.Phan[0].Vi);
        }
        KiemTenDatDuoc(bien);
        var từ = nc.DinhTri(mau.Phan[1], mt);
        // The list being looped over is evaluated once, in the outer environment.
        if (từ is not DanhSach ra)
        {
            throw new LoiKichBanException(
                LoaiLoi.SaiKieu,
                $"«{"voi-moi"}» duyệt được danh sách, không duyệt được {từ.TenKieu}.",
                mau.Phan[1].Vi);
        }
        var mtVong = new MoiTruong(mt);
        GiaTri rap = GiaTri.Rong;
        foreach (var gt in ra.Phan)
        {
            nc.MotBuoc(bt.Vi); // danh sách dài cũng dẫn tới vòng lặp chạy lâu được
            mtVong.DatTaiDay(bien.Ten, gt);
            rap = ChayDay(nc, bt.Phan, 2, mtVong);
        }
        return rap;
    }

    /// <summary>
    /// «(khi điều-kiện thân…)» — điều kiện đúng thì chạy thân một lần, sai thì trả rỗng.
    /// </summary>
    private static GiaTri Khi(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        if (bt.Phan.Count < 2)
        {
            throw SaiDang(bt, "(khi điều-kiện thân…)");
        }
        return GiaTri.LaDung(nc.DinhTri(bt.Phan[1], mt))
            ? ChayDay(nc, bt.Phan, 2, mt)
            : GiaTri.Rong;
    }

    /// <summary>
    /// «(và …)» — dừng ở vế sai đầu tiên và trả <c>LuanLy.Sai</c>; mọi vế đúng thì trả giá trị vế cuối
    /// (không có vế nào thì <c>LuanLy.Dung</c>).
    /// </summary>
    private static GiaTri Va(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        // With no operands, the loop is skipped and the result is LuanLy.Dung.
        GiaTri gt = LuanLy.Dung;
        for (var i = 1; i < bt.Phan.Count; i++)
        {
            gt = nc.DinhTri(bt.Phan[i], mt);
            if (!GiaTri.LaDung(gt))
            {
                // Returns LuanLy.Sai rather than the false value itself.
                return LuanLy.Sai;
            }
        }
        return gt;
    }

    /// <summary>«(hoặc …)» — trả vế đúng đầu tiên; không vế nào đúng thì <c>LuanLy.Sai</c>.</summary>
    private static GiaTri Hoac(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
    {
        for (var i = 1; i < bt.Phan.Count; i++)
        {
            var gt = nc.DinhTri(bt.Phan[i], mt);
            if (GiaTri.LaDung(gt))
            {
                return gt;
            }
        }
        return LuanLy.Sai;
    }

    /// <summary>Chạy từ <paramref name="tu"/> đến cuối, trả giá trị vế cuối (rỗng nếu không còn).</summary>
    private static GiaTri ChayDay(INgonCanhChay nc, IReadOnlyList<GiaTri> phan, int tu, MoiTruong mt)
    {
        GiaTri rap = GiaTri.Rong;
        for (var i = tu; i < phan.Count; i++)
        {
            rap = nc.DinhTri(phan[i], mt);
        }
        return rap;
    }

    /// <summary>Đoạn đuôi của danh sách, tách ra mảng — thân chạy đi chạy lại nhiều lượt mỗi lần áp dụng.</summary>
    private static IReadOnlyList<GiaTri> LayThan(DanhSach bt, int tu)
    {
        // If tu exceeds the count the array length is negative; callers check Count >= 3 before
        // passing tu = 2, so the body may be empty but never negative.
        var rap = new GiaTri[bt.Phan.Count - tu];
        for (var i = tu; i < bt.Phan.Count; i++)
        {
            rap[i - tu] = bt.Phan[i];
        }
        return rap;
    }

    /// <summary>Đọc danh sách tham số: mỗi tham số là ký hiệu đặt được, KHÔNG cho trùng tên.</summary>
    private static IReadOnlyList<string> DocThamSo(IReadOnlyList<GiaTri> phan, int tu)
    {
        var rap = new List<string>();
        for (var i = tu; i < phan.Count; i++)
        {
            if (phan[i] is not KyHieu ky)
            {
                throw new LoiKichBanException(
                    LoaiLoi.SaiKieu, "tham số phải là ký hiệu, gặp " + phan[i].TenKieu + ".", phan[i].Vi);
            }
            KiemTenDatDuoc(ky);
            // Ordinal comparison; names are already NFC from the reader, so equal-looking names
            // match.
            if (rap.Contains(ky.Ten, StringComparer.Ordinal))
            {
                throw new LoiKichBanException(
                    LoaiLoi.SaiKieu, "tham số «" + ky.Ten + "» bị khai hai lần.", ky.Vi);
            }
            rap.Add(ky.Ten);
        }
        return rap;
    }

    /// <summary>Một tên chỉ gán/khai được khi ⓐ không phải tên dành riêng và ⓑ không phải từ khoá.</summary>
    /// <remarks>
    /// Cố tình kiểm ở đây: một kịch bản chạy thẳng từ <c>BoThongDich</c> không qua bước kiểm nào khác.
    /// </remarks>
    private static void KiemTenDatDuoc(KyHieu ten)
    {
        if (TenDanhRieng.LaDanhRieng(ten.Ten))
        {
            throw new LoiKichBanException(
                LoaiLoi.SaiKieu, "«" + ten.Ten + "» là tên dành riêng, không được đặt lại.", ten.Vi);
        }
        // Runs after the reserved-name check, so a name that is both reports the reserved-name
        // error.
        if (BoDinhTri.LaTuKhoa(ten.Ten))
        {
            throw new LoiKichBanException(
                LoaiLoi.SaiKieu, "«" + ten.Ten + "» là từ khoá — nó luôn mang nghĩa chính nó nên không gán được.", ten.Vi);
        }
    }

    private static long DoiSoEvrofen(GiaTri gt, string vaiTro, ViTri vi)
    {
        return gt is SoEvrofen so
            ? so.Gia
            : throw new LoiKichBanException(
                LoaiLoi.SaiKieu, $"{vaiTro} của vòng lặp phải là số nguyên, gặp {gt.TenKieu}.", vi);
    }

    private static void DoiDungSoPhan(DanhSach bt, int can, string mau)
    {
        if (bt.Phan.Count != can)
        {
            throw SaiDang(bt, mau);
        }
    }

    private static LoiKichBanException SaiDang(DanhSach bt, string mau) =>
        new(LoaiLoi.CuPhap, "viết sai dạng, phải là " + mau + ".", bt.Vi);
}
