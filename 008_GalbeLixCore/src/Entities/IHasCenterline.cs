using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Vật có đường tim (tường ...): kích thước neo vào nó đi theo hai đầu đường tim.</summary>
public interface IHasCenterline
{
    Guid Id { get; }
    Vec2 Start { get; }
    Vec2 End { get; }
}
