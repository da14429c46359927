using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.Aec.Model;

/// <summary>Một lớp cấu tạo của một bức tường cụ thể, kèm khối lượng và giá theo vật liệu của lớp.</summary>
public readonly record struct WallLayerQuantity(
    string WallStyleName,
    string MaterialName,
    WallLayerRole Role,
    double ThicknessMm,
    double FaceAreaM2,
    double VolumeM3,
    double MassKg,
    double CostVnd);

/// <summary>Tổng khối lượng của một vật liệu qua mọi lớp tường.</summary>
public readonly record struct MaterialQuantity(
    string MaterialName,
    MaterialTakeoffUnit TakeoffUnit,
    double FaceAreaM2,
    double VolumeM3,
    double MassKg,
    double CostVnd);

public static class WallQuantityTakeoff
{
    /// <summary>
    /// Wall coordinates and thicknesses are in millimetres.
    /// </summary>
    private const double MmPerM = 1000.0;

    public static IReadOnlyList<WallLayerQuantity> ForWall(
        AecWall wall, WallStyle? style, MaterialCatalog? materials, double heightMm,
        double openingAreaM2 = 0.0)
    {
        var lengthM = (wall.End - wall.Start).Length / MmPerM;
        var heightM = heightMm / MmPerM;
        // A negative opening area is ignored, and openings larger than the face leave zero rather
        // than a negative area. For example, 5000 × 3000 mm is 15 m², minus 1.89 m², giving 13.11
        // m².
        var faceAreaM2 = Math.Max(0.0, lengthM * heightM - Math.Max(0.0, openingAreaM2));

        // Tường không có cấu tạo style chỉ tạo một quantity theo độ dày của chính tường.
        if (style == null || !style.HasLayers)
            return [Layer(wall.StyleName, "", WallLayerRole.Structure, wall.Thickness, faceAreaM2, null)];

        var results = new List<WallLayerQuantity>(style.Layers.Count);
        foreach (var layer in style.Layers)
            results.Add(Layer(style.Name, layer.MaterialName, layer.Role, layer.ThicknessMm,
                faceAreaM2, materials?.Find(layer.MaterialName)));
        return results;
    }

    private static WallLayerQuantity Layer(
        string styleName, string materialName, WallLayerRole role, double thicknessMm,
        double faceAreaM2, MaterialDefinition? material)
    {
        // For example, 13.11 m² at 200 mm gives 2.622 m³.
        var volumeM3 = faceAreaM2 * (thicknessMm / MmPerM);
        var massKg = material == null ? 0.0 : volumeM3 * material.DensityKgPerM3;
        // Area-priced materials are charged per m² of face; every other unit is charged per m³.
        var cost = material?.TakeoffUnit == MaterialTakeoffUnit.Area ? faceAreaM2 : volumeM3;
        var costVnd = material == null ? 0.0 : cost * material.SafeWasteFactor * material.UnitPriceVnd;
        return new WallLayerQuantity(styleName, materialName, role, thicknessMm,
            faceAreaM2, volumeM3, massKg, costVnd);
    }

    /// <summary>
    /// Diện tích lỗ trừ khỏi mặt tường — chặn bên dưới bởi <paramref name="heightMm"/>: một
    /// cửa nhô qua trần chỉ choán phần nằm trong tường mới có nghĩa là lượng vật liệu bỏ đi.
    /// </summary>
    public static double OpeningAreaM2(
        AecWall wall, System.Collections.Generic.IEnumerable<AecHostedOpening> openings,
        double heightMm = double.PositiveInfinity)
        => wall.OpeningAreaMm2(heightMm, openings) / (MmPerM * MmPerM);

    /// <summary>
    /// Liệt kê từng lớp của mọi wall trong tài liệu; thiếu style vẫn dùng độ dày wall. Mỗi
    /// wall trừ lỗ của chính mình và đúng cao độ nó mang (Level → EffectiveHeightMm).
    /// </summary>
    public static IReadOnlyList<WallLayerQuantity> ForDocument(
        ProjectDocument doc, StyleLibrary styles, double defaultWallHeightMm)
    {
        var results = new List<WallLayerQuantity>();
        foreach (var construct in doc.Constructs)
        {
            // No matching level passes null on to EffectiveHeightMm.
            var level = doc.Levels.FirstOrDefault(l => l.Id == construct.LevelId);
            // Listed once per construct and reused for each of its walls.
            var openings = construct.Entities.OfType<AecHostedOpening>().ToList();
            foreach (var wall in construct.Entities.OfType<AecWall>())
            {
                var heightMm = wall.EffectiveHeightMm(level, defaultWallHeightMm);
                results.AddRange(ForWall(wall, styles.FindWall(wall.StyleName),
                    styles.Materials, heightMm, OpeningAreaM2(wall, openings, heightMm)));
            }
        }
        return results;
    }

    /// <summary>
    /// Cộng quantity cùng vật liệu nhưng style/lớp khác. Giữ thứ tự gặp đầu tiên; tên vật
    /// liệu so không phân biệt hoa thường.
    /// </summary>
    public static IReadOnlyList<MaterialQuantity> ByMaterial(
        System.Collections.Generic.IEnumerable<WallLayerQuantity> rows,
        MaterialCatalog? materials = null)
    {
        var order = new System.Collections.Generic.List<string>();
        var acc = new System.Collections.Generic.Dictionary<string, MaterialQuantity>(
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            // Names differing only in case share one entry under the first spelling seen.
            if (!acc.TryGetValue(row.MaterialName, out var existing))
            {
                order.Add(row.MaterialName);
                existing = new MaterialQuantity(row.MaterialName,
                    materials?.Find(row.MaterialName)?.TakeoffUnit ?? MaterialTakeoffUnit.Count,
                    0, 0, 0, 0);
            }
            // MaterialQuantity is a struct copy, so the sum must be stored back.
            acc[row.MaterialName] = existing with
            {
                FaceAreaM2 = existing.FaceAreaM2 + row.FaceAreaM2,
                VolumeM3 = existing.VolumeM3 + row.VolumeM3,
                MassKg = existing.MassKg + row.MassKg,
                CostVnd = existing.CostVnd + row.CostVnd
            };
        }
        // Output follows first appearance, not dictionary order.
        return order.Select(name => acc[name]).ToList();
    }
}
