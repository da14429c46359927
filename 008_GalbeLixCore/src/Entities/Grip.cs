using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Một grip của entity: chỉ số do entity tự đặt, vị trí thế giới, loại hiển thị và hướng kéo (null = tự do).</summary>
public readonly record struct Grip(Guid EntityId, int Index, Vec2 Position, GripKind Kind = GripKind.Normal, Vec2? Huong = null);
