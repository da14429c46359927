namespace GalbeLix.IO.Ifc;

/// <summary>Loại của một giá trị STEP: <c>$</c>, <c>*</c>, <c>#id</c>, chuỗi, số, <c>.ENUM.</c>, danh sách, giá trị có kiểu.</summary>
public enum StepValueKind
{
    Unset,
    Inherited,
    Ref,
    Text,
    Number,
    Enum,
    List,
    Typed,
}
