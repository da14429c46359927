namespace GalbeLix.Core.Commands;

/// <summary>CHANGE: P = thuộc tính, hay đổi thẳng lớp / màu.</summary>
public enum ChangeMode
{
    Properties,
    Layer,
    Color,
}
