namespace GalbeLix.Core.Commands;

/// <summary>Nhóm đối tượng có tên mà RENAME đổi được.</summary>
public enum RenameCategory
{
    Blocks,
    DetailViewStyle,
    DimStyles,
    Layers,
    Linetypes,
    Material,
    MultileaderStyles,
    SectionViewStyle,
    TableStyles,
    TextStyles,
    Ucs,
    Viewports,
    Views,
}
