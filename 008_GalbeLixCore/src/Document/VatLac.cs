using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Vật lạc: đối tượng nằm rất xa phần còn lại của bản vẽ (thường do nhập tệp hay gõ sai toạ độ),
/// làm khung nhìn toàn bản vẽ lúc mở thu nhỏ tới mức không thấy gì.
/// </summary>
public static class VatLac
{
    /// <summary>Xa hơn chừng này lần khoảng cách trung vị tới tâm trung vị thì tính là lạc.</summary>
    public const double HeSoXa = 1000;

    /// <summary>Câu cảnh báo khi bản vẽ có vật lạc; null khi không có.</summary>
    public static string? CanhBao(ProjectDocument doc)
    {
        var tam = new List<Vec2>();
        foreach (Entity e in doc.ActiveEntities)
        {
            if (!e.TryGetBounds(out Vec2 min, out Vec2 max)) continue;
            var c = new Vec2((min.X + max.X) / 2, (min.Y + max.Y) / 2);
            if (double.IsFinite(c.X) && double.IsFinite(c.Y)) tam.Add(c);
        }
        // Two objects have no "rest of the drawing" to stray from.
        if (tam.Count < 3) return null;
        var giua = new Vec2(TrungVi(tam.Select(c => c.X)), TrungVi(tam.Select(c => c.Y)));
        var xa = tam.Select(c => Vec2.Distance(c, giua)).ToList();
        // A floor of 1 mm keeps a drawing whose objects share one centre from flagging everything.
        double moc = Math.Max(TrungVi(xa), 1) * HeSoXa;
        int soLac = xa.Count(d => d > moc);
        return soLac == 0 ? null
            : $"Bản vẽ có {soLac} đối tượng nằm rất xa phần còn lại — khung nhìn toàn bản vẽ sẽ rất nhỏ. " +
              "Dùng QSELECT hoặc ZOOM để tìm và xoá nếu đó là vật lạc.";
    }

    private static double TrungVi(IEnumerable<double> so)
    {
        var ds = so.OrderBy(v => v).ToList();
        return ds.Count % 2 == 1 ? ds[ds.Count / 2] : (ds[ds.Count / 2 - 1] + ds[ds.Count / 2]) / 2;
    }
}
