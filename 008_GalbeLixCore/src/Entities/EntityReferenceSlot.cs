namespace GalbeLix.Core.Entities;

/// <summary>Một con trỏ tham chiếu đã bị cắt: vật mang con trỏ, loại mối nối và Id đích cũ.</summary>
public sealed record EntityReferenceSlot(Entity Entity, string Kind, Guid OldId);
