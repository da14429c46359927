/*
 * Per-view display options: plan toggles, model and reflected-view flags, a default wall height,
 * and which representation is active.
 */
namespace GalbeLix.Core.Drafting;

public sealed class PlanDisplaySettings
{
    public bool ShowWallHatch { get; set; } = true;
    public bool ShowWallCenterline { get; set; }
    public bool ShowDoorSwing { get; set; } = true;
    public bool ShowSpaceTags { get; set; } = true;
}

public sealed class DisplaySettings
{
    public DisplayRep Active { get; set; }
    public PlanDisplaySettings Plan { get; } = new();
    public bool ModelShowWallExtrusion { get; set; } = true;
    public ElevationView? Elevation { get; set; }
    public bool ReflectedShowHeaders { get; set; } = true;
    public double DefaultWallHeightMm { get; set; } = 3000;

    /// <summary>
    /// Set changes only the active representation and leaves Elevation as it was.
    /// </summary>
    public void Set(DisplayRep rep)
    {
        Active = rep;
    }

    /// <summary>
    /// Choosing an elevation view always makes Elevation the active representation as well.
    /// </summary>
    public void SetElevation(ElevationView view)
    {
        Active = DisplayRep.Elevation;
        Elevation = view;
    }
}
