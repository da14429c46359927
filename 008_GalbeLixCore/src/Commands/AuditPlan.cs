using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Ba loại vấn đề AUDIT/RECOVER sửa được hoặc báo: thực thể trỏ tới lớp không có, INSERT thiếu định nghĩa
/// khối, định nghĩa khối rỗng (chỉ báo).
/// </summary>
public sealed class AuditPlan
{
    public IReadOnlyList<Entity> OrphanLayerEntities { get; private init; } = [];
    public IReadOnlyList<CadBlockReference> MissingBlockInserts { get; private init; } = [];
    public IReadOnlyList<string> EmptyBlockDefs { get; private init; } = [];

    public int OrphanLayerCount => OrphanLayerEntities.Count;
    public int MissingBlockInsertCount => MissingBlockInserts.Count;
    public int EmptyBlockDefCount => EmptyBlockDefs.Count;

    /// <summary>Khối rỗng chỉ được báo, không sửa.</summary>
    public bool HasFixableIssues => OrphanLayerCount > 0 || MissingBlockInsertCount > 0;
    public bool IsClean => !HasFixableIssues && EmptyBlockDefCount == 0;

    public static AuditPlan Analyze(ProjectDocument doc) => new()
    {
        OrphanLayerEntities = DocumentAudit.FindOrphanLayerEntities(doc),
        MissingBlockInserts = DocumentAudit.FindMissingBlockInserts(doc),
        EmptyBlockDefs = doc.Blocks.Where(kv => kv.Value.Entities.Count == 0).Select(kv => kv.Key).ToList(),
    };
}
