/*
 * Re-exposes the constants, command stubs and planning methods of AdCommands under a second class
 * name by pure delegation, so every command method here throws exactly what AdCommands throws. A
 * Catalog lists each alias with a short summary and the name of the method standing for it.
 */
namespace GalbeLix.AutoCAD;

/// <summary>Stable contract for ADBRIDGE import.</summary>
public static class AdCommandContracts
{
    public const string Product = AdCommands.Product;

    public const string AssemblyHint = AdCommands.AssemblyHint;

    public static string AdWall() => AdCommands.AdWall();

    public static string AdDoor() => AdCommands.AdDoor();

    public static string AdWindow() => AdCommands.AdWindow();

    public static string AdColumn() => AdCommands.AdColumn();

    public static string AdBeam() => AdCommands.AdBeam();

    public static string AdRoof() => AdCommands.AdRoof();

    public static string AdStair() => AdCommands.AdStair();

    public static string AdCurtainWall() => AdCommands.AdCurtainWall();

    public static string AdRailing() => AdCommands.AdRailing();

    /// <summary>
    /// Throws through AdCommands like the other command stubs; only the PlanBridgeImport overloads
    /// return data.
    /// </summary>
    public static string AdBridgeImport() => AdCommands.AdBridgeImport();

    /// <summary>
    /// Loads and maps a file through BridgeSourceLoader without any AutoCAD host.
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> PlanBridgeImport(string sourcePath) =>
        AdCommands.PlanBridgeImport(sourcePath);

    /// <summary>
    /// Maps only the document's active construct, not all of its constructs.
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> PlanBridgeImport(GalbeLix.Core.Document.ProjectDocument doc) =>
        AdCommands.PlanBridgeImport(doc);

    /// <summary>Command catalog for tooling (copy/paste names).</summary>
    public static IReadOnlyList<AdCommandDescriptor> Catalog { get; } =
    [
        new("ADWALL", "Native AEC Wall", nameof(AdWall)),
        new("ADDOOR", "Native AEC Door on wall", nameof(AdDoor)),
        new("ADWINDOW", "Native AEC Window on wall", nameof(AdWindow)),
        new("ADCOLUMN", "Native structural column", nameof(AdColumn)),
        new("ADBEAM", "Native structural beam", nameof(AdBeam)),
        new("ADROOF", "Native roof slab / footprint", nameof(AdRoof)),
        new("ADSTAIR", "Native stair from run path", nameof(AdStair)),
        new("ADCURTAIN", "Native curtain wall axis", nameof(AdCurtainWall)),
        new("ADRAILING", "Native railing path", nameof(AdRailing)),
        new("ADBRIDGE", "Import .zalletia.json → ACA", nameof(AdBridgeImport)),
    ];
}
