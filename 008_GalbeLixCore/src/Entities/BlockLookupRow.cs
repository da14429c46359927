namespace GalbeLix.Core.Entities;

/// <summary>Một hàng bảng tra của khối động: nhãn hàng và giá trị theo tên tham số.</summary>
public sealed class BlockLookupRow
{
    public string Label { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public BlockLookupRow Clone() => new()
    {
        Label = Label,
        Values = new Dictionary<string, string>(Values ?? new(), StringComparer.OrdinalIgnoreCase),
    };
}
