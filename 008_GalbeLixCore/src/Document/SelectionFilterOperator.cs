namespace GalbeLix.Core.Document;

/// <summary>Cách so giá trị của một điều kiện lọc (bằng hoặc khác).</summary>
public enum SelectionFilterOperator
{
    Equal,
    NotEqual,
}
