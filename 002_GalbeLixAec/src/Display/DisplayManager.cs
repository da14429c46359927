/*
 * Builds a one-line text label naming the active display representation, with counts or settings
 * added for the Model and Reflected cases.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Aec.Display;

/// <summary>
/// Mô tả ngắn representation đang được hiển thị.
/// </summary>
public static class DisplayManager
{
    /// <summary>
    /// Only the Model case reads the document: it counts what ModelExtrusion.FromActiveConstruct
    /// returns at the default wall height. Any representation not listed falls through to the Plan
    /// text.
    /// </summary>
    public static string DescribeActive(ProjectDocument doc, DisplaySettings display)
        => display.Active switch
        {
            DisplayRep.Model => $"Model: {ModelExtrusion.FromActiveConstruct(doc, display.DefaultWallHeightMm).Count()} extrusions "
                                + $"@ h={display.DefaultWallHeightMm}mm",
            DisplayRep.Reflected => $"Reflected: headers={(display.ReflectedShowHeaders ? "on" : "off")}",
            DisplayRep.Elevation => "Elevation representation",
            _ => "Plan representation",
        };
}
