using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Dựng các kích thước tạm của nhập động (DYNMODE bit 2): đoạn thẳng (dài + góc), hình chữ nhật
/// (rộng + cao), bán kính, và khi kéo grip. <c>tiLe</c> là đơn vị thế giới trên một pixel.
/// </summary>
public static class KichThuocTamDong
{
    /// <summary>Đường kích thước lệch khỏi vật đo bao nhiêu pixel.</summary>
    private const double LechPx = 30.0;

    /// <summary>Góc (°) của vector, trong [0, 360).</summary>
    public static double GocDo(Vec2 v)
    {
        double g = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI;
        return g < 0 ? g + 360 : g;
    }

    /// <summary>Kích thước đoạn a–b lệch <paramref name="lech"/> theo pháp tuyến đơn vị <paramref name="phap"/>.</summary>
    public static KichThuocTam ThangLech(Vec2 a, Vec2 b, Vec2 phap, double lech, double giaTri, string chu, int o)
    {
        Vec2 da = a + phap * lech, db = b + phap * lech;
        return new KichThuocTam(LoaiKichThuocTam.DoanDuoi, o, chu, (da + db) * 0.5, giaTri)
        {
            DiemA = a, DiemB = b, DuongA = da, DuongB = db,
        };
    }

    /// <summary>Chiều dài (ô 0) và góc (ô 1) của đoạn từ gốc tới con trỏ.</summary>
    public static IReadOnlyList<KichThuocTam> DoanThang(Vec2 goc, Vec2 conTro, double tiLe, DraftingSettings s)
    {
        Vec2 v = conTro - goc;
        double dai = v.Length;
        if (!(dai > 1e-9) || !double.IsFinite(dai)) return [];
        Vec2 don = v * (1.0 / dai);
        double gocDo = GocDo(v);
        double giua = gocDo / 2 * Math.PI / 180.0;
        var goc0 = new KichThuocTam(LoaiKichThuocTam.GocXoay, 1, LuprecCommand.DinhDangGocDo(gocDo, s) + "°",
            goc + new Vec2(Math.Cos(giua), Math.Sin(giua)) * dai, gocDo)
        {
            Tam = goc, BanKinh = dai, GocDauDo = 0, GocQuetDo = gocDo,
        };
        return [ThangLech(goc, conTro, new Vec2(-don.Y, don.X), LechPx * tiLe, dai, LuprecCommand.DinhDangDoDai(dai, s), 0), goc0];
    }

    /// <summary>Chiều rộng (ô 0) và chiều cao (ô 1) của hình chữ nhật góc gốc – con trỏ.</summary>
    public static IReadOnlyList<KichThuocTam> ChuNhat(Vec2 goc, Vec2 conTro, double tiLe, DraftingSettings s)
    {
        double rong = Math.Abs(conTro.X - goc.X), cao = Math.Abs(conTro.Y - goc.Y);
        double lech = LechPx * tiLe;
        // Both dimensions sit outside the rectangle: width on the side of the base point, height
        // on the side of the cursor.
        var ngang = ThangLech(goc, new Vec2(conTro.X, goc.Y), new Vec2(0, conTro.Y >= goc.Y ? -1 : 1), lech,
            rong, LuprecCommand.DinhDangDoDai(rong, s), 0);
        var doc = ThangLech(new Vec2(conTro.X, goc.Y), conTro, new Vec2(conTro.X >= goc.X ? 1 : -1, 0), lech,
            cao, LuprecCommand.DinhDangDoDai(cao, s), 1);
        return [ngang, doc];
    }

    /// <summary>Bán kính từ tâm tới con trỏ (ô 0), đo ngay trên đường tâm – con trỏ.</summary>
    public static IReadOnlyList<KichThuocTam> BanKinh(Vec2 tam, Vec2 conTro, double tiLe, DraftingSettings s)
    {
        double r = Vec2.Distance(tam, conTro);
        return r > 1e-9 && double.IsFinite(r)
            ? [ThangLech(tam, conTro, new Vec2(0, 0), 0, r, LuprecCommand.DinhDangDoDai(r, s), 0)]
            : [];
    }

    /// <summary>
    /// Kích thước khi kéo grip <paramref name="chiSo"/> tới <paramref name="tayKeo"/>: đầu đoạn thẳng → dài + góc
    /// từ đầu kia; grip góc phần tư của đường tròn → bán kính; đỉnh đa tuyến → hai cạnh kề. Vật khác: không có.
    /// </summary>
    public static IEnumerable<KichThuocTam> KhiKeoGrip(Entity vat, int chiSo, Vec2 tayKeo, double tiLe, DraftingSettings s)
    {
        switch (vat)
        {
            case CadLine l when chiSo is 0 or 1:
                return DoanThang(chiSo == 0 ? l.End : l.Start, tayKeo, tiLe, s);
            case CadCircle c when chiSo is >= 1 and <= 4:
                return BanKinh(c.Center, tayKeo, tiLe, s);
            case CadPolyline pl when chiSo >= 0 && chiSo < pl.Vertices.Count:
                var ds = new List<KichThuocTam>();
                int n = pl.Vertices.Count;
                int truoc = chiSo > 0 ? chiSo - 1 : pl.IsClosed && n > 2 ? n - 1 : -1;
                int sau = chiSo < n - 1 ? chiSo + 1 : pl.IsClosed && n > 2 ? 0 : -1;
                foreach (int k in new[] { truoc, sau })
                {
                    if (k < 0) continue;
                    Vec2 v = tayKeo - pl.Vertices[k];
                    double dai = v.Length;
                    if (!(dai > 1e-9)) continue;
                    ds.Add(ThangLech(pl.Vertices[k], tayKeo, new Vec2(-v.Y / dai, v.X / dai), LechPx * tiLe, dai,
                        LuprecCommand.DinhDangDoDai(dai, s), ds.Count));
                }
                return ds;
            default:
                return [];
        }
    }
}
