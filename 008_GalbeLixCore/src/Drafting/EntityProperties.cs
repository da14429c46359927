using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>Đổi thuộc tính chung của một tập thực thể (CHANGE, CHPROP, SETBYLAYER, MATCHPROP).</summary>
public static class EntityProperties
{
    /// <summary>Chuyển sang lớp <paramref name="layerName"/> (tạo lớp khi chưa có).</summary>
    public static void SetLayerByName(ProjectDocument doc, IEnumerable<Entity> entities, string layerName)
    {
        var lop = doc.GetOrCreateLayer(layerName);
        foreach (var e in entities) e.LayerId = lop.Id;
    }

    public static void SetColorByIndex(ProjectDocument doc, IEnumerable<Entity> entities, int colorIndex)
    {
        foreach (var e in entities) e.ColorIndex = colorIndex;
    }

    /// <summary>Màu, kiểu nét, bề dày nét và độ trong suốt về ByLayer.</summary>
    public static void SetByLayer(IEnumerable<Entity> entities)
    {
        foreach (var e in entities)
        {
            e.ColorIndex = AciColor.ByLayer;
            e.TrueColorRgb = null;
            e.LinetypeName = "ByLayer";
            e.LineweightMm = 0;
            e.Transparency = 0;
            e.TransparencyMode = TransparencyMode.ByLayer;
        }
    }

    /// <summary>MATCHPROP: chép lớp, màu, kiểu nét và tỉ lệ nét, bề dày nét, độ trong suốt từ nguồn sang đích.</summary>
    public static void CopyMatchProperties(Entity source, Entity target)
    {
        target.LayerId = source.LayerId;
        target.ColorIndex = source.ColorIndex;
        target.TrueColorRgb = source.TrueColorRgb;
        target.LinetypeName = source.LinetypeName;
        target.LinetypeScale = source.LinetypeScale;
        target.LineweightMm = source.LineweightMm;
        target.Transparency = source.Transparency;
        target.TransparencyMode = source.TransparencyMode;
    }
}
