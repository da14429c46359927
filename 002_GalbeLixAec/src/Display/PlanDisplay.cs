using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Display;

/// <summary>Nhãn mặt bằng cho phần tử AEC:
/// tường show Style + thickness; cửa/cửa sổ show Style + width; space qua AecSpaceLabel.</summary>
public static class PlanDisplay
{
    /// <summary>
    /// Interpolated numbers use the current culture, so the decimal separator can differ. Types not
    /// listed fall back to EntityType.
    /// </summary>
    public static string Describe(Entity entity, StyleLibrary styles) => entity switch
    {
        AecWall w => $"Wall Style={w.StyleName} t={w.Thickness}",
        AecDoor d => $"Door Style={d.StyleName} w={d.Width}",
        AecWindow win => $"Window Style={win.StyleName} w={win.Width}",
        AecSpace sp => AecSpaceLabel.Describe(sp),
        _ => entity.EntityType,
    };
}
