using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Nhập 2D symbol từ DXF khi <see cref="Libraries.SymbolDatasheet"/> tìm thấy ký hiệu
/// nhưng YAML không bơm geometry (symbol 2D intentional). Chỉ 2D DXF.
/// </summary>
public static class DxfSymbolImporter
{
    // ≠ Insert trong Insert → không treo trên file xấu/vô hạn.
    private const int SauToiDa = 8;

    /// <summary>
    /// Đọc DXF, mở Insert trong model space/block chính, map bằng DWG faithfulness path, gói thành
    /// <see cref="BlockDefinition"/>. Null nếu không File.Exists / không gì hữu ích.
    /// </summary>
    public static BlockDefinition? TryImport(string dxfPath, string blockName,
        double scale = 25.4)
    {
        // Failures return null instead of throwing: a missing file here, and any read or mapping
        // exception in the catch below.
        if (!File.Exists(dxfPath)) return null;
        try
        {
            var cad = DxfReader.Read(dxfPath);
            var ents = new List<Entity>();

            foreach (var ent in cad.Entities) ThemHinh(ents, ent, 0);

            // When model space yields nothing, the first non-reserved block that yields at least
            // one entity is used; later blocks are ignored.
            if (ents.Count == 0)
            {
                // Model trống → còn block khác. Trả từ block có ít nhất một entity.
                foreach (var br in cad.BlockRecords)
                {
                    if (IsReserved(br.Name)) continue;
                    foreach (var ent in br.Entities) ThemHinh(ents, ent, 0);
                    if (ents.Count > 0) break;
                }
            }

            if (ents.Count == 0) return null;

            // Tỉ lệ khác 1 → nhân tọa độ.
            if (Math.Abs(scale - 1.0) > 1e-12)
            {
                foreach (var e in ents)
                    e.Transform(p => new Vec2(p.X * scale, p.Y * scale));
            }

            // Insert với basePoint lệch (0,0) → ký hiệu chèn lệch. Dịch
            // hình đã map về tâm gốc trước khi gói BlockDefinition.
            CenterAtOrigin(ents);

            return new BlockDefinition
            {
                Name = blockName,
                Entities = ents,
            };
        }
        catch
        {
            return null;
        }
    }

    private static bool IsReserved(string? name) =>
        name is not null && ACadSharpDwgExchange.IsReservedBlockName(name);

    /// <summary>Hình học hoặc mở Insert. Insert invisible bị bỏ.</summary>
    private static void ThemHinh(List<Entity> ra, ACadSharp.Entities.Entity ent, int sau)
    {
        // Invisible entities are dropped before the Insert check, so a hidden Insert drops its
        // whole block.
        if (ent.IsInvisible) return;
        if (ent is Insert chen)
        {
            MoBanChen(ra, chen, sau);
            return;
        }
        var mapped = ACadSharpDwgExchange.MapAcEntity(ent, Guid.Empty, Guid.Empty, false);
        if (mapped is not null) ra.Add(mapped);
    }

    /// <summary>
    /// Mở CadBlockReference trong DXF symbol ra entity gốc với
    /// RaToaDoBanVe. Insert lồng trong block được mở đệ quy tới độ sâu giới hạn; block rỗng bị bỏ.
    /// </summary>
    private static void MoBanChen(List<Entity> ra, Insert chen, int sau)
    {
        // Depth counts Insert nesting; at SauToiDa the reference and everything under it are
        // dropped without notice.
        if (sau >= SauToiDa) return;
        var block = chen.Block;
        if (block is null) return;

        var mapped = ACadSharpDwgExchange.MapAcEntity(chen, Guid.Empty, Guid.Empty, false);
        // Without a mapped CadBlockReference there is no placement transform, so the whole
        // insertion is dropped.
        if (mapped is not CadBlockReference banChen) return;

        var forBlock = new List<Entity>();
        foreach (var ent in block.Entities) ThemHinh(forBlock, ent, sau + 1);
        if (forBlock.Count == 0) return;

        // BasePoint của block = origin cục bộ; tọa độ không hữu hạn → dùng gốc (0,0).
        var bp = block.BlockEntity?.BasePoint ?? CSMath.XYZ.Zero;
        // A non-finite base point falls back to (0,0) so a NaN does not spread through every
        // transformed point.
        var goc = double.IsFinite(bp.X) && double.IsFinite(bp.Y)
            ? new Vec2(bp.X, bp.Y)
            : default(Vec2);
        foreach (var e in forBlock)
            e.Transform(p => banChen.RaToaDoBanVe(p - goc));

        ra.AddRange(forBlock);
    }

    private static void CenterAtOrigin(List<Entity> ents)
    {
        // Centre is the plain mean of all snap points, not the bounding-box centre, so entities
        // with many snap points pull it toward them.
        var pts = ents.SelectMany(e => e.GetSnapPoints()).ToList();
        // With no snap points the geometry is left where it is.
        if (pts.Count == 0) return;
        double cx = pts.Average(p => p.X);
        double cy = pts.Average(p => p.Y);
        var origin = new Vec2(cx, cy);
        foreach (var e in ents) e.Transform(p => p - origin);
    }

    /// <summary>Internal helper for MEP faithfulness tests.</summary>
    public static CadEllipse? MapEllipseLoose(global::ACadSharp.Entities.Ellipse ellipse, Guid layerId, Guid levelId)
        => ACadSharpDwgExchange.MapEllipse(ellipse, layerId, levelId);
}
