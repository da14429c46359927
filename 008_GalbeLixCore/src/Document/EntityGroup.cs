namespace GalbeLix.Core.Document;

/// <summary>Nhóm đối tượng có tên (GROUP): danh sách id thành viên.</summary>
public sealed class EntityGroup
{
    public string Name { get; set; } = "";
    public List<Guid> EntityIds { get; set; } = new();
}
