using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// One imported storey: its target level and the entities placed on it.
/// </summary>
public sealed class IfcImportStorey
{
    /// <summary>The resolved target level.</summary>
    public required Level Level { get; init; }

    /// <summary>
    /// Absolute elevation of the storey placement, in millimetres.
    /// </summary>
    public double PlacementZMm { get; init; }

    public List<Entity> Entities { get; } = new();
}

/// <summary>
/// Model holds the imported storeys, styles and diagnostics; the counts are summary figures
/// returned alongside it for the editor.
/// </summary>
public sealed record IfcImportResult(
    IfcImportModel Model,
    int NewLevels,
    int MergedLevels,
    int EntityCount,
    int DuplicateIds);
