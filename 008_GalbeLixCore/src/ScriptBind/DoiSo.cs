/*
 * Reads the arguments of a script call list and offers typed access to them. Element 0 is the
 * function head and is skipped. Elements are evaluated as positional arguments until the first
 * keyword symbol. From there on, only keyword and value pairs are allowed, and each keyword must
 * be in the accepted list. A keyword that appears as a value is stored as a string of its own text
 * rather than evaluated. The typed accessors treat a missing key or a false boolean as "not given"
 * and return null. They raise type errors located at the keyword's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Script;

namespace GalbeLix.Core.ScriptBind
{
    /// <summary>
    /// Đối số của một lời gọi hàm kịch bản: phần theo vị trí rồi phần có tên (<c>:tên giá-trị</c>).
    /// </summary>
    internal sealed class DoiSo
    {
        /// <summary>
        /// Keyed by the full keyword text including the leading colon, compared ordinally so case
        /// matters; a keyword repeated in one call overwrites its earlier value.
        /// </summary>
        private readonly Dictionary<string, GiaTri> _ten = new(StringComparer.Ordinal);
        /// <summary>
        /// Source position of each keyword symbol, so type errors point at the keyword rather than
        /// at the whole call.
        /// </summary>
        private readonly Dictionary<string, ViTri> _viTriKhoa = new(StringComparer.Ordinal);

        private DoiSo(List<GiaTri> theoViTri, ViTri viGoi)
        {
            TheoViTri = theoViTri;
            ViGoi = viGoi;
        }

        public IReadOnlyList<GiaTri> TheoViTri { get; }
        public ViTri ViGoi { get; }

        public bool Co(string khoa) => _ten.ContainsKey(khoa);

        public GiaTri? Lay(string khoa) => _ten.TryGetValue(khoa, out GiaTri? gt) ? gt : null;

        /// <summary>
        /// Falls back to the call's position when the keyword was not given.
        /// </summary>
        public ViTri ViCua(string khoa) => _viTriKhoa.TryGetValue(khoa, out var vi) ? vi : ViGoi;

        /// <summary>
        /// The length check keeps a bare ":" symbol out, so it is evaluated as an ordinary value.
        /// </summary>
        public static bool LaTuKhoa(GiaTri gt) => gt is KyHieu k && k.Ten.Length > 1 && k.Ten[0] == ':';

        /// <summary>
        /// Evaluates every element after the head in order, with no positional and keyword split;
        /// keyword symbols become strings, e.g. (f 1 :x) yields [1, ":x"].
        /// </summary>
        public static IReadOnlyList<GiaTri> TheoThuTu(INgonCanhChay nc, DanhSach bt, MoiTruong mt)
        {
            // Math.Max keeps the capacity at zero for an empty list, where Count - 1 would be -1
            // and throw.
            var ds = new List<GiaTri>(Math.Max(0, bt.Phan.Count - 1));
            for (int i = 1; i < bt.Phan.Count; i++)
            {
                GiaTri p = bt.Phan[i];
                ds.Add(LaTuKhoa(p) ? new Chuoi(((KyHieu)p).Ten, p.Vi) : nc.DinhTri(p, mt));
            }
            return ds;
        }

        public static DoiSo Doc(INgonCanhChay nc, DanhSach bt, MoiTruong mt, string tenHam, IReadOnlyList<string> khoaNhan)
        {
            var theoViTri = new List<GiaTri>();
            var ds = new DoiSo(theoViTri, bt.Vi);
            // Starting at 1 skips the function head.
            int i = 1;
            while (i < bt.Phan.Count && !LaTuKhoa(bt.Phan[i]))
            {
                theoViTri.Add(nc.DinhTri(bt.Phan[i], mt));
                i++;
            }
            while (i < bt.Phan.Count)
            {
                GiaTri p = bt.Phan[i];
                // Once a keyword has been seen, a bare value is an error, e.g. in (f 1 :a 2 3) the
                // 3 at index 4 fails here.
                if (!LaTuKhoa(p))
                    throw LoiTao.SaiSoThamSo($"({tenHam} …) đã sang phần đối số có tên, nên chỗ này cần một từ khoá "
                        + $"dạng :tên chứ không phải «{ChuKichBan.Hien(p)}».", p.Vi);
                string khoa = ((KyHieu)p).Ten;
                // The keyword name is checked before its value, so an unknown trailing keyword
                // reports the name and not a missing value.
                if (!khoaNhan.Contains(khoa, StringComparer.Ordinal))
                    throw LoiTao.SaiSoThamSo($"hàm '{tenHam}' không có đối số '{khoa}'. Các đối số nhận được: "
                        + string.Join(" ", khoaNhan) + ".", p.Vi);
                // The keyword is the last element, so no value follows it.
                if (i + 1 >= bt.Phan.Count)
                    throw LoiTao.SaiSoThamSo($"đối số '{khoa}' của '{tenHam}' thiếu giá trị đi kèm.", p.Vi);
                GiaTri gia = bt.Phan[i + 1];
                // A keyword used as a value, e.g. :kieu :nhanh, is stored as the string ":nhanh"
                // rather than evaluated.
                ds._ten[khoa] = LaTuKhoa(gia) ? new Chuoi(((KyHieu)gia).Ten, gia.Vi) : nc.DinhTri(gia, mt);
                ds._viTriKhoa[khoa] = p.Vi;
                // Step over the keyword and its value together.
                i += 2;
            }
            return ds;
        }

        public string? Chu(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            // A false boolean counts as not given, exactly like a missing key.
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            return ChuKichBan.Hien(gt);
        }

        public double? So(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            if (!GiaTri.LaSo(gt))
                throw LoiTao.SaiKieu($"đối số '{khoa}' cần một con số, nhận được «{gt.TenKieu}».", ViCua(khoa));
            return GiaTri.SoThucCua(gt);
        }

        public bool Co(string khoa, bool macDinh)
        {
            GiaTri? gt = Lay(khoa);
            // Unlike the other accessors, a given false is not turned into null; any present value
            // is judged by GiaTri.LaDung, and macDinh applies only when the key is missing.
            return gt != null ? GiaTri.LaDung(gt) : macDinh;
        }

        public Diem? DiemCua(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            if (gt is not Diem d)
                throw LoiTao.SaiKieu($"đối số '{khoa}' cần một điểm (dùng (diem x y)), nhận được «{gt.TenKieu}».", ViCua(khoa));
            return d;
        }

        public IReadOnlyList<IReadOnlyList<string>>? BangCua(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            if (gt is not DanhSach bang)
                throw LoiTao.SaiKieu($"đối số '{khoa}' cần một danh sách các hàng, nhận được «{gt.TenKieu}».", ViCua(khoa));
            var hang = new List<IReadOnlyList<string>>(bang.Phan.Count);
            foreach (GiaTri p in bang.Phan)
            {
                if (p is not DanhSach o)
                    throw LoiTao.SaiKieu($"đối số '{khoa}': mỗi hàng phải là một danh sách ô, gặp «{p.TenKieu}».", ViCua(khoa));
                // Each cell goes through ChuKichBan.Hien, so numbers become invariant text and
                // booleans become "t"/"nil".
                hang.Add(o.Phan.Select(ChuKichBan.Hien).ToArray());
            }
            return hang;
        }

        public IReadOnlyList<string>? HangChu(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            if (gt is not DanhSach ds)
                throw LoiTao.SaiKieu($"đối số '{khoa}' cần một danh sách chuỗi, nhận được «{gt.TenKieu}».", ViCua(khoa));
            return ds.Phan.Select(ChuKichBan.Hien).ToArray();
        }

        public IReadOnlyList<Guid>? TapCua(string khoa)
        {
            GiaTri? gt = Lay(khoa);
            if (gt == null || gt is LuanLy { Gia: false }) return null;
            // Accepts a single object reference or a list of them; the error text from TapVat is
            // appended after the keyword name.
            if (!TapVat.ThuLayMa(gt, out IReadOnlyList<Guid> ma, out string loi))
                throw LoiTao.SaiKieu("đối số '" + khoa + "': " + loi, ViCua(khoa));
            return ma;
        }
    }
}
