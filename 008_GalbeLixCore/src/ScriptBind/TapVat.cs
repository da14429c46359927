using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.Script;
using GalbeLix.Core.ScriptCad;

namespace GalbeLix.Core.ScriptBind
{
    /// <summary>
    /// MaVat — kiểu kịch bản của tham chiếu một vật (Guid) + bản vẽ chủ của nó.
    /// </summary>
    public sealed class MaVat : GiaTri, ITuNoi
    {
        public MaVat(Guid ma, ViTri vi) : this(ma, null, vi) { }
        public MaVat(Guid ma, ProjectDocument? nha, ViTri vi) : base(vi) { Ma = ma; Nha = nha; }
        public MaVat(Guid ma) : this(ma, null, ViTri.KhongRo) { }

        public Guid Ma { get; }
        /// <summary>Bản vẽ chủ của vật, có thể null.</summary>
        public ProjectDocument? Nha { get; }
        public override string TenKieu => "vật";
        /// <summary>
        /// The owning drawing is shown by its file path, or by its name when there is no path.
        /// </summary>
        public string VietRa() => Nha != null ? Ma + "@" + (Nha.FilePath ?? Nha.Name) : Ma.ToString();
        /// <summary>Hai tham chiếu bằng nhau khi cùng mã và cùng bản vẽ chủ.</summary>
        public bool BangVoi(GiaTri khac) => khac is MaVat m && m.Ma == Ma && ReferenceEquals(m.Nha, Nha);
        /// <summary>
        /// This is the only stable key: a Guid plus a drawing reference does not change while the
        /// script runs, whereas the other value kinds report false.
        /// </summary>
        public bool KhoaOnDinh => true;
    }

    // Tham chiếu một bản vẽ.
    public sealed class BanVe : GiaTri, ITuNoi
    {
        public BanVe(ProjectDocument taiLieu, ViTri vi) : base(vi) { TaiLieu = taiLieu; }
        public ProjectDocument TaiLieu { get; }
        public override string TenKieu => "bản vẽ";
        public string VietRa() => !string.IsNullOrWhiteSpace(TaiLieu.FilePath)
            ? TaiLieu.FilePath!
            : (!string.IsNullOrWhiteSpace(TaiLieu.Name) ? TaiLieu.Name! : "<bản vẽ>");
        public bool BangVoi(GiaTri khac) => khac is BanVe b && ReferenceEquals(b.TaiLieu, TaiLieu);
        public bool KhoaOnDinh => false;
    }

    // Điểm hai chiều trong kịch bản.
    public sealed class Diem : GiaTri, ITuNoi
    {
        public Diem(double x, double y, ViTri vi) : base(vi) { X = x; Y = y; }
        public Diem(double x, double y) : this(x, y, ViTri.KhongRo) { }
        public double X { get; }
        public double Y { get; }
        public override string TenKieu => "điểm";

        public string VietRa() => "(" + SoKichBan.RaChu(X) + " " + SoKichBan.RaChu(Y) + ")";
        /// <summary>
        /// Equals is used instead of ==, so two NaN coordinates compare equal and the result stays
        /// consistent with hashing.
        /// </summary>
        public bool BangVoi(GiaTri khac) => khac is Diem d && d.X.Equals(X) && d.Y.Equals(Y);
        public bool KhoaOnDinh => false;
    }

    // Bản ghi kịch bản: loại, đối tượng gốc (nếu có) và các ô theo tên.
    public sealed class BanGhi : GiaTri, ITuNoi
    {
        public BanGhi(string loai, object? goc, Dictionary<string, GiaTri> o, ViTri vi)
            : base(vi) { Loai = loai; Goc = goc; O = o; }
        public string Loai { get; }
        public object? Goc { get; }
        public IReadOnlyDictionary<string, GiaTri> O { get; }
        public override string TenKieu => Loai;
        /// <summary>
        /// A record is displayed by its ":ten" cell when one exists, otherwise as "&lt;type&gt;".
        /// </summary>
        public string VietRa() => O.TryGetValue(":ten", out GiaTri? t) ? ChuKichBan.Hien(t) : "<" + Loai + ">";
        public bool BangVoi(GiaTri khac)
        {
            if (khac is not BanGhi b || !string.Equals(Loai, b.Loai, StringComparison.Ordinal)) return false;
            // When either record wraps a source object, equality means the same source object, and
            // the cells are ignored.
            if (Goc != null || b.Goc != null) return ReferenceEquals(Goc, b.Goc);
            if (O.Count != b.O.Count) return false;
            foreach ((string k, GiaTri v) in O)
                if (!b.O.TryGetValue(k, out GiaTri? w) || !GiaTri.LaBang(v, w)) return false;
            return true;
        }
        public bool KhoaOnDinh => false;
    }

    /// <summary>Chuyển qua lại giữa danh sách mã vật và giá trị kịch bản.</summary>
    public static class TapVat
    {
        public static DanhSach Goi(IReadOnlyList<Guid> ma, ViTri vi, ProjectDocument? nha = null)
        {
            // A null or empty input gives an empty list rather than null, so callers can iterate
            // without checking.
            if (ma == null || ma.Count == 0) return new DanhSach(Array.Empty<GiaTri>(), vi);
            var phan = new GiaTri[ma.Count];
            for (int i = 0; i < ma.Count; i++) phan[i] = new MaVat(ma[i], nha, vi);
            return new DanhSach(phan, vi);
        }

        public static bool ThuLayMa(GiaTri gt, out IReadOnlyList<Guid> ma, out string loi)
            => ThuLayMa(gt, out ma, out _, out loi);

        /// <summary>
        /// Lấy mã từ một vật hoặc một danh sách vật. <paramref name="nha"/> là bản vẽ chủ
        /// chung; null khi các vật thuộc những bản vẽ khác nhau.
        /// </summary>
        public static bool ThuLayMa(GiaTri? gt, out IReadOnlyList<Guid> ma, out ProjectDocument? nha, out string loi)
        {
            loi = "";
            nha = null;
            if (gt is MaVat m)
            {
                ma = [m.Ma];
                nha = m.Nha;
                return true;
            }
            if (gt is DanhSach ds)
            {
                var tap = new List<Guid>(ds.Phan.Count);
                bool cungNha = true;
                foreach (GiaTri p in ds.Phan)
                {
                    if (p is not MaVat v)
                    {
                        ma = Array.Empty<Guid>();
                        loi = "danh sách có phần tử kiểu «" + p.TenKieu + "» chứ không phải vật của bản vẽ.";
                        return false;
                    }
                    // The first element sets the drawing. Any later mismatch clears it at the end,
                    // but the Guids are still returned.
                    if (tap.Count == 0) nha = v.Nha;
                    else if (!ReferenceEquals(nha, v.Nha)) cungNha = false;
                    tap.Add(v.Ma);
                }
                // An empty list succeeds with no Guids and a null drawing.
                if (!cungNha) nha = null;
                ma = tap;
                return true;
            }
            ma = Array.Empty<Guid>();
            loi = "cần một vật hoặc một danh sách vật, nhận được «" + (gt?.TenKieu ?? "rỗng") + "».";
            return false;
        }
    }
}
