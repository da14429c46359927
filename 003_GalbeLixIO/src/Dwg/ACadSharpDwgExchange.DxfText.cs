using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalbeLix.IO.Dwg;

// Các lượt đọc/sửa chữ DXF quanh thư viện: ký tự ngoài BMP, kiểu đảo và tỉ lệ chú giải của vùng tô, kích thước cung.
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>
    /// Đọc tệp DXF thành các dòng (bỏ '\r'), số dòng thuộc cặp mã/giá trị, có BOM UTF-8 không và kiểu xuống dòng.
    /// </summary>
    private static (string[] Dong, int SoDong, bool CoBom, string XuongDong) DocDongDxf(string path)
    {
        byte[] tep = File.ReadAllBytes(path);
        bool coBom = tep.Length >= 3 && tep[0] == 0xEF && tep[1] == 0xBB && tep[2] == 0xBF;
        string noiDung = new UTF8Encoding(false).GetString(tep, coBom ? 3 : 0, tep.Length - (coBom ? 3 : 0));
        string xuongDong = noiDung.Contains("\r\n") ? "\r\n" : "\n";
        string[] dong = noiDung.Split('\n');
        for (int i = 0; i < dong.Length; i++)
            if (dong[i].EndsWith('\r')) dong[i] = dong[i][..^1];
        int soDong = dong.Length != 0 && dong[^1].Length == 0 ? dong.Length - 1 : dong.Length;
        return (dong, soDong, coBom, xuongDong);
    }

    /// <summary>Ghi lại <paramref name="soDong"/> dòng đầu, giữ BOM và kiểu xuống dòng của tệp gốc.</summary>
    private static void GhiDongDxf(string path, string[] dong, int soDong, bool coBom, string xuongDong)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < soDong; i++) sb.Append(dong[i]).Append(xuongDong);
        byte[] ra = new UTF8Encoding(false).GetBytes(sb.ToString());
        using var fs = File.Create(path);
        if (coBom) fs.Write(new byte[] { 0xEF, 0xBB, 0xBF });
        fs.Write(ra);
    }

    private static readonly Regex CapThayTheDxf = new(@"\\U\+(D[89AB][0-9A-F]{2})\\U\+(D[C-F][0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Ký tự ngoài BMP (cặp thay thế UTF-16) trong giá trị chữ của tệp DXF đã ghi đổi thành hai mã
    /// "\U+hhhh" liền nhau — chữ DXF chỉ có mã \U+ bốn chữ số.
    /// </summary>
    private static void MaHoaKyTuNgoaiBmpTrongDxf(string path)
    {
        var (dong, soDong, coBom, xuongDong) = DocDongDxf(path);
        bool doi = false;
        for (int i = 1; i < soDong; i += 2)
        {
            string s = dong[i];
            if (!s.Any(char.IsSurrogate)) continue;
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
                if (char.IsSurrogate(c)) sb.Append("\\U+").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            dong[i] = sb.ToString();
            doi = true;
        }
        if (doi) GhiDongDxf(path, dong, soDong, coBom, xuongDong);
    }

    /// <summary>
    /// Bản sao tạm của tệp DXF với các cặp "\U+D8xx\U+DCxx" đã giải lại thành ký tự ngoài BMP, để thư viện
    /// đọc; null khi tệp không có cặp nào (đọc thẳng tệp gốc). Người gọi xóa bản sao.
    /// </summary>
    private static string? GiaiMaKyTuNgoaiBmpTrongDxf(string path)
    {
        var (dong, soDong, coBom, xuongDong) = DocDongDxf(path);
        bool doi = false;
        for (int i = 1; i < soDong; i += 2)
        {
            if (dong[i].IndexOf("\\U+D", StringComparison.OrdinalIgnoreCase) < 0) continue;
            string moi = CapThayTheDxf.Replace(dong[i], m => new string(new[]
            {
                (char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                (char)int.Parse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            }));
            if (moi != dong[i]) { dong[i] = moi; doi = true; }
        }
        if (!doi) return null;
        string tam = Path.Combine(Path.GetTempPath(), "zalletia-" + Guid.NewGuid().ToString("N") + ".dxf");
        GhiDongDxf(tam, dong, soDong, coBom, xuongDong);
        return tam;
    }

    /// <summary>Kiểu đảo (mã 75) của từng HATCH trong tệp DXF, theo tay cầm; null nếu không có HATCH nào.</summary>
    private static Dictionary<ulong, int>? DocKieuDaoDxf(string path)
    {
        var (dong, soDong, _, _) = DocDongDxf(path);
        var kq = new Dictionary<ulong, int>();
        ulong? dangDoc = null;
        for (int w = 0; w + 1 < soDong; w += 2)
        {
            string ma = dong[w].Trim();
            string gt = dong[w + 1].Trim();
            if (ma == "0")
            {
                dangDoc = null;
                // Tay cầm (mã 5) đứng ngay sau "0 HATCH".
                if (gt == "HATCH" && w + 3 < soDong && dong[w + 2].Trim() == "5"
                    && ulong.TryParse(dong[w + 3].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h))
                    dangDoc = h;
                continue;
            }
            if (dangDoc is ulong tc && ma == "75" && int.TryParse(gt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kieu))
            {
                kq[tc] = kieu;
                dangDoc = null;
            }
        }
        return kq.Count > 0 ? kq : null;
    }

    /// <summary>
    /// Tỉ lệ chú giải của từng HATCH trong tệp DXF (theo tay cầm): từ điển mở rộng → AcDbContextDataManager →
    /// ACDB_ANNOTATIONSCALES → ngữ cảnh (mã 340) → SCALE (141 đơn vị bản vẽ / 140 đơn vị giấy). Null nếu không có.
    /// </summary>
    internal static Dictionary<ulong, double[]>? QuetTiLeChuGiaiDxf(string path)
    {
        static double? So(List<(string Ma, string GiaTri)> cap, string ma)
        {
            foreach (var (m, g) in cap)
                if (m == ma && double.TryParse(g.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return v;
            return null;
        }
        var (dong, soDong, _, _) = DocDongDxf(path);
        var a = new CtxDoc { doiTuong = new(StringComparer.OrdinalIgnoreCase) };
        for (int w = 0; w + 1 < soDong; w += 2)
        {
            string ma = dong[w].Trim();
            string gt = dong[w + 1];
            if (ma == "0")
            {
                LuuDoiTuong(ref a);
                a.loai = gt.Trim();
                a.handle = null;
                a.cap = new List<(string Ma, string GiaTri)>();
                continue;
            }
            if (a.cap == null) continue;
            if (ma is "5" or "105" && a.handle == null) a.handle = gt.Trim();
            a.cap.Add((ma, gt));
        }
        LuuDoiTuong(ref a);

        var kq = new Dictionary<ulong, double[]>();
        foreach (var (handle, (loai, cap)) in a.doiTuong)
        {
            if (loai != "HATCH") continue;
            string? xd = null;
            for (int i = 0; i + 1 < cap.Count && xd == null; i++)
                if (cap[i].Ma == "102" && cap[i].GiaTri.Trim() == "{ACAD_XDICTIONARY" && cap[i + 1].Ma == "360")
                    xd = cap[i + 1].GiaTri.Trim();
            if (xd == null || TraTuDien(xd, "AcDbContextDataManager", ref a) is not { } quanLy
                || TraTuDien(quanLy, "ACDB_ANNOTATIONSCALES", ref a) is not { } ds
                || !a.doiTuong.TryGetValue(ds, out var dsDt))
                continue;
            var tiLe = new List<double>();
            foreach (var (m, g) in dsDt.Cap)
            {
                if (m is not ("350" or "360") || !a.doiTuong.TryGetValue(g.Trim(), out var nguCanh)) continue;
                string? scale = nguCanh.Cap.FirstOrDefault(c => c.Ma == "340").GiaTri?.Trim();
                if (scale == null || !a.doiTuong.TryGetValue(scale, out var sc) || sc.Loai != "SCALE") continue;
                if (So(sc.Cap, "140") is double giay && giay > 0 && So(sc.Cap, "141") is double banVe && banVe > 0)
                    tiLe.Add(banVe / giay);
            }
            if (tiLe.Count > 0 && ulong.TryParse(handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h))
                kq[h] = tiLe.Distinct().ToArray();
        }
        return kq.Count > 0 ? kq : null;
    }

    /// <summary>
    /// Kích thước độ dài cung trong tệp DXF đã ghi mang đúng loại ARC_DIMENSION (tìm theo tay cầm của
    /// <see cref="ACadSharp.Entities.DimensionArc"/> trong tài liệu đã ghi).
    /// </summary>
    private static void VaCungKichThuocDxf(string path, ACadSharp.CadDocument cad)
    {
        var tayCam = new HashSet<string>(cad.Entities.OfType<ACadSharp.Entities.DimensionArc>()
            .Where(d => d.Handle != 0).Select(d => d.Handle.ToString("X", CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
        if (tayCam.Count == 0) return;
        var (dong, soDong, coBom, xuongDong) = DocDongDxf(path);
        bool doi = false;
        for (int w = 0; w + 3 < soDong; w += 2)
        {
            if (dong[w].Trim() == "0" && dong[w + 1].Trim() == "DIMENSION" && dong[w + 2].Trim() == "5" && tayCam.Contains(dong[w + 3].Trim()))
            {
                dong[w + 1] = "ARC_DIMENSION";
                doi = true;
            }
        }
        if (doi) GhiDongDxf(path, dong, soDong, coBom, xuongDong);
    }
}
