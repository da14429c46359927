/*
 * Carries one level's AEC entities, sorted into one list per kind, plus an optional style library,
 * as an indented JSON file next to a DWG whose name has its extension replaced by ".aec.json".
 * FromDocument takes a snapshot of the document's model entities, and ApplyToDocument puts them
 * back in a fixed kind order after merging styles. When writing, call DoChoGhiBesideDwg before the
 * DWG goes to disk, then SaveBesideDwg afterwards. TryLoadBesideDwg reads the file back with the
 * same shared JsonOptions, so the writing and reading sides agree on enum and Vec2 formats.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Dwg;

public sealed class AecSideCar
{
    /// <summary>
    /// One static options instance serves both saving and loading. Enums are written as names
    /// rather than integers, Vec2 goes through its own converter, and case-insensitive matching
    /// lets property names load whatever their casing.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new Vec2JsonConverter(), new JsonStringEnumConverter() },
    };

    public Guid LevelId { get; set; }
    public string LevelName { get; set; } = "";

    public List<AecWall> Walls { get; set; } = new();
    public List<AecDoor> Doors { get; set; } = new();
    public List<AecWindow> Windows { get; set; } = new();
    public List<AecOpening> Openings { get; set; } = new();
    public List<AecSpace> Spaces { get; set; } = new();
    public List<AecColumn> Columns { get; set; } = new();
    public List<AecBeam> Beams { get; set; } = new();
    public List<AecRoof> Roofs { get; set; } = new();
    public List<AecSlab> Slabs { get; set; } = new();
    public List<AecStair> Stairs { get; set; } = new();
    public List<AecCurtainWall> CurtainWalls { get; set; } = new();
    public List<AecRailing> Railings { get; set; } = new();
    public List<AecFoundation> Foundations { get; set; } = new();
    public List<AecCeiling> Ceilings { get; set; } = new();
    public List<AecRamp> Ramps { get; set; } = new();
    public List<AecRebar> Rebars { get; set; } = new();
    public List<AecStirrup> Stirrups { get; set; } = new();
    public List<AecElectricalDevice> ElectricalDevices { get; set; } = new();
    public List<AecElectricalCircuit> ElectricalCircuits { get; set; } = new();
    public List<AecWireRun> WireRuns { get; set; } = new();
    public List<AecPlumbingFixture> PlumbingFixtures { get; set; } = new();
    public List<AecPipeRun> PipeRuns { get; set; } = new();
    public List<AecDuctRun> DuctRuns { get; set; } = new();
    public List<AecAirTerminal> AirTerminals { get; set; } = new();
    public List<AecDuctFitting> DuctFittings { get; set; } = new();
    public List<AecAcUnit> AcUnits { get; set; } = new();
    public List<AecCableTray> CableTrays { get; set; } = new();
    public List<AecAxisGrid> AxisGrids { get; set; } = new();

    public List<string> GeometryFingerprints { get; set; } = new();

    public static AecSideCar FromDocument(ProjectDocument doc, StyleLibrary? styles = null)
    {
        // Materialising once means all 28 OfType passes below filter the same snapshot instead of
        // enumerating ModelEntities again each time. An entity whose type matches none of the
        // listed kinds is not carried.
        var active = doc.ModelEntities.ToList();
        return new AecSideCar
        {
            Styles = styles,
            LevelId = doc.ActiveLevelId,
            LevelName = doc.ActiveLevel?.Name ?? "",
            Walls = active.OfType<AecWall>().ToList(),
            Doors = active.OfType<AecDoor>().ToList(),
            Windows = active.OfType<AecWindow>().ToList(),
            Openings = active.OfType<AecOpening>().ToList(),
            Spaces = active.OfType<AecSpace>().ToList(),
            Columns = active.OfType<AecColumn>().ToList(),
            Beams = active.OfType<AecBeam>().ToList(),
            Roofs = active.OfType<AecRoof>().ToList(),
            Slabs = active.OfType<AecSlab>().ToList(),
            Stairs = active.OfType<AecStair>().ToList(),
            CurtainWalls = active.OfType<AecCurtainWall>().ToList(),
            Railings = active.OfType<AecRailing>().ToList(),
            Foundations = active.OfType<AecFoundation>().ToList(),
            Ceilings = active.OfType<AecCeiling>().ToList(),
            Ramps = active.OfType<AecRamp>().ToList(),
            Rebars = active.OfType<AecRebar>().ToList(),
            Stirrups = active.OfType<AecStirrup>().ToList(),
            ElectricalDevices = active.OfType<AecElectricalDevice>().ToList(),
            ElectricalCircuits = active.OfType<AecElectricalCircuit>().ToList(),
            WireRuns = active.OfType<AecWireRun>().ToList(),
            PlumbingFixtures = active.OfType<AecPlumbingFixture>().ToList(),
            PipeRuns = active.OfType<AecPipeRun>().ToList(),
            DuctRuns = active.OfType<AecDuctRun>().ToList(),
            AirTerminals = active.OfType<AecAirTerminal>().ToList(),
            DuctFittings = active.OfType<AecDuctFitting>().ToList(),
            AcUnits = active.OfType<AecAcUnit>().ToList(),
            CableTrays = active.OfType<AecCableTray>().ToList(),
            AxisGrids = active.OfType<AecAxisGrid>().ToList(),
        };
    }

    /// <summary>
    /// Đặt lại model space từ sidecar. Cảnh báo khi gộp danh mục kiểu được thêm vào
    /// ImportWarnings của tài liệu. Nếu <paramref name="styles"/> là null vẫn nạp geometry với kiểu id giữ nguyên.
    /// </summary>
    public void ApplyToDocument(ProjectDocument doc, StyleLibrary? styles = null)
    {
        // Styles are merged only when both the caller's library and the sidecar's library exist.
        // With a null caller library the sidecar styles are ignored, and entities keep the style
        // ids they were saved with.
        if (styles is not null && Styles is not null)
        {
            // MergeFrom yields warnings, and each one is copied into the document's ImportWarnings
            // as the merge is enumerated.
            foreach (var w in styles.MergeFrom(Styles)) doc.ImportWarnings.Add(w);
        }
        // Entities are added kind by kind, in the same order as the property declarations.
        foreach (var e in Walls) doc.AddEntity(e);
        foreach (var e in Doors) doc.AddEntity(e);
        foreach (var e in Windows) doc.AddEntity(e);
        foreach (var e in Openings) doc.AddEntity(e);
        foreach (var e in Spaces) doc.AddEntity(e);
        foreach (var e in Columns) doc.AddEntity(e);
        foreach (var e in Beams) doc.AddEntity(e);
        foreach (var e in Roofs) doc.AddEntity(e);
        foreach (var e in Slabs) doc.AddEntity(e);
        foreach (var e in Stairs) doc.AddEntity(e);
        foreach (var e in CurtainWalls) doc.AddEntity(e);
        foreach (var e in Railings) doc.AddEntity(e);
        foreach (var e in Foundations) doc.AddEntity(e);
        foreach (var e in Ceilings) doc.AddEntity(e);
        foreach (var e in Ramps) doc.AddEntity(e);
        foreach (var e in Rebars) doc.AddEntity(e);
        foreach (var e in Stirrups) doc.AddEntity(e);
        foreach (var e in ElectricalDevices) doc.AddEntity(e);
        foreach (var e in ElectricalCircuits) doc.AddEntity(e);
        foreach (var e in WireRuns) doc.AddEntity(e);
        foreach (var e in PlumbingFixtures) doc.AddEntity(e);
        foreach (var e in PipeRuns) doc.AddEntity(e);
        foreach (var e in DuctRuns) doc.AddEntity(e);
        foreach (var e in AirTerminals) doc.AddEntity(e);
        foreach (var e in DuctFittings) doc.AddEntity(e);
        foreach (var e in AcUnits) doc.AddEntity(e);
        foreach (var e in CableTrays) doc.AddEntity(e);
        foreach (var e in AxisGrids) doc.AddEntity(e);
    }

    /// <summary>
    /// Lấy thư viện kiểu của phiên. Nếu lấy thư viện lỗi thì ghi một cảnh báo rõ vào
    /// <paramref name="canhBao"/> và trả về null.
    /// </summary>
    public static StyleLibrary? TrySessionStyles(List<string>? canhBao = null)
    {
        // Any exception from reading the session library, including a failure while it
        // initialises, is turned into a warning and a null result, so the export can go on without
        // styles.
        try
        {
            return Aec.Commands.AecCommandBootstrap.Styles;
        }
        catch (Exception ex)
        {
            // The null-conditional means that when no warning list is supplied, the message is
            // silently dropped.
            canhBao?.Add(
                $"Không lấy được thư viện kiểu của phiên ({ex.GetType().Name}) — "
                + "bản xuất lần này thiếu cấu tạo lớp tường và danh mục vật liệu.");
            return null;
        }
    }

    /// <summary>
    /// This is serialized with the rest of the sidecar. It is null when FromDocument was called
    /// without a library.
    /// </summary>
    public StyleLibrary? Styles { get; set; }

    /// <summary>
    /// TenLopGoc trên mọi entity kind khi io toàn phần (không chai XData ở đó).
    /// </summary>
    public Dictionary<string, string>? TenLopGoc { get; set; }

    /// <summary>
    /// Kiểm tra chỗ ghi tệp kèm: nếu đó là thư mục hoặc tệp đang bị khóa thì ném trước khi dwg ra đĩa.
    /// </summary>
    public static void DoChoGhiBesideDwg(string dwgPath)
    {
        // The path is derived the same way as in SaveBesideDwg and TryLoadBesideDwg, so "plan.dwg"
        // checks "plan.aec.json".
        string sideCar = Path.ChangeExtension(dwgPath, ".aec.json");
        // A directory at that path would make the later atomic write fail after the DWG had
        // already been written, so the check rejects it up front.
        if (Directory.Exists(sideCar))
            throw new IOException(
                $"Không ghi được tệp kèm «{sideCar}»: chỗ đó đang là một thư mục. Tệp cũ giữ nguyên.");
        // A missing file passes the check, because the atomic write creates it later.
        if (File.Exists(sideCar))
        {
            // thử giữ độc quyền trên handle
            using var _ = new FileStream(sideCar, FileMode.Open, FileAccess.Write, FileShare.None);
        }
    }

    public void SaveBesideDwg(string dwgPath)
    {
        string sideCar = Path.ChangeExtension(dwgPath, ".aec.json");
        // The whole object is serialized, including Styles, TenLopGoc and GeometryFingerprints,
        // using the shared options.
        string json = JsonSerializer.Serialize(this, JsonOptions);
        AtomicFile.WriteAllText(sideCar, json, null);
    }

    public static AecSideCar? TryLoadBesideDwg(string dwgPath)
    {
        string sideCar = Path.ChangeExtension(dwgPath, ".aec.json");
        // A missing sidecar means the DWG carries no AEC data, and the caller gets null instead of
        // an exception.
        if (!File.Exists(sideCar)) return null;
        string json = File.ReadAllText(sideCar);
        // Malformed JSON throws JsonException to the caller. A file holding the JSON literal null
        // also returns null.
        return JsonSerializer.Deserialize<AecSideCar>(json, JsonOptions);
    }
}
