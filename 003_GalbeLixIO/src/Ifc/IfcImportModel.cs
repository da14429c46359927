using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// The import seam. GalbeLix.IO cannot depend on the app's DocumentModel, so
/// this owns its result.
/// </summary>
public sealed class IfcImportModel
{
    public string ProjectName { get; init; } = "";

    /// <summary>Exactly the strings the file uses: "IFC4", "IFC2X3", occasionally "IFC4X3_ADD2".</summary>
    public required string SchemaName { get; init; }

    /// <summary>
    /// Factor converting the file's length unit to millimetres; required because no unit can be
    /// assumed.
    /// </summary>
    public required double LengthToMm { get; init; }
    public List<IfcImportStorey> Storeys { get; } = new();

    /// <summary>Soft style import. Empty when the file has no materials or the caller turned it off.</summary>
    public List<WallStyle> WallStyles { get; } = new();
    public List<MaterialDefinition> Materials { get; } = new();

    public List<string> Warnings { get; } = new();
    public List<string> Losses { get; } = new();

    /// <summary>Number of STEP instances in the file.</summary>
    public int StepEntityCount { get; init; }

    /// <summary>
    /// Deferred LINQ over every storey, so each call to Count&lt;T&gt; walks all storeys again.
    /// </summary>
    public IEnumerable<Entity> AllEntities => Storeys.SelectMany(s => s.Entities);
    public int Count<T>() where T : Entity => AllEntities.OfType<T>().Count();
}
