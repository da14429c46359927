using System.Text;

namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Sau khi thay tệp: giữ lại các mục khách tự thêm vào danh mục kiểu nét (.lin) và mẫu tô (.pat)
/// của bản cũ. Mỗi mục mở đầu bằng dòng "*TÊN,mô tả"; mục của bản cũ mà bản mới không có tên ấy
/// được nối vào cuối tệp bản mới.
/// </summary>
public static class HopNhatCatalog
{
    private static readonly string[] CacDuoi = [".lin", ".pat"];

    /// <summary>Gộp mọi danh mục vừa thay, với bản cũ nằm trong thư mục lùi; trả ghi chú (rỗng nếu không có gì gộp).</summary>
    public static string SauKhiThay(string thuMucMoi, string thuMucCai, string lui)
    {
        var ghi = new List<string>();
        foreach (string nguon in Directory.EnumerateFiles(thuMucMoi, "*", SearchOption.AllDirectories))
        {
            if (!CacDuoi.Contains(Path.GetExtension(nguon), StringComparer.OrdinalIgnoreCase)) continue;
            string rel = Path.GetRelativePath(thuMucMoi, nguon);
            string cu = Path.Combine(lui, rel);
            if (!File.Exists(cu)) continue;
            string dich = Path.Combine(thuMucCai, rel);
            KetQuaHopNhat kq = HopNhat(File.ReadAllBytes(cu), File.ReadAllBytes(dich));
            if (!kq.KhachCoSua) continue;
            File.WriteAllBytes(dich, kq.NoiDung);
            ghi.Add(rel + ": " + kq.GhiChu);
        }
        return string.Join(Environment.NewLine, ghi);
    }

    /// <summary>Bản mới cộng các mục (theo tên, không phân biệt hoa thường) chỉ có ở bản cũ.</summary>
    public static KetQuaHopNhat HopNhat(byte[] banCu, byte[] banMoi)
    {
        var moi = CacMuc(Encoding.UTF8.GetString(banMoi));
        var them = CacMuc(Encoding.UTF8.GetString(banCu))
            .Where(m => m.Ten.Length > 0 && !moi.Any(n => string.Equals(n.Ten, m.Ten, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (them.Count == 0) return new KetQuaHopNhat(banMoi, false, "");

        var sb = new StringBuilder(Encoding.UTF8.GetString(banMoi).TrimEnd('\r', '\n'));
        foreach (var m in them) sb.Append('\n').Append(m.Khoi);
        sb.Append('\n');
        return new KetQuaHopNhat(Encoding.UTF8.GetBytes(sb.ToString()), true,
            $"giữ {them.Count} mục khách thêm ({string.Join(", ", them.Select(m => m.Ten))}).");
    }

    /// <summary>Tách tệp thành các mục: tên (sau "*", trước ",") và các dòng của mục.</summary>
    private static List<(string Ten, string Khoi)> CacMuc(string noiDung)
    {
        var ds = new List<(string Ten, string Khoi)>();
        var dong = new List<string>();
        string ten = "";
        void Dong() { if (ten.Length > 0) ds.Add((ten, string.Join("\n", dong))); dong.Clear(); }
        foreach (string d in noiDung.TrimStart('\uFEFF').Split('\n'))
        {
            string s = d.TrimEnd('\r');
            if (s.StartsWith('*'))
            {
                Dong();
                ten = s[1..].Split(',')[0].Trim();
            }
            if (ten.Length > 0 && s.Trim().Length > 0) dong.Add(s);
        }
        Dong();
        return ds;
    }
}
