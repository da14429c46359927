/*
 * Holds the host-neutral side of the AD* commands. Each command method calls RequireHost, which
 * always throws NotSupportedException with a message naming the alias and the intended native
 * call. The PlanBridgeImport overloads return intent lists computed without any host, one from a
 * loaded source file and one from a document's active construct. DescribeBridgeImportFlow and
 * PlannedBridgeSteps are descriptive text only, and no code here runs them.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.AutoCAD;

/// <summary>Human-readable descriptor for one AD command name.</summary>
public readonly record struct AdCommandDescriptor(string Alias, string Summary, string ContractMethod);

/// <summary>
/// Host-neutral planning API for AD* commands (lives next to ADBRIDGE implementation).
/// Also exposed as <see cref="AdCommandContracts"/> for external callers.
/// </summary>
public static class AdCommands
{
    /// <summary>
    /// Prefixes every RequireHost message and is re-exported by AdCommandContracts.
    /// </summary>
    public const string Product = "ZalleTia";

    public const string AssemblyHint =
        "Reference Autodesk.AutoCAD.ApplicationServices, DatabaseServices, Geometry and " +
        "Autodesk.Aec.Arch.DatabaseServices from the ACA install path; then NETLOAD GalbeLix.AutoCAD.dll.";

    /// <summary>
    /// Never returns; the string return type exists only because RequireHost is a throw expression.
    /// </summary>
    public static string AdWall() =>
        RequireHost("ADWALL", "Wall.Create(start, end, style)");

    public static string AdDoor() =>
        RequireHost("ADDOOR", "AecDoor.Create(hostWallId, parameter, style, swing)");

    public static string AdWindow() =>
        RequireHost("ADWINDOW", "AecWindow.Create(hostWallId, parameter, style, sill)");

    public static string AdColumn() =>
        RequireHost("ADCOLUMN", "AecColumnMember.Create(insertion, style, width, depth, height)");

    public static string AdBeam() =>
        RequireHost("ADBEAM", "AecBeamMember.Create(start, end, profileStyle, width, height)");

    public static string AdRoof() =>
        RequireHost("ADROOF", "RoofSlab.Create(boundary, slopePercent, eaveHeight, style)");

    public static string AdStair() =>
        RequireHost("ADSTAIR", "Stair.Create(runPath, riserCount, width, style)");

    public static string AdCurtainWall() =>
        RequireHost("ADCURTAIN", "CurtainWall.Create(start, end, mullionSpacing, thickness, style)");

    public static string AdRailing() =>
        RequireHost("ADRAILING", "Railing.Create(path, heightMm, style)");

    /// <summary>
    /// The ADBRIDGE message embeds the flow text from DescribeBridgeImportFlow as its planned call.
    /// </summary>
    public static string AdBridgeImport() =>
        RequireHost(
            "ADBRIDGE",
            DescribeBridgeImportFlow());

    /// <summary>
    /// Plan ordered native AD* operations from the active construct of the current document (no ACA required).
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> PlanBridgeImport(GalbeLix.Core.Document.ProjectDocument doc) =>
        AdBridgeMapper.MapActiveConstruct(doc);

    /// <summary>
    /// Plan ordered native AD* operations from a bridge source path (no ACA required).
    /// </summary>
    public static IReadOnlyList<AdCreateIntent> PlanBridgeImport(string sourcePath) =>
        BridgeSourceLoader.LoadOps(sourcePath);

    /// <summary>
    /// Returns a fixed description; nothing calls the steps it names.
    /// </summary>
    public static string DescribeBridgeImportFlow() =>
        "BridgeSourceLoader.LoadOps(path) → AdBridgeMapper AdCreateIntent list → ACA Transaction: ADWALL first, resolve hostWallSourceId → ObjectId, " +
        "then ADDOOR/ADWINDOW/ADCOLUMN/ADBEAM/ADROOF/ADSTAIR/ADCURTAIN/ADRAILING via native AD* APIs";

    /// <summary>
    /// A throw expression typed as string lets every command be an expression-bodied member. The
    /// message joins the product, alias, planned native call and AssemblyHint.
    /// </summary>
    private static string RequireHost(string alias, string acaApiIntent) =>
        throw new NotSupportedException(
            $"{Product} Tier C [{alias}]: requires AutoCAD Architecture + Autodesk .NET APIs. " +
            $"Planned: {acaApiIntent}. {AssemblyHint} " +
            "This stub does not create proxy or fake native AEC objects.");

    /// <summary>Planned ACA execution order (host plugin).</summary>
    public static IReadOnlyList<string> PlannedBridgeSteps { get; } =
    [
        "1. NETLOAD GalbeLix.AutoCAD.dll in AutoCAD Architecture",
        "2. ADBRIDGE path\\project.zalletia.json (or .aec.json side-car)",
        "3. AdBridgeMapper → ordered AdCreateIntent list; walls before hosted openings",
        "4. Transaction: each intent → native AD* API; map hostWallSourceId → ObjectId",
        "5. Map AecColumn / AecBeam / AecRoof / AecStair / AecCurtainWall / AecRailing → ACA counterparts",
        "6. Verify each ObjectId.IsNativeObject / not proxy geometry",
        "7. Optional: push Wall/Door/Window styles to ACA Style Manager",
        "8. Save DWG — reopen in ACA and confirm editability",
    ];
}
