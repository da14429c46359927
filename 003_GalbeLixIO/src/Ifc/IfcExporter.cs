/*
 * Turns a project document into an IFC2x3 or IFC4 STEP text file and returns the text with the
 * entity count and the collected warnings. Every entity goes through one StepWriter in write
 * order. Run writes the owner history, units and model context first, because every rooted entity
 * copies the owner history reference and the project lists the context. It then writes the
 * project, site and building, and one storey per level with its elements. Material relations come
 * last, after every storey has filled the wall, slab and MEP material groups. Points, directions
 * and placements are shared through a text-keyed cache, and each GlobalId is checked for
 * duplicates as it is written.
 */
using System.Globalization;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// Xuất IFC2x3 / IFC4 (ISO 10303-21, file STEP văn bản).
/// </summary>
/// <remarks>
/// <para>
/// Mỗi tầng xuất tường (kèm lỗ mở, cửa đi, cửa sổ), sàn (kèm lỗ sàn), phòng,
/// cột, dầm, lưới trục, móng, trần (kèm lỗ trần), ram dốc, cốt thép và các
/// phần tử cơ điện. Phần tử không dựng được bị báo trong
/// <see cref="Warnings"/> và bỏ, không để sót im lặng.
/// </para>
/// <para>
/// <b>Ram dốc</b> (<see cref="AecRamp"/>) chỉ là MẶT dốc, không có chiều dày.
/// Khối xuất ra đặt chiều dày danh nghĩa <see cref="RampNominalThicknessMm"/> —
/// một giá trị của bộ xuất, không phải dữ liệu bản vẽ.
/// Thiết bị cơ điện xuất dưới dạng khối hộp cao
/// <see cref="MepNominalHeightMm"/> danh nghĩa; tuyến ống, ống gió và tuyến dây
/// chỉ có đường tim, không có khối.
/// </para>
/// </remarks>
public sealed class IfcExporter
{
    /// <summary>Tên bộ thuộc tính người dùng của ZalleTia.</summary>
    public const string PropertySetName = "ZalleTia_ThuocTinh";

    /// <summary>Tên bộ dữ liệu kỹ thuật của ZalleTia.</summary>
    public const string DataSetName = "ZalleTia_DuLieu";

    /// <summary>Khóa loại phần tử cơ điện trong bộ dữ liệu kỹ thuật.</summary>
    public const string MepKindKey = "RennobexLoai";

    /// <summary>
    /// Export settings. Is2X3 switches the attribute layout of many entities throughout the class.
    /// The options also carry GUID overrides, the default wall height, the timestamp, the file name
    /// and an optional style library.
    /// </summary>
    private readonly IfcExportOptions _o;
    /// <summary>
    /// Collects entities in write order. After Run its Count becomes the entity count of the
    /// result, and BuildFile turns the collected entities into the file text.
    /// </summary>
    private readonly StepWriter _w = new();
    /// <summary>
    /// Keyed by a text form of the coordinates (see Pt2, Pt3, Dir2, Dir3 and Axis2P3D), so equal
    /// points, directions and default placements are written once and then referenced many times.
    /// </summary>
    private readonly Dictionary<string, StepRef> _cache = new();
    /// <summary>
    /// Receives every skip and every approximation. It is exposed through Warnings and handed to
    /// the result, so a dropped element is reported rather than lost without notice.
    /// </summary>
    private readonly List<string> _warnings = new();
    /// <summary>
    /// Compressed GlobalIds already written in this file. Root adds each new id and records a
    /// warning when HashSet.Add returns false.
    /// </summary>
    private readonly HashSet<string> _usedGlobalIds = new();

    // Nhóm tường theo (kiểu, bề dày, đảo chiều) để gắn
    // IfcMaterialLayerSetUsage — mỗi nhóm một tập lớp vật liệu.
    private readonly Dictionary<(string, double, bool), List<StepRef>> _wallGroups = new();
    /// <summary>
    /// Slab groups keyed by (style name, thickness). WriteMaterials gives each key one single-layer
    /// material set and one material relation.
    /// </summary>
    private readonly Dictionary<(string, double), List<StepRef>> _slabGroups = new();
    // Nhóm phần tử cơ điện theo vật liệu — một quan hệ vật liệu mỗi vật liệu.
    private readonly Dictionary<string, List<StepRef>> _mepMaterialGroups = new(StringComparer.Ordinal);
    // Thực thể vật liệu IFC theo tên — lặp vật liệu tái dùng thực thể.
    private readonly Dictionary<string, StepRef> _materials = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by WriteOwnerHistory and copied by Root into every rooted entity, so no Root call may
    /// run before WriteOwnerHistory.
    /// </summary>
    private StepRef _ownerHistory;
    /// <summary>
    /// The 3D model context. WriteContexts writes it before the project that lists it and before
    /// the body and axis subcontexts that point to it.
    /// </summary>
    private StepRef _modelContext;
    /// <summary>
    /// Both subcontexts start as null references and are written on first use. A file that never
    /// asks for axis geometry therefore holds no axis subcontext.
    /// </summary>
    private StepRef _bodyContext;
    private StepRef _axisContext;
    /// <summary>
    /// Product name, version and organisation. They are written into the file header, the
    /// application entity and the organisation entity of the owner history.
    /// </summary>
    private const string ProductName = "ZalleTia";
    private const string ProductVersion = "1.0";
    private const string Organisation = "Peltabex";
    // Khối lỗ khoét vượt quá bề dày tấm chủ mỗi phía để phép cắt xuyên hẳn.
    private const double OpeningOversizeMm = 50d;
    // Chiều dày quét của ram dốc. IFC không tách nổi "mặt dốc" khỏi "khối
    // đặc", nên bộ xuất tạo một tấm dưới mặt dốc. Hằng số này là của
    // bộ xuất, KHÔNG được ghi vào thực thể ZalleTia nào.
    private const double RampNominalThicknessMm = 200;
    /// <summary>
    /// Keeps the warning about the nominal ramp thickness to one per export, however many ramps the
    /// file has.
    /// </summary>
    private bool _rampThicknessWarned;
    /// <summary>
    /// Standard quantity set name, used only for straight bars in WriteRebarQuantities.
    /// </summary>
    private const string RebarQuantitySetName = "Qto_ReinforcingElementBaseQuantities";

    /// <summary>
    /// Chiều cao khối xuất của thiết bị cơ điện, mm. ZalleTia không có chiều
    /// cao thiết bị trong bản vẽ — chỉ có hình chiếu bằng và cao độ lắp —
    /// nên khối có chiều cao danh nghĩa; khai trong cảnh báo.
    /// </summary>
    private const double MepNominalHeightMm = 300;
    // Cảnh báo thiết bị cơ điện xuất chiều cao danh nghĩa — mỗi file một lần.
    private bool _mepNominalWarned;
    // Cảnh báo tuyến cơ điện xuất không có khối — mỗi file một lần.
    private bool _mepRunNoBodyWarned;
    // Sai lệch cho phép giữa tổng bề dày các lớp và bề dày tường.
    private const double LayerSumToleranceMm = 0.5;
    /// <summary>
    /// Converts airflow from m³/h to m³/s, which matches the flow-rate unit built in WriteUnits.
    /// For example, 360 m³/h divided by 3600 gives 0.1 m³/s.
    /// </summary>
    private const double SecondsPerHour = 3600d;

    /// <summary>
    /// An instance keeps per-file state: caches, groups, used GlobalIds and once-only warnings. So
    /// one instance serves exactly one export.
    /// </summary>
    public IfcExporter(IfcExportOptions options) => _o = options;

    /// <summary>
    /// Live view of the warnings list, which keeps growing while Run executes.
    /// </summary>
    public IReadOnlyList<string> Warnings => _warnings;

    public static IfcExportResult Export(Core.Document.ProjectDocument doc, IfcExportOptions options)
    {
        // A fresh instance per call stops caches, GlobalId checks and once-only warnings from
        // carrying over between files.
        var exporter = new IfcExporter(options);
        var content = exporter.Run(doc);
        // The count is read after Run, so it includes every entity written, even the material
        // entities added at the very end.
        return new IfcExportResult(content, exporter._w.Count, options.SchemaName, exporter._warnings);
    }

    private string Run(Core.Document.ProjectDocument doc)
    {
        // A fixed TimestampUtc in the options makes the owner history creation date and the header
        // time repeatable. Without it the current UTC time is used for both.
        var stamp = _o.TimestampUtc ?? DateTime.UtcNow;
        // Order matters here. The owner history must exist before any Root call, and the units and
        // model context must exist before the project that refers to them.
        WriteOwnerHistory(doc, stamp);
        var units = WriteUnits();
        WriteContexts();

        // The project reference is not needed any further, because WriteSpatialRoots has already
        // tied it to the site by aggregation.
        var (_, building, buildingPlacement) = WriteSpatialRoots(doc, units);

        var storeys = new List<StepRef>();
        // Storeys are written lowest first. Levels at the same elevation are ordered by ordinal
        // name, so the output order stays stable.
        foreach (var level in doc.Levels.OrderBy(l => l.ElevationMm).ThenBy(l => l.Name, StringComparer.Ordinal))
        {
            storeys.Add(WriteStorey(doc, level, buildingPlacement));
        }
        // No aggregation is written for an empty list. A document with no levels ends with the
        // building and no storey relation.
        if (storeys.Count > 0)
        {
            Aggregate(building, storeys, "Các tầng");
        }

        // Runs after all storeys, because the wall, slab and MEP groups are complete only once
        // every element has been written.
        WriteMaterials();

        // The view definition text follows the schema: the coordination view for IFC2x3 and the
        // design transfer view for IFC4.
        return _w.BuildFile(
            _o.SchemaName,
            _o.FileName,
            _o.Is2X3 ? "ViewDefinition [CoordinationView_V2.0]" : "ViewDefinition [DesignTransferView_V1.0]",
            AuthorOf(doc),
            Organisation,
            ProductName,
            "ZalleTia 1.0",
            stamp);
    }

    /// <summary>
    /// A blank or whitespace author falls back to a fixed placeholder text. The same value feeds
    /// both the file header and the person entity of the owner history.
    /// </summary>
    private static string AuthorOf(Core.Document.ProjectDocument doc) =>
        string.IsNullOrWhiteSpace(doc.DrawingProperties.Author) ? "Không rõ" : doc.DrawingProperties.Author!;

    // -----------------------------------------------------------------
    // Thực thể cha
    // -----------------------------------------------------------------

    private (StepRef project, StepRef building, StepRef buildingPlacement) WriteSpatialRoots(
        Core.Document.ProjectDocument doc, StepRef units)
    {
        // A GUID given in the options wins; otherwise one is built from a fixed prefix plus the
        // document name. The project name prefers the drawing title and falls back to the document
        // name when the title is blank.
        var project = Root("IFCPROJECT", _o.ProjectGuid ?? IfcGuid.FromString("ZALLETIA-PROJECT:" + doc.Name),
            StepWriter.Str(string.IsNullOrWhiteSpace(doc.DrawingProperties.Title) ? doc.Name : doc.DrawingProperties.Title),
            StepWriter.Str(doc.DrawingProperties.Subject),
            "$",
            "$",
            "$",
            StepWriter.List([_modelContext]),
            units.ToString());

        // The site placement has no parent, so it is absolute. The building and storey placements
        // chain from it.
        var sitePlacement = _w.Add("IFCLOCALPLACEMENT", "$", Axis2P3D(0, 0, 0).ToString());

        // Latitude and longitude are written as compound angles only when the document has a
        // geolocation. Otherwise both stay unset. The site elevation is always 0.
        var hasGeo = doc.GeoLocation.IsSet;
        var site = Root("IFCSITE", _o.SiteGuid ?? IfcGuid.FromString("ZALLETIA-SITE:" + doc.Name),
            StepWriter.Str("Khu đất"), "$", "$", sitePlacement.ToString(), "$", "$",
            StepWriter.Enum("ELEMENT"),
            hasGeo ? Dms(doc.GeoLocation.Latitude) : "$",
            hasGeo ? Dms(doc.GeoLocation.Longitude) : "$",
            StepWriter.Num(0),
            "$",
            "$");

        // The building sits at the site origin, relative to the site placement. Each storey
        // placement then adds only its elevation on top of this.
        var buildingPlacement = _w.Add("IFCLOCALPLACEMENT", sitePlacement.ToString(), Axis2P3D(0, 0, 0).ToString());

        // Building GUID follows the same rule as the project: the option if given, otherwise a
        // prefix plus the document name. The building elevation fields are written as 0.
        var building = Root("IFCBUILDING", _o.BuildingGuid ?? IfcGuid.FromString("ZALLETIA-BUILDING:" + doc.Name),
            StepWriter.Str(doc.Name), "$", "$",
            buildingPlacement.ToString(), "$",
            StepWriter.Str(doc.DrawingProperties.Title),
            StepWriter.Enum("ELEMENT"), StepWriter.Num(0), StepWriter.Num(0), "$");

        // Forms the chain project → site → building. The building → storeys link is added later in
        // Run.
        Aggregate(project, [site], "Khu đất trong dự án");
        Aggregate(site, [building], "Công trình trên khu đất");

        return (project, building, buildingPlacement);
    }

    // -----------------------------------------------------------------
    // Tầng và phần tử hình học
    // -----------------------------------------------------------------

    private StepRef WriteStorey(Core.Document.ProjectDocument doc, Level level, StepRef buildingPlacement)
    {
        // Only the first construct for this level is exported. A level with no construct still
        // gets a storey and its quantities, but no elements.
        var construct = doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
        var entities = construct?.Entities ?? new List<Entity>();

        // Placement của tầng mang cao độ tuyệt đối của tầng.
        var storeyPlacement = _w.Add("IFCLOCALPLACEMENT", buildingPlacement.ToString(), Axis2P3D(0, 0, level.ElevationMm).ToString());

        // The level id is passed straight to Root, so the storey GlobalId comes from the level id
        // itself. The elevation is repeated as the last attribute.
        var storey = Root("IFCBUILDINGSTOREY", level.Id,
            StepWriter.Str(level.Name),
            "$", "$", storeyPlacement.ToString(), "$",
            StepWriter.Str(level.Name),
            StepWriter.Enum("ELEMENT"), StepWriter.Num(level.ElevationMm));

        // Height comes from the level, with the default wall height as a fallback input. It drives
        // GrossHeight, the space height, the fallback column height, the beam top and
        // ceiling-mounted device heights.
        var storeyHeight = LevelHeights.StoreyHeightMm(level, _o.DefaultWallHeightMm);

        WriteStoreyQuantities(storey, level, storeyHeight);

        // Elements go into one containment relation. Spaces are kept apart because they are
        // related to the storey by aggregation, not containment.
        var contained = new List<StepRef>();
        var spaces = new List<StepRef>();

        // Walls come first, so the openings, doors and windows written inside WriteWallsCore can
        // find their host walls.
        WriteWallsCore(entities, level, storeyPlacement, contained);
        WriteSlabs(entities, storeyPlacement, contained);
        WriteSpaces(entities, level, storeyHeight, storeyPlacement, spaces);
        // Columns and beams must come before reinforcement. WriteColumnsAndBeams writes the
        // reinforcement itself after both members are known, because bars look up their hosts
        // among them.
        WriteColumnsAndBeams(entities, storeyHeight, storeyPlacement, contained);
        WriteGrids(entities, storeyPlacement, contained);
        // Foundations, ceilings, ramps and MEP run last. MEP needs the storey reference to write
        // the relations showing which circuits serve the storey.
        WriteNewFamilies(entities, level, storeyHeight, storey, storeyPlacement, contained);

        // Each relation is written only when its list has members, so no relation with an empty
        // element list appears.
        if (contained.Count > 0)
        {
            // The GUID is derived from the level id with a role text that differs from the one
            // used for the spaces aggregation below.
            Root("IFCRELCONTAINEDINSPATIALSTRUCTURE", IfcGuid.Derive(level.Id, "CONTAINED"),
                StepWriter.Str("Phần tử trong " + level.Name),
                "$", StepWriter.List(contained), storey.ToString());
        }
        if (spaces.Count > 0)
        {
            Aggregate(storey, spaces, "Phòng trong " + level.Name, IfcGuid.Derive(level.Id, "SPACES"));
        }

        return storey;
    }

    private void WriteStoreyQuantities(StepRef storey, Level level, double storeyHeight)
    {
        // GrossHeight is always written. GrossFloorThickness is added only when the level has a
        // positive slab thickness.
        var quantities = new List<StepRef> { QuantityLength("GrossHeight", storeyHeight) };
        if (level.SlabThicknessMm > 0)
        {
            quantities.Add(QuantityLength("GrossFloorThickness", level.SlabThicknessMm));
        }
        // Writes the quantity set and its relation to the storey. Both GUIDs derive from the level
        // id, with different role texts.
        var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(level.Id, "QTO-STOREY"),
            StepWriter.Str("Qto_BuildingStoreyBaseQuantities"), "$", "$", StepWriter.List(quantities));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(level.Id, "RELQTO-STOREY"),
            "$", "$", StepWriter.List([storey]), qto.ToString());
    }

    // -----------------------------------------------------------------
    // Phần đầu file: chủ sở hữu, đơn vị, ngữ cảnh
    // -----------------------------------------------------------------

    private void WriteOwnerHistory(Core.Document.ProjectDocument doc, DateTime stamp)
    {
        // The author becomes the person's family name, the second attribute. The same organisation
        // entity serves both the person and, below, the application developer.
        var person = _w.Add("IFCPERSON", "$", StepWriter.Str(AuthorOf(doc)), "$", "$", "$", "$", "$", "$");
        var organisation = _w.Add("IFCORGANIZATION", "$", StepWriter.Str(Organisation), "$", "$", "$");
        var personAndOrg = _w.Add("IFCPERSONANDORGANIZATION", person.ToString(), organisation.ToString(), "$");
        var application = _w.Add("IFCAPPLICATION", organisation.ToString(), StepWriter.Str(ProductVersion),
            StepWriter.Str(ProductName), StepWriter.Str(ProductName));
        // The creation date is whole seconds since the Unix epoch, truncated by the int cast. A
        // stamp 90.7 seconds after the epoch gives 90.
        var seconds = (int)(stamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        // Records the change action as NOCHANGE. The last attribute is the creation date in
        // seconds.
        _ownerHistory = _w.Add("IFCOWNERHISTORY", personAndOrg.ToString(), application.ToString(), "$",
            StepWriter.Enum("NOCHANGE"), "$", "$", "$", StepWriter.Int(seconds));
    }

    private StepRef WriteUnits()
    {
        // Length is in millimetres, so every coordinate and length in this exporter is written in
        // mm. Area and volume use square and cubic metres, and callers convert their quantities to
        // match.
        var length = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("LENGTHUNIT"), StepWriter.Enum("MILLI"), StepWriter.Enum("METRE"));
        var area = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("AREAUNIT"), "$", StepWriter.Enum("SQUARE_METRE"));
        var volume = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("VOLUMEUNIT"), "$", StepWriter.Enum("CUBIC_METRE"));
        var angle = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("PLANEANGLEUNIT"), "$", StepWriter.Enum("RADIAN"));
        var mass = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("MASSUNIT"), StepWriter.Enum("KILO"), StepWriter.Enum("GRAM"));
        var power = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("POWERUNIT"), "$", StepWriter.Enum("WATT"));
        var time = _w.Add("IFCSIUNIT", "*", StepWriter.Enum("TIMEUNIT"), "$", StepWriter.Enum("SECOND"));
        // Flow rate is derived as m³ × s⁻¹, so airflow values must be given in m³/s; see
        // SecondsPerHour.
        var flowRate = _w.Add("IFCDERIVEDUNIT",
            StepWriter.List([
                _w.Add("IFCDERIVEDUNITELEMENT", volume.ToString(), StepWriter.Int(1)),
                _w.Add("IFCDERIVEDUNITELEMENT", time.ToString(), StepWriter.Int(-1))]),
            StepWriter.Enum("VOLUMETRICFLOWRATEUNIT"), "$");
        // The time unit is used only inside the derived flow-rate unit. It is not listed in the
        // assignment itself.
        return _w.Add("IFCUNITASSIGNMENT", StepWriter.List([length, area, volume, angle, mass, power, flowRate]));
    }

    private void WriteContexts()
    {
        // World coordinate system at the origin, with true north along +Y.
        var origin = Axis2P3D(0, 0, 0);
        var north = Dir2(0, 1);
        // Coordinate space dimension 3 and precision 1e-5 in project length units, which are mm.
        _modelContext = _w.Add("IFCGEOMETRICREPRESENTATIONCONTEXT", "$", StepWriter.Str("Model"),
            StepWriter.Int(3), StepWriter.Num(1e-05), origin.ToString(), north.ToString());
    }

    private StepRef BodyContext()
    {
        // On the first call the subcontext is written; later calls return the stored reference. It
        // points to _modelContext, so it must not be requested before WriteContexts has run.
        if (_bodyContext.IsNull)
        {
            _bodyContext = _w.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", StepWriter.Str("Body"), StepWriter.Str("Model"),
                "*", "*", "*", "*", _modelContext.ToString(), "$", StepWriter.Enum("MODEL_VIEW"), "$");
        }
        return _bodyContext;
    }

    private StepRef AxisContext()
    {
        // Same lazy pattern as BodyContext, but with a GRAPH_VIEW target for the wall, foundation
        // and MEP axis curves.
        if (_axisContext.IsNull)
        {
            _axisContext = _w.Add("IFCGEOMETRICREPRESENTATIONSUBCONTEXT", StepWriter.Str("Axis"), StepWriter.Str("Model"),
                "*", "*", "*", "*", _modelContext.ToString(), "$", StepWriter.Enum("GRAPH_VIEW"), "$");
        }
        return _axisContext;
    }

    /// <summary>Thực thể gốc: GlobalId + OwnerHistory rồi tới các thuộc tính còn lại.</summary>
    private StepRef Root(string type, Guid guid, params string[] rest)
    {
        // The Guid is compressed to IFC's GlobalId text form. Duplicates are detected on that
        // compressed form.
        var globalId = IfcGuid.Compress(guid);
        // A duplicate is reported, but the entity is still written. The file stays complete, and
        // the warning names the source GUID and the entity type.
        if (!_usedGlobalIds.Add(globalId))
        {
            _warnings.Add($"GlobalId trùng: {globalId} (nguồn {guid:D}, loại {type}).");
        }
        // Every rooted entity starts with GlobalId and OwnerHistory. The caller's attributes
        // follow from the third slot onward.
        var attrs = new string[rest.Length + 2];
        attrs[0] = StepWriter.Str(globalId);
        attrs[1] = _ownerHistory.ToString();
        Array.Copy(rest, 0, attrs, 2, rest.Length);
        return _w.Add(type, attrs);
    }

    /// <summary>
    /// Without an explicit GUID, the seed combines the relation name with the parent's reference
    /// text. So two aggregations with the same name under different parents get different seeds.
    /// </summary>
    private StepRef Aggregate(StepRef parent, IEnumerable<StepRef> children, string name, Guid? guid = null) =>
        Root("IFCRELAGGREGATES", guid ?? IfcGuid.FromString("AGG:" + name + ":" + parent),
            StepWriter.Str(name), "$", parent.ToString(), StepWriter.List(children));

    /// <summary>Biểu diễn + dính vào sản phẩm.</summary>
    private StepRef SweptShape(StepRef body)
    {
        // One swept-solid body representation wrapped in a product shape. Walls and foundations
        // build their own shapes by hand because they add an axis representation beside the body.
        var shapeRep = _w.Add("IFCSHAPEREPRESENTATION", BodyContext().ToString(), StepWriter.Str("Body"), StepWriter.Str("SweptSolid"), StepWriter.List([body]));
        return _w.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", StepWriter.List([shapeRep]));
    }

    /// <summary>Placement đồng nhất (tọa độ toàn cục nằm ở hình).</summary>
    private StepRef IdentityPlacement(StepRef parent) =>
        _w.Add("IFCLOCALPLACEMENT", parent.ToString(), Axis2P3D(0, 0, 0).ToString());

    private StepRef PolyProfile(IReadOnlyList<Vec2> pts, string name)
    {
        // Shoelace: dương là ngược chiều kim đồng hồ; đường bao âm thì đảo lại.
        var ccw = pts.ToList();
        // Computes twice the signed area with the shoelace sum; only the sign is used. The square
        // (0,0),(1,0),(1,1),(0,1) gives 2, so it is kept as given. The same square listed
        // clockwise gives −2 and is reversed.
        var area = 0d;
        for (var i = 0; i < ccw.Count; i++)
        {
            var a = ccw[i];
            var b = ccw[(i + 1) % ccw.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        // A zero sum, from a degenerate outline, leaves the order as given.
        if (area < 0d)
        {
            ccw.Reverse();
        }
        var profile = ccw.Select(p => Pt2(p.X, p.Y)).ToList();
        // Closes the loop by repeating the first point. Because Pt2 is cached, the closing point
        // is the same entity as the first point.
        profile.Add(profile[0]);
        var polyline = _w.Add("IFCPOLYLINE", StepWriter.List(profile));
        // The profile type is AREA, so the closed curve is read as a filled region. The name is
        // only a label.
        return _w.Add("IFCARBITRARYCLOSEDPROFILEDEF", StepWriter.Enum("AREA"), StepWriter.Str(name), polyline.ToString());
    }

    // -----------------------------------------------------------------
    // Quantity — chiều dài theo mm (đơn vị dự án), diện tích m², thể tích m³.
    // IFC2x3 không có thuộc tính Formula ở cuối.
    // -----------------------------------------------------------------

    private StepRef QuantityLength(string name, double valueMm) =>
        _o.Is2X3
            ? _w.Add("IFCQUANTITYLENGTH", StepWriter.Str(name), "$", "$", StepWriter.Num(valueMm))
            : _w.Add("IFCQUANTITYLENGTH", StepWriter.Str(name), "$", "$", StepWriter.Num(valueMm), "$");

    /// <summary>
    /// Uses the same two layouts as QuantityLength: IFC2x3 stops at the value, and IFC4 adds an
    /// unset formula. Callers pass m², already divided down from mm².
    /// </summary>
    private StepRef QuantityArea(string name, double valueM2) =>
        _o.Is2X3
            ? _w.Add("IFCQUANTITYAREA", StepWriter.Str(name), "$", "$", StepWriter.Num(valueM2))
            : _w.Add("IFCQUANTITYAREA", StepWriter.Str(name), "$", "$", StepWriter.Num(valueM2), "$");

    /// <summary>
    /// The count goes through Num, so it is written in the same number form as the other
    /// quantities.
    /// </summary>
    private StepRef QuantityCount(string name, int value) =>
        _o.Is2X3
            ? _w.Add("IFCQUANTITYCOUNT", StepWriter.Str(name), "$", "$", StepWriter.Num(value))
            : _w.Add("IFCQUANTITYCOUNT", StepWriter.Str(name), "$", "$", StepWriter.Num(value), "$");

    /// <summary>
    /// The weight is in kg, matching the kilogram mass unit in WriteUnits.
    /// </summary>
    private StepRef QuantityWeight(string name, double valueKg) =>
        _o.Is2X3
            ? _w.Add("IFCQUANTITYWEIGHT", StepWriter.Str(name), "$", "$", StepWriter.Num(valueKg))
            : _w.Add("IFCQUANTITYWEIGHT", StepWriter.Str(name), "$", "$", StepWriter.Num(valueKg), "$");

    /// <summary>
    /// The volume is in m³. Callers pass volumes that the entities already give in m³.
    /// </summary>
    private StepRef QuantityVolume(string name, double valueM3) =>
        _o.Is2X3
            ? _w.Add("IFCQUANTITYVOLUME", StepWriter.Str(name), "$", "$", StepWriter.Num(valueM3))
            : _w.Add("IFCQUANTITYVOLUME", StepWriter.Str(name), "$", "$", StepWriter.Num(valueM3), "$");

    // -----------------------------------------------------------------
    // Helper thực thể
    // -----------------------------------------------------------------

    private StepRef Cached(string key, Func<StepRef> make)
    {
        // Looks the key up first, so make runs only on a miss and each key's entity is written at
        // most once per file.
        if (_cache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        var created = make();
        _cache[key] = created;
        return created;
    }

    /// <summary>
    /// The key uses the round-trip "R" form. Equal coordinates share one point, while values that
    /// differ even slightly get separate points.
    /// </summary>
    private StepRef Pt2(double x, double y) =>
        Cached($"P2 {x:R} {y:R}", () => _w.Add("IFCCARTESIANPOINT", StepWriter.List(StepWriter.Num(x), StepWriter.Num(y))));

    private StepRef Pt3(double x, double y, double z) =>
        Cached($"P3 {x:R} {y:R} {z:R}", () => _w.Add("IFCCARTESIANPOINT", StepWriter.List(StepWriter.Num(x), StepWriter.Num(y), StepWriter.Num(z))));

    private StepRef Dir3(double x, double y, double z) =>
        Cached($"D3 {x:R} {y:R} {z:R}", () => _w.Add("IFCDIRECTION", StepWriter.List(StepWriter.Num(x), StepWriter.Num(y), StepWriter.Num(z))));

    private StepRef Dir2(double x, double y) =>
        Cached($"D2 {x:R} {y:R}", () => _w.Add("IFCDIRECTION", StepWriter.List(StepWriter.Num(x), StepWriter.Num(y))));

    /// <summary>
    /// Default orientation, with axis and reference direction unset. It is cached by location, so
    /// all placements at the storey origin share one entity.
    /// </summary>
    private StepRef Axis2P3D(double x, double y, double z) =>
        Cached($"A3 {x:R} {y:R} {z:R}", () => _w.Add("IFCAXIS2PLACEMENT3D", Pt3(x, y, z).ToString(), "$", "$"));

    /// <summary>
    /// Takes the first 8 hex digits of the GUID in upper case, for use as tags and in warnings. A
    /// GUID starting 3f2a9c1e gives "3F2A9C1E".
    /// </summary>
    private static string ShortTag(Guid id) => id.ToString("N").Substring(0, 8).ToUpperInvariant();

    /// <summary>Độ thập phân sang (độ, phút, giây, phần triệu giây) của IfcCompoundPlaneAngleMeasure.</summary>
    private static string Dms(double degrees)
    {
        // Splits off the sign so all four parts carry it. 21.0285 gives 21 degrees, 1.71 minutes →
        // 1, 42.6 seconds → 42, and 600000 millionths. −105.5 gives (−105, −30, 0, 0).
        var sign = degrees < 0d ? -1 : 1;
        var abs = Math.Abs(degrees);
        var wholeDegrees = (int)abs;
        var minutesExact = (abs - wholeDegrees) * 60d;
        var minutes = (int)minutesExact;
        var secondsExact = (minutesExact - minutes) * 60d;
        var seconds = (int)secondsExact;
        // Only the millionths are rounded. Degrees, minutes and seconds are truncated by the int
        // casts above.
        var micro = (int)Math.Round((secondsExact - seconds) * 1e+06);
        return StepWriter.List(
            StepWriter.Int(sign * wholeDegrees),
            StepWriter.Int(sign * minutes),
            StepWriter.Int(sign * seconds),
            StepWriter.Int(sign * micro));
    }

    private void WriteNewFamilies(IReadOnlyList<Entity> entities, Level level, double storeyHeight, StepRef storey, StepRef storeyPlacement, List<StepRef> contained)
    {
        // All four writers add to the same contained list, in this order. Only MEP also receives
        // the storey height and the storey reference.
        WriteFoundations(entities, level, storeyPlacement, contained);
        WriteCeilings(entities, level, storeyPlacement, contained);
        WriteRamps(entities, storeyPlacement, contained);
        WriteMep(entities, level, storeyHeight, storey, storeyPlacement, contained);
    }

    // -----------------------------------------------------------------
    // Tường, lỗ mở, cửa
    // -----------------------------------------------------------------

    private void WriteWallsCore(IReadOnlyList<Entity> entities, Level level, StepRef storeyPlacement, List<StepRef> contained)
    {
        // Walls are collected once because the miter joint index needs all of them together.
        var walls = entities.OfType<AecWall>().ToList();
        // A storey with openings but no walls gives one warning per opening and returns before any
        // wall work. A storey with neither simply runs empty loops below.
        if (walls.Count == 0 && entities.OfType<AecHostedOpening>().Any())
        {
            foreach (var orphan in entities.OfType<AecHostedOpening>())
            {
                _warnings.Add($"Bỏ qua {orphan.EntityType} '{orphan.Tag}' ở tầng {level.Name}: tầng không có bức tường nào.");
            }
            return;
        }

        // Joints are indexed over every wall of the storey, before the height check below.
        var joints = WallMiter.JointIndex.Build(walls);
        var wallRefs = new Dictionary<Guid, (StepRef Ifc, StepRef Placement, AecWall Wall, double Height)>();
        foreach (var wall in walls)
        {
            // Effective height is resolved from the wall, the level and the default. A
            // non-positive height skips the wall, and any opening hosted on it later warns that
            // its host was not found.
            var height = wall.EffectiveHeightMm(level, _o.DefaultWallHeightMm);
            if (height <= 0d)
            {
                _warnings.Add($"Bỏ qua tường {ShortTag(wall.Id)}: chiều cao {height}mm.");
                continue;
            }

            // Four mitered corners in plan coordinates. PolyProfile reorders them
            // counter-clockwise when needed.
            var outline = WallMiter.GetMiteredOutline(wall, joints);
            var profile = PolyProfile([outline.Item1, outline.Item2, outline.Item3, outline.Item4], wall.StyleName);
            // Extruded straight up from the storey base by the wall height. The wall placement is
            // an identity placement, so profile coordinates are plan coordinates.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, 0).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(height));
            var body = _w.Add("IFCSHAPEREPRESENTATION", BodyContext().ToString(), StepWriter.Str("Body"), StepWriter.Str("SweptSolid"), StepWriter.List([solid]));
            // The axis runs from the wall start to its end at z 0. It is written as a second
            // representation beside the body.
            var axisLine = _w.Add("IFCPOLYLINE", StepWriter.List([Pt3(wall.Start.X, wall.Start.Y, 0), Pt3(wall.End.X, wall.End.Y, 0)]));
            var axis = _w.Add("IFCSHAPEREPRESENTATION", AxisContext().ToString(), StepWriter.Str("Axis"), StepWriter.Str("Curve3D"), StepWriter.List([axisLine]));
            var shape = _w.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", StepWriter.List([axis, body]));
            var placement = IdentityPlacement(storeyPlacement);
            // IFC2x3 uses the standard-case wall without a predefined type; IFC4 uses IfcWall with
            // SOLIDWALL. Name and object type both carry the style name, and the tag is the short
            // GUID.
            var ifcWall = _o.Is2X3
                ? Root("IFCWALLSTANDARDCASE", wall.Id,
                    StepWriter.Str(wall.StyleName), "$", StepWriter.Str(wall.StyleName),
                    placement.ToString(), shape.ToString(), StepWriter.Str(ShortTag(wall.Id)))
                : Root("IFCWALL", wall.Id,
                    StepWriter.Str(wall.StyleName), "$", StepWriter.Str(wall.StyleName),
                    placement.ToString(), shape.ToString(), StepWriter.Str(ShortTag(wall.Id)),
                    StepWriter.Enum("SOLIDWALL"));

            // Kept so hosted openings can find this wall, its placement for their own, and its
            // height for the head check.
            wallRefs[wall.Id] = (ifcWall, placement, wall, height);
            contained.Add(ifcWall);
            WritePropertySet(wall, ifcWall);

            // Thickness and the reversed flag are part of the key because they set the layer set
            // offset and direction in WriteMaterials.
            var key = (wall.StyleName, wall.Thickness, wall.Reversed);
            if (!_wallGroups.TryGetValue(key, out var group))
            {
                _wallGroups[key] = group = new List<StepRef>();
            }
            group.Add(ifcWall);
        }

        // Openings are handled after all walls, so a host that comes later in the entity list is
        // still found.
        foreach (var opening in entities.OfType<AecHostedOpening>())
        {
            WriteHostedOpening(opening, wallRefs, level, contained);
        }
    }

    private void WriteHostedOpening(
        AecHostedOpening opening,
        Dictionary<Guid, (StepRef Ifc, StepRef Placement, AecWall Wall, double Height)> wallRefs,
        Level level,
        List<StepRef> contained)
    {
        // The host must be a wall written on this storey. A host on another storey, a missing host
        // or a skipped host gives a warning and no opening.
        if (!wallRefs.TryGetValue(opening.HostWallId, out var host))
        {
            _warnings.Add($"Bỏ qua {opening.EntityType} '{opening.Tag}': không tìm thấy tường chủ {ShortTag(opening.HostWallId)} trong tầng {level.Name}.");
            return;
        }
        // A zero or negative width or height cannot form a void, so the opening is dropped with a
        // warning.
        if (opening.HeightMm <= 0d || opening.Width <= 0d)
        {
            _warnings.Add($"Bỏ qua {opening.EntityType} '{opening.Tag}': kích thước {opening.Width}×{opening.HeightMm}mm không dựng được lỗ khoét.");
            return;
        }
        // A head above the wall top is only warned about, with a 1e-6 mm tolerance. The opening is
        // still written.
        if (opening.HeadMm > host.Height + 1e-06)
        {
            _warnings.Add($"{opening.EntityType} '{opening.Tag}' có đỉnh {opening.HeadMm}mm vượt chiều cao " +
                $"tường {host.Height}mm — lỗ khoét thủng nóc tường.");
        }

        // The quad is built in the wall's own frame: along follows the wall direction and across
        // its normal, both centred on the opening centre.
        var center = opening.GetCenterOnWall(host.Wall);
        var along = host.Wall.Direction;
        var across = host.Wall.Normal;
        var halfWidth = opening.Width / 2d;
        // Depth is the wall thickness plus 50 mm on each side, so the void passes through both
        // wall faces. A 900 mm opening in a 200 mm wall gives a 900 by 300 mm quad.
        var halfDepth = host.Wall.Thickness / 2d + OpeningOversizeMm;
        var quad = new List<Vec2>
        {
            center - along * halfWidth - across * halfDepth,
            center + along * halfWidth - across * halfDepth,
            center + along * halfWidth + across * halfDepth,
            center - along * halfWidth + across * halfDepth,
        };

        var profile = PolyProfile(quad, "Lỗ mở");
        // Extruded from the sill up by the opening height. A sill of 900 and a height of 1200 fill
        // 900 to 2100 above the storey base.
        var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, opening.SillMm).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(opening.HeightMm));
        var shape = SweptShape(solid);
        // Placed relative to the host wall's identity placement, so the quad's plan coordinates
        // stay valid.
        var placement = IdentityPlacement(host.Placement);
        // The opening element's GUID is derived from the opening id, because the door or window
        // below takes the opening id directly.
        var openingId = IfcGuid.Derive(opening.Id, "IFCOPENINGELEMENT");
        var ifcOpening = _o.Is2X3
            ? Root("IFCOPENINGELEMENT", openingId, StepWriter.Str("Lỗ mở " + opening.Tag), "$", "$", placement.ToString(), shape.ToString(), "$")
            : Root("IFCOPENINGELEMENT", openingId, StepWriter.Str("Lỗ mở " + opening.Tag), "$", "$", placement.ToString(), shape.ToString(), "$", StepWriter.Enum("OPENING"));

        // Ties the opening to the host wall, so the wall body is read with the void cut out.
        Root("IFCRELVOIDSELEMENT", IfcGuid.Derive(opening.Id, "IFCRELVOIDSELEMENT"),
            StepWriter.Str("Khoét tường"), "$", host.Ifc.ToString(), ifcOpening.ToString());

        // Only doors and windows get a filler. A bare opening returns here with just its void.
        var filler = WriteOpeningFiller(opening, host.Placement, quad);
        if (filler.IsNull)
        {
            return;
        }
        // Filler relation, containment and property set are written only for a real filler. The
        // opening element is not contained in the storey; the void relation ties it to the wall.
        Root("IFCRELFILLSELEMENT", IfcGuid.Derive(opening.Id, "IFCRELFILLSELEMENT"),
            StepWriter.Str("Lấp lỗ mở"), "$", ifcOpening.ToString(), filler.ToString());
        contained.Add(filler);
        WritePropertySet(opening, filler);
    }

    private StepRef WriteOpeningFiller(AecHostedOpening opening, StepRef wallPlacement, List<Vec2> quad)
    {
        // Hosted openings other than doors and windows have no filler element.
        if (opening is not (AecDoor or AecWindow))
        {
            return StepRef.Null;
        }

        var placement = IdentityPlacement(wallPlacement);
        var shape = FillerShape(quad, opening.SillMm, opening.HeightMm);

        // IFC2x3 stops after overall height and width. IFC4 adds the predefined type and an
        // operation type: single swing left or right from SwingLeft for doors, NOTDEFINED for
        // windows.
        return opening switch
        {
            AecDoor door => _o.Is2X3
                ? Root("IFCDOOR", door.Id,
                    StepWriter.Str(door.Tag), "$", StepWriter.Str(door.StyleName), placement.ToString(), shape.ToString(),
                    StepWriter.Str(door.Tag), StepWriter.Num(door.HeightMm), StepWriter.Num(door.Width))
                : Root("IFCDOOR", door.Id,
                    StepWriter.Str(door.Tag), "$", StepWriter.Str(door.StyleName), placement.ToString(), shape.ToString(),
                    StepWriter.Str(door.Tag), StepWriter.Num(door.HeightMm), StepWriter.Num(door.Width),
                    StepWriter.Enum("DOOR"), StepWriter.Enum(door.SwingLeft ? "SINGLE_SWING_LEFT" : "SINGLE_SWING_RIGHT"), "$"),
            AecWindow window => _o.Is2X3
                ? Root("IFCWINDOW", window.Id,
                    StepWriter.Str(window.Tag), "$", StepWriter.Str(window.StyleName), placement.ToString(), shape.ToString(),
                    StepWriter.Str(window.Tag), StepWriter.Num(window.HeightMm), StepWriter.Num(window.Width))
                : Root("IFCWINDOW", window.Id,
                    StepWriter.Str(window.Tag), "$", StepWriter.Str(window.StyleName), placement.ToString(), shape.ToString(),
                    StepWriter.Str(window.Tag), StepWriter.Num(window.HeightMm), StepWriter.Num(window.Width),
                    StepWriter.Enum("WINDOW"), StepWriter.Enum("NOTDEFINED"), "$"),
            _ => StepRef.Null,
        };
    }

    /// <summary>Cánh cửa: khối lỗ co về tâm 98% để không trùng mặt với lỗ khoét.</summary>
    private StepRef FillerShape(List<Vec2> quad, double sillMm, double heightMm)
    {
        // The centre is the average of the four corners, and each corner moves 2% toward it. A
        // corner 450 mm along and 150 mm across from the centre ends at 441 and 147.
        var center = new Vec2(quad.Average(p => p.X), quad.Average(p => p.Y));
        var shrunk = quad.Select(p => center + (p - center) * 0.98).ToList();
        var profile = PolyProfile(shrunk, "Cánh");
        // Uses the same sill and height as the void; only the plan outline shrinks.
        var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, sillMm).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(heightMm));
        return SweptShape(solid);
    }

    // -----------------------------------------------------------------
    // Sàn, lỗ sàn, phòng
    // -----------------------------------------------------------------

    private void WriteSlabs(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained)
    {
        foreach (var slab in entities.OfType<AecSlab>())
        {
            // Fewer than three vertices cannot bound an area, so the slab is skipped with a
            // warning.
            if (slab.Boundary.Count < 3)
            {
                _warnings.Add($"Bỏ qua sàn '{slab.StyleName}': đường bao chỉ có {slab.Boundary.Count} đỉnh.");
                continue;
            }
            // A zero or negative thickness gives no solid.
            if (slab.ThicknessMm <= 0d)
            {
                _warnings.Add($"Bỏ qua sàn '{slab.StyleName}': chiều dày {slab.ThicknessMm}mm.");
                continue;
            }

            // TopOffsetMm places the slab top relative to the storey, and the solid starts at top
            // minus thickness. A top offset of 0 with thickness 200 gives a solid from −200 to 0.
            var bottom = slab.TopOffsetMm - slab.ThicknessMm;
            var profile = PolyProfile(slab.Boundary, slab.StyleName);
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, bottom).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(slab.ThicknessMm));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            // Uses the same IFCSLAB layout, with type FLOOR, for both schemas. The tag is the
            // short GUID.
            var ifcSlab = Root("IFCSLAB", slab.Id,
                StepWriter.Str(slab.StyleName), "$", "$", placement.ToString(), shape.ToString(),
                StepWriter.Str(ShortTag(slab.Id)), StepWriter.Enum("FLOOR"));
            contained.Add(ifcSlab);
            WritePropertySet(slab, ifcSlab);
            WriteSlabQuantities(slab, ifcSlab);

            // Groups slabs of one style and thickness so they share one material relation, written
            // later in WriteMaterials.
            var key = (slab.StyleName, slab.ThicknessMm);
            if (!_slabGroups.TryGetValue(key, out var group))
            {
                _slabGroups[key] = group = new List<StepRef>();
            }
            group.Add(ifcSlab);

            // Holes use the slab's own placement and bottom, so their oversized solids straddle
            // the slab.
            WriteSlabOpenings(slab, ifcSlab, placement, bottom);
        }
    }

    private void WriteSlabOpenings(AecSlab slab, StepRef ifcSlab, StepRef slabPlacement, double bottom) =>
        WritePlateOpenings(slab.Id, slab.Openings, slab.Boundary, slab.StyleName, ifcSlab, slabPlacement,
            bottom, slab.ThicknessMm, "SLABOPENING", "Khoét sàn", "lỗ sàn", OpeningOversizeMm);

    private void WritePlateOpenings(
        Guid ownerId,
        IReadOnlyList<SlabOpening> holes,
        IReadOnlyList<Vec2> ownerBoundary,
        string ownerName,
        StepRef ifcOwner,
        StepRef ownerPlacement,
        double bottom,
        double thickness,
        string rolePrefix,
        string voidName,
        string holeLabel,
        double oversizeMm)
    {
        // The index advances even for skipped holes, so each hole keeps the same role text and
        // derived GUID when an earlier hole is dropped.
        var index = 0;
        foreach (var hole in holes)
        {
            var holeIndex = index++;
            if (hole.Boundary.Count < 3)
            {
                _warnings.Add($"Bỏ qua {holeLabel} '{hole.Name}': đường bao chỉ có {hole.Boundary.Count} đỉnh.");
                continue;
            }
            // Only the hole's centroid is tested against the owner boundary. A hole crossing the
            // edge with its centre inside is still written.
            if (!AecSlab.PointInPolygon(hole.Centroid, ownerBoundary))
            {
                _warnings.Add($"Bỏ qua {holeLabel} '{hole.Name}': tâm lỗ nằm ngoài đường bao " +
                    $"'{ownerName}' — vẽ hụt ra ngoài mép tấm.");
                continue;
            }

            var profile = PolyProfile(hole.Boundary, hole.Name);
            // Starts one oversize below the plate and runs thickness plus two oversizes. With
            // bottom −200, thickness 200 and oversize 50, the solid spans −250 to 50.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, bottom - oversizeMm).ToString(),
                Dir3(0, 0, 1).ToString(), StepWriter.Num(thickness + 2d * oversizeMm));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(ownerPlacement);
            // Role texts such as "SLABOPENING:0" keep opening and relation GUIDs apart per hole
            // and per owner kind.
            var role = rolePrefix + ":" + holeIndex.ToString(CultureInfo.InvariantCulture);
            var openingId = IfcGuid.Derive(ownerId, role);
            var ifcOpening = _o.Is2X3
                ? Root("IFCOPENINGELEMENT", openingId, StepWriter.Str(hole.Name), "$", "$", placement.ToString(), shape.ToString(), "$")
                : Root("IFCOPENINGELEMENT", openingId, StepWriter.Str(hole.Name), "$", "$", placement.ToString(), shape.ToString(), "$", StepWriter.Enum("OPENING"));
            Root("IFCRELVOIDSELEMENT", IfcGuid.Derive(ownerId, "RELVOIDS:" + role),
                StepWriter.Str(voidName), "$", ifcOwner.ToString(), ifcOpening.ToString());
        }
    }

    private void WriteSlabQuantities(AecSlab slab, StepRef ifcSlab)
    {
        // Areas are divided by 1e6 to turn mm² into m². Width is the slab thickness in mm.
        var quantities = new List<StepRef>
        {
            QuantityArea("GrossArea", slab.GrossAreaMm2 / 1e+06),
            QuantityArea("NetArea", slab.AreaMm2 / 1e+06),
            QuantityVolume("NetVolume", slab.ConcreteVolumeM3),
            QuantityLength("Width", slab.ThicknessMm),
        };
        var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(slab.Id, "QTO"),
            StepWriter.Str("Qto_SlabBaseQuantities"), "$", "$", StepWriter.List(quantities));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(slab.Id, "RELQTO"),
            "$", "$", StepWriter.List([ifcSlab]), qto.ToString());
    }

    private void WriteSpaces(IReadOnlyList<Entity> entities, Level level, double storeyHeight, StepRef storeyPlacement, List<StepRef> spaces)
    {
        foreach (var space in entities.OfType<AecSpace>())
        {
            if (space.Boundary.Count < 3)
            {
                _warnings.Add($"Bỏ qua phòng '{space.SpaceName}': đường bao chỉ có {space.Boundary.Count} đỉnh.");
                continue;
            }

            var profile = PolyProfile(space.Boundary, space.SpaceName);
            // Each space is extruded from the storey base for the full storey height, whatever its
            // boundary.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, 0).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(storeyHeight));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            // The space GUID is the entity id. The slot after the composition type gets INTERNAL
            // in IFC2x3 and predefined type SPACE in IFC4, and the last value is the level
            // elevation.
            var ifcSpace = Root("IFCSPACE", space.Id,
                StepWriter.Str(space.SpaceName), "$", "$", placement.ToString(), shape.ToString(),
                StepWriter.Str(space.SpaceName), StepWriter.Enum("ELEMENT"),
                _o.Is2X3 ? StepWriter.Enum("INTERNAL") : StepWriter.Enum("SPACE"),
                StepWriter.Num(level.ElevationMm));
            // Spaces go to the separate list that WriteStorey aggregates under the storey.
            spaces.Add(ifcSpace);
            WritePropertySet(space, ifcSpace);

            // Only gross floor area is given, converted from mm² to m².
            var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(space.Id, "QTO"),
                StepWriter.Str("Qto_SpaceBaseQuantities"), "$", "$",
                StepWriter.List([QuantityArea("GrossFloorArea", space.AreaMm2 / 1e+06)]));
            Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(space.Id, "RELQTO"),
                "$", "$", StepWriter.List([ifcSpace]), qto.ToString());
        }
    }

    // -----------------------------------------------------------------
    // Cột, dầm, lưới trục
    // -----------------------------------------------------------------

    private void WriteColumnsAndBeams(IReadOnlyList<Entity> entities, double storeyHeight, StepRef storeyPlacement, List<StepRef> contained)
    {
        // Columns and beams are recorded by id so reinforcement can find its host member after
        // both loops.
        var members = new Dictionary<Guid, (StepRef Ifc, Entity Entity)>();

        foreach (var column in entities.OfType<AecColumn>())
        {
            // A non-positive column height falls back to the storey height.
            var height = column.HeightMm > 0d ? column.HeightMm : storeyHeight;
            // The rectangle is centred on the column centre, with width along plan X and depth
            // along plan Y. There is no rotation.
            var position = _w.Add("IFCAXIS2PLACEMENT2D", Pt2(column.Center.X, column.Center.Y).ToString(), Dir2(1, 0).ToString());
            var profile = _w.Add("IFCRECTANGLEPROFILEDEF", StepWriter.Enum("AREA"), StepWriter.Str("Cột"), position.ToString(),
                StepWriter.Num(column.Width), StepWriter.Num(column.Depth));
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, 0).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(height));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            // IFC4 adds the COLUMN predefined type; IFC2x3 stops at the tag.
            var ifcColumn = _o.Is2X3
                ? Root("IFCCOLUMN", column.Id, StepWriter.Str("Cột"), "$", "$", placement.ToString(), shape.ToString(), "$")
                : Root("IFCCOLUMN", column.Id, StepWriter.Str("Cột"), "$", "$", placement.ToString(), shape.ToString(), "$", StepWriter.Enum("COLUMN"));
            contained.Add(ifcColumn);
            members[column.Id] = (ifcColumn, column);
            WritePropertySet(column, ifcColumn);
        }

        foreach (var beam in entities.OfType<AecBeam>())
        {
            var span = beam.End - beam.Start;
            var length = span.Length;
            // A near-zero length cannot give a sweep direction, so the beam is skipped.
            if (length < 1e-06)
            {
                _warnings.Add("Bỏ qua dầm " + ShortTag(beam.Id) + ": chiều dài bằng 0.");
                continue;
            }

            // Dầm treo dưới đỉnh tầng, quét theo phương dầm.
            var direction = span.Normalized();
            // The beam top is at storey height, and the profile centre sits half the beam height
            // below it. A storey of 3000 with a 500 mm beam gives a centre at 2750 and a top at
            // 3000.
            var top = storeyHeight;
            var origin = Pt3(beam.Start.X, beam.Start.Y, top - beam.HeightMm / 2d);
            // Local Z, the sweep, runs along the beam in plan. The reference direction points up,
            // so the profile's first dimension is vertical.
            var axis = _w.Add("IFCAXIS2PLACEMENT3D", origin.ToString(), Dir3(direction.X, direction.Y, 0).ToString(), Dir3(0, 0, 1).ToString());
            var position = _w.Add("IFCAXIS2PLACEMENT2D", Pt2(0, 0).ToString(), Dir2(1, 0).ToString());
            // The first dimension is the beam height, vertical through the reference direction.
            // The second is the width across the beam.
            var profile = _w.Add("IFCRECTANGLEPROFILEDEF", StepWriter.Enum("AREA"), StepWriter.Str("Dầm"), position.ToString(),
                StepWriter.Num(beam.HeightMm), StepWriter.Num(beam.Width));
            // Extruded along local Z for the plan length of the beam.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), axis.ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(length));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            var ifcBeam = _o.Is2X3
                ? Root("IFCBEAM", beam.Id, StepWriter.Str("Dầm"), "$", "$", placement.ToString(), shape.ToString(), "$")
                : Root("IFCBEAM", beam.Id, StepWriter.Str("Dầm"), "$", "$", placement.ToString(), shape.ToString(), "$", StepWriter.Enum("BEAM"));
            contained.Add(ifcBeam);
            members[beam.Id] = (ifcBeam, beam);
            WritePropertySet(beam, ifcBeam);
        }

        // Called after both loops, when every column and beam of this storey is in members.
        WriteReinforcement(entities, members, storeyPlacement, contained);
    }

    private void WriteGrids(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained)
    {
        foreach (var grid in entities.OfType<AecAxisGrid>())
        {
            // Numbered runs become U axes and lettered runs V axes. Each run is one two-point axis
            // entity.
            var uAxes = grid.NumberedRuns().Select(WriteGridAxis).ToList();
            var vAxes = grid.LetteredRuns().Select(WriteGridAxis).ToList();
            // Both families are required; a grid with only one family is skipped with a warning.
            if (uAxes.Count == 0 || vAxes.Count == 0)
            {
                _warnings.Add("Bỏ qua lưới trục " + ShortTag(grid.Id) + ": thiếu một trong hai chùm trục.");
                continue;
            }

            var placement = IdentityPlacement(storeyPlacement);
            // The grid has a placement but no shape. IFC4 adds the RECTANGULAR predefined type.
            var ifcGrid = _o.Is2X3
                ? Root("IFCGRID", grid.Id, StepWriter.Str("Lưới trục"), "$", "$", placement.ToString(), "$",
                    StepWriter.List(uAxes), StepWriter.List(vAxes), "$")
                : Root("IFCGRID", grid.Id, StepWriter.Str("Lưới trục"), "$", "$", placement.ToString(), "$",
                    StepWriter.List(uAxes), StepWriter.List(vAxes), "$", StepWriter.Enum("RECTANGULAR"));
            contained.Add(ifcGrid);
            WritePropertySet(grid, ifcGrid);
        }
    }

    private StepRef WriteGridAxis(AxisGridRun run)
    {
        // Each axis is a plan polyline from run start to run end. SameSense is true.
        var line = _w.Add("IFCPOLYLINE", StepWriter.List([Pt2(run.Start.X, run.Start.Y), Pt2(run.End.X, run.End.Y)]));
        return _w.Add("IFCGRIDAXIS", StepWriter.Str(run.Label), line.ToString(), StepWriter.Bool(true));
    }

    // -----------------------------------------------------------------
    // Móng, trần, ram dốc
    // -----------------------------------------------------------------

    private void WriteFoundations(IReadOnlyList<Entity> entities, Level level, StepRef storeyPlacement, List<StepRef> contained)
    {
        foreach (var foundation in entities.OfType<AecFoundation>())
        {
            // The outline comes from the foundation. Fewer than three points means its path could
            // not form a footprint.
            var outline = foundation.GetOutline();
            if (outline.Count < 3)
            {
                _warnings.Add($"Bỏ qua móng '{foundation.StyleName}': tim móng {foundation.Path.Count} điểm không " +
                    "dựng ra được hình bao đáy.");
                continue;
            }
            if (foundation.HeightMm <= 0d)
            {
                _warnings.Add($"Bỏ qua móng '{foundation.StyleName}': chiều cao {foundation.HeightMm}mm.");
                continue;
            }

            // Base elevation is absolute, so the storey elevation is subtracted. A base of −1500
            // on a level at 3000 gives −4500 relative to the storey.
            var bottom = foundation.BaseElevationMm - level.ElevationMm;
            var profile = PolyProfile(outline, foundation.StyleName);
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, bottom).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(foundation.HeightMm));
            var body = _w.Add("IFCSHAPEREPRESENTATION", BodyContext().ToString(), StepWriter.Str("Body"), StepWriter.Str("SweptSolid"), StepWriter.List([solid]));

            var representations = new List<StepRef>();
            // An axis curve is written only when the path has at least two points; it lies at the
            // footing bottom. The body is always added after it.
            if (foundation.Path.Count >= 2)
            {
                var axisLine = _w.Add("IFCPOLYLINE", StepWriter.List(foundation.Path.Select(p => Pt3(p.X, p.Y, bottom)).ToList()));
                representations.Add(_w.Add("IFCSHAPEREPRESENTATION", AxisContext().ToString(), StepWriter.Str("Axis"), StepWriter.Str("Curve3D"), StepWriter.List([axisLine])));
            }
            representations.Add(body);

            var shape = _w.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", StepWriter.List(representations));
            var placement = IdentityPlacement(storeyPlacement);
            // Strip foundations become STRIP_FOOTING and every other kind PAD_FOOTING. The object
            // type carries the kind label.
            var footing = Root("IFCFOOTING", foundation.Id,
                StepWriter.Str(foundation.StyleName), "$", StepWriter.Str(foundation.KindLabel),
                placement.ToString(), shape.ToString(), StepWriter.Str(ShortTag(foundation.Id)),
                StepWriter.Enum(foundation.Kind == FoundationKind.Strip ? "STRIP_FOOTING" : "PAD_FOOTING"));
            contained.Add(footing);
            WritePropertySet(foundation, footing);
            // Adds a data set carrying the concrete grade under the key MacBeTong.
            WriteDataSet(foundation.Id, footing, ("MacBeTong", foundation.ConcreteGrade));
            WriteFootingQuantities(foundation, footing);
        }
    }

    private void WriteFootingQuantities(AecFoundation f, StepRef target)
    {
        // Length is the run length for strip foundations and the pad length otherwise. Volume
        // comes from the foundation in m³.
        var quantities = new List<StepRef>
        {
            QuantityLength("Width", f.WidthMm),
            QuantityLength("Length", f.Kind == FoundationKind.Strip ? f.RunLengthMm : f.LengthMm),
            QuantityLength("Height", f.HeightMm),
            QuantityVolume("GrossVolume", f.ConcreteVolumeM3),
        };
        var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(f.Id, "QTO"),
            StepWriter.Str("Qto_FootingBaseQuantities"), "$", "$", StepWriter.List(quantities));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(f.Id, "RELQTO"),
            "$", "$", StepWriter.List([target]), qto.ToString());
    }

    private void WriteCeilings(IReadOnlyList<Entity> entities, Level level, StepRef storeyPlacement, List<StepRef> contained)
    {
        // Computed with the same call as in WriteStorey, so it matches the storey height used
        // there.
        var storeyHeight = LevelHeights.StoreyHeightMm(level, _o.DefaultWallHeightMm);
        foreach (var ceiling in entities.OfType<AecCeiling>())
        {
            if (ceiling.Boundary.Count < 3)
            {
                _warnings.Add($"Bỏ qua trần '{ceiling.StyleName}': đường bao chỉ có {ceiling.Boundary.Count} đỉnh.");
                continue;
            }
            if (ceiling.ThicknessMm <= 0d)
            {
                _warnings.Add($"Bỏ qua trần '{ceiling.StyleName}': chiều dày {ceiling.ThicknessMm}mm.");
                continue;
            }

            // Đáy trần tính theo cao độ tuyệt đối rồi đổi về gốc tầng.
            var soffit = ceiling.SoffitElevationMm(level.ElevationMm + storeyHeight) - level.ElevationMm;
            var profile = PolyProfile(ceiling.Boundary, ceiling.StyleName);
            // The soffit is computed from the absolute storey top (elevation plus height) and made
            // storey-relative by subtracting the elevation. The solid rises from there by the
            // ceiling thickness.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, soffit).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(ceiling.ThicknessMm));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            // Written as IFCCOVERING with type CEILING. The tag is the short GUID.
            var covering = Root("IFCCOVERING", ceiling.Id,
                StepWriter.Str(ceiling.StyleName), "$", "$", placement.ToString(), shape.ToString(),
                StepWriter.Str(ShortTag(ceiling.Id)), StepWriter.Enum("CEILING"));
            contained.Add(covering);
            WritePropertySet(ceiling, covering);
            // The drop value is written as round-trip invariant text.
            WriteDataSet(ceiling.Id, covering, ("HaTranMm", DataNum(ceiling.DropMm)));
            WriteCeilingQuantities(ceiling, covering);
            // Ceiling holes reuse the plate routine, with the soffit as bottom, the ceiling
            // thickness and the same 50 mm oversize.
            WritePlateOpenings(ceiling.Id, ceiling.Openings, ceiling.Boundary, ceiling.StyleName, covering, placement,
                soffit, ceiling.ThicknessMm, "CEILINGOPENING", "Khoét trần", "lỗ trần", OpeningOversizeMm);
        }
    }

    private void WriteCeilingQuantities(AecCeiling c, StepRef target)
    {
        // Gross and net areas are converted from mm² to m².
        var quantities = new List<StepRef>
        {
            QuantityArea("GrossArea", c.GrossAreaMm2 / 1e+06),
            QuantityArea("NetArea", c.AreaMm2 / 1e+06),
        };
        var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(c.Id, "QTO"),
            StepWriter.Str("Qto_CoveringBaseQuantities"), "$", "$", StepWriter.List(quantities));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(c.Id, "RELQTO"),
            "$", "$", StepWriter.List([target]), qto.ToString());
    }

    private void WriteRamps(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained)
    {
        foreach (var ramp in entities.OfType<AecRamp>())
        {
            var run = ramp.RunLengthMm;
            // A run shorter than 1e-6 mm has no direction to sweep along.
            if (run < 1e-06)
            {
                _warnings.Add("Bỏ qua ram dốc '" + ramp.StyleName + "': chiều dài đường chạy bằng 0.");
                continue;
            }
            if (ramp.WidthMm <= 0d)
            {
                _warnings.Add($"Bỏ qua ram dốc '{ramp.StyleName}': bề rộng {ramp.WidthMm}mm.");
                continue;
            }

            // The nominal thickness warning is added at the first valid ramp only.
            if (!_rampThicknessWarned)
            {
                _rampThicknessWarned = true;
                _warnings.Add($"Ram dốc xuất ra dưới dạng tấm dày {RampNominalThicknessMm:0}mm — " +
                    "AecRamp mô tả MẶT dốc và không có chiều dày, nên con số này là chiều dày danh nghĩa của bộ xuất, không phải dữ liệu bản vẽ.");
            }

            // Quét dọc mặt dốc: trục quét nghiêng theo độ dốc của ram.
            var direction = (ramp.End - ramp.Start).Normalized();
            // The slope length is the hypotenuse of run and rise. A run of 4000 with a rise of 300
            // gives about 4011.2.
            var slopeLength = Math.Sqrt(run * run + ramp.RiseMm * ramp.RiseMm);
            // Unit sweep direction: the plan direction scaled by run/slope, plus rise/slope
            // upward. With run 4000 and rise 300 these are about 0.997 and 0.075.
            var dx = direction.X * run / slopeLength;
            var dy = direction.Y * run / slopeLength;
            var dz = ramp.RiseMm / slopeLength;
            // Starts at the ramp start point and start elevation. Local Z follows the slope, and
            // local X is world up turned square to the slope.
            var axis = _w.Add("IFCAXIS2PLACEMENT3D", Pt3(ramp.Start.X, ramp.Start.Y, ramp.StartElevationMm).ToString(),
                Dir3(dx, dy, dz).ToString(), Dir3(0, 0, 1).ToString());
            // The profile centre sits at −100 along local X with a thickness of 200 along X. It
            // therefore spans 0 to −200, so the slab hangs below the slope line.
            var position = _w.Add("IFCAXIS2PLACEMENT2D", Pt2(-100, 0).ToString(), Dir2(1, 0).ToString());
            var profile = _w.Add("IFCRECTANGLEPROFILEDEF", StepWriter.Enum("AREA"), StepWriter.Str("Ram dốc"), position.ToString(),
                StepWriter.Num(RampNominalThicknessMm), StepWriter.Num(ramp.WidthMm));
            // Swept along the slope for its full length.
            var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), axis.ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(slopeLength));
            var shape = SweptShape(solid);
            var placement = IdentityPlacement(storeyPlacement);
            // Every ramp is written with the STRAIGHT_RUN_RAMP type.
            var ifcRamp = Root("IFCRAMP", ramp.Id,
                StepWriter.Str(ramp.StyleName), "$", "$", placement.ToString(), shape.ToString(),
                StepWriter.Str(ShortTag(ramp.Id)), StepWriter.Enum("STRAIGHT_RUN_RAMP"));
            contained.Add(ifcRamp);
            WritePropertySet(ramp, ifcRamp);
        }
    }

    // -----------------------------------------------------------------
    // Cốt thép
    // -----------------------------------------------------------------

    private void WriteReinforcement(
        IReadOnlyList<Entity> entities,
        IReadOnlyDictionary<Guid, (StepRef Ifc, Entity Entity)> members,
        StepRef storeyPlacement,
        List<StepRef> contained)
    {
        // Out variable shared by the loop. TryDescribe fills it for each stirrup whose host is
        // known.
        RebarHost.MemberShape hostShape = default;
        var byHost = new Dictionary<Guid, List<StepRef>>();

        foreach (var reinforcement in entities.OfType<AecReinforcement>())
        {
            // A non-positive diameter drops the bar set with a warning.
            if (reinforcement.DiameterMm <= 0d)
            {
                _warnings.Add($"Bỏ qua nhóm thép '{reinforcement.StyleName}': đường kính {reinforcement.DiameterMm}mm.");
                continue;
            }

            // host is meaningful only when hasHost is true.
            var hasHost = members.TryGetValue(reinforcement.HostMemberId, out var host);
            // An empty host id marks free-standing bars and gives no warning. A non-empty id that
            // is not a column or beam on this storey warns, and the bars are exported
            // free-standing.
            if (!hasHost && reinforcement.HostMemberId != Guid.Empty)
            {
                _warnings.Add($"Nhóm thép '{reinforcement.StyleName}' trỏ tới cấu kiện chủ {ShortTag(reinforcement.HostMemberId)} không có trong tầng — xuất ra như thép mồ côi.");
            }

            // Each bar set gets its own placement at its marker point, relative to the storey. The
            // bar itself has no shape.
            var placement = _w.Add("IFCLOCALPLACEMENT", storeyPlacement.ToString(),
                Axis2P3D(reinforcement.Marker.X, reinforcement.Marker.Y, 0).ToString());
            var isStirrup = reinforcement is AecStirrup;

            // "$" leaves the bar length unset unless a length is found below.
            var barLength = "$";
            // Straight bars use the cut length. Stirrups use one loop length from the host shape,
            // only when the host exists, can be described and gives a positive result.
            if (reinforcement is AecRebar straight)
            {
                barLength = StepWriter.Num(straight.CutLengthMm);
            }
            else if (reinforcement is AecStirrup loop && hasHost && RebarHost.TryDescribe(host.Entity, out hostShape))
            {
                var loopLength = loop.OneLoopLengthMm(hostShape);
                if (loopLength > 0d)
                {
                    barLength = StepWriter.Num(loopLength);
                }
            }

            // The description uses the bar or stirrup label, or the style name for other
            // reinforcement kinds.
            var label = reinforcement switch
            {
                AecRebar rebar => rebar.Label,
                AecStirrup stirrup => stirrup.Label,
                _ => reinforcement.StyleName,
            };

            // After the tag come: grade unset, nominal diameter in mm, cross-section area
            // converted from mm² to m², bar length, MAIN for straight bars or LIGATURE for
            // stirrups, and surface unset.
            var bar = Root("IFCREINFORCINGBAR", reinforcement.Id,
                StepWriter.Str(reinforcement.StyleName), "$", StepWriter.Str(label), placement.ToString(), "$",
                StepWriter.Str(ShortTag(reinforcement.Id)), "$",
                StepWriter.Num(reinforcement.DiameterMm),
                StepWriter.Num(reinforcement.BarAreaMm2 / 1e+06),
                barLength,
                StepWriter.Enum(isStirrup ? "LIGATURE" : "MAIN"),
                "$");
            WritePropertySet(reinforcement, bar);
            WriteRebarQuantities(reinforcement, bar);

            // Straight bars carry count, length, anchored ends, section position, concrete grade
            // and cover. Stirrups carry spacings, dense zone, grade and cover.
            if (reinforcement is AecRebar main)
            {
                WriteDataSet(main.Id, bar,
                    ("SoThanh", DataNum(main.Count)),
                    ("ChieuDaiThanMm", DataNum(main.LengthMm)),
                    ("SoDauNeo", DataNum(main.AnchoredEnds)),
                    ("ViTriTietDien", main.Placement.ToString()),
                    ("MacBeTong", main.ConcreteGrade),
                    ("LopBaoVeMm", DataNum(main.CoverMm)));
            }
            else if (reinforcement is AecStirrup ties)
            {
                WriteDataSet(ties.Id, bar,
                    ("BuocGiuaMm", DataNum(ties.SpacingMm)),
                    ("BuocDayMm", DataNum(ties.DenseSpacingMm)),
                    ("VungDayMm", DataNum(ties.DenseZoneMm)),
                    ("MacBeTong", ties.ConcreteGrade),
                    ("LopBaoVeMm", DataNum(ties.CoverMm)));
            }

            // Hosted bars are collected per host member. Free-standing bars go into storey
            // containment.
            if (hasHost)
            {
                if (!byHost.TryGetValue(reinforcement.HostMemberId, out var bars))
                {
                    byHost[reinforcement.HostMemberId] = bars = new List<StepRef>();
                }
                bars.Add(bar);
            }
            else
            {
                contained.Add(bar);
            }
        }

        // Thép có cấu kiện chủ gắn vào cấu kiện bằng IFCRELAGGREGATES.
        foreach (var pair in byHost.OrderBy(p => p.Key))
        {
            // Hosts are processed in GUID order so relation order is stable. Lookup in members
            // succeeds because only bars with hasHost were grouped.
            Root("IFCRELAGGREGATES", IfcGuid.Derive(pair.Key, "REBAR"),
                StepWriter.Str("Cốt thép trong cấu kiện"), "$",
                members[pair.Key].Ifc.ToString(),
                StepWriter.List(pair.Value));
        }
    }

    private void WriteRebarQuantities(AecReinforcement r, StepRef target)
    {
        // Only straight bars get quantities; stirrups return here.
        if (r is not AecRebar rebar)
        {
            return;
        }
        // A non-positive count or cut length writes no quantity set.
        if (rebar.Count <= 0 || rebar.CutLengthMm <= 0d)
        {
            return;
        }

        // Count, total length and mass come from the rebar entity. Length is in mm and mass in kg.
        var quantities = new List<StepRef>
        {
            QuantityCount("Count", rebar.Count),
            QuantityLength("Length", rebar.TotalLengthMm),
            QuantityWeight("Weight", rebar.MassKg),
        };
        var qto = Root("IFCELEMENTQUANTITY", IfcGuid.Derive(rebar.Id, "QTO-REBAR"),
            StepWriter.Str(RebarQuantitySetName), "$", "$", StepWriter.List(quantities));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(rebar.Id, "RELQTO-REBAR"),
            "$", "$", StepWriter.List([target]), qto.ToString());
    }

    // -----------------------------------------------------------------
    // Cơ điện
    // -----------------------------------------------------------------

    private void WriteMep(IReadOnlyList<Entity> entities, Level level, double storeyHeight, StepRef storey, StepRef storeyPlacement, List<StepRef> contained)
    {
        // Per-storey map from entity id to written IFC entity. Each writer fills it; circuits and
        // connections read it, so links cannot reach another storey.
        var refs = new Dictionary<Guid, StepRef>();
        // Runs come before equipment. Circuits follow devices and wire runs, whose refs they need,
        // and connections run last.
        WritePipeRuns(entities, storeyPlacement, contained, refs);
        WriteDuctRuns(entities, storeyPlacement, contained, refs);
        WriteWireRuns(entities, storeyPlacement, contained, refs);
        WriteAcUnits(entities, storeyPlacement, contained, refs);
        WritePlumbingFixtures(entities, storeyPlacement, contained, refs);
        WriteAirTerminals(entities, storeyPlacement, contained, refs);
        WriteDuctFittings(entities, storeyPlacement, contained, refs);
        WriteElectricalDevices(entities, storeyHeight, storeyPlacement, contained, refs);
        WriteElectricalCircuits(entities, level, storey, refs);
        WriteMepConnections(entities, refs);
    }

    private StepRef MepBoxShape(Vec2 pos, double wMm, double dMm, double angleRad, double baseZ, string name)
    {
        // The rectangle is centred at pos and turned by angleRad; the reference direction (cos,
        // sin) sets the width axis. An angle of 0 lays the width along plan X.
        var position = _w.Add("IFCAXIS2PLACEMENT2D", Pt2(pos.X, pos.Y).ToString(), Dir2(Math.Cos(angleRad), Math.Sin(angleRad)).ToString());
        // Sizes below 1 mm are raised to 1 mm, so the rectangle always has positive sides.
        var profile = _w.Add("IFCRECTANGLEPROFILEDEF", StepWriter.Enum("AREA"), StepWriter.Str(name), position.ToString(),
            StepWriter.Num(Math.Max(1d, wMm)), StepWriter.Num(Math.Max(1d, dMm)));
        // Extruded upward from baseZ by the nominal 300 mm height.
        var solid = _w.Add("IFCEXTRUDEDAREASOLID", profile.ToString(), Axis2P3D(0, 0, baseZ).ToString(), Dir3(0, 0, 1).ToString(), StepWriter.Num(MepNominalHeightMm));
        if (!_mepNominalWarned)
        {
            _mepNominalWarned = true;
            _warnings.Add($"Thiết bị cơ điện xuất ra dưới dạng khối hộp cao {MepNominalHeightMm:0}mm " +
                "danh nghĩa — ZalleTia chỉ có hình chiếu bằng và cao độ lắp, không có chiều cao khối nào trong bản vẽ để lấy.");
        }
        return SweptShape(solid);
    }

    /// <summary>Đường tim tuyến cơ điện; cao độ nội suy tuyến tính theo chiều dài từ z0 tới z1.</summary>
    private StepRef MepRunShape(IReadOnlyList<Vec2> path, double z0, double z1)
    {
        // Total plan length of the polyline.
        var total = 0d;
        for (var i = 0; i < path.Count - 1; i++)
        {
            total += Vec2.Distance(path[i], path[i + 1]);
        }

        var points = new List<StepRef>(path.Count);
        var walked = 0d;
        for (var i = 0; i < path.Count; i++)
        {
            if (i > 0)
            {
                walked += Vec2.Distance(path[i - 1], path[i]);
            }
            // t is the fraction of plan length walked, so height changes in proportion to
            // distance. Segments of 3000 and 1000 with z0 0 and z1 400 give z 0, 300 and 400. When
            // all points coincide, t spreads evenly by index instead.
            var t = total > 1e-09 ? walked / total : path.Count > 1 ? (double)i / (path.Count - 1) : 0d;
            points.Add(Pt3(path[i].X, path[i].Y, z0 + (z1 - z0) * t));
        }

        var line = _w.Add("IFCPOLYLINE", StepWriter.List(points));
        var axis = _w.Add("IFCSHAPEREPRESENTATION", AxisContext().ToString(), StepWriter.Str("Axis"), StepWriter.Str("Curve3D"), StepWriter.List([line]));
        if (!_mepRunNoBodyWarned)
        {
            _mepRunNoBodyWarned = true;
            _warnings.Add("Tuyến ống / ống gió / tuyến dây xuất ra bằng ĐƯỜNG TIM (biểu diễn 'Axis') và cỡ tiết diện, KHÔNG có khối — bên nhận đọc được tuyến và cỡ nhưng sẽ không thấy hình khối ống.");
        }
        // The product shape holds only the axis representation, with no body.
        return _w.Add("IFCPRODUCTDEFINITIONSHAPE", "$", "$", StepWriter.List([axis]));
    }

    private StepRef MepRoot(Guid id, string type4, string type2X3, string predefined, string name, string objectType, StepRef placement, StepRef shape, string tag)
    {
        // A null shape gives an unset representation attribute.
        var shapeAttr = shape.IsNull ? "$" : shape.ToString();
        // IFC2x3 uses the generic flow type without a predefined type. IFC4 uses the specific type
        // and appends the predefined type.
        return _o.Is2X3
            ? Root(type2X3, id, StepWriter.Str(name), "$", StepWriter.Str(objectType), placement.ToString(), shapeAttr, StepWriter.Str(tag))
            : Root(type4, id, StepWriter.Str(name), "$", StepWriter.Str(objectType), placement.ToString(), shapeAttr, StepWriter.Str(tag), StepWriter.Enum(predefined));
    }

    private void MepMaterial(string name, StepRef ifc)
    {
        // Blank names and the "khác" label get no material association.
        if (string.IsNullOrWhiteSpace(name) || name == "khác")
        {
            return;
        }
        // Groups by exact ordinal name, while Material() matches names case-insensitively.
        if (!_mepMaterialGroups.TryGetValue(name, out var group))
        {
            _mepMaterialGroups[name] = group = new List<StepRef>();
        }
        group.Add(ifc);
    }

    private void WritePipeRuns(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var pipe in entities.OfType<AecPipeRun>())
        {
            // A path needs two points to form a centreline.
            if (pipe.Path.Count < 2)
            {
                _warnings.Add($"Bỏ qua tuyến ống '{pipe.Name}': đường tim chỉ có {pipe.Path.Count} điểm.");
                continue;
            }

            // Heights run from the start invert to the end invert, interpolated along the path.
            var shape = MepRunShape(pipe.Path, pipe.StartInvertMm, pipe.EndInvertMm);
            var placement = IdentityPlacement(storeyPlacement);
            // The name falls back to the style name when blank. The object type is the system
            // label.
            var ifc = MepRoot(pipe.Id, "IFCPIPESEGMENT", "IFCFLOWSEGMENT", "RIGIDSEGMENT",
                string.IsNullOrWhiteSpace(pipe.Name) ? pipe.StyleName : pipe.Name,
                pipe.SystemLabel, placement, shape, ShortTag(pipe.Id));
            contained.Add(ifc);
            refs[pipe.Id] = ifc;
            MepMaterial(pipe.MaterialLabel, ifc);
            WritePropertySet(pipe, ifc);
            // Nominal diameter is written only when positive, and only in IFC4.
            WriteStandardPset(pipe.Id, ifc, "Pset_PipeSegmentTypeCommon", PosLength("NominalDiameter", pipe.DiameterMm));

            var fields = new List<(string, string)>
            {
                (MepKindKey, "TuyenOng"),
                ("He", pipe.SystemKind.ToString()),
                ("DuongKinhMm", DataNum(pipe.DiameterMm)),
                ("VatLieu", pipe.Material.ToString()),
                ("TenKieu", pipe.StyleName),
            };
            // The riser field appears only for risers; other pipes omit it.
            if (pipe.IsRiser)
            {
                fields.Add(("OngDung", "1"));
            }
            WriteDataSet(pipe.Id, ifc, fields.ToArray());
        }
    }

    private void WritePlumbingFixtures(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var fixture in entities.OfType<AecPlumbingFixture>())
        {
            // Rotation is converted from degrees to radians, and the box starts at the mounting
            // height.
            var shape = MepBoxShape(fixture.Position, fixture.WidthMm, fixture.DepthMm,
                fixture.RotationDeg * Math.PI / 180d, fixture.MountHeightMm, fixture.StyleName);
            var placement = IdentityPlacement(storeyPlacement);
            // The sanitary terminal type comes from the fixture kind; IFC2x3 uses the generic flow
            // terminal.
            var ifc = MepRoot(fixture.Id, "IFCSANITARYTERMINAL", "IFCFLOWTERMINAL", SanitaryType(fixture.Kind),
                fixture.StyleName, fixture.KindLabel, placement, shape, fixture.Tag);
            contained.Add(ifc);
            refs[fixture.Id] = ifc;
            WritePropertySet(fixture, ifc);
            WriteDataSet(fixture.Id, ifc,
                (MepKindKey, "ThietBiVeSinh"),
                ("Loai", fixture.Kind.ToString()),
                ("ChoCapMm", DataNum(fixture.SupplyDiameterMm)),
                ("ChoThoatMm", DataNum(fixture.DrainDiameterMm)),
                ("SoLuong", DataNum(fixture.Quantity)));
        }
    }

    /// <summary>
    /// Lavatory, water closet and urinal map to IFC types. Every other kind becomes NOTDEFINED.
    /// </summary>
    private static string SanitaryType(PlumbingFixtureKind kind) => kind switch
    {
        PlumbingFixtureKind.Lavatory => "WASHHANDBASIN",
        PlumbingFixtureKind.WaterCloset => "TOILETPAN",
        PlumbingFixtureKind.Urinal => "URINAL",
        _ => "NOTDEFINED",
    };

    private void WriteDuctRuns(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var duct in entities.OfType<AecDuctRun>())
        {
            if (duct.Path.Count < 2)
            {
                _warnings.Add($"Bỏ qua tuyến gió '{duct.Tag}': đường tim chỉ có {duct.Path.Count} điểm.");
                continue;
            }

            // Duct runs are written flat at z 0 of the storey.
            var shape = MepRunShape(duct.Path, 0, 0);
            var placement = IdentityPlacement(storeyPlacement);
            var ifc = MepRoot(duct.Id, "IFCDUCTSEGMENT", "IFCFLOWSEGMENT", "RIGIDSEGMENT",
                duct.StyleName, duct.RoleLabel, placement, shape, duct.Tag);
            contained.Add(ifc);
            refs[duct.Id] = ifc;
            WritePropertySet(duct, ifc);

            // Round ducts give their diameter and a zero height, which PosLength drops.
            // Rectangular ducts give width and height.
            var round = duct.Shape == DuctShape.Round;
            WriteStandardPset(duct.Id, ifc, "Pset_DuctSegmentTypeCommon",
                PosLength("NominalDiameterOrWidth", round ? duct.DiameterMm : duct.WidthMm),
                PosLength("NominalHeight", round ? 0d : duct.HeightMm));
            WriteDataSet(duct.Id, ifc,
                (MepKindKey, "TuyenGio"),
                ("TietDien", duct.Shape.ToString()),
                ("RongMm", DataNum(duct.WidthMm)),
                ("CaoMm", DataNum(duct.HeightMm)),
                ("DuongKinhMm", DataNum(duct.DiameterMm)),
                ("VaiTro", duct.Role.ToString()),
                ("CachNhietMm", DataNum(duct.InsulationThicknessMm)));
        }
    }

    private void WriteAirTerminals(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var terminal in entities.OfType<AecAirTerminal>())
        {
            // The box uses width by height as its plan size, with no rotation, at z 0.
            var shape = MepBoxShape(terminal.Position, terminal.WidthMm, terminal.HeightMm, 0, 0, terminal.StyleName);
            var placement = IdentityPlacement(storeyPlacement);
            // Supply terminals become DIFFUSER; all others become GRILLE.
            var ifc = MepRoot(terminal.Id, "IFCAIRTERMINAL", "IFCFLOWTERMINAL",
                terminal.Kind == AirTerminalKind.Supply ? "DIFFUSER" : "GRILLE",
                terminal.StyleName, terminal.KindLabel, placement, shape, terminal.Tag);
            contained.Add(ifc);
            refs[terminal.Id] = ifc;
            WritePropertySet(terminal, ifc);
            // Airflow is converted from m³/h to m³/s and written as a set point. Zero airflow
            // writes no set.
            WriteStandardPset(terminal.Id, ifc, "Pset_AirTerminalTypeCommon",
                SetPoint("AirFlowrateRange", "IFCVOLUMETRICFLOWRATEMEASURE", terminal.AirflowM3H / SecondsPerHour));
            WriteDataSet(terminal.Id, ifc,
                (MepKindKey, "MiengGio"),
                ("Loai", terminal.Kind.ToString()),
                ("LuuLuongM3H", DataNum(terminal.AirflowM3H)));
        }
    }

    private void WriteDuctFittings(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var fitting in entities.OfType<AecDuctFitting>())
        {
            // A square box sized by the inlet size and turned to the inlet angle.
            var shape = MepBoxShape(fitting.Position, fitting.InletSizeMm, fitting.InletSizeMm, fitting.InletAngleRad, 0, fitting.StyleName);
            var placement = IdentityPlacement(storeyPlacement);
            var ifc = MepRoot(fitting.Id, "IFCDUCTFITTING", "IFCFLOWFITTING", FittingType(fitting.Kind),
                fitting.StyleName, fitting.KindLabel, placement, shape, fitting.Tag);
            contained.Add(ifc);
            refs[fitting.Id] = ifc;
            WritePropertySet(fitting, ifc);
            WriteDataSet(fitting.Id, ifc,
                (MepKindKey, "PhuKienGio"),
                ("Loai", fitting.Kind.ToString()),
                ("GocQuayRad", DataNum(fitting.TurnAngleRad)),
                ("CoVaoMm", DataNum(fitting.InletSizeMm)),
                ("CoRaMm", DataNum(fitting.OutletSizeMm)),
                ("BanKinhTimMm", DataNum(fitting.CenterlineRadiusMm)),
                ("DaiMm", DataNum(fitting.LengthMm)));
        }
    }

    /// <summary>
    /// Elbows map to BEND and tees to JUNCTION. Every other kind becomes TRANSITION.
    /// </summary>
    private static string FittingType(DuctFittingKind kind) => kind switch
    {
        DuctFittingKind.Elbow => "BEND",
        DuctFittingKind.Tee => "JUNCTION",
        _ => "TRANSITION",
    };

    private void WriteAcUnits(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var unit in entities.OfType<AecAcUnit>())
        {
            var shape = MepBoxShape(unit.Position, unit.WidthMm, unit.DepthMm, 0, 0, unit.StyleName);
            var placement = IdentityPlacement(storeyPlacement);
            // Every unit is exported as split-system unitary equipment. IFC2x3 uses the generic
            // energy conversion device.
            var ifc = MepRoot(unit.Id, "IFCUNITARYEQUIPMENT", "IFCENERGYCONVERSIONDEVICE", "SPLITSYSTEM",
                unit.StyleName, unit.KindLabel, placement, shape, unit.Tag);
            contained.Add(ifc);
            refs[unit.Id] = ifc;
            WritePropertySet(unit, ifc);
            WriteDataSet(unit.Id, ifc,
                (MepKindKey, "DanDieuHoa"),
                ("Loai", unit.Kind.ToString()),
                ("CongSuatLanhW", DataNum(unit.CoolingCapacityW)),
                ("LuuLuongM3H", DataNum(unit.AirflowM3H)));
        }
    }

    private void WriteWireRuns(IReadOnlyList<Entity> entities, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var wire in entities.OfType<AecWireRun>())
        {
            // A path needs two points to form a centreline.
            if (wire.Path.Count < 2)
            {
                _warnings.Add($"Bỏ qua tuyến dây '{wire.StyleName}': đường tim chỉ có {wire.Path.Count} điểm.");
                continue;
            }

            var shape = MepRunShape(wire.Path, 0, 0);
            var placement = IdentityPlacement(storeyPlacement);
            // The object type carries the route label, and the tag is the short GUID.
            var ifc = MepRoot(wire.Id, "IFCCABLECARRIERSEGMENT", "IFCFLOWSEGMENT", "CONDUITSEGMENT",
                wire.StyleName, wire.RouteLabel, placement, shape, ShortTag(wire.Id));
            contained.Add(ifc);
            refs[wire.Id] = ifc;
            WritePropertySet(wire, ifc);
            WriteDataSet(wire.Id, ifc,
                (MepKindKey, "TuyenDay"),
                ("Tuyen", wire.Route.ToString()),
                ("SoRuot", DataNum(wire.ConductorCount)),
                ("OngLuonMm", DataNum(wire.ConduitDiameterMm)),
                ("DoanDungMm", DataNum(wire.VerticalRunMm)));
        }
    }

    private void WriteElectricalDevices(IReadOnlyList<Entity> entities, double storeyHeight, StepRef storeyPlacement, List<StepRef> contained, Dictionary<Guid, StepRef> refs)
    {
        foreach (var device in entities.OfType<AecElectricalDevice>())
        {
            // Cao độ lắp đo từ trần thì đổi về đo từ sàn.
            var baseZ = device.MountReference == ElectricalMountReference.Ceiling
                ? storeyHeight - device.MountHeightMm
                : device.MountHeightMm;
            // The symbol size, raised to at least 1 mm, is used for both plan sides of the box.
            var size = Math.Max(1d, device.SymbolSizeMm);
            // For a ceiling reference the base is the storey height minus the mount height. A
            // storey of 3000 with a mount of 300 gives 2700.
            var shape = MepBoxShape(device.Position, size, size, 0, baseZ, device.StyleName);
            var placement = IdentityPlacement(storeyPlacement);
            // IFC4 type and predefined type are chosen per kind. IFC2x3 always uses the flow
            // terminal type.
            var (type4, predefined) = ElectricalType(device.Kind);
            var ifc = MepRoot(device.Id, type4, "IFCFLOWTERMINAL", predefined,
                device.StyleName, device.KindLabel, placement, shape, device.Tag);
            contained.Add(ifc);
            refs[device.Id] = ifc;
            WritePropertySet(device, ifc);
            WriteElectricalStandardPsets(device, ifc);
            WriteDataSet(device.Id, ifc,
                (MepKindKey, "ThietBiDien"),
                ("Loai", device.Kind.ToString()),
                ("CaoDoLapMm", DataNum(device.MountHeightMm)),
                ("GocDoCaoDo", device.MountReference.ToString()),
                ("CongSuatW", DataNum(device.PowerW)),
                ("HeSoCongSuat", DataNum(device.PowerFactor)),
                ("SoPha", DataNum(device.Phases)),
                ("SoLuong", DataNum(device.Quantity)),
                ("CoKyHieuMm", DataNum(device.SymbolSizeMm)));
        }
    }

    private void WriteElectricalStandardPsets(AecElectricalDevice d, StepRef ifc)
    {
        // Power factor is written only when positive, and only in IFC4.
        WriteStandardPset(d.Id, ifc, "Pset_ElectricalDeviceCommon",
            Measure("PowerFactor", "IFCNORMALISEDRATIOMEASURE", d.PowerFactor));
        // Lights also get total wattage, taken from the connected load.
        if (d.Kind == ElectricalDeviceKind.Light)
        {
            WriteStandardPset(d.Id, ifc, "Pset_LightFixtureTypeCommon",
                Measure("TotalWattage", "IFCPOWERMEASURE", d.ConnectedLoadW));
        }
    }

    /// <summary>
    /// Any unlisted kind becomes an electric appliance with NOTDEFINED.
    /// </summary>
    private static (string Type, string Predefined) ElectricalType(ElectricalDeviceKind kind) => kind switch
    {
        ElectricalDeviceKind.Outlet => ("IFCOUTLET", "POWEROUTLET"),
        ElectricalDeviceKind.Switch => ("IFCSWITCHINGDEVICE", "TOGGLESWITCH"),
        ElectricalDeviceKind.Light => ("IFCLIGHTFIXTURE", "POINTSOURCE"),
        ElectricalDeviceKind.Fan => ("IFCFAN", "NOTDEFINED"),
        ElectricalDeviceKind.AirConditioner => ("IFCUNITARYEQUIPMENT", "SPLITSYSTEM"),
        _ => ("IFCELECTRICAPPLIANCE", "NOTDEFINED"),
    };

    private void WriteElectricalCircuits(IReadOnlyList<Entity> entities, Level level, StepRef storey, Dictionary<Guid, StepRef> refs)
    {
        foreach (var circuit in entities.OfType<AecElectricalCircuit>())
        {
            var name = string.IsNullOrWhiteSpace(circuit.Name) ? circuit.StyleName : circuit.Name;
            // IFC2x3 writes a plain system. IFC4 writes a distribution system with the panel name
            // as long name and the ELECTRICAL type.
            var system = _o.Is2X3
                ? Root("IFCSYSTEM", circuit.Id, StepWriter.Str(name), "$", StepWriter.Str(circuit.StyleName))
                : Root("IFCDISTRIBUTIONSYSTEM", circuit.Id, StepWriter.Str(name), "$", StepWriter.Str(circuit.StyleName),
                    StepWriter.Str(circuit.PanelName), StepWriter.Enum("ELECTRICAL"));
            // Stored in refs like the elements. WriteMepConnections only looks up fixture,
            // terminal, duct and fitting links.
            refs[circuit.Id] = system;
            WritePropertySet(circuit, system);
            WriteDataSet(circuit.Id, system,
                (MepKindKey, "MachDien"),
                ("GocX", DataNum(circuit.Origin.X)),
                ("GocY", DataNum(circuit.Origin.Y)),
                ("TenBang", circuit.PanelName),
                ("TenTuCon", circuit.FeedsPanelName),
                ("DienApV", DataNum(circuit.VoltageV)),
                ("SoPha", DataNum(circuit.Phases)),
                ("DongCatA", DataNum(circuit.BreakerRatingA)),
                ("TietDienDayMm2", DataNum(circuit.ConductorSizeMm2)),
                ("HeSoDongThoi", DataNum(circuit.DemandFactor)),
                ("GioiHanSutApPhanTram", DataNum(circuit.VoltageDropLimitPercent)),
                ("CoKyHieuMm", DataNum(circuit.MarkerSizeMm)),
                ("TenKieu", circuit.StyleName));

            // Each circuit is recorded as serving this storey only.
            Root("IFCRELSERVICESBUILDINGS", IfcGuid.Derive(circuit.Id, "SERVICES"),
                StepWriter.Str("Hệ cơ điện phục vụ " + level.Name), "$", system.ToString(), StepWriter.List([storey]));

            // Members are the devices and wire runs naming this circuit, in GUID order. Only those
            // actually written on this storey are kept, so skipped items drop out.
            var members = entities
                .Where(e => (e is AecElectricalDevice device && device.CircuitId == circuit.Id)
                    || (e is AecWireRun wire && wire.CircuitId == circuit.Id))
                .OrderBy(e => e.Id)
                .Select(e => refs.TryGetValue(e.Id, out var r) ? r : StepRef.Null)
                .Where(r => !r.IsNull)
                .ToList();
            // An empty circuit keeps its system and service relation; only the group assignment is
            // left out.
            if (members.Count == 0)
            {
                _warnings.Add("Mạch điện '" + name + "' chưa có thiết bị hay tuyến dây nào — xuất ra một hệ rỗng.");
                continue;
            }
            Root("IFCRELASSIGNSTOGROUP", IfcGuid.Derive(circuit.Id, "GROUP"),
                StepWriter.Str("Thiết bị và tuyến dây của mạch"), "$", StepWriter.List(members), "$", system.ToString());
        }
    }

    private void WriteMepConnections(IReadOnlyList<Entity> entities, Dictionary<Guid, StepRef> refs)
    {
        // Covers supply and drain links per fixture, terminals to duct runs, duct runs to units,
        // and fittings to their upstream, downstream and branch runs.
        foreach (var fixture in entities.OfType<AecPlumbingFixture>())
        {
            Connect(refs, fixture.Id, fixture.SupplyPipeId, "CAP", "Đấu vào ống cấp");
            Connect(refs, fixture.Id, fixture.DrainPipeId, "THOAT", "Đấu vào ống thoát");
        }
        foreach (var terminal in entities.OfType<AecAirTerminal>())
        {
            Connect(refs, terminal.Id, terminal.DuctRunId, "MIENG_TOI_TUYEN", "Miệng gió trên tuyến");
        }
        foreach (var duct in entities.OfType<AecDuctRun>())
        {
            Connect(refs, duct.Id, duct.UnitId, "TUYEN_TOI_DAN", "Tuyến gió của dàn");
        }
        foreach (var fitting in entities.OfType<AecDuctFitting>())
        {
            Connect(refs, fitting.Id, fitting.UpstreamRunId, "PHUKIEN_VAO", "Tuyến vào phụ kiện");
            Connect(refs, fitting.Id, fitting.DownstreamRunId, "PHUKIEN_RA", "Tuyến ra khỏi phụ kiện");
            Connect(refs, fitting.Id, fitting.BranchRunId, "PHUKIEN_NHANH", "Tuyến nhánh của phụ kiện");
        }
    }

    private void Connect(Dictionary<Guid, StepRef> refs, Guid from, Guid to, string role, string label)
    {
        // An empty target id means there is no link: nothing is written and no warning is given.
        if (to == Guid.Empty)
        {
            return;
        }
        // Both ends must be in this storey's refs. A link to a skipped element or another storey
        // warns and is dropped.
        if (!refs.TryGetValue(from, out var fromRef) || !refs.TryGetValue(to, out var toRef))
        {
            _warnings.Add($"Mối nối cơ điện '{label}' từ {ShortTag(from)} tới {ShortTag(to)} không " +
                "ghi được: một trong hai đầu không nằm trong tầng này.");
            return;
        }
        // The GUID derives from the source id and the role, so a source has one relation per role.
        Root("IFCRELCONNECTSELEMENTS", IfcGuid.Derive(from, "CONNECT:" + role),
            StepWriter.Str(label), StepWriter.Str(role), "$", fromRef.ToString(), toRef.ToString());
    }

    // -----------------------------------------------------------------
    // Vật liệu
    // -----------------------------------------------------------------

    private void WriteMaterials()
    {
        // Groups are sorted by style name, thickness and reversed flag, so material output order
        // does not depend on dictionary order.
        foreach (var group in _wallGroups
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item2)
            .ThenBy(g => g.Key.Item3))
        {
            var (styleName, thickness, reversed) = group.Key;
            var layerSet = WriteWallLayerSet(styleName, thickness);
            // Unreversed walls use the NEGATIVE sense from +t/2; reversed walls use POSITIVE from
            // −t/2. For 200 mm both span −100 to +100 about the axis, with layer order running
            // opposite ways.
            var direction = reversed ? "POSITIVE" : "NEGATIVE";
            var offset = reversed ? -thickness / 2d : thickness / 2d;
            // IFC4 adds an unset reference extent.
            var usage = _o.Is2X3
                ? _w.Add("IFCMATERIALLAYERSETUSAGE", layerSet.ToString(), StepWriter.Enum("AXIS2"), StepWriter.Enum(direction), StepWriter.Num(offset))
                : _w.Add("IFCMATERIALLAYERSETUSAGE", layerSet.ToString(), StepWriter.Enum("AXIS2"), StepWriter.Enum(direction), StepWriter.Num(offset), "$");
            // The GUID is seeded from style, thickness and reversed flag. Style W1 at 200 mm,
            // reversed, gives "MATERIAL:WALL:W1:200:True".
            Root("IFCRELASSOCIATESMATERIAL", IfcGuid.FromString(Seed("MATERIAL:WALL", styleName, thickness, reversed.ToString())),
                StepWriter.Str("Cấu tạo tường " + styleName), "$", StepWriter.List(group.Value), usage.ToString());
        }

        foreach (var group in _slabGroups
            .OrderBy(g => g.Key.Item1, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Item2))
        {
            var (styleName, thickness) = group.Key;
            // Slabs always get one structural layer named after the style, at the slab thickness.
            var layer = WriteLayer(styleName, thickness, WallLayerRole.Structure, styleName);
            var layerSet = _o.Is2X3
                ? _w.Add("IFCMATERIALLAYERSET", StepWriter.List([layer]), StepWriter.Str(styleName))
                : _w.Add("IFCMATERIALLAYERSET", StepWriter.List([layer]), StepWriter.Str(styleName), "$");
            Root("IFCRELASSOCIATESMATERIAL", IfcGuid.FromString(Seed("MATERIAL:SLAB", styleName, thickness)),
                StepWriter.Str("Cấu tạo sàn " + styleName), "$", StepWriter.List(group.Value), layerSet.ToString());
        }

        // One material relation per MEP material name, in ordinal order.
        foreach (var group in _mepMaterialGroups.OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            Root("IFCRELASSOCIATESMATERIAL", IfcGuid.FromString(Seed("MATERIAL:MEP", group.Key)),
                StepWriter.Str("Vật liệu " + group.Key), "$", StepWriter.List(group.Value), Material(group.Key).ToString());
        }
    }

    /// <summary>
    /// Tập lớp vật liệu của tường: lấy từ kiểu tường khi có lớp, không thì
    /// một lớp duy nhất mang tên kiểu và bề dày tường.
    /// </summary>
    private StepRef WriteWallLayerSet(string styleName, double thickness)
    {
        // The style is looked up only when a style library was given. A missing library or an
        // unknown style leads to the single-layer fallback.
        var style = _o.Styles?.FindWall(styleName);
        var layers = new List<StepRef>();
        if (style is not null && style.HasLayers)
        {
            // If the layer sum differs from the wall thickness by more than 0.5 mm, a warning is
            // added, but the layers are still written as defined. Layers of 100 and 100 against a
            // 250 mm wall report 200 against 250.
            var sum = style.Layers.Sum(l => l.ThicknessMm);
            if (Math.Abs(sum - thickness) > LayerSumToleranceMm)
            {
                _warnings.Add($"Kiểu tường '{styleName}': tổng bề dày các lớp {sum:0.##}mm khác bề dày " +
                    $"bức tường {thickness:0.##}mm — cấu tạo vật liệu và hình khối lệch nhau.");
            }
            foreach (var layer in style.Layers)
            {
                // A layer with a blank material name takes the style name as its material.
                var materialName = string.IsNullOrWhiteSpace(layer.MaterialName) ? styleName : layer.MaterialName;
                layers.Add(WriteLayer(materialName, layer.ThicknessMm, layer.Role, materialName));
            }
        }
        // Also covers a style whose HasLayers is true but whose layer list is empty.
        if (layers.Count == 0)
        {
            layers.Add(WriteLayer(styleName, thickness, WallLayerRole.Structure, styleName));
        }

        return _o.Is2X3
            ? _w.Add("IFCMATERIALLAYERSET", StepWriter.List(layers), StepWriter.Str(styleName))
            : _w.Add("IFCMATERIALLAYERSET", StepWriter.List(layers), StepWriter.Str(styleName), "$");
    }

    private StepRef WriteLayer(string materialName, double thicknessMm, WallLayerRole role, string layerName)
    {
        var material = Material(materialName);
        // Air gaps get the unknown logical ".U." for IsVentilated; all other layers get false.
        var isVentilated = role == WallLayerRole.AirGap ? ".U." : StepWriter.Bool(false);
        // IFC4 appends the layer name, an unset description, the category from the role, and an
        // unset priority.
        return _o.Is2X3
            ? _w.Add("IFCMATERIALLAYER", material.ToString(), StepWriter.Num(thicknessMm), isVentilated)
            : _w.Add("IFCMATERIALLAYER", material.ToString(), StepWriter.Num(thicknessMm), isVentilated,
                StepWriter.Str(layerName), "$", StepWriter.Str(CategoryOf(role)), "$");
    }

    private StepRef Material(string name)
    {
        // Lookup ignores case, so "Brick" and "brick" share one entity, which keeps the name first
        // seen.
        if (_materials.TryGetValue(name, out var existing))
        {
            return existing;
        }
        // In IFC4 the description comes from the style library's material definition when one with
        // a description exists.
        var definition = _o.Styles?.Materials.Find(name);
        var material = _o.Is2X3
            ? _w.Add("IFCMATERIAL", StepWriter.Str(name))
            : _w.Add("IFCMATERIAL", StepWriter.Str(name),
                string.IsNullOrWhiteSpace(definition?.Description) ? "$" : StepWriter.Str(definition.Description), "$");
        _materials[name] = material;
        return material;
    }

    /// <summary>
    /// Roles not listed here are categorised as Finish.
    /// </summary>
    private static string CategoryOf(WallLayerRole role) => role switch
    {
        WallLayerRole.Structure => "LoadBearing",
        WallLayerRole.Insulation => "Insulation",
        WallLayerRole.Finish => "Finish",
        WallLayerRole.Cladding => "Cladding",
        WallLayerRole.Waterproofing => "Waterproofing",
        WallLayerRole.AirGap => "AirGap",
        _ => "Finish",
    };

    /// <summary>
    /// Doubles use round-trip form and other formattable values the invariant culture, so the seed
    /// does not change with machine culture. Null parts become empty text.
    /// </summary>
    private static string Seed(string prefix, params object[] parts) =>
        prefix + ":" + string.Join(":", parts.Select(p =>
            p is double d ? d.ToString("R", CultureInfo.InvariantCulture) :
            p is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) :
            p?.ToString() ?? ""));

    // -----------------------------------------------------------------
    // Dữ liệu kỹ thuật
    // -----------------------------------------------------------------

    /// <summary>
    /// Gắn bộ <c>ZalleTia_DuLieu</c> của thực thể lên <paramref name="target"/>.
    /// Không gì để viết khi tập trống — file không có bộ rỗng.
    /// </summary>
    private void WriteDataSet(Guid entityId, StepRef target, params (string Name, string Value)[] fields)
    {
        // Callers always pass fields, so this only guards against an empty set.
        if (fields.Length == 0)
        {
            return;
        }
        var props = new List<StepRef>();
        // Every value is written as IFCTEXT; a null value becomes an empty string.
        foreach ((var name, var value) in fields)
        {
            props.Add(_w.Add("IFCPROPERTYSINGLEVALUE", StepWriter.Str(name), "$",
                StepWriter.Typed("IFCTEXT", StepWriter.Str(value ?? "")), "$"));
        }
        // GUIDs derive from the entity id with the DATASET and RELDATASET roles, so each entity
        // carries at most one such set.
        var set = Root("IFCPROPERTYSET", IfcGuid.Derive(entityId, "DATASET"),
            StepWriter.Str(DataSetName), "$", StepWriter.List(props));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(entityId, "RELDATASET"),
            "$", "$", StepWriter.List([target]), set.ToString());
    }

    /// <summary>
    /// Bộ thuộc tính tiêu chuẩn (chỉ IFC4). Trường không có giá trị bị bỏ;
    /// bộ không còn trường nào thì không ghi.
    /// </summary>
    private void WriteStandardPset(Guid entityId, StepRef target, string psetName, params StdProp[] fields)
    {
        // Standard property sets are written only for IFC4.
        if (_o.Is2X3)
        {
            return;
        }
        var props = new List<StepRef>();
        foreach (var field in fields)
        {
            // Empty value text marks a field dropped by PosLength, Measure or SetPoint.
            if (field.Value.Length == 0)
            {
                continue;
            }
            // A set point fills the SetPointValue slot of a bounded value, leaving the bounds and
            // unit unset.
            props.Add(field.SetPoint
                ? _w.Add("IFCPROPERTYBOUNDEDVALUE", StepWriter.Str(field.Name), "$", "$", "$", "$", StepWriter.Typed(field.Measure, field.Value))
                : _w.Add("IFCPROPERTYSINGLEVALUE", StepWriter.Str(field.Name), "$", StepWriter.Typed(field.Measure, field.Value), "$"));
        }
        if (props.Count == 0)
        {
            return;
        }
        // The GUID role includes the set name, so one entity can carry several standard sets.
        var set = Root("IFCPROPERTYSET", IfcGuid.Derive(entityId, "STDPSET:" + psetName),
            StepWriter.Str(psetName), "$", StepWriter.List(props));
        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(entityId, "RELSTDPSET:" + psetName),
            "$", "$", StepWriter.List([target]), set.ToString());
    }

    /// <summary>Trường chiều dài chuẩn; <paramref name="mm"/> không dương thì bỏ.</summary>
    private static StdProp PosLength(string name, double mm) =>
        new(name, "IFCPOSITIVELENGTHMEASURE", mm > 0 ? StepWriter.Num(mm) : "");

    /// <summary>Trường chuẩn có kiểu đo tùy chọn; giá trị không dương thì bỏ.</summary>
    private static StdProp Measure(string name, string measure, double value) =>
        new(name, measure, value > 0 ? StepWriter.Num(value) : "");

    /// <summary>Trường chuẩn ghi dạng giá trị đặt (IfcPropertyBoundedValue.SetPointValue).</summary>
    private static StdProp SetPoint(string name, string measure, double value) =>
        new(name, measure, value > 0 ? StepWriter.Num(value) : "", SetPoint: true);

    /// <summary>Số dạng khứ hồi ("R"), văn hóa bất biến.</summary>
    private static string DataNum(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Integer overload, used for counts, phases and anchored ends.
    /// </summary>
    private static string DataNum(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>Gắn bộ <c>ZalleTia_ThuocTinh</c> của entity lên <paramref name="target"/>.</summary>
    private void WritePropertySet(Entity entity, StepRef target)
    {
        // An entity with no properties gets no set.
        if (entity.Properties.Count == 0)
        {
            return;
        }

        var props = new List<StepRef>();
        // Keys are sorted in ordinal order, so property order in the file is stable.
        foreach (var pair in entity.Properties.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            props.Add(_w.Add("IFCPROPERTYSINGLEVALUE",
                StepWriter.Str(pair.Key), "$",
                StepWriter.Typed("IFCTEXT", StepWriter.Str(pair.Value ?? "")), "$"));
        }

        var set = Root("IFCPROPERTYSET", IfcGuid.Derive(entity.Id, "PSET"),
            StepWriter.Str(PropertySetName), "$", StepWriter.List(props));

        Root("IFCRELDEFINESBYPROPERTIES", IfcGuid.Derive(entity.Id, "RELPSET"),
            "$", "$", StepWriter.List([target]), set.ToString());
    }

    /// <summary>
    /// Value holds the formatted number, or an empty string to skip the field. SetPoint selects the
    /// bounded-value form.
    /// </summary>
    private readonly record struct StdProp(string Name, string Measure, string Value, bool SetPoint = false);
}
