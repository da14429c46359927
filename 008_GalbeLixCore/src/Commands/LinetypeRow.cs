namespace GalbeLix.Core.Commands;

/// <summary>Một dòng trong bảng Quản lý kiểu nét.</summary>
public sealed record LinetypeRow(
    string Name,
    string Description,
    IReadOnlyList<double> Pattern,
    bool IsSystem
);
