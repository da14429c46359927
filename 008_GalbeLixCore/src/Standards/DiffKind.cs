namespace GalbeLix.Core.Standards;

/// <summary>Loại khác biệt của một thực thể giữa hai bản vẽ (thêm, bớt, đổi).</summary>
public enum DiffKind
{
    Added,
    Removed,
    Changed,
}
