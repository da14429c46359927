namespace GalbeLix.Core.Commands;

/// <summary>Lỗi kế hoạch chèn khối của bảng INSERT (None = chèn được).</summary>
public enum InsertPlanError
{
    None,
    NoBlockName,
    BadInsertionPoint,
    BadScale,
    BadRotation,
}
