namespace GalbeLix.Core.Commands;

/// <summary>Toán tử so sánh của QSELECT (SelectAll = chọn hết, không xét giá trị).</summary>
public enum QSelectOperator
{
    Equals,
    NotEqual,
    Greater,
    Less,
    Wildcard,
    SelectAll,
}
