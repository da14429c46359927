using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalbeLix.Core.Script;

/// <summary>Bảng hàm sẵn của máy: toán, so sánh, logic, chuỗi, danh sách, từ điển.</summary>
public static class HamDungSanChuan
{
    /// <summary>Đăng ký toàn bộ bảng hàm sẵn của máy. Nơi khác muốn thêm hàm thì viết một bộ đăng ký riêng, không sửa ở đây.</summary>
    public static void DangKyTatCa(BangHam b)
    {
        // Order matters: aliases must be installed last, after every name they refer to exists.
        DangKyLoiCu(b);
        DangKyMoRong(b);
        DatBiDanhTatCa(b);
    }

    /// <summary>Số học, so sánh, logic, danh sách, chuỗi, kiểm kiểu và «in».</summary>
    static void DangKyLoiCu(BangHam b)
    {
        b.DangKyHam("+", 0, null, static (_, ts, vi) => CongTru(ts, vi, "+"));
        b.DangKyHam("-", 1, null, static (_, ts, vi) => Tru(ts, vi));
        b.DangKyHam("*", 0, null, static (_, ts, vi) => Nhan(ts, vi));
        b.DangKyHam("/", 2, null, static (_, ts, vi) => Chia(ts, vi));
        b.DangKyHam("chia-nguyên", 2, 2, static (_, ts, vi) => ChiaEvrofen(ts, vi, false));
        b.DangKyHam("chia-lấy-dư", 2, 2, static (_, ts, vi) => ChiaEvrofen(ts, vi, true));
        b.DangKyHam("trị-tuyệt-đối", 1, 1, static (_, ts, vi) => TriTuyetDoi(ts, vi));
        b.DangKyHam("nhỏ-nhất", 1, null, static (_, ts, vi) => CucTri(ts, vi, "nhỏ-nhất", nho: true));
        b.DangKyHam("lớn-nhất", 1, null, static (_, ts, vi) => CucTri(ts, vi, "lớn-nhất", nho: false));
        b.DangKyHam("làm-tròn", 1, 2, static (_, ts, vi) => LamTron(ts, vi));

        b.DangKyHam("bằng", 2, null, static (_, ts, vi) => XichBang(ts, dao: false));
        b.DangKyHam("khác", 2, null, static (_, ts, vi) => XichBang(ts, dao: true));
        b.DangKyHam("<", 2, null, static (_, ts, vi) => XichSo(ts, vi, "<", static (a, x) => a < x));
        b.DangKyHam(">", 2, null, static (_, ts, vi) => XichSo(ts, vi, ">", static (a, x) => a > x));
        b.DangKyHam("<=", 2, null, static (_, ts, vi) => XichSo(ts, vi, "<=", static (a, x) => a <= x));
        b.DangKyHam(">=", 2, null, static (_, ts, vi) => XichSo(ts, vi, ">=", static (a, x) => a >= x));
        b.DangKyHam("không", 1, 1, static (_, ts, _) => LuanLy.Cua(!GiaTri.LaDung(ts[0])));

        b.DangKyHam("danh-sách", 0, null, static (_, ts, vi) => new DanhSach(ts.ToArray(), vi));
        b.DangKyHam("đầu", 1, 1, static (_, ts, vi) => LayDau(ts, vi));
        b.DangKyHam("đuôi", 1, 1, static (_, ts, vi) => LayDuoi(ts, vi));
        b.DangKyHam("nối-đầu", 2, 2, static (_, ts, vi) => NoiDau(ts, vi));
        b.DangKyHam("độ-dài", 1, 1, static (_, ts, vi) => new SoEvrofen(DoiDanhSach(ts[0], "độ-dài", 1, vi).Phan.Count, vi));
        b.DangKyHam("phần-tử", 2, 2, static (_, ts, vi) => PhanTu(ts, vi));
        b.DangKyHam("nối", 0, null, Noi);
        b.DangKyHam("đảo", 1, 1, Dao);
        b.DangKyHam("rỗng?", 1, 1, static (_, ts, vi) => RongKhong(ts, vi));
        b.DangKyHam("thuộc?", 2, 2, ThuocKhong);
        b.DangKyHam("ánh-xạ", 2, 2, AnhXa);
        b.DangKyHam("lọc", 2, 2, Loc);

        b.DangKyHam("chuỗi-nối", 0, null, static (nc, ts, vi) => ChuoiNoi(nc, ts, vi));
        b.DangKyHam("chuỗi-dài", 1, 1, static (_, ts, vi) => new SoEvrofen(MocKyTu(DoiChuoi(ts[0], "chuỗi-dài", 1, vi)).Length, vi));
        b.DangKyHam("chuỗi-cắt", 3, 3, static (_, ts, vi) => ChuoiCat(ts, vi));
        b.DangKyHam("chuỗi-tìm", 2, 2, static (_, ts, vi) => ChuoiTim(ts, vi));
        b.DangKyHam("chuỗi-hoa", 1, 1, static (_, ts, vi) => new Chuoi(DoiChuoi(ts[0], "chuỗi-hoa", 1, vi).ToUpperInvariant(), vi));
        b.DangKyHam("chuỗi-thường", 1, 1, static (_, ts, vi) => new Chuoi(DoiChuoi(ts[0], "chuỗi-thường", 1, vi).ToLowerInvariant(), vi));
        b.DangKyHam("chuỗi-tách", 2, 2, ChuoiTach);
        b.DangKyHam("chuỗi-thay", 3, 3, static (_, ts, vi) => ChuoiThay(ts, vi));
        b.DangKyHam("số-thành-chuỗi", 1, 1, static (_, ts, vi) => SoThanhChuoi(ts, vi));
        b.DangKyHam("chuỗi-thành-số", 1, 1, static (_, ts, vi) => ChuoiThanhSo(ts, vi));
        b.DangKyHam("chuỗi-của", 1, 1, static (_, ts, vi) => new Chuoi(GiaTri.ChuoiVietRa(ts[0]), vi));

        b.DangKyHam("là-số?", 1, 1, static (_, ts, _) => LuanLy.Cua(GiaTri.LaSo(ts[0])));
        b.DangKyHam("là-chuỗi?", 1, 1, static (_, ts, _) => LuanLy.Cua(ts[0] is Chuoi));
        b.DangKyHam("là-danh-sách?", 1, 1, static (_, ts, _) => LuanLy.Cua(ts[0] is DanhSach));
        b.DangKyHam("là-ký-hiệu?", 1, 1, static (_, ts, _) => LuanLy.Cua(ts[0] is KyHieu));
        b.DangKyHam("là-hàm?", 1, 1, static (_, ts, _) => LuanLy.Cua(ts[0] is HamNguoiDung or HamDungSanGiaTri));
        b.DangKyHam("là-đúng-sai?", 1, 1, static (_, ts, _) => LuanLy.Cua(ts[0] is LuanLy));
        b.DangKyHam("in", 0, null, InRa);
    }

    // ===================================================================================================
    //  Toán, so sánh, logic
    // ===================================================================================================

    /// <summary>«+» cộng nguyên khi mọi tham số là số nguyên; có số thực thì kết quả là số thực, kể cả khi giá trị
    /// tròn. Tràn số nguyên, tràn thực (∞) hay kết quả vô định đều là lỗi, không cho chạy tiếp.</summary>
    static GiaTri CongTru(IReadOnlyList<GiaTri> ts, ViTri vi, string ten)
    {
        KiemToanSo(ts, ten, vi);
        if (ToanEvrofen(ts))
        {
            long tong = 0;
            // Checked addition means any intermediate overflow is an error even if later terms
            // would bring the total back into range.
            foreach (var t in ts) tong = CongEvrofen(tong, ((SoEvrofen)t).Gia, vi);
            return new SoEvrofen(tong, vi);
        }
        // Once any argument is real, the whole sum is done in doubles, so large integers can lose
        // precision here.
        double s = 0;
        foreach (var t in ts) s += GiaTri.SoThucCua(t);
        // Infinity or NaN from the double arithmetic is turned into an error rather than returned.
        return SoThucAnToan(s, vi);
    }

    /// <summary>«-» một tham số là đổi dấu; nhiều tham số thì lấy tham số đầu trừ lần lượt các tham số sau.</summary>
    static GiaTri Tru(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        KiemToanSo(ts, "-", vi);
        if (ts.Count == 1)
        {
            // Negating a single integer goes through checked 0 - x, so negating long.MinValue is
            // an overflow error.
            return ts[0] is SoEvrofen xn
                ? new SoEvrofen(TruEvrofen(0, xn.Gia, vi), vi)
                : SoThucAnToan(-GiaTri.SoThucCua(ts[0]), vi);
        }
        if (ToanEvrofen(ts))
        {
            long tong = ((SoEvrofen)ts[0]).Gia;
            for (var i = 1; i < ts.Count; i++) tong = TruEvrofen(tong, ((SoEvrofen)ts[i]).Gia, vi);
            return new SoEvrofen(tong, vi);
        }
        var s = GiaTri.SoThucCua(ts[0]);
        for (var i = 1; i < ts.Count; i++) s -= GiaTri.SoThucCua(ts[i]);
        return SoThucAnToan(s, vi);
    }

    /// <summary>«*» theo «+».</summary>
    static GiaTri Nhan(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        KiemToanSo(ts, "*", vi);
        if (ToanEvrofen(ts))
        {
            long tich = 1;
            foreach (var t in ts) tich = NhanEvrofen(tich, ((SoEvrofen)t).Gia, vi);
            return new SoEvrofen(tich, vi);
        }
        double s = 1;
        foreach (var t in ts) s *= GiaTri.SoThucCua(t);
        return SoThucAnToan(s, vi);
    }

    /// <summary>«/» luôn ra số thực (kể cả hai nguyên: «(/ 7 2)» ra 3.5 chứ không cắt phần thập phân). Chia cho «0»
    /// (cả «0.0» lẫn «-0.0») là lỗi có vị trí; thương tràn ra vô cực cũng thế.</summary>
    static GiaTri Chia(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        KiemToanSo(ts, "/", vi);
        // A single argument returns that value as a real number, not its reciprocal.
        var tong = GiaTri.SoThucCua(ts[0]);
        for (var i = 1; i < ts.Count; i++)
        {
            var x = GiaTri.SoThucCua(ts[i]);
            // The comparison with 0 catches both 0.0 and -0.0. The error points at the offending
            // divisor when its position is known.
            if (x == 0)
                throw new LoiKichBanException(LoaiLoi.ChiaCho0, "chia cho 0 — hãy kiểm lại số chia.",
                    ts[i].Vi.CoBiet ? ts[i].Vi : vi);
            tong /= x;
        }
        return SoThucAnToan(tong, vi);
    }

    /// <summary>«chia-nguyên»/«chia-lấy-dư»: hai số nguyên (số thực là lỗi kiểu — phải tự «làm-tròn» nếu muốn).
    /// Thương làm tròn về 0; phần dư mang dấu của số bị chia.</summary>
    static GiaTri ChiaEvrofen(IReadOnlyList<GiaTri> ts, ViTri vi, bool layDu)
    {
        var ten = layDu ? "chia-lấy-dư" : "chia-nguyên";
        var a = DoiSoEvrofen(ts[0], ten, 1, vi);
        var n = DoiSoEvrofen(ts[1], ten, 2, vi);
        if (n == 0)
            throw new LoiKichBanException(LoaiLoi.ChiaCho0, "chia cho 0 — hãy kiểm lại số chia.",
                ts[1].Vi.CoBiet ? ts[1].Vi : vi);
        // long.MinValue / -1 would overflow, and the % operator for it can throw at runtime too,
        // so both operations are refused before dividing.
        if (a == long.MinValue && n == -1)       // phép chia duy nhất cho kết quả không biểu diễn được
            throw new LoiKichBanException(LoaiLoi.TranSo, "kết quả vượt khoảng số nguyên.", vi);
        // C# truncates toward zero and the remainder takes the dividend's sign, e.g. -7 / 2 = -3
        // and -7 % 2 = -1.
        return new SoEvrofen(layDu ? a % n : a / n, vi);
    }

    /// <summary>«trị-tuyệt-đối» giữ kiểu; số nguyên nhỏ nhất không có trị tuyệt đối biểu diễn được nên là lỗi.</summary>
    static GiaTri TriTuyetDoi(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        KiemToanSo(ts, "trị-tuyệt-đối", vi);
        if (ts[0] is SoEvrofen n)
        {
            // |long.MinValue| cannot be represented, so Math.Abs would throw. This case is
            // reported as a script error instead.
            if (n.Gia == long.MinValue)
                throw new LoiKichBanException(LoaiLoi.TranSo, "kết quả vượt khoảng số nguyên.", vi);
            return new SoEvrofen(Math.Abs(n.Gia), vi);
        }
        return SoThucAnToan(Math.Abs(GiaTri.SoThucCua(ts[0])), vi);
    }

    /// <summary>«nhỏ-nhất»/«lớn-nhất»: giữ nguyên kiểu (số nguyên thì vẫn ra nguyên); bằng nhau thì là số đầu.</summary>
    static GiaTri CucTri(IReadOnlyList<GiaTri> ts, ViTri vi, string ten, bool nho)
    {
        KiemToanSo(ts, ten, vi);
        var tot = ts[0];
        for (var i = 1; i < ts.Count; i++)
        {
            // Values are compared as doubles, so integers that differ only beyond double precision
            // can compare as equal.
            var dangXet = GiaTri.SoThucCua(ts[i]);
            var dangCo = GiaTri.SoThucCua(tot);
            // Strict comparison means that on a tie the earlier argument wins. Its own type is
            // kept, so min of 1 and 1.0 returns 1.
            if (nho ? dangXet < dangCo : dangXet > dangCo) tot = ts[i];
        }
        return tot;
    }

    /// <summary>«làm-tròn»: một tham số ra số nguyên; hai tham số giữ lại n chữ số thập phân (0..15) và ra số
    /// thực. Nguyên một tham số thì trả nguyên. Làm tròn nửa ra xa 0.</summary>
    static GiaTri LamTron(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        KiemToanSo(ts, "làm-tròn", vi);
        if (ts.Count == 2)
        {
            var n = (int)DoiSoEvrofen(ts[1], "làm-tròn", 2, vi);
            if (n < 0 || n > 15)
                throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                    $"«làm-tròn» nhận 0..15 chữ số thập phân, nhận được {n}.", vi);
            // Rounding with a digit count always returns a real number, even when the input is an
            // integer.
            return new SoThuc(Math.Round(GiaTri.SoThucCua(ts[0]), n, MidpointRounding.AwayFromZero), vi);
        }
        // An integer with no digit count is returned unchanged, with no round trip through double.
        if (ts[0] is SoEvrofen evrofen) return evrofen;
        var r = Math.Round(GiaTri.SoThucCua(ts[0]), MidpointRounding.AwayFromZero);
        // A rounded double outside the long range would produce an undefined value when cast, so
        // it is rejected first.
        if (r is < long.MinValue or > long.MaxValue)    // ngoài khoảng số nguyên 64 bit, ép xuống là hỏng ngầm
            throw new LoiKichBanException(LoaiLoi.TranSo, "kết quả vượt khoảng số nguyên.", vi);
        return new SoEvrofen((long)r, vi);
    }

    /// <summary>Cộng/trừ/nhân hai số nguyên: tràn là lỗi, không phình thành số thực cho qua.</summary>
    static long CongEvrofen(long a, long b, ViTri vi) => ThuEvrofen(() => checked(a + b), vi);
    /// <summary>Xem «CongEvrofen».</summary>
    static long TruEvrofen(long a, long b, ViTri vi) => ThuEvrofen(() => checked(a - b), vi);
    /// <summary>Xem «CongEvrofen».</summary>
    static long NhanEvrofen(long a, long b, ViTri vi) => ThuEvrofen(() => checked(a * b), vi);

    /// <summary>Phép tính số nguyên tràn số thì phát lỗi có vị trí; không kẹp tròn rồi chạy tiếp.</summary>
    static long ThuEvrofen(Func<long> phep, ViTri vi)
    {
        // The delegate lets one handler wrap the checked add, subtract and multiply, reporting
        // overflow at the caller's position.
        try { return phep(); }
        catch (OverflowException)
        {
            throw new LoiKichBanException(LoaiLoi.TranSo, "kết quả vượt khoảng số nguyên biểu diễn được.", vi);
        }
    }

    /// <summary>Bọc kết quả số THỰC: tràn thành «∞» và phép vô định («∞−∞», «0·∞») thì ở đây đổi thành
    /// <see cref="LoaiLoi.TranSo"/> có vị trí, không cho NaN trôi tiếp.</summary>
    static GiaTri SoThucAnToan(double d, ViTri vi) => double.IsFinite(d)
        ? new SoThuc(d, vi)
        : throw new LoiKichBanException(LoaiLoi.TranSo,
            "kết quả không còn là một số hữu hạn (tràn số hoặc phép tính không xác định).", vi);

    /// <summary>«bằng» xét theo cặp liền nhau (a=b=c nghĩa a=b và b=c); «khác» là phủ định của «bằng».
    /// Bằng nhau là bằng về GIÁ TRỊ theo <c>GiaTri.LaBang</c>.</summary>
    static GiaTri XichBang(IReadOnlyList<GiaTri> ts, bool dao)
    {
        // With two or more arguments, comparison stops at the first unequal adjacent pair. "khác"
        // on 1 1 2 is true because 1 and 2 differ.
        for (var i = 1; i < ts.Count; i++)
            if (!GiaTri.LaBang(ts[i - 1], ts[i])) return LuanLy.Cua(dao);
        return LuanLy.Cua(!dao);
    }

    /// <summary>«&lt; &gt; &lt;= &gt;=»: toàn chuỗi thì so theo thứ tự mã (ordinal), còn lại thì phải là
    /// số và so giá trị số (số thực và số nguyên trộn nhau được).</summary>
    static GiaTri XichSo(IReadOnlyList<GiaTri> ts, ViTri vi, string ten, Func<double, double, bool> phep)
    {
        // Only when every argument is a string does string ordering apply. A string mixed with a
        // number falls through to the number check and fails there.
        if (ToanChuoi(ts))
        {
            for (var i = 1; i < ts.Count; i++)
            {
                // The ordinal result is reduced to -1, 0 or 1 and compared with 0 using the same
                // operator, so string chains reuse the numeric predicate.
                var so = Math.Sign(string.CompareOrdinal(((Chuoi)ts[i - 1]).Gia, ((Chuoi)ts[i]).Gia));
                if (!phep(so, 0)) return LuanLy.Sai;
            }
            return LuanLy.Dung;
        }
        KiemToanSo(ts, ten, vi);
        for (var i = 1; i < ts.Count; i++)
            if (!phep(GiaTri.SoThucCua(ts[i - 1]), GiaTri.SoThucCua(ts[i]))) return LuanLy.Sai;
        return LuanLy.Dung;
    }

    /// <summary>Mọi tham số có phải chuỗi không — nhánh riêng của so sánh.</summary>
    static bool ToanChuoi(IReadOnlyList<GiaTri> ts)
    {
        foreach (var t in ts) if (t is not Chuoi) return false;
        return true;
    }

    // ===================================================================================================
    //  Danh sách
    // ===================================================================================================

    /// <summary>«đầu» của danh sách rỗng là lỗi có vị trí, không trả một giá trị thay thế rồi chạy tiếp.</summary>
    static GiaTri LayDau(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "đầu", 1, vi);
        if (ds.Phan.Count == 0)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                "danh sách rỗng nên không có phần tử đầu — hãy kiểm bằng (rỗng? …) trước.", vi);
        return ds.Phan[0];
    }

    /// <summary>«đuôi» lấy phần còn lại; danh sách trả về là bản mới, các phần tử dùng chung.</summary>
    static GiaTri LayDuoi(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "đuôi", 1, vi);
        if (ds.Phan.Count == 0)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                "danh sách rỗng nên không có phần đuôi — hãy kiểm bằng (rỗng? …) trước.", vi);
        var ra = new GiaTri[ds.Phan.Count - 1];
        // The elements are shared, not copied. Only the list shell is new.
        for (var i = 1; i < ds.Phan.Count; i++) ra[i - 1] = ds.Phan[i];
        return new DanhSach(ra, vi);
    }

    static GiaTri NoiDau(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[1], "nối-đầu", 2, vi);
        var ra = new GiaTri[ds.Phan.Count + 1];
        // The new element goes first, and the existing list is left unchanged.
        ra[0] = ts[0];
        for (var i = 0; i < ds.Phan.Count; i++) ra[i + 1] = ds.Phan[i];
        return new DanhSach(ra, vi);
    }

    /// <summary>«phần-tử ds n» đếm từ 1; từ 0 hay ngoài khoảng là lỗi có vị trí, thông điệp chỉ rõ
    /// khoảng hợp lệ.</summary>
    static GiaTri PhanTu(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "phần-tử", 1, vi);
        var n = DoiSoEvrofen(ts[1], "phần-tử", 2, vi);
        if (n < 1 || n > ds.Phan.Count)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                $"xin phần tử thứ {n} nhưng danh sách chỉ có {ds.Phan.Count} phần tử " +
                $"(phần tử đầu tiên là thứ 1).", vi);
        // n has already been checked to lie in 1..Count, so the int cast cannot truncate.
        return ds.Phan[(int)n - 1];
    }

    /// <summary>«nối» mọi danh sách theo thứ tự (không tham số: danh sách rỗng). Chỉ chấp nhận danh sách — chuỗi
    /// không được âm thầm coi là danh sách các ký tự.</summary>
    static GiaTri Noi(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ra = new List<GiaTri>();
        for (var i = 0; i < ts.Count; i++)
            foreach (var t in DoiDanhSach(ts[i], "nối", i + 1, vi).Phan)
            {
                // Charging per copied element lets the step limit stop a script that builds very
                // large lists.
                nc.MotBuoc(vi);                     // mỗi phần tử chép tính một bước
                ra.Add(t);
            }
        return new DanhSach(ra, vi);
    }

    /// <summary>«đảo» danh sách: chép ngược, danh sách cũ giữ nguyên.</summary>
    static GiaTri Dao(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "đảo", 1, vi);
        var ra = new GiaTri[ds.Phan.Count];
        for (var i = 0; i < ds.Phan.Count; i++)
        {
            nc.MotBuoc(vi);
            ra[ds.Phan.Count - 1 - i] = ds.Phan[i];
        }
        return new DanhSach(ra, vi);
    }

    /// <summary>«rỗng?» hỏi được danh sách hoặc chuỗi; kiểu khác là lỗi kiểu.</summary>
    static GiaTri RongKhong(IReadOnlyList<GiaTri> ts, ViTri vi) => ts[0] switch
    {
        DanhSach ds => LuanLy.Cua(ds.Phan.Count == 0),
        Chuoi c => LuanLy.Cua(c.Gia.Length == 0),
        var khac => throw new LoiKichBanException(LoaiLoi.SaiKieu,
            "«rỗng?» hỏi được danh sách hoặc chuỗi, không hỏi được " + khac.TenKieu + ".", vi),
    };

    /// <summary>«thuộc?» so như «bằng»; danh sách rỗng thì không gì thuộc.</summary>
    static GiaTri ThuocKhong(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        foreach (var t in DoiDanhSach(ts[1], "thuộc?", 2, vi).Phan)
        {
            nc.MotBuoc(vi);
            if (GiaTri.LaBang(ts[0], t)) return LuanLy.Dung;
        }
        return LuanLy.Sai;
    }

    /// <summary>«ánh-xạ»: gọi hàm với MỘT tham số là từng phần tử, gom kết quả thành danh sách mới.</summary>
    static GiaTri AnhXa(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "ánh-xạ", 1, vi);
        var ra = new GiaTri[ds.Phan.Count];
        for (var i = 0; i < ds.Phan.Count; i++)
            ra[i] = nc.GoiHam(ts[1], new[] { ds.Phan[i] }, vi);
        return new DanhSach(ra, vi);
    }

    /// <summary>«lọc»: giữ các phần tử mà vị từ trả giá trị đúng.</summary>
    static GiaTri Loc(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "lọc", 1, vi);
        var ra = new List<GiaTri>();
        foreach (var t in ds.Phan)
            if (GiaTri.LaDung(nc.GoiHam(ts[1], new[] { t }, vi))) ra.Add(t);
        return new DanhSach(ra, vi);
    }

    // ===================================================================================================
    //  Chuỗi — vị trí và độ dài đếm theo KÝ TỰ HIỆN THỊ, không theo đơn vị UTF-16 (dấu ghép đi liền
    //  với ký tự gốc, cắt ra không bao giờ rời).
    // ===================================================================================================

    static GiaTri ChuoiNoi(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var sb = new StringBuilder();
        // Each piece uses display form, so strings are inserted without quotes.
        foreach (var t in ts) { nc.MotBuoc(vi); sb.Append(GiaTri.ChuoiHienThi(t)); }
        return new Chuoi(sb.ToString(), vi);
    }

    /// <summary>«chuỗi-cắt ch đầu dài»: đếm từ 1; chuỗi ngắn hơn thì lấy đến hết. Vị trí bắt đầu 0 hay quá
    /// đuôi, hoặc độ dài âm, là lỗi có vị trí.</summary>
    static GiaTri ChuoiCat(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var s = DoiChuoi(ts[0], "chuỗi-cắt", 1, vi);
        var bat = DoiSoEvrofen(ts[1], "chuỗi-cắt", 2, vi);
        var dai = DoiSoEvrofen(ts[2], "chuỗi-cắt", 3, vi);
        var moc = MocKyTu(s);
        if (dai < 0) throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
            "số ký tự cần cắt không được âm.", vi);
        // The valid start positions are 1 through length + 1. The extra position allows an empty
        // cut at the very end.
        if (bat < 1 || bat > moc.Length + 1)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                $"xin cắt từ ký tự thứ {bat} nhưng chuỗi chỉ dài {moc.Length} ký tự.", vi);

        var i = (int)bat - 1;
        // The remaining length is computed as an int before the requested length is compared with
        // it. A huge long length then just means "to the end" and never overflows i + dai.
        var haBien = moc.Length - i;                // ký tự từ lúc cắt đến hết (kẹp vào đây để khỏi tràn số)
        var den = dai >= haBien ? moc.Length : i + (int)dai;
        // A start position equal to length + 1, or a zero length, yields the empty string rather
        // than an error.
        if (i >= moc.Length || i >= den) return new Chuoi(string.Empty, vi);
        var soBat = moc[i];
        // Character boundaries map back to UTF-16 offsets. When the cut runs to the end, the end
        // offset is the string length itself, because there is no next boundary. For "ab" with a
        // combining mark on a, the boundaries are [0,2]. Cutting from 1 for length 1 gives offsets
        // 0..2.
        var soKet = den < moc.Length ? moc[den] : s.Length;
        return new Chuoi(s[soBat..soKet], vi);
    }

    /// <summary>«chuỗi-tìm ch con»: vị trí ký tự đếm từ 1, không thấy thì «0»; chuỗi con rỗng thì «1».</summary>
    static GiaTri ChuoiTim(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var s = DoiChuoi(ts[0], "chuỗi-tìm", 1, vi);
        var con = DoiChuoi(ts[1], "chuỗi-tìm", 2, vi);
        // An empty substring is found at position 1 even in an empty string, before any boundary
        // work is done.
        if (con.Length == 0) return new SoEvrofen(1, vi);
        var moc = MocKyTu(s);
        var tu = 0;
        while (true)
        {
            var so = s.IndexOf(con, tu, StringComparison.Ordinal);
            if (so < 0) return new SoEvrofen(0, vi);
            // A match must start on a visible-character boundary. A hit that starts inside a base
            // letter plus combining mark is skipped, and the search resumes one UTF-16 unit later.
            var chiSo = Array.IndexOf(moc, so);     // chỗ trùng bắt đầu giữa một ký tự hiển thị thì không tính
            if (chiSo >= 0) return new SoEvrofen(chiSo + 1, vi);
            tu = so + 1;
            // Stops once no full copy of the substring can fit past the resume point. This also
            // keeps the next IndexOf start within the string.
            if (tu > s.Length - con.Length) return new SoEvrofen(0, vi);
        }
    }

    /// <summary>«chuỗi-tách ch dấu-tách»: tách theo đúng dấu tách, giữ cả mảnh rỗng («a,,b» ra ba mảnh).
    /// Dấu tách phải là chuỗi không rỗng.</summary>
    static GiaTri ChuoiTach(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var s = DoiChuoi(ts[0], "chuỗi-tách", 1, vi);
        var mau = DoiChuoi(ts[1], "chuỗi-tách", 2, vi);
        // An empty separator is rejected, so Split is never called with an empty pattern.
        if (mau.Length == 0)
            throw new LoiKichBanException(LoaiLoi.SaiKieu,
                "dấu tách không được là chuỗi rỗng.", vi);
        // StringSplitOptions.None keeps empty pieces. "a,,b" split on "," gives "a", "" and "b".
        var manh = s.Split(mau, StringSplitOptions.None);
        var ra = new GiaTri[manh.Length];
        for (var i = 0; i < manh.Length; i++)
        {
            nc.MotBuoc(vi);
            ra[i] = new Chuoi(manh[i], vi);
        }
        return new DanhSach(ra, vi);
    }

    /// <summary>«chuỗi-thay ch cũ mới»: thay mọi chỗ (so theo mã). Thay bằng rỗng = xoá. Cũ rỗng là lỗi.</summary>
    static GiaTri ChuoiThay(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var s = DoiChuoi(ts[0], "chuỗi-thay", 1, vi);
        var cu = DoiChuoi(ts[1], "chuỗi-thay", 2, vi);
        var moi = DoiChuoi(ts[2], "chuỗi-thay", 3, vi);
        // An empty search string is rejected before Replace, which would otherwise fail.
        if (cu.Length == 0)
            throw new LoiKichBanException(LoaiLoi.SaiKieu,
                "chuỗi cần thay không được rỗng.", vi);
        return new Chuoi(s.Replace(cu, moi, StringComparison.Ordinal), vi);
    }

    /// <summary>«số-thành-chuỗi»: số nguyên in theo văn hoá bất biến, số thực theo cách ghi của chính số đó;
    /// «sai» và danh sách rỗng có cách viết riêng; mọi giá trị khác là lỗi kiểu.</summary>
    static GiaTri SoThanhChuoi(IReadOnlyList<GiaTri> ts, ViTri vi) => ts[0] switch
    {
        SoEvrofen n => new Chuoi(n.Gia.ToString(CultureInfo.InvariantCulture), vi),
        SoThuc s => new Chuoi(GiaTri.ChuoiSoThuc(s.Gia), vi),
        LuanLy u when !u.Gia => new Chuoi("sai", vi),
        DanhSach ds when ds.Phan.Count == 0 => new Chuoi(string.Empty, vi),
        var khac => throw new LoiKichBanException(LoaiLoi.SaiKieu,
            "«số-thành-chuỗi» cần một số, nhận được " + khac.TenKieu + ".", vi),
    };

    /// <summary>«chuỗi-thành-số»: bỏ khoảng trắng hai đầu; đọc số nguyên (có dấu) nếu được, không thì số thực
    /// hữu hạn; không đọc được là lỗi kiểu, không đoán thành 0.</summary>
    static GiaTri ChuoiThanhSo(IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var s = DoiChuoi(ts[0], "chuỗi-thành-số", 1, vi).Trim();
        // Integers are tried first, so "5" becomes an integer and "5.0" becomes a real. Only a
        // leading sign is allowed, with no thousands separators.
        if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            return new SoEvrofen(n, vi);
        // Values that parse to infinity, such as very large exponents, are rejected like
        // unreadable text.
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d))
            return new SoThuc(d, vi);
        throw new LoiKichBanException(LoaiLoi.SaiKieu,
            "«" + s + "» không đọc được thành số (số thực dùng dấu chấm, ví dụ 1.5).", vi);
    }

    /// <summary>Mốc ký tự theo hiển thị: vị trí UTF-16 bắt đầu mỗi ký tự — dùng cho kiểm tra biên và tìm kiếm chỉ số.</summary>
    static int[] MocKyTu(string s) => s.Length == 0
        ? Array.Empty<int>()
        : StringInfo.ParseCombiningCharacters(s);

    // ===================================================================================================
    //  In ra qua ngữ cảnh chạy (cửa sổ Kịch bản).
    // ===================================================================================================

    static GiaTri InRa(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < ts.Count; i++)
        {
            // Arguments are separated by single spaces with no trailing newline added here.
            if (i > 0) sb.Append(' ');
            sb.Append(GiaTri.ChuoiHienThi(ts[i]));
        }
        nc.GhiRa(sb.ToString());
        // «in» is used for its output, and its value is the empty value.
        return GiaTri.Rong;     // «in» trả giá trị rỗng
    }

    // ===================================================================================================
    //  Kiểm đầu vào CÓ VỊ TRÍ — sai thì là lỗi của chính câu đó, chỉ đúng vị trí ấy.
    // ===================================================================================================

    static bool ToanEvrofen(IReadOnlyList<GiaTri> ts)
    {
        foreach (var t in ts) if (t is not SoEvrofen) return false;
        return true;
    }

    static void KiemToanSo(IReadOnlyList<GiaTri> ts, string ten, ViTri vi)
    {
        for (var i = 0; i < ts.Count; i++)
            if (!GiaTri.LaSo(ts[i]))
                throw new LoiKichBanException(LoaiLoi.SaiKieu,
                    $"«{ten}» cần số ở tham số thứ {i + 1}, nhận được {ts[i].TenKieu} " +
                    $"«{GiaTri.ChuoiVietRa(ts[i])}».", ts[i].Vi.CoBiet ? ts[i].Vi : vi);
    }

    static DanhSach DoiDanhSach(GiaTri gt, string ten, int thu, ViTri vi)
        => gt is DanhSach ds ? ds
            : throw new LoiKichBanException(LoaiLoi.SaiKieu,
                $"«{ten}» cần danh sách ở tham số thứ {thu}, nhận được {gt.TenKieu}.",
                gt.Vi.CoBiet ? gt.Vi : vi);

    static string DoiChuoi(GiaTri gt, string ten, int thu, ViTri vi)
        => gt is Chuoi c ? c.Gia
            : throw new LoiKichBanException(LoaiLoi.SaiKieu,
                $"«{ten}» cần chuỗi ở tham số thứ {thu}, nhận được {gt.TenKieu}.",
                gt.Vi.CoBiet ? gt.Vi : vi);

    static long DoiSoEvrofen(GiaTri gt, string ten, int thu, ViTri vi)
        => gt is SoEvrofen n ? n.Gia
            : throw new LoiKichBanException(LoaiLoi.SaiKieu,
                $"«{ten}» cần số nguyên ở tham số thứ {thu}, nhận được {gt.TenKieu}.",
                gt.Vi.CoBiet ? gt.Vi : vi);

    // ===================================================================================================
    //  MỞ RỘNG: định dạng · chuỗi · từ điển · nhóm-theo · sắp-xếp
    // ===================================================================================================

    /// <summary>Bộ đăng ký MỞ RỘNG: chuỗi, từ điển, danh sách nâng cao.</summary>
    static void DangKyMoRong(BangHam b)
    {
        b.DangKyHam("dinh-dang", 1, null, DinhDang);
        b.DangKyHam("noi-chuoi", 2, 2, NoiChuoi);
        b.DangKyHam("co-chuoi", 2, 2, static (_, ts, vi) =>
            LuanLy.Cua(DoiChuoi(ts[0], "co-chuoi", 1, vi).Contains(DoiChuoi(ts[1], "co-chuoi", 2, vi),
                StringComparison.Ordinal)));
        b.DangKyHam("cat-trang", 1, 1, static (_, ts, vi) => new Chuoi(DoiChuoi(ts[0], "cat-trang", 1, vi).Trim(), vi));
        b.DangKyHam("khop", 2, 2, Khop);

        b.DangKyHam("tu-dien", 0, null, TaoTuDien);
        b.DangKyHam("tra", 2, 3, Tra);
        b.DangKyHam("dat-tra", 3, 3, DatTra);
        b.DangKyHam("khoa", 1, 1, static (_, ts, vi) => new DanhSach(DoiTuDien(ts[0], "khoa", 1, vi).DanhSachKhoa(), vi));

        b.DangKyHam("nhom-theo", 2, 2, NhomTheo);
        b.DangKyHam("nth", 2, 2, PhanTuTu0);
        b.DangKyHam("them", 2, null, Them);
        b.DangKyHam("chen", 3, 3, Chen);
        b.DangKyHam("cuoi", 1, 1, LayCuoi);
        b.DangKyHam("day", 2, 2, Day);
        b.DangKyHam("duy-nhat", 1, 1, DuyNhat);
        b.DangKyHam("sap-xep", 2, 2, SapXep);
        b.DangKyHam("gop", 3, 3, Gop);
        b.DangKyHam("dung", 0, 1, DungCoBao);
    }

    /// <summary>Đặt các bí danh không dấu và toán tử quen tay; bí danh trỏ tới tên chưa đăng ký là lỗi lập trình,
    /// báo ngay.</summary>
    static void DatBiDanhTatCa(BangHam b)
    {
        (string Danh, string That)[] boBiDanh =
        {
            ("bao", "in"), ("dem", "độ-dài"), ("=", "bằng"), ("/=", "khác"),
            ("noi-ds", "nối"), ("co-trong", "thuộc?"),
            ("so->chu", "số-thành-chuỗi"), ("thay-chuoi", "chuỗi-thay"), ("dao-nguoc", "đảo"),
        };
        // Aliases are set after both registration passes, so they can point at names from either
        // pass.
        foreach (var (danh, that) in boBiDanh)
            if (!b.DatBiDanh(danh, that))
                throw new InvalidOperationException(
                    "bảng bí danh trỏ tới hàm «" + that + "» nhưng bảng hàm chưa có tên ấy.");
    }

    /// <summary>«dinh-dang khuôn g0 g1 …»: mỗi ô «{thứ-tự}» hoặc «{thứ-tự:đặc-tả}» thay bằng tham số đi kèm
    /// (đếm từ 0); đặc tả là chuỗi định dạng số («00», «0.00»…), không có đặc tả thì in theo cách hiển thị.
    /// «{{» và «}}» in ra một dấu ngoặc; dấu ngoặc lẻ là lỗi cú pháp.</summary>
    static GiaTri DinhDang(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var khuon = DoiChuoi(ts[0], "dinh-dang", 1, vi);
        var sb = new StringBuilder(khuon.Length + 16);
        for (var i = 0; i < khuon.Length; i++)
        {
            var c = khuon[i];
            if (c == '}')
            {
                if (i + 1 < khuon.Length && khuon[i + 1] == '}') { sb.Append('}'); i++; }
                else throw new LoiKichBanException(LoaiLoi.CuPhap,
                    "khuôn có dấu «}» lẻ — muốn in dấu ấy thì viết «}}».", vi);
            }
            else if (c != '{') { sb.Append(c); }
            else if (i + 1 < khuon.Length && khuon[i + 1] == '{') { sb.Append('{'); i++; }
            else
            {
                // The placeholder ends at the next '}', so a "}}" inside a placeholder cannot be
                // escaped there.
                var dong = khuon.IndexOf('}', i + 1);
                if (dong < 0) throw new LoiKichBanException(LoaiLoi.CuPhap,
                    "khuôn có ô «{» chưa đóng bằng «}».", vi);
                var noiDung = khuon.Substring(i + 1, dong - i - 1);
                i = dong;
                // Only the first colon splits index from spec, so the spec itself may contain
                // colons.
                var hai = noiDung.IndexOf(':');
                var thoBien = hai < 0 ? noiDung : noiDung[..hai];
                string? thoKhuon = hai < 0 ? null : noiDung[(hai + 1)..];
                // NumberStyles.None rejects signs and spaces, so only bare digits are accepted as
                // an index.
                if (!int.TryParse(thoBien, NumberStyles.None, CultureInfo.InvariantCulture, out var bien))
                    throw new LoiKichBanException(LoaiLoi.CuPhap,
                        "ô «{" + noiDung + "}» phải bắt đầu bằng số thứ tự tham số, đếm từ 0.", vi);
                // ts[0] is the template, so placeholder {k} reads ts[k + 1]. With two extra
                // arguments, valid indices are 0 and 1.
                if (bien + 1 >= ts.Count)
                    throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                        $"khuôn xin tham số thứ {bien} nhưng chỉ có {ts.Count - 1} tham số " +
                        "đi kèm (số thứ tự đếm từ 0).", vi);
                sb.Append(ChuTheoKhuon(ts[bien + 1], thoKhuon, vi));
            }
        }
        return new Chuoi(sb.ToString(), vi);
    }

    static string ChuTheoKhuon(GiaTri gt, string? khuon, ViTri vi)
    {
        // An empty spec after the colon, as in "{0:}", prints the display form just like no spec.
        if (string.IsNullOrEmpty(khuon)) return GiaTri.ChuoiHienThi(gt);
        try
        {
            return gt switch
            {
                SoEvrofen n => n.Gia.ToString(khuon, CultureInfo.InvariantCulture),
                SoThuc s => s.Gia.ToString(khuon, CultureInfo.InvariantCulture),
                _ => throw new LoiKichBanException(LoaiLoi.SaiKieu,
                    $"khuôn «{khuon}» chỉ đặt được cho số, nhận được {gt.TenKieu}.", vi),
            };
        }
        catch (FormatException)
        {
            throw new LoiKichBanException(LoaiLoi.CuPhap,
                "khuôn số «" + khuon + "» không hợp lệ — đệm số 0 viết là «00», «000».", vi);
        }
    }

    /// <summary>«noi-chuoi ds ngan»: nối các phần tử của danh sách (theo cách hiển thị) bằng chuỗi ngăn,
    /// theo thứ tự.</summary>
    static GiaTri NoiChuoi(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "noi-chuoi", 1, vi);
        var ngan = DoiChuoi(ts[1], "noi-chuoi", 2, vi);
        var sb = new StringBuilder();
        for (var i = 0; i < ds.Phan.Count; i++)
        {
            nc.MotBuoc(vi);
            // The separator goes only between elements, so empty and one-element lists have no
            // separator.
            if (i > 0) sb.Append(ngan);
            sb.Append(GiaTri.ChuoiHienThi(ds.Phan[i]));
        }
        return new Chuoi(sb.ToString(), vi);
    }

    static GiaTri Khop(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi) =>
        LuanLy.Cua(Commands.MauTen.Khop(DoiChuoi(ts[1], "khop", 2, vi), DoiChuoi(ts[0], "khop", 1, vi)));

    /// <summary>«tu-dien k1 g1 k2 g2 …»: từng cặp khoá–giá trị theo thứ tự viết, khoá trùng thì cặp sau đè cặp
    /// trước (theo «Dat»); số tham số lẻ là lỗi số tham số.</summary>
    static GiaTri TaoTuDien(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        // An odd count is rejected up front, so no dictionary is built with a key lacking a value.
        if (ts.Count % 2 != 0)
            throw new LoiKichBanException(LoaiLoi.SaiSoThamSo,
                $"«tu-dien» nhận từng cặp khoá–giá trị, nhưng nhận được {ts.Count} tham số lẻ.", vi);
        var td = new TuDien(vi);
        // Each pair goes through Dat in order, so a later duplicate key overwrites an earlier one.
        for (var i = 0; i < ts.Count; i += 2) { nc.MotBuoc(vi); td.Dat(KiemKhoa(ts[i], vi), ts[i + 1]); }
        return td;
    }

    /// <summary>«tra td khoá» hoặc «tra td khoá mặc định»: có mặc định thì vắng khoá ra mặc định (tham số được
    /// tính trước). Không mặc định mà vắng khoá thì ra <see cref="LuanLy.Sai"/>.</summary>
    static GiaTri Tra(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi) =>
        DoiTuDien(ts[0], "tra", 1, vi).ThuTra(KiemKhoa(ts[1], vi), out var gt)
            ? gt : (ts.Count >= 3 ? ts[2] : LuanLy.Sai);

    /// <summary>«dat-tra td khoá giá-trị»: đặt khoá trong từ điển rồi trả chính từ điển ấy.</summary>
    static GiaTri DatTra(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var td = DoiTuDien(ts[0], "dat-tra", 1, vi);
        // The dictionary passed in is changed in place and returned, not copied.
        td.Dat(KiemKhoa(ts[1], vi), ts[2]);
        return td;
    }

    /// <summary>«nhom-theo ds luật»: gọi luật một lần cho mỗi phần tử để lấy khoá; kết quả là từ điển khoá →
    /// danh sách phần tử, thứ tự khoá theo lần đầu xuất hiện trong ds.</summary>
    static GiaTri NhomTheo(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "nhom-theo", 1, vi);
        var thuTuKhoa = new List<GiaTri>();
        var khoBan = new List<List<GiaTri>>();
        var chiSo = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var t in ds.Phan)
        {
            nc.MotBuoc(vi);
            var khoa = KiemKhoa(nc.GoiHam(ts[1], new[] { t }, vi), vi);
            // Groups are keyed by TuDien's key text, so grouping uses the same equality the
            // dictionary uses.
            var chuKhoa = TuDien.ChuKhoa(khoa);
            if (!chiSo.TryGetValue(chuKhoa, out var vaTri))
            {
                vaTri = khoBan.Count;
                chiSo[chuKhoa] = vaTri;
                thuTuKhoa.Add(khoa);
                khoBan.Add(new List<GiaTri>());
            }
            khoBan[vaTri].Add(t);
        }
        var ra = new TuDien(vi);
        // Keys are inserted in the order they first appeared, so the resulting dictionary follows
        // the list order.
        for (var i = 0; i < thuTuKhoa.Count; i++) ra.Dat(thuTuKhoa[i], new DanhSach(khoBan[i], vi));
        return ra;
    }

    /// <summary>Chỉ giá trị mà <c>TuDien.LamKhoaDuoc</c> chấp nhận mới làm khoá được; còn lại là lỗi kiểu có vị trí.</summary>
    static GiaTri KiemKhoa(GiaTri khoa, ViTri vi) => TuDien.LamKhoaDuoc(khoa)
        ? khoa
        : throw new LoiKichBanException(LoaiLoi.SaiKieu,
            "khoá của từ điển dùng được chuỗi, số nguyên, ký hiệu hoặc đúng/sai — không dùng được " +
            khoa.TenKieu + ".", khoa.Vi.CoBiet ? khoa.Vi : vi);

    static TuDien DoiTuDien(GiaTri gt, string ten, int thu, ViTri vi)
        => gt is TuDien td ? td
            : throw new LoiKichBanException(LoaiLoi.SaiKieu,
                $"«{ten}» cần từ điển ở tham số thứ {thu}, nhận được {gt.TenKieu}.",
                gt.Vi.CoBiet ? gt.Vi : vi);

    /// <summary>«nth ds vị-trí» đếm TỪ 0 (khác «phần-tử» đếm từ 1). Ngoài khoảng là lỗi có vị trí nêu thẳng
    /// cách đếm.</summary>
    static GiaTri PhanTuTu0(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "nth", 1, vi);
        var bien = DoiSoEvrofen(ts[1], "nth", 2, vi);
        if (bien < 0 || bien >= ds.Phan.Count)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                $"xin phần tử số {bien} nhưng danh sách chỉ có {ds.Phan.Count} phần tử " +
                "(«nth» đếm từ 0).", vi);
        // The bounds check happens before the cast, so the index fits in an int.
        return ds.Phan[(int)bien];
    }

    /// <summary>«them ds g…» trả danh sách mới có thêm các giá trị ở cuối; mỗi phần tử cũ chép tính một bước.</summary>
    static GiaTri Them(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "them", 1, vi);
        var ra = new List<GiaTri>(ds.Phan.Count + ts.Count - 1);
        foreach (var t in ds.Phan)
        {
            nc.MotBuoc(vi);
            ra.Add(t);
        }
        // Appended values are not charged steps. Only copied old elements are.
        for (var i = 1; i < ts.Count; i++) ra.Add(ts[i]);
        return new DanhSach(ra, vi);
    }

    /// <summary>«chen ds vị-trí giá-trị» đếm từ 1 giống «phần-tử»: giá trị mới đứng ở vị trí k (k = 1 chèn vào
    /// đầu, k = độ-dài + 1 chèn vào cuối); ngoài khoảng là lỗi có vị trí.</summary>
    static GiaTri Chen(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "chen", 1, vi);
        var bien = DoiSoEvrofen(ts[1], "chen", 2, vi);
        if (bien < 1 || bien > ds.Phan.Count + 1)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                $"xin chèn vào vị trí {bien} nhưng danh sách chỉ có {ds.Phan.Count} phần tử " +
                $"(chèn vào cuối thì dùng vị trí {ds.Phan.Count + 1}).", vi);
        var ra = new List<GiaTri>(ds.Phan.Count + 1);
        for (var i = 0; i < ds.Phan.Count; i++)
        {
            nc.MotBuoc(vi);
            // The new value is added just before the element it displaces. Insertion at length + 1
            // is handled after the loop because the loop never reaches that index.
            if (i == bien - 1) ra.Add(ts[2]);
            ra.Add(ds.Phan[i]);
        }
        if (bien == ds.Phan.Count + 1) ra.Add(ts[2]);
        return new DanhSach(ra, vi);
    }

    /// <summary>«cuoi ds» — phần tử cuối; danh sách rỗng là lỗi có vị trí.</summary>
    static GiaTri LayCuoi(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "cuoi", 1, vi);
        if (ds.Phan.Count == 0)
            throw new LoiKichBanException(LoaiLoi.NgoaiKhoang,
                "«cuoi» của danh sách rỗng thì không có gì để lấy — hãy kiểm bằng «rỗng?» trước.", vi);
        return ds.Phan[^1];
    }

    /// <summary>«day m n» ra danh sách các số nguyên m..n (tính cả hai đầu); m &gt; n ra rỗng.</summary>
    static GiaTri Day(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var m = DoiSoEvrofen(ts[0], "day", 1, vi);
        var n = DoiSoEvrofen(ts[1], "day", 2, vi);
        var ra = new List<GiaTri>();
        // The loop starts at m and stops at n, so m > n gives an empty list. Each number costs one
        // step, so a huge range is limited by the step budget.
        for (var i = m; i <= n; i++) { nc.MotBuoc(vi); ra.Add(new SoEvrofen(i, vi)); }  // mỗi phần tử tính một bước
        return new DanhSach(ra, vi);
    }

    /// <summary>«duy-nhat ds» giữ lần xuất hiện đầu, giữ nguyên thứ tự, so theo «LaBang» — 1 và 1.0 trùng nhau
    /// như ở «bằng». Bậc hai, nhẹ.</summary>
    static GiaTri DuyNhat(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "duy-nhat", 1, vi);
        var ra = new List<GiaTri>();
        foreach (var t in ds.Phan)
        {
            var co = false;
            // Every equality test costs one step, and one more is charged per element, so the
            // quadratic cost is counted against the script.
            foreach (var da in ra) { nc.MotBuoc(vi); if (GiaTri.LaBang(da, t)) { co = true; break; } }
            nc.MotBuoc(vi);
            if (!co) ra.Add(t);
        }
        return new DanhSach(ra, vi);
    }

    /// <summary>«sap-xep ds luật»: sắp xếp trộn từ dưới lên, ổn định; luật nhận hai phần tử và trả đúng khi
    /// phần tử thứ nhất phải đứng trước phần tử thứ hai. Trộn qua lại giữa hai mảng.</summary>
    static GiaTri SapXep(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var goc = DoiDanhSach(ts[0], "sap-xep", 1, vi).Phan.ToArray();
        // Lists of zero or one element are returned as a copy without ever calling the rule.
        if (goc.Length < 2) return new DanhSach(goc, vi);
        var nguon = goc;
        var dich = new GiaTri[goc.Length];
        // Bottom-up merge: runs of width 1, 2, 4 and so on are merged until one run covers the
        // whole array. For 5 elements, width 1 merges [0,1],[2,3],[4], width 2 merges [0..4) and
        // [4], and width 4 merges [0..4) with [4].
        for (var rong = 1; rong < nguon.Length; rong *= 2)
        {
            for (var i = 0; i < nguon.Length; i += 2 * rong)
            {
                // Both bounds are clamped to the length, so the last group may have an empty or
                // short right run. The merge then just copies the left run.
                var gi = Math.Min(i + rong, nguon.Length);
                var ph = Math.Min(i + 2 * rong, nguon.Length);
                Tron(nc, ts[1], nguon, dich, i, gi, ph, vi);
            }
            (nguon, dich) = (dich, nguon);
        }
        // The result is a copy of the input list, so sorting never reorders the list the script
        // passed in.
        return new DanhSach(nguon, vi);   // nguon là mảng nào sau cùng — không phải luôn mảng ta khởi tạo
    }

    /// <summary>Trộn hai đoạn đã sắp (nguồn[tu..giua) và nguồn[giua..het)) vào đích[tu..het): mỗi phần tử kết quả
    /// tính một bước; phần tử đoạn sau chỉ được lấy trước khi luật nói nó đứng trước, nên phần tử bằng nhau giữ
    /// thứ tự gốc.</summary>
    static void Tron(INgonCanhChay nc, GiaTri truoc, GiaTri[] nguon, GiaTri[] dich, int tu, int giua, int het, ViTri vi)
    {
        int a = tu, b = giua;
        for (var i = tu; i < het; i++)
        {
            // One step is charged per output element, whether or not the rule was called.
            nc.MotBuoc(vi);
            // Takes from the left run unless the rule says the right element must come first, so
            // equal elements keep their original order and the sort is stable. The rule is called
            // only while both runs still have elements.
            bool lay = a < giua && (b >= het || !GiaTri.LaDung(nc.GoiHam(truoc, new[] { nguon[b], nguon[a] }, vi)));
            dich[i] = lay ? nguon[a++] : nguon[b++];
        }
    }

    /// <summary>«gop ds khởi-đầu luật»: thu một danh sách lại MỘT giá trị, từ trái sang phải; luật nhận giá trị
    /// tích luỹ và phần tử hiện tại. Danh sách rỗng ra giá trị khởi đầu.</summary>
    static GiaTri Gop(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
    {
        var ds = DoiDanhSach(ts[0], "gop", 1, vi);
        var tich = ts[1];
        // The accumulator comes first and the element second. An empty list returns the start
        // value without calling the rule.
        foreach (var t in ds.Phan) { nc.MotBuoc(vi); tich = nc.GoiHam(ts[2], new[] { tich, t }, vi); }
        return tich;
    }

    /// <summary>«dung [lời]» dừng kịch bản bằng lỗi <see cref="LoaiLoi.DungCoBao"/>, kèm lời nhắn nếu có.</summary>
    static GiaTri DungCoBao(INgonCanhChay nc, IReadOnlyList<GiaTri> ts, ViTri vi)
        => throw new LoiKichBanException(LoaiLoi.DungCoBao,
            ts.Count == 0 ? "kịch bản tự dừng." : GiaTri.ChuoiHienThi(ts[0]), vi);
}
