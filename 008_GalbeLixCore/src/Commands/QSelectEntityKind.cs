namespace GalbeLix.Core.Commands;

/// <summary>Loại đối tượng QSELECT / FILTER lọc theo (All = mọi loại).</summary>
public enum QSelectEntityKind
{
    All,
    Line,
    Pline,
    Circle,
    Arc,
    Text,
    Insert,
    Hatch,
}
