namespace GalbeLix.Core.Commands;

/// <summary>Thuộc tính QSELECT so sánh.</summary>
public enum QSelectProperty
{
    Color,
    Layer,
    Linetype,
    LinetypeScale,
    Lineweight,
    Transparency,
    Hyperlink,
}
