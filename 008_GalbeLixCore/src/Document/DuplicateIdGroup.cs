using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>Các thực thể cùng mang một Id, theo thứ tự gặp trong tài liệu (cái đầu giữ Id khi sửa).</summary>
public sealed record DuplicateIdGroup(Guid Id, IReadOnlyList<Entity> Entities)
{
    public int Count => Entities.Count;
}
