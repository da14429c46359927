using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Các bộ quét toàn vẹn của tài liệu (AUDIT, chẩn đoán): mối nối hụt, Id trùng, lớp/tầng không tồn tại,
/// khối chèn thiếu định nghĩa. Chỉ đọc, trừ <see cref="ClearDanglingReferences"/>.
/// </summary>
public static class DocumentAudit
{
    /// <summary>Mọi thực thể của mọi construct, theo thứ tự construct rồi thứ tự vẽ.</summary>
    private static IEnumerable<Entity> MoiVat(ProjectDocument doc) =>
        doc.Constructs.SelectMany(c => c.Entities).Where(e => e is not null);

    public static IReadOnlyList<(Entity Entity, string Reference, Guid MissingId)> FindDanglingReferences(ProjectDocument doc) =>
        EntityReferenceRegistry.FindDangling(MoiVat(doc));

    public static IReadOnlyList<DuplicateIdGroup> FindDuplicateIds(ProjectDocument doc) =>
        MoiVat(doc).GroupBy(e => e.Id).Where(g => g.Count() > 1)
            .Select(g => new DuplicateIdGroup(g.Key, g.ToList())).ToList();

    public static IReadOnlyList<Entity> FindOrphanLayerEntities(ProjectDocument doc)
    {
        var lop = doc.Layers.Select(l => l.Id).ToHashSet();
        return MoiVat(doc).Where(e => !lop.Contains(e.LayerId)).ToList();
    }

    /// <summary>Tầng không tồn tại; Guid.Empty (chưa gán tầng) không tính.</summary>
    public static bool IsOrphanLevelId(ProjectDocument doc, Guid levelId) =>
        levelId != Guid.Empty && !doc.Levels.Any(l => l.Id == levelId);

    public static IReadOnlyList<Entity> FindOrphanLevelEntities(ProjectDocument doc) =>
        MoiVat(doc).Where(e => IsOrphanLevelId(doc, e.LevelId)).ToList();

    public static IReadOnlyList<CadBlockReference> FindMissingBlockInserts(ProjectDocument doc) =>
        MoiVat(doc).OfType<CadBlockReference>().Where(b => !doc.Blocks.ContainsKey(b.BlockName ?? "")).ToList();

    public static IReadOnlyList<(string BlockName, CadBlockReference Insert)> FindMissingBlockInsertsInBlocks(ProjectDocument doc) =>
        doc.Blocks.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .SelectMany(kv => kv.Value.Entities.OfType<CadBlockReference>()
                .Where(b => !doc.Blocks.ContainsKey(b.BlockName ?? ""))
                .Select(b => (kv.Key, b)))
            .ToList();

    /// <summary>Cắt các mối nối hụt đã tìm được; trả số mối nối đã cắt.</summary>
    public static int ClearDanglingReferences(ProjectDocument doc, IEnumerable<(Entity Entity, string Reference, Guid MissingId)> dangling)
    {
        int n = 0;
        foreach (var (e, kind, _) in dangling)
            if (EntityReferenceRegistry.TrySet(e, kind, null)) n++;
        return n;
    }

    /// <summary>Mã ngắn của một Id: tám ký tự hex đầu.</summary>
    public static string ShortId(Guid id) => id.ToString("N")[..8];

    /// <summary>Mô tả ngắn một thực thể: loại, lớp và mã ngắn.</summary>
    public static string DescribeEntity(ProjectDocument doc, Entity e)
    {
        var lop = doc.Layers.FirstOrDefault(l => l.Id == e.LayerId)?.Name ?? "?";
        return $"{e.EntityType} trên lớp '{lop}' (mã {ShortId(e.Id)})";
    }
}
