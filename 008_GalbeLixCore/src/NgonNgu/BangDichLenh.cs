using System.Text;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.NgonNgu;

/// <summary>
/// Bảng dịch lệnh tham số hoá: nạp các cặp câu nguồn/câu dịch, tách thành mảnh chữ cố định và
/// ô tham số {0},{1}..., rồi khớp câu vào mẫu và dựng câu dịch.
/// Câu không có tham số được tra thẳng; câu có tham số được khớp bằng biểu thức chính quy.
/// </summary>
public sealed class BangDichLenh
{
    /// <summary>Độ dài đầu dùng làm khoá tra</summary>
    private const int DoDaiDau = 3;

    private readonly Dictionary<string, string> _coDinh = new(StringComparer.Ordinal);

    private readonly Dictionary<string, List<Mau>> _theoDau = new(StringComparer.Ordinal);
    private readonly List<Mau> _conLai = new();
    private readonly List<string> _hong = new();

    public BangDichLenh(IReadOnlyDictionary<string, string> cap)
    {
        foreach (var (nguon, dich) in cap)
        {
            // An empty source or null target is skipped without being recorded as broken.
            if (string.IsNullOrEmpty(nguon) || dich == null) continue;
            var nsoan = Mau.TachManh(nguon);
            var dsoan = Mau.TachManh(dich);

            // Bản dịch hỏng: tập tham số hai bên không trùng nhau.
            // Câu như thế không thể điền đủ — thà bỏ (ghi lại) còn hơn sai.
            if (!CungTapLo(nsoan, dsoan)) { _hong.Add(nguon); continue; }

            // Slot-free templates go to the exact table, keyed by text with "{{" and "}}" already
            // collapsed. So "Pick {{A}}" is looked up as "Pick {A}".
            if (nsoan.All(m => m.Lo < 0))
                _coDinh[Mau.GhepChu(nsoan)] = Mau.GhepChu(dsoan);
            else if (nsoan.Any(m => m.Lo < 0 && m.Chu.Any(char.IsLetter)))
            {
                var mau = new Mau(nsoan, dsoan);
                // Mảnh đầu là chữ đủ dài thì xếp vào ngăn theo các ký tự đầu, còn lại vào danh sách chung.
                if (nsoan[0].Lo < 0 && nsoan[0].Chu.Length >= DoDaiDau)
                {
                    // A bucketed template starts with this literal and its regex is anchored at ^,
                    // so it can only match sentences whose first three chars equal the key.
                    // TryKhop relies on this to skip every other bucket.
                    var dau = nsoan[0].Chu[..DoDaiDau];
                    if (!_theoDau.TryGetValue(dau, out var ds))
                        _theoDau[dau] = ds = new List<Mau>();
                    ds.Add(mau);
                }
                else
                    _conLai.Add(mau);
            }
        }
    }
    public IReadOnlyList<string> BanDichHong => _hong;
    public int SoMau => _coDinh.Count + _theoDau.Values.Sum(d => d.Count) + _conLai.Count;

    internal bool TryCoDinh(string cau, out string dich) => _coDinh.TryGetValue(cau, out dich!);

    /// <summary>
    /// Mẫu khớp và giá trị các ô (0..n-1); chọn mẫu có nhiều chữ cố định nhất.
    /// thamLam: chỗ trống nuốt tới cùng (xem Mau.DungRegex).
    /// </summary>
    internal bool TryKhop(string cau, out Mau? mau, out string[] giaTri, bool thamLam = false)
    {
        mau = null;
        giaTri = Array.Empty<string>();
        Mau? tot = null;
        string[]? totGt = null;
        void Thu(IEnumerable<Mau> ds)
        {
            foreach (var c in ds)
            {
                // Only a strictly larger fixed-text count replaces the best, so on a tie the first
                // match wins: bucket before _conLai, then in the order added.
                if (tot != null && c.SoChuCoDinh <= tot.SoChuCoDinh) continue;
                var gt = c.ThuKhop(cau, thamLam);
                if (gt != null) { tot = c; totGt = gt; }
            }
        }

        if (cau.Length >= DoDaiDau && _theoDau.TryGetValue(cau[..DoDaiDau], out var theo))
            Thu(theo);
        Thu(_conLai);

        if (tot == null) return false;
        mau = tot; giaTri = totGt!; return true;
    }

    /// <summary>Cùng tập tham số {0},{1}...</summary>
    private static bool CungTapLo(List<Manh> a, List<Manh> b)
    {
        // Duplicates count. A source "{0} of {0}" with target "{0}" is rejected, since the sorted
        // lists [0,0] and [0] differ.
        static List<int> Los(List<Manh> ds) => ds.Where(m => m.Lo >= 0).Select(m => m.Lo).OrderBy(x => x).ToList();
        return Los(a).SequenceEqual(Los(b));
    }

    /// <summary>Một mảnh của mẫu: chữ cần đủ, hoặc chỗ trống chữ giá trị.</summary>
    internal readonly record struct Manh(string Chu, int Lo);

    /// <summary>
    /// Một câu mẫu đã tách: mảnh nguồn, mảnh dịch và biểu thức chính quy dùng để khớp.
    /// </summary>
    internal sealed class Mau
    {
        private readonly List<Manh> _nguon;
        private readonly List<Manh> _dich;
        private readonly string _chuDaiNhat;
        private Regex? _re, _reThamLam;

        public Mau(List<Manh> nguon, List<Manh> dich)
        {
            _nguon = nguon; _dich = dich;
            SoChuCoDinh = nguon.Where(m => m.Lo < 0).Sum(m => m.Chu.Length);
            _chuDaiNhat = nguon.Where(m => m.Lo < 0).Select(m => m.Chu).DefaultIfEmpty("").MaxBy(c => c.Length)!;
        }

        public int SoChuCoDinh { get; }

        /// <summary>
        /// Khớp toàn câu; trả giá trị các ô, không khớp (hoặc quá thời gian khớp) thì null.
        /// thamLam: chỗ trống nuốt tới cùng (xem DungRegex).
        /// </summary>
        public string[]? ThuKhop(string cau, bool thamLam = false)
        {
            // Cheap filter before the regex: the longest literal chunk must appear verbatim, by
            // ordinal comparison.
            if (_chuDaiNhat.Length > 0 && !cau.Contains(_chuDaiNhat, StringComparison.Ordinal)) return null;
            // Each regex is built on first use and kept for later calls, one per mode.
            var re = thamLam ? _reThamLam ??= DungRegex(thamLam: true) : _re ??= DungRegex();
            Match m;
            try { m = re.Match(cau); }
            catch (RegexMatchTimeoutException) { return null; } // quá thời gian — để mẫu khác thử
            if (!m.Success) return null;
            // Length is the highest slot number + 1. Numbers not used in the template stay null:
            // {0} and {2} give length 3 with index 1 null.
            var gt = new string[_nguon.Where(x => x.Lo >= 0).Select(x => x.Lo).DefaultIfEmpty(-1).Max() + 1];
            foreach (var manh in _nguon.Where(x => x.Lo >= 0))
                gt[manh.Lo] = m.Groups["l" + manh.Lo].Value;
            return gt;
        }

        public string Dien(string[] giaTri)
        {
            var sb = new StringBuilder();
            foreach (var manh in _dich)
                _ = sb.Append(manh.Lo < 0 ? manh.Chu : manh.Lo < giaTri.Length ? giaTri[manh.Lo] : "");
            return sb.ToString();
        }

        /// <summary>
        /// Example for "{0}-{1}" on "a-b-c": lazy gives {0}="a" and {1}="b-c", while greedy gives
        /// {0}="a-b" and {1}="c". Singleline lets a slot span line breaks.
        /// </summary>
        private Regex DungRegex(bool thamLam = false)
        {
            var pattern = new StringBuilder("^");
            // Số ô giống nhau coi một nhóm — hồi chiếu \k<lN> trỏ chữ đã khớp.
            var daGap = new HashSet<int>();
            foreach (var m in _nguon)
            {
                if (m.Lo < 0)
                    _ = pattern.Append(Regex.Escape(m.Chu));
                else if (!daGap.Add(m.Lo))
                    _ = pattern.Append("\\k<l").Append(m.Lo).Append('>');
                else
                    // thamLam: chỗ trống nuốt dài nhất có thể; mặc định nuốt ngắn nhất.
                    _ = pattern.Append("(?<l").Append(m.Lo).Append(thamLam ? ">.*)" : ">.*?)");
            }
            _ = pattern.Append('$');
            // Giới hạn thời gian khớp để bỏ sang mẫu khác với câu dài.
            return new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
        }

        /// <summary>Tách mẫu thành mảnh chữ và ô số "{n}".</summary>
        public static List<Manh> TachManh(string mau)
        {
            var ds = new List<Manh>();
            var sb = new StringBuilder();
            for (int i = 0; i < mau.Length; i++)
            {
                var c = mau[i];
                // "{{" và "}}" là dấu ngoặc tự nghĩa, không mở ô số
                if (c == '{' && i + 1 < mau.Length && mau[i + 1] == '{') { sb.Append('{'); i++; continue; }
                if (c == '}' && i + 1 < mau.Length && mau[i + 1] == '}') { sb.Append('}'); i++; continue; }
                if (c == '{')
                {
                    int j = i + 1;
                    while (j < mau.Length && char.IsAsciiDigit(mau[j])) j++;
                    // At most three digits fit, which also keeps int.Parse from overflowing.
                    // "{999}" is a slot, while "{1000}", "{}" and "{x}" stay literal text.
                    if (j > i + 1 && j < mau.Length && mau[j] == '}' && j - i <= 4)
                    {
                        if (sb.Length > 0) { ds.Add(new Manh(sb.ToString(), -1)); sb.Clear(); }
                        ds.Add(new Manh("", int.Parse(mau.AsSpan(i + 1, j - i - 1), System.Globalization.NumberStyles.Integer)));
                        i = j;
                        continue;
                    }
                }
                sb.Append(c);
            }
            // Empty input still yields one empty literal chunk, so callers can always index [0].
            if (sb.Length > 0 || ds.Count == 0) ds.Add(new Manh(sb.ToString(), -1));
            return ds;
        }

        public static string GhepChu(List<Manh> ds) => string.Concat(ds.Select(m => m.Chu));
    }

}
