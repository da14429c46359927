namespace GalbeLix.Core.Commands;

/// <summary>Loại chữ FIND tìm trong (gộp cờ).</summary>
[Flags]
public enum FindTextTypes
{
    SingleOrMultiline = 1,
    AttributeValue = 2,
    DimensionOrLeader = 4,
    TableText = 8,
    Hyperlink = 16,
    All = SingleOrMultiline | AttributeValue | DimensionOrLeader | TableText | Hyperlink,
}
