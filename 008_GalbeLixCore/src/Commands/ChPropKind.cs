namespace GalbeLix.Core.Commands;

/// <summary>Thuộc tính CHPROP / CHANGE đổi.</summary>
public enum ChPropKind
{
    Color,
    Layer,
    Linetype,
    Lineweight,
    Transparency,
}
