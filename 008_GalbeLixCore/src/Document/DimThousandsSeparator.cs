namespace GalbeLix.Core.Document;

/// <summary>Dấu nhóm hàng nghìn của trị số kích thước.</summary>
public enum DimThousandsSeparator
{
    None,
    Comma,
    Period,
    Space,
}
