namespace GalbeLix.Core.Entities;

/// <summary>
/// Cách hiểu <see cref="Entity.Transparency"/>: Legacy dùng thẳng số 0..90 của vật (0 = theo lớp khi vẽ);
/// ByLayer / ByBlock lấy của lớp / khối chứa; Explicit là giá trị riêng đã chốt.
/// </summary>
public enum TransparencyMode
{
    Legacy,
    ByLayer,
    ByBlock,
    Explicit,
}
