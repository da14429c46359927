namespace GalbeLix.Core.Document;

/// <summary>Cách kết hợp nhiều điều kiện lọc (VA: tất cả; HOAC: một trong).</summary>
public enum SelectionFilterCombine
{
    And,
    Or,
}
