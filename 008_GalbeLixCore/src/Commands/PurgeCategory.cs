/*
 * Categories of named items that PURGE lists, one value for each kind of table or style.
 */
namespace GalbeLix.Core.Commands;

/// <summary>Nhóm mục PURGE liệt kê.</summary>
public enum PurgeCategory
{
    Blocks,
    DimStyles,
    Groups,
    Layers,
    Linetypes,
    LinetypeShapeStyle,
    Material,
    MlineStyles,
    MultileaderStyles,
    PlotStyle,
    SectionStyle,
    Shape,
    TableStyles,
    TextStyles,
}
