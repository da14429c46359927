using GalbeLix.Core.Document;

namespace GalbeLix.IO;

/// <summary>
/// Bản DTO của một bộ lọc (<see cref="SelectionFilterSet"/>) cho JSON — đóng gói một
/// <see cref="SelectionFilterCombine"/> cùng danh sách điều kiện (<see cref="SelectionFilterConditionDto"/>).
/// </summary>
public sealed class SelectionFilterSetDto
{
    /// <summary>Cách kết hợp nhiều điều kiện (<see cref="SelectionFilterCombine"/>).</summary>
    public SelectionFilterCombine Combine { get; set; }

    /// <summary>Các điều kiện trong danh sách — dựng lại thành <see cref="SelectionFilterSet.Conditions"/>.</summary>
    public List<SelectionFilterConditionDto> Conditions { get; set; } = new();

    /// <summary>Đóng gói <paramref name="set"/> thành DTO.</summary>
    public static SelectionFilterSetDto From(SelectionFilterSet set)
        => new()
        {
            Combine = set.Combine,
            Conditions = set.Conditions.Select(SelectionFilterConditionDto.From).ToList(),
        };

    /// <summary>Dựng lại thành bộ lọc runtime.</summary>
    public SelectionFilterSet ToSet()
        => new()
        {
            Combine = Combine,
            Conditions = Conditions.Select(c => c.ToCondition()).ToList(),
        };
}

/// <summary>
/// Bản DTO của một điều kiện lọc (<see cref="SelectionFilterCondition"/>) — hai enum (<see cref="Property"/>/
/// <see cref="Operator"/>) cùng giá trị dạng văn bản (<see cref="Value"/>).
/// </summary>
public sealed class SelectionFilterConditionDto
{
    /// <summary>Thuộc tính của đối tượng mà điều kiện kiểm tra (<see cref="SelectionFilterProperty"/>).</summary>
    public SelectionFilterProperty Property { get; set; }

    /// <summary>Cách kiểm tra giá trị (<see cref="SelectionFilterOperator"/>).</summary>
    public SelectionFilterOperator Operator { get; set; }

    /// <summary>Giá trị so sánh đã lưu dạng văn bản.</summary>
    public string Value { get; set; } = "";

    /// <summary>Đóng gói <paramref name="condition"/> thành DTO.</summary>
    public static SelectionFilterConditionDto From(SelectionFilterCondition condition)
        => new()
        {
            Property = condition.Property,
            Operator = condition.Operator,
            Value = condition.Value,
        };

    /// <summary>Dựng lại thành điều kiện runtime.</summary>
    public SelectionFilterCondition ToCondition()
        => new(Property, Operator, Value);
}
