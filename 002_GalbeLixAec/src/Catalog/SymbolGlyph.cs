using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Nét vẽ ảnh xem trước 64×64 (trục y hướng xuống) cho một công cụ thư viện: khối "INSERT|tên" lấy hình của khối,
/// công cụ tường/cửa/cửa sổ vẽ biểu tượng đơn giản.
/// </summary>
public static class SymbolGlyph
{
    public sealed record Stroke(IReadOnlyList<Vec2> Points, bool Closed);

    private const double Co = 64, Le = 6;

    /// <summary>Khoá bộ đệm ảnh: tag cùng số khối của thư viện (thư viện gộp thêm DXF thì ảnh dựng lại).</summary>
    public static string PreviewCacheKey(string tag, ArchitectureCatalog catalog) => $"{tag}#{catalog.Blocks.Count}";

    public static IReadOnlyList<Stroke> PolylinesForTag(string tag, ArchitectureCatalog catalog)
    {
        var parts = (tag ?? "").Split('|', 2);
        var net = new List<Stroke>();
        switch (parts[0].ToUpperInvariant())
        {
            case "INSERT" when parts.Length > 1 && catalog.TimKhoi(parts[1]) is { } b:
                try { if (catalog.DungKhoi(b) is { } khoi) foreach (var e in khoi.Entities) NetCua(e, net); }
                catch (Exception) { net.Clear(); }   // khối DXF hỏng: ảnh trống, không làm đổ bảng thư viện
                break;
            case "WALL":
                net.Add(new([new(0, 0), new(100, 0), new(100, 20), new(0, 20)], true));
                break;
            case "DOOR":
                net.Add(new([new(0, 0), new(0, 100)], false));
                net.Add(new(Cung(new(0, 0), 100, 0, Math.PI / 2), false));
                break;
            case "WINDOW":
                net.Add(new([new(0, 0), new(100, 0), new(100, 20), new(0, 20)], true));
                net.Add(new([new(0, 10), new(100, 10)], false));
                break;
            default:
                net.Add(new([new(0, 0), new(100, 0), new(100, 100), new(0, 100)], true));
                break;
        }
        return VuaKhung(net);
    }

    private static void NetCua(Entity e, List<Stroke> net)
    {
        switch (e)
        {
            case CadLine l: net.Add(new([l.Start, l.End], false)); break;
            case CadPolyline p when p.Vertices.Count > 1: net.Add(new(p.Vertices.ToList(), p.IsClosed)); break;
            case CadCircle c: net.Add(new(Cung(c.Center, c.Radius, 0, 2 * Math.PI), true)); break;
            case CadArc a: net.Add(new(CungBaDiem(a.Start, a.Mid, a.End), false)); break;
        }
    }

    private static List<Vec2> Cung(Vec2 tam, double r, double a0, double a1, int n = 24)
        => Enumerable.Range(0, n + 1).Select(i => tam + new Vec2(Math.Cos(a0 + (a1 - a0) * i / n), Math.Sin(a0 + (a1 - a0) * i / n)) * r).ToList();

    /// <summary>Cung qua ba điểm (đầu, giữa, cuối); ba điểm thẳng hàng thì giữ đường gấp khúc.</summary>
    private static List<Vec2> CungBaDiem(Vec2 p, Vec2 q, Vec2 s)
    {
        double d = 2 * (p.X * (q.Y - s.Y) + q.X * (s.Y - p.Y) + s.X * (p.Y - q.Y));
        if (Math.Abs(d) < 1e-12) return [p, q, s];
        double p2 = p.X * p.X + p.Y * p.Y, q2 = q.X * q.X + q.Y * q.Y, s2 = s.X * s.X + s.Y * s.Y;
        var tam = new Vec2((p2 * (q.Y - s.Y) + q2 * (s.Y - p.Y) + s2 * (p.Y - q.Y)) / d,
                           (p2 * (s.X - q.X) + q2 * (p.X - s.X) + s2 * (q.X - p.X)) / d);
        double Goc(Vec2 v) => Math.Atan2(v.Y - tam.Y, v.X - tam.X);
        double a0 = Goc(p), am = Goc(q), a1 = Goc(s);
        double Chuan(double a) { while (a < a0) a += 2 * Math.PI; return a; }
        // Đi ngược chiều kim đồng hồ từ đầu tới cuối; điểm giữa không nằm trên đường đó thì đi chiều kia.
        a1 = Chuan(a1);
        if (Chuan(am) > a1) a1 -= 2 * Math.PI;
        return Cung(tam, (p - tam).Length, a0, a1);
    }

    /// <summary>Co giãn đều mọi nét vào ô 64×64 chừa lề, lật trục y cho ảnh.</summary>
    private static IReadOnlyList<Stroke> VuaKhung(List<Stroke> net)
    {
        var diem = net.SelectMany(s => s.Points).ToList();
        if (diem.Count == 0) return net;
        double x0 = diem.Min(p => p.X), x1 = diem.Max(p => p.X), y0 = diem.Min(p => p.Y), y1 = diem.Max(p => p.Y);
        double tl = (Co - 2 * Le) / Math.Max(1e-9, Math.Max(x1 - x0, y1 - y0));
        double dx = (Co - (x1 - x0) * tl) / 2, dy = (Co - (y1 - y0) * tl) / 2;
        return net.Select(s => new Stroke(s.Points.Select(p => new Vec2(dx + (p.X - x0) * tl, Co - dy - (p.Y - y0) * tl)).ToList(), s.Closed)).ToList();
    }
}
