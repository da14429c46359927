namespace GalbeLix.Core.Document;

/// <summary>Số liệu tóm tắt của tài liệu cho STATUS: số đối tượng, lớp, khối, tầng hiện hành, đơn vị, hộp bao.</summary>
public sealed record DocumentStats(
    int EntityCount, int LayerCount, int BlockCount, string ActiveLevelName, string Units,
    bool HasExtents, double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>Đếm đối tượng của không gian đang dùng; hộp bao gộp các đối tượng có hộp bao.</summary>
    public static DocumentStats Collect(ProjectDocument doc)
    {
        var vat = doc.ActiveEntities.ToList();
        bool co = false;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var e in vat)
        {
            if (e.IsUnbounded || !e.TryGetBounds(out var min, out var max)) continue;
            co = true;
            x0 = Math.Min(x0, min.X); y0 = Math.Min(y0, min.Y);
            x1 = Math.Max(x1, max.X); y1 = Math.Max(y1, max.Y);
        }
        return new DocumentStats(vat.Count, doc.Layers.Count, doc.Blocks.Count, doc.ActiveLevel?.Name ?? "",
            doc.Units, co, co ? x0 : 0, co ? y0 : 0, co ? x1 : 0, co ? y1 : 0);
    }
}
