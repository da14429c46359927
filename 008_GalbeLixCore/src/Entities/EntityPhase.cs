namespace GalbeLix.Core.Entities;

/// <summary>Phase theo bảng liệt kê cũ (tệp cũ ghi số); nay lưu bằng tên trong <see cref="Entity.PhaseName"/>.</summary>
public enum EntityPhase
{
    Existing,
    Proposed,
    Demolition,
}
