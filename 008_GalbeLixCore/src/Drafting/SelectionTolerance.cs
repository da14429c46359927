using GalbeLix.Core.View;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Screen pick box → world pick radius.
/// </summary>
public static class SelectionTolerance
{
    /// <summary>
    /// Negative scale or pick box values clamp to 0. For example, scale 0.5 times pick box 6 gives
    /// a radius of 3.
    /// </summary>
    public static double Pick(Camera2D camera, DraftingSettings settings) =>
        Math.Max(0, camera.Scale) * Math.Max(0, settings.PickBox);
}
