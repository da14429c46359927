using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MKLTYPE: dựng định nghĩa kiểu nét từ nét vẽ mẫu — đoạn thẳng nằm trên trục chu kỳ thành vạch, điểm / đoạn
/// dài 0 thành chấm, chữ thành phần tử chữ; khoảng giữa chúng là khoảng trống.
/// </summary>
public static class MauKieuNet
{
    private static readonly char[] KyTuCam = ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`'];

    public sealed record KetQua(bool Duoc, string Loi, LinetypeDefinition DinhNghia, double ChuKy,
        int SoVach, int SoChu, int BoQuaLech, int BoQuaLoai);

    /// <summary>Lỗi của tên kiểu nét mới, hoặc null khi dùng được.</summary>
    public static string? KiemTraTen(string? ten)
    {
        var t = (ten ?? "").Trim();
        if (t.Length == 0) return "cần tên kiểu nét.";
        if (t.Length > 255) return "tên kiểu nét dài quá 255 ký tự.";
        if (t.IndexOfAny(KyTuCam) >= 0) return "tên kiểu nét có ký tự không dùng được (< > / \\ \" : ; ? * | , = `).";
        if (t.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase) || t.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
            return "BYLAYER / BYBLOCK là tên dành riêng.";
        return null;
    }

    /// <summary>Dựng kiểu nét từ <paramref name="vat"/> với chu kỳ từ <paramref name="dau"/> tới <paramref name="cuoi"/>.</summary>
    public static KetQua Dung(string ten, string moTa, Vec2 dau, Vec2 cuoi, IReadOnlyList<Entity> vat)
    {
        double L = Vec2.Distance(dau, cuoi);
        var rong = new LinetypeDefinition { Name = ten.Trim(), Description = moTa };
        if (L <= 1e-9) return new KetQua(false, "chu kỳ phải có độ dài.", rong, 0, 0, 0, 0, 0);
        var u = (cuoi - dau) / L;
        double tol = Math.Max(L * 1e-6, 1e-9);
        double S(Vec2 p) => Vec2.Dot(p - dau, u);
        double N(Vec2 p) => Vec2.Cross(u, p - dau);

        var vach = new List<(double A, double B)>();
        var chu = new List<(double S, CadText T)>();
        int lech = 0, loai = 0;
        foreach (var e in vat)
        {
            switch (e)
            {
                case CadLine l when Math.Abs(N(l.Start)) <= tol && Math.Abs(N(l.End)) <= tol:
                {
                    double a = Math.Max(0, Math.Min(S(l.Start), S(l.End))), b = Math.Min(L, Math.Max(S(l.Start), S(l.End)));
                    if (b < a - tol) { lech++; break; }
                    vach.Add((a, Math.Max(a, b)));
                    break;
                }
                case CadPoint p when Math.Abs(N(p.Position)) <= tol && S(p.Position) is var s && s >= -tol && s <= L + tol:
                    vach.Add((Math.Clamp(s, 0, L), Math.Clamp(s, 0, L)));
                    break;
                case CadText t when S(t.Position) is var st && st >= -tol && st <= L + tol:
                    chu.Add((Math.Clamp(st, 0, L), t));
                    break;
                case CadLine or CadPoint or CadText:
                    lech++;
                    break;
                default:
                    loai++;
                    break;
            }
        }
        if (vach.Count == 0 && chu.Count == 0)
            return new KetQua(false, "không có vạch hay chữ nào nằm trên trục chu kỳ.", rong, L, 0, 0, lech, loai);

        // Gộp các vạch chồng nhau, sắp theo vị trí; khoảng giữa thành khoảng trống (số âm).
        var gop = new List<(double A, double B)>();
        foreach (var v in vach.OrderBy(v => v.A))
        {
            if (gop.Count > 0 && v.A <= gop[^1].B + tol && !(v.A == v.B || gop[^1].A == gop[^1].B))
                gop[^1] = (gop[^1].A, Math.Max(gop[^1].B, v.B));
            else gop.Add(v);
        }
        var phan = new List<LinetypeElement>();
        double x = 0;
        foreach (var (a, b) in gop)
        {
            if (a > x + tol) phan.Add(new LinetypeElement { Length = -(a - x) });
            phan.Add(new LinetypeElement { Length = b - a });
            x = b;
        }
        if (L > x + tol) phan.Add(new LinetypeElement { Length = -(L - x) });

        // Chữ: phần tử dài 0 chèn đúng vị trí dọc trục, lệch theo pháp tuyến, xoay theo trục.
        double gocTruc = Math.Atan2(u.Y, u.X) * 180 / Math.PI;
        foreach (var (s, t) in chu.OrderBy(c => c.S))
        {
            double viTri = 0; int i = 0;
            while (i < phan.Count && viTri + Math.Abs(phan[i].Length) <= s + tol) { viTri += Math.Abs(phan[i].Length); i++; }
            phan.Insert(i, new LinetypeElement
            {
                Length = 0, Text = t.Content, Style = string.IsNullOrWhiteSpace(t.StyleName) ? "Standard" : t.StyleName,
                Rotation = t.RotationDeg - gocTruc, Scale = t.Height, OffsetX = s - viTri, OffsetY = N(t.Position),
            });
        }
        var dn = new LinetypeDefinition { Name = ten.Trim(), Description = moTa, Pattern = phan.Where(p => !p.LaChu).Select(p => p.Length).ToList() };
        if (chu.Count > 0) dn.Elements = phan;
        return new KetQua(true, "", dn, L, gop.Count, chu.Count, lech, loai);
    }
}
