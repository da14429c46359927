using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>Helper thao tác với EntityGroup.</summary>
public static class DocumentGroups
{
    public static EntityGroup? FindGroupContaining(ProjectDocument doc, Guid entityId) =>
        doc.Groups.FindContainingEntity(entityId);

    /// <summary>
    /// Entity sẽ đi cùng khi kéo entity này: <b>cả nhóm</b> nếu chọn trong nhóm
    /// (hành vi AutoCAD), ngược lại mỗi entity là một đơn vị.
    ///
    /// <para>Trước đây ba lệnh sửa riêng ba bản; kéo thì được nhóm, di chuyển và copy
    /// thì không — đúng lỗi "chỗ này có kiểm tra mà chỗ khác không".</para>
    /// </summary>
    public static IEnumerable<Entity> ExpandMembers(ProjectDocument doc, Guid entityId)
    {
        var group = FindGroupContaining(doc, entityId);
        if (group is null)
        {
            // Only the active construct is searched, so an entity in another construct expands to
            // nothing.
            var single = doc.ActiveConstruct?.Entities.FirstOrDefault(e => e.Id == entityId);
            return single is null ? [] : [single];
        }

        var construct = doc.ActiveConstruct;
        if (construct is null) return [];
        // Group ids that have no live entity are silently dropped instead of throwing.
        return group.EntityIds.Select(id => construct.Entities.FirstOrDefault(e => e.Id == id))
                              .Where(e => e is not null)
                              .Cast<Entity>();
    }

    /// <summary>Bỏ id mồ côi khỏi nhóm; nếu nhóm rỗng thì tan nhóm.</summary>
    public static void PruneMissingEntities(ProjectDocument doc, EntityGroup group)
    {
        var construct = doc.ActiveConstruct;
        if (construct is null) return;

        // Liveness is judged only against the active construct, so ids of entities in other
        // constructs are removed as well.
        var live = construct.Entities.Select(e => e.Id).ToHashSet();
        group.EntityIds.RemoveAll(id => !live.Contains(id));
        // A group is dissolved only when it becomes empty; the method below is stricter and
        // dissolves at fewer than 2 members.
        if (group.EntityIds.Count == 0)
            doc.Groups.Remove(group.Name);
    }

    /// <summary>
    /// Gỡ một vật khỏi MỌI nhóm chứa nó, rồi tan nhóm nào còn dưới 2 thành viên.
    /// </summary>
    public static void RemoveEntityFromAllGroups(ProjectDocument doc, Guid entityId)
    {
        // The groups are copied with ToList first because removing a group while enumerating the
        // live collection would throw.
        foreach (var group in doc.Groups.Groups.Values.ToList())
        {
            group.EntityIds.Remove(entityId);
            // A group left with one member is dissolved, since a one-member group has nothing to
            // hold together.
            if (group.EntityIds.Count < 2) doc.Groups.Remove(group.Name);
        }
    }
}
