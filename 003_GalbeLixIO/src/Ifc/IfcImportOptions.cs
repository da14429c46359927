namespace GalbeLix.IO.Ifc;

/// <summary>
/// Options for an IFC import.
/// </summary>
public sealed class IfcImportOptions
{
    /// <summary>
    /// 3000 mm, matching the editor's own default. IFC walls do not always
    /// carry a height, and a 0-height wall is invisible and unselectable.
    /// </summary>
    public double DefaultWallHeightMm { get; init; } = 3000;

    /// <summary>
    /// On by default: soft style import.
    /// </summary>
    public bool ImportStyles { get; init; } = true;
}
