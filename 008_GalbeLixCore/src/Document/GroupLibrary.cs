namespace GalbeLix.Core.Document;

/// <summary>Các nhóm có tên của bản vẽ; tên không phân biệt hoa thường.</summary>
public sealed class GroupLibrary
{
    public Dictionary<string, EntityGroup> Groups { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lưu (hoặc ghi đè) nhóm <paramref name="name"/> với bản chép của danh sách id.</summary>
    public void Save(string name, IEnumerable<Guid> entityIds) =>
        Groups[name] = new EntityGroup { Name = name, EntityIds = entityIds.ToList() };

    public bool Remove(string name) => Groups.Remove(name);

    public IEnumerable<string> Names() => Groups.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

    /// <summary>Nhóm đầu tiên chứa id này, hoặc null.</summary>
    public EntityGroup? FindContainingEntity(Guid entityId) =>
        Groups.Values.FirstOrDefault(g => g.EntityIds.Contains(entityId));
}
