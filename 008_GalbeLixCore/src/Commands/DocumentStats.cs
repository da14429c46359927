using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>Số liệu tóm tắt của bản vẽ cho STATUS: số đối tượng, lớp, khối, tầng hiện hành, đơn vị và khung bao.</summary>
public sealed record DocumentStats(int EntityCount, int LayerCount, int BlockCount, string ActiveLevelName, string Units,
    bool HasExtents, double MinX, double MinY, double MaxX, double MaxY)
{
    public static DocumentStats Collect(ProjectDocument doc)
    {
        var vat = doc.ActiveEntities.ToList();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool co = false;
        foreach (var e in vat)
        {
            if (e.IsUnbounded || !e.TryGetBounds(out var a, out var b)) continue;
            co = true;
            minX = Math.Min(minX, a.X); minY = Math.Min(minY, a.Y);
            maxX = Math.Max(maxX, b.X); maxY = Math.Max(maxY, b.Y);
        }
        return new DocumentStats(vat.Count, doc.Layers.Count, doc.Blocks.Count, doc.ActiveLevel?.Name ?? "(không có)", doc.Units,
            co, co ? minX : 0, co ? minY : 0, co ? maxX : 0, co ? maxY : 0);
    }
}
