/*
 * Converts an IFC2X3 STEP model into storeys of AEC entities, plus wall styles, materials,
 * warnings and loss notes. The static Read methods build a private instance per call, and Run
 * drives a fixed sequence. The length unit is settled first because every coordinate, depth and
 * size read later is multiplied by _scale at read time. One pass over the relationship entities
 * then fills lookup tables keyed by STEP id, which the element readers query instead of rescanning
 * the file. Each reader resolves the element's placement chain, reads its first extruded solid,
 * converts it to plan geometry in millimetres, adds the result to the storey found by climbing
 * containment, and registers it by STEP id so later stages (openings, reinforcement hosts, MEP
 * links, property copying, the unread-type report) can find it. Skipped elements are reported
 * through Warn; Note records each distinct limitation once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalbeLix.Aec;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using V2 = GalbeLix.Core.Geometry.Vec2;

namespace GalbeLix.IO.Ifc;

/// <summary>Nhập IFC2X3 — đọc thẳng tệp STEP vào đối tượng AEC của ZalleTia.</summary>
public sealed class IfcImporter
{
    /// <summary>
    /// Tolerance after scaling to millimetres. It drops a closing duplicate polyline point and
    /// rejects a zero wall thickness; for beams it is compared against a unitless axis component to
    /// detect tilt.
    /// </summary>
    private const double Tol = 1e-6;

    /// <summary>
    /// Parsed STEP file. Every lookup goes through its Get, OfType, OfAnyType and Entities members,
    /// so the importer never edits it.
    /// </summary>
    private readonly StepFile _f;
    /// <summary>
    /// Only ImportStyles and DefaultWallHeightMm are read from the options here.
    /// </summary>
    private readonly IfcImportOptions _o;
    /// <summary>
    /// Working model that the readers fill. Run copies its lists into a fresh model at the end, so
    /// the returned model carries the final scale and project name rather than the constructor's
    /// provisional 1000.
    /// </summary>
    private readonly IfcImportModel _m;
    private double _scale = 1000.0; // mm trên mỗi đơn vị trong tệp (mặc định giả định tệp ở mét)
    /// <summary>
    /// Stays empty unless IFCPROJECT has a non-empty Name.
    /// </summary>
    private string _projectName = "";

    // Bảng tra quan hệ — lập một lần rồi dùng lại, để đọc tệp lớn không O(n²).
    private readonly Dictionary<int, Plc> _placementCache = new();
    /// <summary>
    /// Containment relations fill this first, and aggregation only adds missing entries. StoreyOf
    /// climbs it upward, and ReadReinforcement reads a bar's direct host from it.
    /// </summary>
    private readonly Dictionary<int, int> _containerOf = new();          // cấu kiện → nơi chứa nó
    private readonly Dictionary<int, int> _voidHostOf = new();           // lỗ khoét → tấm chứa
    private readonly Dictionary<int, int> _fillerOf = new();             // lỗ khoét → cửa lấp đầy
    /// <summary>
    /// Ordinary property set values per related STEP id, with case-insensitive keys;
    /// ApplyProperties copies them onto whichever entity was imported for that id.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _propsOf = new();
    /// <summary>
    /// Values of the one property set reserved for importer data, read only through DataText,
    /// DataNumber and DataInt; they are never copied into entity properties.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, string>> _dataOf = new();
    /// <summary>
    /// Every quantity from every IfcElementQuantity related to the element, in relation order;
    /// QuantityValue returns the first one whose name matches.
    /// </summary>
    private readonly Dictionary<int, List<StepEntity>> _quantitiesOf = new();
    /// <summary>
    /// Layer set and flip flag per element, the last association winning; ReadWalls reads only the
    /// flag, and the layer sets themselves become styles through ReadMaterials.
    /// </summary>
    private readonly Dictionary<int, (StepEntity Layers, bool Reversed)> _materialOf = new();
    /// <summary>
    /// Imported storeys by their STEP id; the placeholder storey made when the file has none is not
    /// in here.
    /// </summary>
    private readonly Dictionary<int, IfcImportStorey> _storeyByStepId = new();
    /// <summary>
    /// The wall, slab and ceiling tables let ReadOpenings tell what kind of host an opening cuts,
    /// so they must be complete before it runs.
    /// </summary>
    private readonly Dictionary<int, AecWall> _wallByStepId = new();
    private readonly Dictionary<int, AecSlab> _slabByStepId = new();
    private readonly Dictionary<int, AecCeiling> _ceilingByStepId = new();
    /// <summary>
    /// Every imported entity by the STEP id it came from; a filled opening is stored under its door
    /// or window id. Reinforcement hosting, circuit placement, ApplyProperties and ReportUnread all
    /// depend on it.
    /// </summary>
    private readonly Dictionary<int, Entity> _entityByStepId = new();
    /// <summary>
    /// Messages already written to Losses, compared ordinally, so a note raised by many elements
    /// appears once.
    /// </summary>
    private readonly HashSet<string> _lossSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// Only records the file and options and seeds the schema label and entity count; the scale is
    /// not known until Run calls ReadUnits.
    /// </summary>
    private IfcImporter(StepFile file, IfcImportOptions options)
    {
        _f = file;
        _o = options;
        _m = new IfcImportModel
        {
            SchemaName = file.Schema.Length > 0 ? file.Schema : "(không khai)",
            LengthToMm = 1000.0,
            StepEntityCount = file.Count,
        };
    }

    /// <summary>Đọc từ nội dung tệp đã giải nén (tách khỏi việc đọc tệp trên đĩa để kiểm thử được).</summary>
    public static IfcImportModel Read(string text, IfcImportOptions options)
        => Read(StepReader.Parse(text), options);

    /// <summary>Đọc từ một tệp STEP đã phân tích sẵn.</summary>
    public static IfcImportModel Read(StepFile file, IfcImportOptions options)
        => new IfcImporter(file, options).Run();

    private IfcImportModel Run()
    {
        // Parser warnings come first in the warning list, each prefixed as a syntax message.
        foreach (var w in _f.Warnings)
            Warn("Cú pháp: " + w);

        // Must precede every reader: Point3, extrusion depths, profile sizes and length quantities
        // are scaled as they are read, so any earlier read would bake in the metre default.
        ReadUnits();
        // Builds the relation tables every later step looks up; only the circuit and connection
        // readers rescan relation entities themselves.
        IndexRelations();
        // Storeys come before elements so StoreyOrFirst can place them, and so a fallback storey
        // exists when the file declares none.
        ReadStoreys();
        // Walls, slabs and ceilings are registered here, before ReadOpenings needs them as hosts.
        ReadWalls();
        ReadSlabs();
        ReadFootings();
        ReadCeilings();   // trước ReadOpenings: lỗ khoét vào trần cần bảng tra tấm lúc đó đã đủ
        ReadRamps();
        ReadSpaces();
        // Columns and beams must be registered before ReadReinforcement, which links a bar to its
        // host only through _entityByStepId.
        ReadColumns();
        ReadBeams();
        ReadReinforcement();
        // MEP reading depends on the data property sets and the storeys. It runs before
        // ReportUnread, so MEP items rebuilt through their type key are not reported as skipped.
        ReadMep();
        ReadGrids();
        ReadOpenings();
        // Runs after all readers, so every entity that will exist is registered; property sets
        // attached to skipped elements are dropped without a message.
        ApplyProperties();
        if (_o.ImportStyles)
            ReadMaterials();
        // Last, because it counts only entities whose STEP id never reached _entityByStepId.
        ReportUnread();

        // A fresh model is returned rather than _m, with LengthToMm set to the scale ReadUnits
        // settled on.
        var result = new IfcImportModel
        {
            SchemaName = _m.SchemaName,
            LengthToMm = _scale,
            ProjectName = _projectName,
            StepEntityCount = _m.StepEntityCount,
        };
        result.Storeys.AddRange(_m.Storeys);
        result.WallStyles.AddRange(_m.WallStyles);
        result.Materials.AddRange(_m.Materials);
        result.Warnings.AddRange(_m.Warnings);
        result.Losses.AddRange(_m.Losses);
        return result;
    }

    // --- Đơn vị và cấu trúc không gian --------------------------------------------------

    private void ReadUnits()
    {
        // The project Name is argument 2. The unit assignment is argument 8 when a project exists,
        // otherwise the first IfcUnitAssignment in the file.
        var project = _f.OfType("IFCPROJECT").FirstOrDefault();
        if (project is not null)
        {
            var name = project.Arg(2).AsText("");
            if (name.Length > 0) _projectName = name;
        }

        // When a project exists but its argument 8 is not a unit assignment, no file-wide search
        // follows and the metre warning below is raised.
        var assignment = project is not null ? _f.Get(project.Arg(8)) : _f.OfType("IFCUNITASSIGNMENT").FirstOrDefault();
        if (assignment is null || assignment.Type != "IFCUNITASSIGNMENT")
        {
            Warn("Tệp không khai IfcUnitAssignment — đang giả định độ dài tính bằng MÉT. " +
                 "Nếu mô hình nhập vào lớn hoặc nhỏ gấp 1000 lần thì đây là chỗ phải sửa.");
            return;
        }

        // The first readable length unit in the list wins, because each branch returns; any later
        // length unit is ignored.
        foreach (var unit in assignment.Arg(0).Items)
        {
            var u = _f.Get(unit);
            if (u is null) continue;
            // Argument 1 is the unit type, 2 the prefix and 3 the name. Example: prefix MILLI
            // gives 1000 × 1e-3 = 1, so file values are already millimetres.
            if (u.Type == "IFCSIUNIT" && u.Arg(1).AsText("") == "LENGTHUNIT")
            {
                _scale = SiLengthToMm(u.Arg(3).AsText(""), u.Arg(2));
                return;
            }
            // The scale is the measure's factor times its base unit's scale. Example: factor
            // 0.3048 over an unprefixed SI base gives 0.3048 × 1000 = 304.8 mm per file unit. A
            // missing factor counts as 1, and a missing or non-SI base counts as 1000.
            if (u.Type == "IFCCONVERSIONBASEDUNIT" && u.Arg(1).AsText("") == "LENGTHUNIT")
            {
                // If the conversion factor is not an IfcMeasureWithUnit, the loop moves on to the
                // next unit instead of returning.
                var measure = _f.Get(u.Arg(3));
                if (measure is not null && measure.Type == "IFCMEASUREWITHUNIT")
                {
                    var factor = measure.Arg(0).AsNumber(1.0);
                    var baseUnit = _f.Get(measure.Arg(1));
                    var baseMm = baseUnit is not null && baseUnit.Type == "IFCSIUNIT"
                        ? SiLengthToMm(baseUnit.Arg(3).AsText(""), baseUnit.Arg(2))
                        : 1000.0;
                    _scale = factor * baseMm;
                    Note($"Tệp dùng đơn vị '{u.Arg(2).AsText("")}' — đã quy đổi ×{_scale:0.####} sang mm.");
                    return;
                }
            }
        }
        // Reached when no unit in the list is a length unit that could be read; _scale keeps its
        // metre default.
        Warn("IfcUnitAssignment không có đơn vị độ dài — đang giả định MÉT.");
    }

    /// <summary>
    /// Returns millimetres per file unit as 1000 times the prefix multiplier. A prefix that is not
    /// an enum value (unset, for instance) or an unknown prefix name multiplies by 1, meaning plain
    /// metres; CENTI gives 1000 × 1e-2 = 10.
    /// </summary>
    private static double SiLengthToMm(string unitName, StepValue prefix)
    {
        var metre = unitName == "METRE" ? 1000.0 : 1000.0;   // LENGTHUNIT luôn là mét trong IFC
        var exp = prefix.Kind == StepValueKind.Enum ? prefix.Text switch
        {
            "EXA" => 1e18, "PETA" => 1e15, "TERA" => 1e12, "GIGA" => 1e9, "MEGA" => 1e6,
            "KILO" => 1e3, "HECTO" => 1e2, "DECA" => 1e1, "DECI" => 1e-1, "CENTI" => 1e-2,
            "MILLI" => 1e-3, "MICRO" => 1e-6, "NANO" => 1e-9, "PICO" => 1e-12,
            "FEMTO" => 1e-15, "ATTO" => 1e-18, _ => 1.0,
        } : 1.0;
        return metre * exp;
    }

    /// <summary>Một lần duyệt để mọi quan hệ về sau tra được bằng bảng, không quét lại tệp.</summary>
    private void IndexRelations()
    {
        // Argument 4 lists the contained elements and argument 5 is the spatial structure; a later
        // containment of the same element replaces an earlier one.
        foreach (var rel in _f.OfType("IFCRELCONTAINEDINSPATIALSTRUCTURE"))
        {
            var host = rel.Arg(5).Ref;
            foreach (var v in rel.Arg(4).Items)
                if (v.Kind == StepValueKind.Ref) _containerOf[v.Ref] = host;
        }

        // Quan hệ gộp chỉ bổ sung, không đè quan hệ chứa đã có.
        foreach (var rel in _f.OfType("IFCRELAGGREGATES"))
        {
            // Argument 4 is the whole and argument 5 the parts. TryAdd keeps any recorded
            // containment, so a storey aggregated under a building gets the building as its
            // parent, while a contained element keeps its storey.
            var parent = rel.Arg(4).Ref;
            foreach (var v in rel.Arg(5).Items)
                if (v.Kind == StepValueKind.Ref) _containerOf.TryAdd(v.Ref, parent);
        }

        // Argument 4 is the voided element and argument 5 the opening. Pairs with a non-positive
        // id on either side are skipped, and each opening keeps the last host recorded.
        foreach (var rel in _f.OfType("IFCRELVOIDSELEMENT"))
        {
            var host = rel.Arg(4).Ref;
            var opening = rel.Arg(5).Ref;
            if (host > 0 && opening > 0) _voidHostOf[opening] = host;
        }

        // Argument 4 is the opening and argument 5 the door or window; an opening keeps only one
        // filler, the last relation read.
        foreach (var rel in _f.OfType("IFCRELFILLSELEMENT"))
        {
            var opening = rel.Arg(4).Ref;
            var filler = rel.Arg(5).Ref;
            if (opening > 0 && filler > 0) _fillerOf[opening] = filler;
        }

        // Property sets named ZalleTia_DuLieu go to _dataOf, where DataText/DataNumber/DataInt read
        // them. All other sets go to _propsOf and are copied onto the entities later. When sets
        // repeat a key, the last relation read wins.
        foreach (var rel in _f.OfType("IFCRELDEFINESBYPROPERTIES"))
        {
            // Argument 5 is the property definition and argument 4 the objects it applies to;
            // definitions of other types are ignored.
            var def = _f.Get(rel.Arg(5));
            if (def is null) continue;
            if (def.Type == "IFCPROPERTYSET")
            {
                var props = ReadPropertySet(def);
                // A set with no single values records nothing, so it creates no empty bag on the
                // target.
                if (props.Count == 0) continue;
                var target = string.Equals(def.Arg(2).AsText(""), "ZalleTia_DuLieu", StringComparison.Ordinal)
                    ? _dataOf : _propsOf;
                foreach (var v in rel.Arg(4).Items)
                {
                    if (v.Kind != StepValueKind.Ref) continue;
                    if (!target.TryGetValue(v.Ref, out var bag))
                        target[v.Ref] = bag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in props) bag[kv.Key] = kv.Value;
                }
            }
            else if (def.Type == "IFCELEMENTQUANTITY")
            {
                // Quantity references that do not resolve are dropped. The same quantity entities
                // may be appended to several elements when one definition relates to many.
                var quantities = def.Arg(5).Items.Select(v => _f.Get(v)).Where(q => q is not null).Select(q => q!).ToList();
                if (quantities.Count == 0) continue;
                foreach (var v in rel.Arg(4).Items)
                {
                    if (v.Kind != StepValueKind.Ref) continue;
                    if (!_quantitiesOf.TryGetValue(v.Ref, out var list)) _quantitiesOf[v.Ref] = list = new List<StepEntity>();
                    list.AddRange(quantities);
                }
            }
        }

        foreach (var rel in _f.OfType("IFCRELASSOCIATESMATERIAL"))
        {
            var mat = _f.Get(rel.Arg(5));
            if (mat is null) continue;

            StepEntity? layers = null;
            var reversed = false;
            // A layer set usage points at its set in argument 0 and carries the direction sense in
            // argument 2. A bare layer set has no sense and is never flagged reversed. Other
            // material kinds, such as a single IfcMaterial, give the element no entry.
            if (mat.Type == "IFCMATERIALLAYERSETUSAGE")
            {
                // Chiều lớp POSITIVE thì tường nhập về mang cờ lật.
                layers = _f.Get(mat.Arg(0));
                reversed = mat.Arg(2).AsText("") == "POSITIVE";
            }
            else if (mat.Type == "IFCMATERIALLAYERSET")
            {
                layers = mat;
            }
            if (layers is null || layers.Type != "IFCMATERIALLAYERSET") continue;

            // Applies to every element listed in argument 4; a later association for the same
            // element replaces the earlier one.
            foreach (var v in rel.Arg(4).Items)
                if (v.Kind == StepValueKind.Ref) _materialOf[v.Ref] = (layers, reversed);
        }
    }

    /// <summary>
    /// Keeps only IfcPropertySingleValue entries: the name from argument 0 and the nominal value
    /// from argument 2 as text. Unnamed properties are dropped, and a name repeated within the set
    /// keeps its last value.
    /// </summary>
    private Dictionary<string, string> ReadPropertySet(StepEntity pset)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var v in pset.Arg(4).Items)
        {
            var p = _f.Get(v);
            if (p is null || p.Type != "IFCPROPERTYSINGLEVALUE") continue;
            var name = p.Arg(0).AsText("");
            if (name.Length > 0) result[name] = p.Arg(2).AsText("");
        }
        return result;
    }

    private void ReadStoreys()
    {
        foreach (var e in _f.OfType("IFCBUILDINGSTOREY"))
        {
            // Cốt tầng khai trong Elevation có thể không khớp hình học —
            // tin cao độ khai trước, lệch nhiều thì cảnh báo rồi đổi sang hình học.
            var placement = ResolvePlacement(e.Arg(5));
            // Name falls back from Name (argument 2) to LongName (argument 7), then to a fixed
            // label.
            var name = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(7).AsText(""), "Tầng nhập");
            // Argument 9 is the declared Elevation in file units, hence the scaling two lines
            // below.
            var declaredSet = e.Arg(9);
            var declared = declaredSet.IsUnset ? placement.Z : declaredSet.AsNumber(0) * _scale;
            // A mismatch means more than 1 mm apart. Declared 3000 with placement Z 3000.4 keeps
            // 3000; declared 3000 with Z 3200 warns and takes 3200; an unset Elevation takes
            // placement Z without a warning.
            var mismatch = !declaredSet.IsUnset && Math.Abs(declared - placement.Z) > 1.0;
            if (mismatch)
                Warn($"Tầng '{name}': cao độ khai {declared:0.#}mm khác cao độ hình học {placement.Z:0.#}mm — lấy theo hình học.");

            var level = new Level
            {
                Id = GuidOf(e, "Tầng"),
                Name = name,
                ElevationMm = declaredSet.IsUnset || mismatch ? placement.Z : declared,
            };
            // Chiều cao và bề dày sàn tầng lấy từ Qto_BuildingStoreyQuantities; thiếu thì để 0.
            level.HeightMm = QuantityValue(e.Id, "GrossHeight") ?? 0;
            level.SlabThicknessMm = QuantityValue(e.Id, "GrossFloorThickness") ?? 0;

            // PlacementZMm keeps the placement height even when the declared elevation is used,
            // because sills, slab tops, invert levels and mount heights below are measured against
            // it.
            var s = new IfcImportStorey { Level = level, PlacementZMm = placement.Z };
            _m.Storeys.Add(s);
            // Registered by STEP id so that StoreyOf can stop at this storey.
            _storeyByStepId[e.Id] = s;
        }

        // The placeholder storey is never registered by STEP id, so StoreyOf never returns it;
        // elements reach it only through the fallback to index 0 in StoreyOrFirst and elsewhere.
        if (_m.Storeys.Count == 0)
        {
            Warn("Tệp không có IfcBuildingStorey nào — mọi cấu kiện được đưa vào một tầng dựng tạm ở cốt 0.");
            _m.Storeys.Add(new IfcImportStorey { Level = new Level { Name = "Tầng nhập", ElevationMm = 0 }, PlacementZMm = 0 });
        }
    }

    /// <summary>
    /// Returns the first quantity whose name matches case-insensitively. Lengths come back in
    /// millimetres; areas and volumes come back unscaled; a matching name of any other quantity
    /// kind is passed over for a later match. Returns null when the element has no quantities or
    /// none match.
    /// </summary>
    private double? QuantityValue(int stepId, string name)
    {
        if (!_quantitiesOf.TryGetValue(stepId, out var list)) return null;
        foreach (var q in list)
        {
            if (!string.Equals(q.Arg(0).AsText(""), name, StringComparison.OrdinalIgnoreCase)) continue;
            if (q.Type == "IFCQUANTITYLENGTH") return q.Arg(3).AsNumber(0) * _scale;
            if (q.Type is "IFCQUANTITYAREA" or "IFCQUANTITYVOLUME") return q.Arg(3).AsNumber(0); // diện tích/thể tích giữ nguyên đơn vị trong tệp
        }
        return null;
    }

    /// <summary>Tầng thực sự chứa cấu kiện: đi lên qua IfcRelAggregates (vd lifting hatch nằm dưới mặt bằng).</summary>
    private IfcImportStorey? StoreyOf(int stepId)
    {
        // At most 16 steps up the containment chain, which also ends a cycle in the relations.
        // Example: a hatch aggregated into a slab that is contained in a storey resolves in two
        // steps.
        var seen = 0;
        while (seen++ < 16)
        {
            if (_storeyByStepId.TryGetValue(stepId, out var s)) return s;
            if (!_containerOf.TryGetValue(stepId, out var parent)) break;
            stepId = parent;
        }
        return null;
    }

    /// <summary>
    /// Never returns null: it falls back to the first storey, which ReadStoreys guarantees exists,
    /// and warns with that storey's name.
    /// </summary>
    private IfcImportStorey StoreyOrFirst(StepEntity e, string what)
    {
        var storey = StoreyOf(e.Id);
        if (storey is not null) return storey;
        Warn($"{what} #{e.Id} không thuộc tầng nào trong tệp — xếp vào tầng " +
             $"'{_m.Storeys[0].Level.Name}'.");
        return _m.Storeys[0];
    }

    // --- Cấu kiện ------------------------------------------------------------------------

    private void ReadWalls()
    {
        // Both wall entity types go through the same path, so a standard-case wall gets no special
        // handling.
        foreach (var e in _f.OfAnyType("IFCWALL", "IFCWALLSTANDARDCASE"))
        {
            var storey = StoreyOrFirst(e, "Tường");
            var placement = ResolvePlacement(e.Arg(5));
            // Plan outline of the first extruded solid, placed in project coordinates; a wall
            // without one is skipped before any axis is read.
            var body = PlanSolid(e, placement);
            if (body is null)
            {
                Warn($"Bỏ qua tường #{e.Id} '{e.Arg(2).AsText("")}': không có khối đùn nào đọc được " +
                     $"(bộ nhập chỉ dựng lại được IfcExtrudedAreaSolid).");
                continue;
            }

            (V2 Start, V2 End)? axis = AxisPolyline(e, placement);
            V2 start;
            V2 end;
            // The wall line is the first and last point of an 'Axis' polyline; only when there is
            // none is it estimated from the outline, which records a loss note.
            if (axis.HasValue)
            {
                start = axis.Value.Start;
                end = axis.Value.End;
            }
            else
            {
                var fromOutline = AxisFromOutline(body.Points);
                if (fromOutline is null)
                {
                    Warn($"Bỏ qua tường #{e.Id}: không có trục tim và đường bao khối không suy ra được trục.");
                    continue;
                }
                (start, end) = fromOutline.Value;
                Note("Tệp không có biểu diễn 'Axis' cho tường — trục tim được suy ra từ đường bao khối.");
            }

            // Thickness is the outline's spread across the axis direction: a 5000 × 200 outline
            // lying along X gives 200. The axis is not shifted to the outline's centre.
            var dir = (end - start).Normalized();
            var thickness = PerpendicularExtent(body.Points, dir);
            if (thickness <= Tol)
            {
                Warn($"Bỏ qua tường #{e.Id}: bề dày đo được bằng 0.");
                continue;
            }
            // The solid's depth, or 0 when it equals the storey height.
            var height = OwnHeightOrInherit(body.Depth, storey);

            // Style name falls back from Name to ObjectType (argument 4), then to a default.
            var style = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(4).AsText(""), "Standard");
            // Flagged only when the material table holds an entry for this wall with the positive
            // direction sense.
            var flipped = _materialOf.TryGetValue(e.Id, out var mat) && mat.Reversed;

            var wall = new AecWall
            {
                Id = GuidOf(e, "Tường"),
                Start = start,
                End = end,
                Thickness = thickness,
                StyleName = style,
                Reversed = flipped,
                HeightMm = height,
            };
            storey.Entities.Add(wall);
            // Both registrations are needed: openings look up walls in the first table, and
            // properties and the unread report use the second.
            _wallByStepId[e.Id] = wall;
            _entityByStepId[e.Id] = wall;
        }
    }

    /// <summary>Chiều cao đo trên mô hình, hay 0 (kế thừa tầng) khi đúng bằng chiều cao tầng của nó.</summary>
    private double OwnHeightOrInherit(double measuredMm, IfcImportStorey storey)
    {
        // Compares against the storey height from LevelHeights, using the options' default wall
        // height. Within 0.001 mm it returns 0. Example: storey height 3000 and measured 3000
        // gives 0; measured 2800 gives 2800.
        var stored = LevelHeights.StoreyHeightMm(storey.Level, _o.DefaultWallHeightMm);
        if (Math.Abs(measuredMm - stored) < 1e-3)
        {
            Note("Chiều cao bằng đúng chiều cao tầng được đọc thành \"theo tầng\" (HeightMm = 0) — " +
                 "tệp IFC không chở được sự khác nhau giữa hai cách khai.");
            return 0;
        }
        return measuredMm;
    }

    private void ReadSlabs()
    {
        foreach (var e in _f.OfType("IFCSLAB"))
        {
            var storey = StoreyOrFirst(e, "Sàn");
            var placement = ResolvePlacement(e.Arg(5));
            var body = PlanSolid(e, placement);
            if (body is null)
            {
                Warn($"Bỏ qua sàn #{e.Id} '{e.Arg(2).AsText("")}': không có khối đùn nào đọc được.");
                continue;
            }
            // A slab outline needs at least three vertices; rectangle profiles always give four.
            if (body.Points.Count < 3)
            {
                Warn($"Bỏ qua sàn #{e.Id}: đường bao chỉ có {body.Points.Count} đỉnh.");
                continue;
            }

            // Thân sàn vẽ từ mặt dưới: mặt trên cách mặt dưới đúng bề dày.
            var slabDrop = body.BaseZ - storey.PlacementZMm;
            // The drop is the solid's base height above the storey placement, and the top offset
            // adds the depth. Example: storey placed at 3000, solid base at 2800, depth 200 gives
            // a drop of −200, TopOffsetMm 0 and ThicknessMm 200.
            var slab = new AecSlab
            {
                Id = GuidOf(e, "Sàn"),
                Boundary = body.Points,
                ThicknessMm = body.Depth,
                TopOffsetMm = slabDrop + body.Depth,
                StyleName = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(4).AsText(""), "Sàn BTCT"),
            };
            storey.Entities.Add(slab);
            _slabByStepId[e.Id] = slab;
            _entityByStepId[e.Id] = slab;
        }
    }

    private void ReadFootings()
    {
        foreach (var e in _f.OfType("IFCFOOTING"))
        {
            var storey = StoreyOrFirst(e, "Móng");
            var placement = ResolvePlacement(e.Arg(5));
            var body = PlanSolid(e, placement);
            if (body is null || body.Points.Count < 3)
            {
                Warn($"Bỏ qua móng #{e.Id} '{e.Arg(2).AsText("")}': không đọc được hình bao đáy " +
                     $"(bộ nhập chỉ dựng lại được IfcExtrudedAreaSolid).");
                continue;
            }

            // PredefinedType (argument 8) containing STRIP selects a strip footing; any other
            // value, unset included, gives an isolated footing.
            var isStrip = e.Arg(8).AsText("").Contains("STRIP", StringComparison.Ordinal);
            // Path is the axis polyline placed in project coordinates, with every vertex kept.
            // Without one it is the single vertex average of the outline.
            var path = AxisPoints(e, placement)
                       ?? new List<V2> { Centroid(body.Points) };  // móng đơn: tim là tâm hình bao

            // Bề rộng/chiều dài ngang khai đúng trong IfcElementQuantity (Qto_FootingBaseQuantities);
            // thiếu thì đo từ hình bao, tức đúng cho móng đơn hoặc móng băng thẳng trục.
            var widthQ = QuantityValue(e.Id, "Width");
            // The Length quantity is read only for isolated footings.
            var lengthQ = isStrip ? null : QuantityValue(e.Id, "Length");
            if (widthQ is null)
                Note("Móng trong tệp không có bộ khối lượng Qto_FootingBaseQuantities — " +
                     "bề rộng và chiều dài đáy đo từ hộp bao hình bao, đúng với móng chữ nhật thẳng trục.");
            // Fallback width and length are the outline's extents along project X and Y: an
            // outline spanning x 0..1500 and y 0..2000 gives 1500 and 2000. BaseElevationMm is the
            // solid's absolute base, not measured from the storey.
            var footing = new AecFoundation
            {
                Id = GuidOf(e, "Móng"),
                Kind = isStrip ? FoundationKind.Strip : FoundationKind.Isolated,
                Path = path,
                WidthMm = widthQ ?? body.Points.Max(p => p.X) - body.Points.Min(p => p.X),
                LengthMm = lengthQ ?? (isStrip
                    ? 1200   // shim tương thích: lớp móng băng bỏ qua LengthMm, model vẫn cần số dương
                    : body.Points.Max(p => p.Y) - body.Points.Min(p => p.Y)),
                HeightMm = body.Depth,          // theo trục Z nên không lẫn trong phép chiếu mặt bằng
                BaseElevationMm = body.BaseZ,
                StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Móng BTCT"),
                ConcreteGrade = DataText(e.Id, "MacBeTong"),
            };
            // This note is raised for every strip footing, declared Length or not, and is stored
            // once.
            if (isStrip)
                Note("Móng băng không chở được AecFoundation.LengthMm: đại lượng 'Length' trong tệp là " +
                     "ĐỘ DÀI TIM (thương số), còn trường LengthMm thì chính lớp móng đã khai là móng băng " +
                     "bỏ qua — nhập về lấy giá trị mặc định.");
            storey.Entities.Add(footing);
            _entityByStepId[e.Id] = footing;
        }
    }

    // --- Trần, ram, lỗ trần, phòng --------------------------------------------------------

    private void ReadCeilings()
    {
        foreach (var e in _f.OfType("IFCCOVERING"))
        {
            // PredefinedType is argument 8. An empty or unset type is treated as a ceiling, and
            // the comparison is case-sensitive.
            var type = e.Arg(8).AsText("");
            if (type.Length > 0 && !string.Equals(type, "CEILING", StringComparison.Ordinal))
            {
                Warn($"Tệp có IfcCovering loại {type} — ZalleTia chỉ có tấm trần (CEILING), đã bỏ qua.");
                continue;
            }

            var storey = StoreyOrFirst(e, "Trần");
            var placement = ResolvePlacement(e.Arg(5));
            var body = PlanSolid(e, placement);
            if (body is null || body.Points.Count < 3)
            {
                Warn($"Bỏ qua trần #{e.Id} '{e.Arg(2).AsText("")}': không đọc được đường bao tấm.");
                continue;
            }

            // Thân tấm vẽ xuống từ mặt trên: đáy cách mặt sàn hoàn thiện đúng hạ trần.
            var slabDrop = body.BaseZ - storey.PlacementZMm;
            // A drop declared in the data set wins. Otherwise it is the storey height minus the
            // solid's base above the storey placement. Example: storey height 3000 and base 2700
            // above the placement gives 300.
            var dropMm = DataNumber(e.Id, "HaTranMm") ?? (LevelHeights.StoreyHeightMm(storey.Level, _o.DefaultWallHeightMm) - slabDrop);
            // Repeats the lookup only to decide whether to note that the drop was derived.
            if (DataNumber(e.Id, "HaTranMm") is null)
                Note("Tệp không khai độ hạ trần — suy từ chiều cao tầng trừ cao độ mặt dưới tấm. " +
                     "Tệp không có chiều cao tầng thì con số này sai đúng bằng phần chênh.");

            var ceiling = new AecCeiling
            {
                Id = GuidOf(e, "Trần"),
                Boundary = body.Points,
                ThicknessMm = body.Depth,
                DropMm = dropMm,
                StyleName = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(4).AsText(""), "Trần thạch cao"),
            };
            storey.Entities.Add(ceiling);
            _ceilingByStepId[e.Id] = ceiling;
            _entityByStepId[e.Id] = ceiling;
        }
    }

    /// <summary>Ram dốc: dựng lại ba tham số của AecRamp từ khối đùn — chiều dài theo hình chiếu
    /// trục đùn, độ cao theo thành phần đứng của nó, bề rộng bằng cạnh của tiết diện.</summary>
    private void ReadRamps()
    {
        foreach (var e in _f.OfType("IFCRAMP"))
        {
            var storey = StoreyOrFirst(e, "Ram dốc");
            var placement = ResolvePlacement(e.Arg(5));
            // The run is rebuilt from the solid alone; a ramp's axis representation is not read.
            var extrusion = FirstExtrusion(e, "Body");
            if (extrusion is null)
            {
                Warn($"Bỏ qua ram dốc #{e.Id} '{e.Arg(2).AsText("")}': không có khối đùn nào đọc được.");
                continue;
            }

            // The extrusion's unit local Z sets the slope: its plan part gives direction and
            // horizontal run, and its vertical part gives the rise. Example: depth 5000 with axis
            // (0.96, 0, 0.28) gives run 4800 and rise 1400.
            var axisDir = extrusion.LocalZ;
            var along = new V2(axisDir.X, axisDir.Y);
            // A purely vertical axis has no plan direction to run along.
            if (along.Length < 1e-9)
            {
                Warn($"Bỏ qua ram dốc #{e.Id}: trục đùn thẳng đứng — không phải một đường chạy dốc.");
                continue;
            }

            // Start is the solid's position placed in the world; its Z above the storey placement
            // becomes the start elevation.
            var world = placement.Compose(extrusion.Position);
            var start = new V2(world.X, world.Y);
            var dir = placement.ApplyDir(along.Normalized());
            // Direction is rotated by the placement into plan, as in ReadBeams.
            var run = extrusion.Depth * along.Length;

            // A rectangular profile is required for the width; other profiles skip the ramp even
            // though the run could be measured.
            var rect = ReadRectangle(extrusion.Profile);
            if (rect is null)
            {
                Warn($"Bỏ qua ram dốc #{e.Id}: tiết diện không phải hình chữ nhật nên không đo " +
                     "được bề rộng đường chạy.");
                continue;
            }

            var ramp = new AecRamp
            {
                Id = GuidOf(e, "Ram dốc"),
                Start = start,
                End = start + dir * run,
                WidthMm = rect.Value.Height,
                RiseMm = extrusion.Depth * axisDir.Z,
                StartElevationMm = world.Z - storey.PlacementZMm,
                StyleName = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(4).AsText(""), "Ram dốc"),
            };
            // Raised for every ramp imported and stored once.
            Note("Chiều dày khối của ram dốc trong tệp là chiều dày danh nghĩa của bộ xuất, " +
                 "không phải dữ liệu bản vẽ — AecRamp mô tả MẶT dốc.");
            storey.Entities.Add(ramp);
            _entityByStepId[e.Id] = ramp;
        }
    }

    /// <summary>
    /// Cốt thép: mỗi IfcReinforcingBar là MỘT nhóm thép; số thanh, chiều dài, đầu neo, lớp bảo vệ
    /// đọc từ bộ dữ liệu riêng nếu tệp có.
    /// </summary>
    private void ReadReinforcement()
    {
        foreach (var e in _f.OfType("IFCREINFORCINGBAR"))
        {
            var storey = StoreyOrFirst(e, "Cốt thép");
            var placement = ResolvePlacement(e.Arg(5));
            // Argument 9 is the nominal diameter, scaled to millimetres; zero, unset or negative
            // skips the bar.
            var diameter = e.Arg(9).AsNumber(0) * _scale;
            if (diameter <= 0)
            {
                Warn($"Bỏ qua thanh thép #{e.Id}: đường kính danh nghĩa {diameter}mm.");
                continue;
            }

            // Đai nhận theo BarRole (LIGATURE); còn lại là nhóm thép thường.
            AecReinforcement rebar;
            // Argument 12 is the bar role. Without data, stirrup spacings default to 200 and 100
            // mm, with no dense zone.
            if (e.Arg(12).AsText("").Contains("LIGATURE", StringComparison.Ordinal))
            {
                rebar = new AecStirrup
                {
                    SpacingMm = DataNumber(e.Id, "BuocGiuaMm") ?? 200,
                    DenseSpacingMm = DataNumber(e.Id, "BuocDayMm") ?? 100,
                    DenseZoneMm = DataNumber(e.Id, "VungDayMm") ?? 0,
                    ConcreteGrade = DataText(e.Id, "MacBeTong"),
                };
            }
            else
            {
                // Count, body length and anchored ends come from the data set, defaulting to 1, 0
                // and 0.
                var bar = new AecRebar
                {
                    Count = DataInt(e.Id, "SoThanh") ?? 1,
                    // Chiều dài thân đã gồm đầu neo trong ZalleTia; nếu tệp không khai cách
                    // tách thì giá trị BarLength của IFC (cũng đã gồm neo) thay vào.
                    LengthMm = DataNumber(e.Id, "ChieuDaiThanMm") ?? 0,
                    AnchoredEnds = DataInt(e.Id, "SoDauNeo") ?? 0,
                    ConcreteGrade = DataText(e.Id, "MacBeTong"),
                };
                // Enum.TryParse is case-sensitive here and also accepts a numeric string; a
                // missing or unmatched value leaves the default placement.
                if (Enum.TryParse<RebarPlacement>(DataText(e.Id, "ViTriTietDien"), out var placementKind))
                    bar.Placement = placementKind;
                // Without a declared body length, BarLength (argument 11) in millimetres replaces
                // it, or 0 when unset.
                if (DataNumber(e.Id, "ChieuDaiThanMm") is null)
                {
                    var barLength = e.Arg(11);
                    bar.LengthMm = barLength.IsUnset ? 0 : barLength.AsNumber(0) * _scale;
                    Note("Nhóm thép trong tệp không khai số thanh và chiều dài thân — nhập về thành " +
                         "nhóm MỘT thanh, chiều dài lấy theo BarLength (đã gồm neo).");
                }
                rebar = bar;
            }
            // Shared fields for both kinds. Cover defaults to 25 mm, and the marker is the
            // placement origin in plan.
            rebar.Id = GuidOf(e, "Cốt thép");
            rebar.DiameterMm = diameter;
            rebar.CoverMm = DataNumber(e.Id, "LopBaoVeMm") ?? 25;
            rebar.Marker = new V2(placement.X, placement.Y);
            rebar.StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Cốt thép");

            // Nhóm thép nối về cột/dầm chứa nó qua quan hệ chứa.
            if (_containerOf.TryGetValue(e.Id, out var hostId)
                && _entityByStepId.TryGetValue(hostId, out var hostEntity)
                && (hostEntity is AecColumn or AecBeam))
                rebar.HostMemberId = hostEntity.Id;
            else
                Note("Nhóm thép không nối được về cột hay dầm nào (thiếu IfcRelAggregates) — " +
                     "nhập về là thép mồ côi, lệnh soát thép sẽ kêu.");

            storey.Entities.Add(rebar);
            _entityByStepId[e.Id] = rebar;
        }
    }

    /// <summary>
    /// Hệ MEP: dựng mọi thực thể mang khoá <c>RennobexLoai</c> trước, rồi mới nối mạch điện và các
    /// tham chiếu (<c>UnitId</c>…), vì IFC không có thứ tự khai.
    /// </summary>
    private void ReadMep()
    {
        // Holds only MEP entities built in this pass, so circuit and connection links never attach
        // to walls or other elements.
        var made = new Dictionary<int, Entity>();
        var circuits = new Dictionary<int, AecElectricalCircuit>();
        // Visits every entity in ascending STEP id, whatever its IFC type, so the order of storey
        // entity lists does not depend on dictionary order. An entity without a type key in its
        // data set is skipped silently.
        foreach (var e in _f.Entities.Values.OrderBy(x => x.Id))
        {
            // Thực thể không mang khoá này không phải đối tượng MEP của bộ xuất — bỏ qua.
            var tag = DataText(e.Id, "RennobexLoai");
            // An entity with no RennobexLoai value in the ZalleTia_DuLieu set is not treated as MEP,
            // whatever its IFC type.
            if (tag.Length == 0) continue;
            switch (tag)
            {
                case "ThietBiDien": ReadElectricalDevice(e, made); break;
                case "TuyenDay": ReadWireRun(e, made); break;
                case "ThietBiVeSinh": ReadPlumbingFixture(e, made); break;
                case "TuyenOng": ReadPipeRun(e, made); break;
                case "TuyenGio": ReadDuctRun(e, made); break;
                case "MiengGio": ReadAirTerminal(e, made); break;
                case "PhuKienGio": ReadDuctFitting(e, made); break;
                case "DanDieuHoa": ReadAcUnit(e, made); break;
                // Circuits are built but not placed; ReadCircuitMembership places them once
                // members are known.
                case "MachDien": circuits[e.Id] = BuildCircuit(e); break;
                default: Warn($"#{e.Id}={e.Type}: khoá 'RennobexLoai' mang giá trị lạ " +
                     $"'{tag}' — bộ nhập không biết dựng lại thành gì, đã bỏ qua."); break;
            }
        }
        // Runs only after the whole loop, because members and connection targets may have higher
        // STEP ids than the circuit or link that names them.
        ReadCircuitMembership(circuits, made);
        ReadMepConnections(made);
    }

    /// <summary>Khối hộp chữ nhật (mọi thiết bị điện, vệ sinh, miệng gió, phụ kiện, dàn lạnh).</summary>
    private (V2 Center, double Width, double Height, double Rotation, double BaseZ)?
        MepBox(StepEntity e, string what)
    {
        // Center is the rectangle's centre placed by the element placement composed with the solid
        // position. Rotation is that combined plan angle plus the profile's own X-axis angle, in
        // radians. BaseZ is the absolute height of the solid position. Width and height are the
        // profile's X and Y dimensions.
        var placement = ResolvePlacement(e.Arg(5));
        var body = FirstExtrusion(e, "Body");
        if (body is null)
        {
            Warn($"Bỏ qua {what} #{e.Id} '{e.Arg(2).AsText("")}': không có khối đùn nào đọc được.");
            return null;
        }
        var rect = ReadRectangle(body.Profile);
        if (rect is null)
        {
            Warn($"Bỏ qua {what} #{e.Id}: tiết diện không phải hình chữ nhật.");
            return null;
        }
        var world = placement.Compose(body.Position);
        var rotation = Math.Atan2(world.Sin, world.Cos) + ProfileAngle(body.Profile);
        return (world.Apply(rect.Value.Center), rect.Value.Width, rect.Value.Height, rotation, world.Z);
    }

    /// <summary>
    /// Góc phương vị của tiết diện: góc trục X của vị trí đặt tiết diện trong mặt bằng.
    /// </summary>
    private double ProfileAngle(StepEntity profile)
    {
        // Argument 2 of a profile is its 2D position. A missing position or a zero X direction
        // gives 0; an X direction of (0, 1) gives π/2.
        var placement = _f.Get(profile.Arg(2));
        if (placement is null || placement.Type != "IFCAXIS2PLACEMENT2D") return 0;
        var x = Direction3(placement.Arg(1));
        if (x is null) return 0;
        var len = Math.Sqrt(x.Value.X * x.Value.X + x.Value.Y * x.Value.Y);
        return len < 1e-12 ? 0 : Math.Atan2(x.Value.Y, x.Value.X);
    }

    /// <summary>Tim tuyến: polyline 'Axis' đầu tiên có từ hai điểm, kèm cao độ hai đầu.</summary>
    private (List<V2> Points, double StartZ, double EndZ)? MepRun(StepEntity e, string what)
    {
        // Takes the first 'Axis' polyline with at least two points. Plan points are placed by the
        // element placement, and each height is the placement Z plus the vertex's own Z, so StartZ
        // and EndZ are the first and last vertex heights.
        var placement = ResolvePlacement(e.Arg(5));
        foreach (var item in ShapeItems(e, "Axis"))
        {
            if (item.Type != "IFCPOLYLINE") continue;
            var points = new List<V2>();
            var zs = new List<double>();
            foreach (var v in item.Arg(0).Items)
            {
                var p = Point3(v);
                points.Add(placement.Apply(new V2(p.X, p.Y)));
                zs.Add(placement.Z + p.Z);
            }
            if (points.Count >= 2) return (points, zs[0], zs[^1]);
        }
        Warn($"Bỏ qua {what} #{e.Id} '{e.Arg(2).AsText("")}': không có biểu diễn 'Axis' nào đọc " +
             "được thành đường tim.");
        return null;
    }

    private void ReadElectricalDevice(StepEntity e, Dictionary<int, Entity> made)
    {
        // A failed box returns before the storey lookup, so no storey warning is raised for a
        // skipped device.
        var box = MepBox(e, "thiết bị điện");
        if (box is null) return;
        var storey = StoreyOrFirst(e, "Thiết bị điện");
        var device = new AecElectricalDevice
        {
            Id = GuidOf(e, "Thiết bị điện"),
            Position = box.Value.Center,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Thiết bị điện"),
            PowerW = DataNumber(e.Id, "CongSuatW") ?? 0,
            PowerFactor = DataNumber(e.Id, "HeSoCongSuat") ?? 0.9,
            Phases = DataInt(e.Id, "SoPha") ?? 1,
            Quantity = DataInt(e.Id, "SoLuong") ?? 1,
            SymbolSizeMm = DataNumber(e.Id, "CoKyHieuMm") ?? 300,
        };
        if (Enum.TryParse<ElectricalDeviceKind>(DataText(e.Id, "Loai"), out var kind))
            device.Kind = kind;
        if (Enum.TryParse<ElectricalMountReference>(DataText(e.Id, "GocDoCaoDo"), out var reference))
            device.MountReference = reference;
        // A declared mount height wins; otherwise it is the solid base above the storey placement.
        device.MountHeightMm = DataNumber(e.Id, "CaoDoLapMm") ?? (box.Value.BaseZ - storey.PlacementZMm);
        storey.Entities.Add(device);
        _entityByStepId[e.Id] = device;
        made[e.Id] = device;
    }

    private void ReadWireRun(StepEntity e, Dictionary<int, Entity> made)
    {
        var run = MepRun(e, "tuyến dây");
        if (run is null) return;
        var storey = StoreyOrFirst(e, "Tuyến dây");
        // Conductor count 2, conduit 20 mm and no vertical run when the data set is silent.
        var wire = new AecWireRun
        {
            Id = GuidOf(e, "Tuyến dây"),
            Path = run.Value.Points,
            ConductorCount = DataInt(e.Id, "SoRuot") ?? 2,
            ConduitDiameterMm = DataNumber(e.Id, "OngLuonMm") ?? 20,
            VerticalRunMm = DataNumber(e.Id, "DoanDungMm") ?? 0,
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Tuyến dây"),
        };
        if (Enum.TryParse<WireRoute>(DataText(e.Id, "Tuyen"), out var route))
            wire.Route = route;
        storey.Entities.Add(wire);
        _entityByStepId[e.Id] = wire;
        made[e.Id] = wire;
    }

    private void ReadPlumbingFixture(StepEntity e, Dictionary<int, Entity> made)
    {
        var box = MepBox(e, "thiết bị vệ sinh");
        if (box is null) return;
        var storey = StoreyOrFirst(e, "Thiết bị vệ sinh");
        // Width and depth are the profile's X and Y dimensions; rotation is converted to degrees,
        // so π/2 gives 90.
        var fixture = new AecPlumbingFixture
        {
            Id = GuidOf(e, "Thiết bị vệ sinh"),
            Position = box.Value.Center,
            WidthMm = box.Value.Width,
            DepthMm = box.Value.Height,
            RotationDeg = box.Value.Rotation * 180 / Math.PI,
            MountHeightMm = box.Value.BaseZ - storey.PlacementZMm,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Thiết bị vệ sinh"),
            SupplyDiameterMm = DataNumber(e.Id, "ChoCapMm") ?? 20,
            DrainDiameterMm = DataNumber(e.Id, "ChoThoatMm") ?? 42,
            Quantity = DataInt(e.Id, "SoLuong") ?? 1,
        };
        if (Enum.TryParse<PlumbingFixtureKind>(DataText(e.Id, "Loai"), out var kind))
            fixture.Kind = kind;
        storey.Entities.Add(fixture);
        _entityByStepId[e.Id] = fixture;
        made[e.Id] = fixture;
    }

    private void ReadPipeRun(StepEntity e, Dictionary<int, Entity> made)
    {
        var run = MepRun(e, "tuyến ống");
        if (run is null) return;
        var storey = StoreyOrFirst(e, "Tuyến ống");
        // Inverts are the first and last axis vertex heights above the storey placement. The style
        // name comes from the data set, not from the IFC name.
        var pipe = new AecPipeRun
        {
            Id = GuidOf(e, "Tuyến ống"),
            Path = run.Value.Points,
            Name = e.Arg(2).AsText(""),
            DiameterMm = DataNumber(e.Id, "DuongKinhMm") ?? 25,
            StartInvertMm = run.Value.StartZ - storey.PlacementZMm,
            EndInvertMm = run.Value.EndZ - storey.PlacementZMm,
            StyleName = FirstNonEmpty(DataText(e.Id, "TenKieu"), "Ống"),
        };
        if (Enum.TryParse<PipeSystem>(DataText(e.Id, "He"), out var system)) pipe.SystemKind = system;
        // A riser only when the value is exactly the text "1"; "true" or "1.0" does not count.
        pipe.IsRiser = DataText(e.Id, "OngDung") == "1";
        if (Enum.TryParse<PipeMaterial>(DataText(e.Id, "VatLieu"), out var material)) pipe.Material = material;
        storey.Entities.Add(pipe);
        _entityByStepId[e.Id] = pipe;
        made[e.Id] = pipe;
    }

    private void ReadDuctRun(StepEntity e, Dictionary<int, Entity> made)
    {
        var run = MepRun(e, "tuyến gió");
        if (run is null) return;
        var storey = StoreyOrFirst(e, "Tuyến gió");
        // The rectangular and round sizes are both filled, with defaults, whatever the shape;
        // Shape decides which one applies downstream.
        var duct = new AecDuctRun
        {
            Id = GuidOf(e, "Tuyến gió"),
            Path = run.Value.Points,
            WidthMm = DataNumber(e.Id, "RongMm") ?? 400,
            HeightMm = DataNumber(e.Id, "CaoMm") ?? 200,
            DiameterMm = DataNumber(e.Id, "DuongKinhMm") ?? 250,
            InsulationThicknessMm = DataNumber(e.Id, "CachNhietMm") ?? 25,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Ống gió"),
        };
        if (Enum.TryParse<DuctShape>(DataText(e.Id, "TietDien"), out var shape)) duct.Shape = shape;
        if (Enum.TryParse<DuctRole>(DataText(e.Id, "VaiTro"), out var role)) duct.Role = role;
        storey.Entities.Add(duct);
        _entityByStepId[e.Id] = duct;
        made[e.Id] = duct;
    }

    private void ReadAirTerminal(StepEntity e, Dictionary<int, Entity> made)
    {
        var box = MepBox(e, "miệng gió");
        if (box is null) return;
        var storey = StoreyOrFirst(e, "Miệng gió");
        var terminal = new AecAirTerminal
        {
            Id = GuidOf(e, "Miệng gió"),
            Position = box.Value.Center,
            WidthMm = box.Value.Width,
            HeightMm = box.Value.Height,
            AirflowM3H = DataNumber(e.Id, "LuuLuongM3H") ?? 250,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Miệng gió"),
        };
        if (Enum.TryParse<AirTerminalKind>(DataText(e.Id, "Loai"), out var kind)) terminal.Kind = kind;
        storey.Entities.Add(terminal);
        _entityByStepId[e.Id] = terminal;
        made[e.Id] = terminal;
    }

    private void ReadDuctFitting(StepEntity e, Dictionary<int, Entity> made)
    {
        var box = MepBox(e, "phụ kiện gió");
        if (box is null) return;
        var storey = StoreyOrFirst(e, "Phụ kiện gió");
        // The inlet angle is the box rotation in radians; the turn defaults to π/2 and the
        // centreline radius to 0.
        var fitting = new AecDuctFitting
        {
            Id = GuidOf(e, "Phụ kiện gió"),
            Position = box.Value.Center,
            InletAngleRad = box.Value.Rotation,
            TurnAngleRad = DataNumber(e.Id, "GocQuayRad") ?? Math.PI / 2,
            InletSizeMm = DataNumber(e.Id, "CoVaoMm") ?? 400,
            OutletSizeMm = DataNumber(e.Id, "CoRaMm") ?? 400,
            CenterlineRadiusMm = DataNumber(e.Id, "BanKinhTimMm") ?? 0,
            LengthMm = DataNumber(e.Id, "DaiMm") ?? 400,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Phụ kiện gió"),
        };
        if (Enum.TryParse<DuctFittingKind>(DataText(e.Id, "Loai"), out var kind)) fitting.Kind = kind;
        storey.Entities.Add(fitting);
        _entityByStepId[e.Id] = fitting;
        made[e.Id] = fitting;
    }

    private void ReadAcUnit(StepEntity e, Dictionary<int, Entity> made)
    {
        var box = MepBox(e, "dàn điều hoà");
        if (box is null) return;
        var storey = StoreyOrFirst(e, "Dàn điều hoà");
        var unit = new AecAcUnit
        {
            Id = GuidOf(e, "Dàn điều hoà"),
            Position = box.Value.Center,
            WidthMm = box.Value.Width,
            DepthMm = box.Value.Height,
            CoolingCapacityW = DataNumber(e.Id, "CongSuatLanhW") ?? 3500,
            AirflowM3H = DataNumber(e.Id, "LuuLuongM3H") ?? 600,
            Tag = e.Arg(7).AsText(""),
            StyleName = FirstNonEmpty(e.Arg(2).AsText(""), "Dàn điều hoà"),
        };
        if (Enum.TryParse<AcUnitKind>(DataText(e.Id, "Loai"), out var kind)) unit.Kind = kind;
        storey.Entities.Add(unit);
        _entityByStepId[e.Id] = unit;
        made[e.Id] = unit;
    }

    private AecElectricalCircuit BuildCircuit(StepEntity e)
    {
        // Built entirely from the data set, with no geometry: the origin defaults to (0, 0), the
        // voltage to 220, and so on. The circuit is not registered until ReadCircuitMembership
        // places it.
        var circuit = new AecElectricalCircuit
        {
            Id = GuidOf(e, "Mạch điện"),
            Origin = new V2(DataNumber(e.Id, "GocX") ?? 0, DataNumber(e.Id, "GocY") ?? 0),
            Name = e.Arg(2).AsText(""),
            PanelName = DataText(e.Id, "TenBang"),
            FeedsPanelName = DataText(e.Id, "TenTuCon"),
            VoltageV = DataNumber(e.Id, "DienApV") ?? 220,
            Phases = DataInt(e.Id, "SoPha") ?? 1,
            BreakerRatingA = DataNumber(e.Id, "DongCatA") ?? 16,
            ConductorSizeMm2 = DataNumber(e.Id, "TietDienDayMm2") ?? 2.5,
            DemandFactor = DataNumber(e.Id, "HeSoDongThoi") ?? 1.0,
            VoltageDropLimitPercent = DataNumber(e.Id, "GioiHanSutApPhanTram") ?? 5.0,
            MarkerSizeMm = DataNumber(e.Id, "CoKyHieuMm") ?? 400,
            StyleName = FirstNonEmpty(DataText(e.Id, "TenKieu"), "Mạch điện"),
        };
        return circuit;
    }

    /// <summary>Thành viên mạch: IFC không có quan hệ tham chiếu ngược, nên suy từ gộp nhóm
    /// IfcRelAssignsToGroup về mã mạch và RelServices về mã tầng.</summary>
    private void ReadCircuitMembership(
        Dictionary<int, AecElectricalCircuit> circuits, Dictionary<int, Entity> made)
    {
        // Argument 4 of the services relation is the circuit and argument 5 its buildings. The
        // first related item with a findable storey is taken, and a later relation for the same
        // circuit overwrites it.
        if (circuits.Count == 0) return;
        var homeStorey = new Dictionary<int, IfcImportStorey>();
        foreach (var rel in _f.OfType("IFCRELSERVICESBUILDINGS"))
        {
            var circuitStep = rel.Arg(4).Ref;
            if (!circuits.ContainsKey(circuitStep)) continue;
            foreach (var v in rel.Arg(5).Items)
            {
                if (v.Kind != StepValueKind.Ref) continue;
                var storey = StoreyOf(v.Ref);
                if (storey is not null)
                {
                    homeStorey[circuitStep] = storey;
                    break;
                }
            }
        }
        // Argument 6 is the group (the circuit) and argument 4 its members. Only devices and wire
        // runs built in this pass receive the circuit id; other members are skipped.
        foreach (var rel in _f.OfType("IFCRELASSIGNSTOGROUP"))
        {
            var circuitStep = rel.Arg(6).Ref;
            if (!circuits.TryGetValue(circuitStep, out var circuit)) continue;
            foreach (var v in rel.Arg(4).Items)
            {
                if (v.Kind != StepValueKind.Ref || !made.TryGetValue(v.Ref, out var member)) continue;
                switch (member)
                {
                    case AecElectricalDevice device: device.CircuitId = circuit.Id; break;
                    case AecWireRun wire: wire.CircuitId = circuit.Id; break;
                    default: continue;
                }
                // Group membership supplies a storey only when the services relation gave none:
                // the first storey whose entity list contains the member.
                if (!homeStorey.ContainsKey(circuitStep))
                {
                    var storey = _m.Storeys.FirstOrDefault(s => s.Entities.Contains(member));
                    if (storey is not null) homeStorey[circuitStep] = storey;
                }
            }
        }
        // Circuits are added in STEP id order, after their members, and registered so properties
        // can reach them.
        foreach (var (circuitStep, circuit) in circuits.OrderBy(p => p.Key))
        {
            if (homeStorey.TryGetValue(circuitStep, out var storey))
                storey.Entities.Add(circuit);
            else
            {
                Warn($"Mạch điện '{circuit.Name}': tệp không khai IfcRelServicesBuildings trỏ tới " +
                     $"tầng nào, mà mạch cũng không có thiết bị hay tuyến dây nào để suy — xếp vào " +
                     $"tầng '{_m.Storeys[0].Level.Name}'.");
                _m.Storeys[0].Entities.Add(circuit);
            }
            _entityByStepId[circuitStep] = circuit;
        }
    }

    /// <summary>Dựng lại các nối IFC bằng chính các tham chiếu ZalleTia đã khai.</summary>
    private void ReadMepConnections(Dictionary<int, Entity> made)
    {
        // Argument 3 is the relation Description holding the link kind; 5 and 6 are the relating
        // and related elements. Both must be MEP entities from this pass. A kind that does not fit
        // the relating entity's type is ignored, and a later link of the same kind overwrites the
        // earlier one.
        foreach (var rel in _f.OfType("IFCRELCONNECTSELEMENTS"))
        {
            if (!made.TryGetValue(rel.Arg(5).Ref, out var from)
                || !made.TryGetValue(rel.Arg(6).Ref, out var to)) continue;
            switch (rel.Arg(3).AsText(""))
            {
                case "CAP" when from is AecPlumbingFixture fx: fx.SupplyPipeId = to.Id; break;
                case "THOAT" when from is AecPlumbingFixture fx: fx.DrainPipeId = to.Id; break;
                case "MIENG_TOI_TUYEN" when from is AecAirTerminal t: t.DuctRunId = to.Id; break;
                case "TUYEN_TOI_DAN" when from is AecDuctRun r: r.UnitId = to.Id; break;
                case "PHUKIEN_VAO" when from is AecDuctFitting f3: f3.UpstreamRunId = to.Id; break;
                case "PHUKIEN_RA" when from is AecDuctFitting f4: f4.DownstreamRunId = to.Id; break;
                case "PHUKIEN_NHANH" when from is AecDuctFitting f5: f5.BranchRunId = to.Id; break;
            }
        }
    }

    private void ReadSpaces()
    {
        foreach (var e in _f.OfType("IFCSPACE"))
        {
            var storey = StoreyOrFirst(e, "Phòng");
            var placement = ResolvePlacement(e.Arg(5));
            var body = PlanSolid(e, placement);
            if (body is null || body.Points.Count < 3)
            {
                Warn($"Bỏ qua phòng #{e.Id} '{e.Arg(2).AsText("")}': không đọc được đường bao mặt bằng.");
                continue;
            }
            // Name falls back from Name to LongName (argument 7), then to a default.
            var space = new AecSpace
            {
                Id = GuidOf(e, "Phòng"),
                Boundary = body.Points,
                SpaceName = FirstNonEmpty(e.Arg(2).AsText(""), e.Arg(7).AsText(""), "Phòng"),
            };
            storey.Entities.Add(space);
            _entityByStepId[e.Id] = space;
        }
    }

    private void ReadColumns()
    {
        foreach (var e in _f.OfType("IFCCOLUMN"))
        {
            var storey = StoreyOrFirst(e, "Cột");
            var placement = ResolvePlacement(e.Arg(5));
            var body = FirstExtrusion(e, "Body");
            if (body is null)
            {
                Warn($"Bỏ qua cột #{e.Id}: không có khối đùn nào đọc được.");
                continue;
            }
            // World placement of the solid, used only to place the profile centre; the column's
            // base height is not stored.
            var world = placement.Compose(body.Position);
            var rect = ReadRectangle(body.Profile);
            if (rect is null)
            {
                // Tiết diện khác chữ nhật thì quy thành hộp bao của nó.
                var outline = ProfileOutline(body.Profile);
                if (outline is null || outline.Count < 3)
                {
                    Warn($"Bỏ qua cột #{e.Id}: không đọc được tiết diện.");
                    continue;
                }
                // Bounding box in profile coordinates, before placement: a profile spanning x
                // −200..300 and y −100..100 gives centre (50, 0), width 500 and depth 200.
                var cMin = outline.Min(p => p.X); var cMax = outline.Max(p => p.X);
                var rMin = outline.Min(p => p.Y); var rMax = outline.Max(p => p.Y);
                rect = (new V2((cMin + cMax) / 2, (rMin + rMax) / 2), cMax - cMin, rMax - rMin);
                Note("Cột có tiết diện không phải chữ nhật được nhập thành cột chữ nhật bằng hộp bao.");
            }

            // Width and depth are the profile's X and Y extents; the height goes through the same
            // inherit-storey test as walls.
            var column = new AecColumn
            {
                Id = GuidOf(e, "Cột"),
                Center = world.Apply(rect.Value.Center),
                Width = rect.Value.Width,
                Depth = rect.Value.Height,
                HeightMm = OwnHeightOrInherit(body.Depth, storey),
            };
            storey.Entities.Add(column);
            _entityByStepId[e.Id] = column;
        }
    }

    private void ReadBeams()
    {
        foreach (var e in _f.OfType("IFCBEAM"))
        {
            var storey = StoreyOrFirst(e, "Dầm");
            var placement = ResolvePlacement(e.Arg(5));
            var body = FirstExtrusion(e, "Body");
            if (body is null)
            {
                Warn($"Bỏ qua dầm #{e.Id}: không có khối đùn nào đọc được.");
                continue;
            }
            // AecBeam là dầm NẰM NGANG (Start/End); dầm dựng đứng thì bỏ qua có báo.
            var axisDir = body.LocalZ;
            var horizontal = new V2(axisDir.X, axisDir.Y);
            if (horizontal.Length < 1e-9)
            {
                Warn($"Bỏ qua dầm #{e.Id}: trục đùn thẳng đứng — ZalleTia chưa có dầm dựng đứng.");
                continue;
            }
            // Any vertical part above Tol raises the projection note; the stored length stays the
            // horizontal projection.
            if (Math.Abs(axisDir.Z) > Tol)
                Note("Dầm nghiêng được chiếu xuống mặt bằng — ZalleTia chỉ có dầm nằm ngang.");

            // Start is the solid position's plan point placed by the element placement; its height
            // is not used.
            var start = placement.Apply(new V2(body.Position.X, body.Position.Y));
            var dir = placement.ApplyDir(horizontal.Normalized());
            // Length is the depth times the horizontal part of the unit axis: depth 6000 with axis
            // (0.8, 0, 0.6) gives 4800.
            var length = body.Depth * horizontal.Length;
            var rect = ReadRectangle(body.Profile);

            var beam = new AecBeam
            {
                Id = GuidOf(e, "Dầm"),
                Start = start,
                End = start + dir * length,
                HeightMm = rect?.Width ?? 400,
                Width = rect?.Height ?? 200,
            };
            if (rect is null)
                Warn($"Dầm #{e.Id}: không đọc được tiết diện — dùng 200×400mm mặc định.");
            storey.Entities.Add(beam);
            _entityByStepId[e.Id] = beam;
        }
    }

    private void ReadOpenings()
    {
        foreach (var e in _f.OfType("IFCOPENINGELEMENT"))
        {
            // An opening must void something to be placed. Fillers are reached only through their
            // opening, so a door with no opening is never imported.
            if (!_voidHostOf.TryGetValue(e.Id, out var hostId))
            {
                Warn($"Lỗ khoét #{e.Id} '{e.Arg(2).AsText("")}' không nối vào cấu kiện nào " +
                     $"(thiếu IfcRelVoidsElement) — bỏ qua.");
                continue;
            }

            // Hosts are tried in the order wall, slab, ceiling. A host imported as anything else,
            // or not imported at all, is reported by its IFC type, or "?" when the id is missing
            // from the file.
            if (_wallByStepId.TryGetValue(hostId, out var wall))
            {
                ReadHostedOpening(e, hostId, wall);
                continue;
            }
            if (_slabByStepId.TryGetValue(hostId, out var slab))
            {
                ReadPlateOpening(e, slab.Openings, "lỗ sàn", "tấm sàn");
                continue;
            }
            if (_ceilingByStepId.TryGetValue(hostId, out var ceiling))
            {
                ReadPlateOpening(e, ceiling.Openings, "lỗ trần", "tấm trần");
                continue;
            }
            var describeHost = _f.Get(hostId)?.Type ?? "?";
            Warn($"Lỗ khoét #{e.Id} khoét vào {describeHost} mà ZalleTia chưa có lỗ tương ứng — bỏ qua.");
        }
    }

    private void ReadHostedOpening(StepEntity op, int hostId, AecWall wall)
    {
        // The storey is that of the host wall, not of the opening, which is usually not contained
        // in a storey itself.
        var storey = StoreyOf(hostId) ?? _m.Storeys[0];
        var placement = ResolvePlacement(op.Arg(5));
        var body = PlanSolid(op, placement);
        if (body is null || body.Points.Count < 3)
        {
            Warn($"Bỏ qua lỗ mở #{op.Id} '{op.Arg(2).AsText("")}': không đọc được hình khối lỗ.");
            return;
        }

        // Tâm lỗ trên trục tường → tham số dọc tường là phép chiếu, không phải suy đoán.
        var wallDir = wall.End - wall.Start;
        var wallLen2 = V2.Dot(wallDir, wallDir);
        if (wallLen2 < 1e-12)
        {
            Warn($"Bỏ qua lỗ mở #{op.Id}: tường chủ dài 0.");
            return;
        }
        // The parameter is the outline's vertex average projected onto the wall line as a fraction
        // of its length. Example: wall (0,0)–(4000,0) and average (1000, 150) gives 0.25. The
        // value is not clamped to 0..1.
        var parameter = V2.Dot(Centroid(body.Points) - wall.Start, wallDir) / wallLen2;
        var along = wallDir.Normalized();
        // Width is the outline's spread along the wall direction; the sill (next line) is the
        // solid's base above the storey placement.
        var width = ExtentAlong(body.Points, along);

        // Hình khối vẽ theo trục Z nên không bị lẫn với phép chiếu lên mặt bằng.
        var sill = body.BaseZ - storey.PlacementZMm;

        // Lỗ khoét + cửa lấp đầy nó thì nhập về một cửa, mang tên/rộng/cao của cửa gốc;
        // không có cửa lấp thì là một ô mở trống.
        _fillerOf.TryGetValue(op.Id, out var fillerStep);
        // Only a positive filler id is looked up; with no fill relation, TryGetValue leaves
        // fillerStep at 0.
        var filler = fillerStep > 0 ? _f.Get(fillerStep) : null;
        AecHostedOpening opening;
        switch (filler?.Type)
        {
            case "IFCDOOR":
                // The door takes the filler's GlobalId. It swings left when argument 11 contains
                // LEFT, and also when argument 11 is unset, because the fallback text contains
                // LEFT.
                var door = new AecDoor
                {
                    Id = GuidOf(filler!, "Cửa đi"),
                    SwingLeft = filler!.Arg(11).AsText("SINGLE_SWING_LEFT").Contains("LEFT", StringComparison.Ordinal),
                };
                if (filler.Arg(11).IsUnset)
                    Note("Chiều mở cánh cửa không có trong tệp (IFC2X3 không có OperationType) — " +
                         "mọi cửa nhập về đều mở trái.");
                opening = door;
                break;
            case "IFCWINDOW":
                opening = new AecWindow { Id = GuidOf(filler!, "Cửa sổ") };
                break;
            default:
                opening = new AecOpening();
                Note("Ô mở trống không lấy lại được mã định danh cũ: bộ xuất băm mã của nó một chiều " +
                     "(IfcGuid.Derive) nên mỗi lần nhập lại là một mã mới.");
                break;
        }
        // Geometry from the opening solid comes first; a filler may replace height and width next.
        opening.HostWallId = wall.Id;
        opening.Parameter = parameter;
        opening.SillMm = sill;
        opening.HeightMm = body.Depth;
        opening.Width = width;
        // A filler's overall height and width (arguments 8 and 9) replace the measured values when
        // set; 2.1 in a metre file gives 2100 mm. The tag falls back from Name to Tag, and the
        // style is ObjectType.
        if (filler is not null)
        {
            var h = filler.Arg(8);
            var w = filler.Arg(9);
            if (!h.IsUnset) opening.HeightMm = h.AsNumber(0) * _scale;
            if (!w.IsUnset) opening.Width = w.AsNumber(0) * _scale;
            opening.Tag = FirstNonEmpty(filler.Arg(2).AsText(""), filler.Arg(7).AsText(""));
            opening.StyleName = filler.Arg(4).AsText("");
            // Registered under the filler's id, so properties of the door or window land on this
            // entity; a bare opening is registered under the opening's id instead.
            _entityByStepId[filler.Id] = opening;
        }
        else
        {
            // Tên bộ xuất viết dạng "Lỗ mở D1" — bỏ phần sinh máy, giữ cái người đặt.
            opening.Tag = StripOpeningPrefix(op.Arg(2).AsText(""));
            _entityByStepId[op.Id] = opening;
        }
        opening.ResolveGeometry(wall);
        storey.Entities.Add(opening);
    }

    /// <summary>Tên ô mở trống do bộ xuất tự sinh là "Lỗ mở &lt;tag&gt;" — gỡ nếu có,
    /// còn tag người đặt giữ nguyên.</summary>
    private static string StripOpeningPrefix(string name)
        => name.StartsWith("Lỗ mở ", StringComparison.Ordinal)
            ? name["Lỗ mở ".Length..].Trim()
            : name;

    /// <summary>Lỗ trên tấm (sàn hoặc trần): ghi đường bao lỗ vào tấm chứa và báo rằng mã định
    /// danh riêng của lỗ không lấy lại được.</summary>
    private void ReadPlateOpening(
        StepEntity op, List<SlabOpening> holes, string holeLabel, string ownerLabel)
    {
        var placement = ResolvePlacement(op.Arg(5));
        var body = PlanSolid(op, placement);
        if (body is null || body.Points.Count < 3)
        {
            Warn($"Bỏ qua {holeLabel} #{op.Id} '{op.Arg(2).AsText("")}': không đọc được đường bao lỗ.");
            return;
        }
        // Only a name and the plan outline in project coordinates are stored; the hole's depth and
        // height are not kept.
        holes.Add(new SlabOpening
        {
            Name = FirstNonEmpty(op.Arg(2).AsText(""), "Lỗ mở"),
            Boundary = body.Points,
        });
        // The label's first character is capitalised, so "lỗ sàn" becomes "Lỗ sàn". The text is
        // the same for every hole of a kind, so it is stored once.
        Note($"{char.ToUpperInvariant(holeLabel[0])}{holeLabel[1..]} không lấy lại được mã định " +
             "danh riêng: nó là thuộc tính của " + ownerLabel + ", và mã trong tệp là mã băm một " +
             "chiều từ mã " + ownerLabel + ".");
    }

    // --- Lưới trục, vật liệu -------------------------------------------------------------

    private void ReadGrids()
    {
        foreach (var e in _f.OfType("IFCGRID"))
        {
            var storey = StoreyOrFirst(e, "Lưới trục");
            var placement = ResolvePlacement(e.Arg(5));
            // U axes are argument 7 and V axes argument 8, each placed by the grid placement.
            var uAxes = ReadGridAxes(e.Arg(7), placement);
            var vAxes = ReadGridAxes(e.Arg(8), placement);
            if (uAxes.Count < 1 || vAxes.Count < 1)
            {
                Warn($"Bỏ qua lưới trục #{e.Id}: thiếu một trong hai chùm trục.");
                continue;
            }
            if (!e.Arg(9).IsUnset)
                Note("Lưới trục có chùm trục thứ ba (WAxes) — ZalleTia chỉ có hai chùm, đã bỏ qua.");

            // Directions come from the first axis of each family, and the intersection of the
            // first U and V axes is the grid origin.
            var dirU = (uAxes[0].End - uAxes[0].Start).Normalized();
            var dirV = (vAxes[0].End - vAxes[0].Start).Normalized();
            var origin = LineIntersection(uAxes[0].Start, dirU, vAxes[0].Start, dirV);
            if (origin is null)
            {
                Warn($"Bỏ qua lưới trục #{e.Id}: hai chùm trục song song nhau.");
                continue;
            }
            // The angle is that of the V direction. X spacings are U axis positions measured along
            // V, Y spacings are V positions along U. Labels of the first axes give the starting
            // number and letter. The extension is how far the first U axis starts behind the
            // origin: 1500 behind gives 1500, and a start past the origin gives 0.
            var grid = new AecAxisGrid
            {
                Id = GuidOf(e, "Lưới trục"),
                Origin = origin.Value,
                AngleRad = Math.Atan2(dirV.Y, dirV.X),
                SpacingsX = Spacings(uAxes, origin.Value, dirV),
                SpacingsY = Spacings(vAxes, origin.Value, dirU),
                StartNumber = ParseStartNumber(uAxes[0].Label),
                StartLetterIndex = ParseLetterIndex(vAxes[0].Label),
                ExtensionMm = Math.Max(0, -V2.Dot(uAxes[0].Start - origin.Value, dirU)),
            };
            // The grid is still added even with an empty spacing list.
            if (grid.SpacingsX.Count == 0 || grid.SpacingsY.Count == 0)
                Warn($"Lưới trục #{e.Id} chỉ có một trục trên một chùm — nhập vào là lưới suy biến.");
            // Raised for every grid imported, using whatever default bubble size the new grid
            // carries.
            Note("Đường kính bóng trục không có chỗ nào trong IFC để chở — lưới nhập về dùng " +
                 $"cỡ bóng mặc định {grid.BubbleDiameterMm:0}mm.");

            storey.Entities.Add(grid);
            _entityByStepId[e.Id] = grid;
        }
    }

    private List<GridAxis> ReadGridAxes(StepValue list, Plc placement)
    {
        // Each axis needs an IfcGridAxis whose curve is a polyline of at least two points; other
        // curve types give no points and the axis is dropped. Only the first and last points are
        // kept, and the label is argument 0.
        var axes = new List<GridAxis>();
        foreach (var v in list.Items)
        {
            var axis = _f.Get(v);
            if (axis is null || axis.Type != "IFCGRIDAXIS") continue;
            var curve = _f.Get(axis.Arg(1));
            if (curve is null) continue;
            var points = PolylinePoints(curve);
            if (points.Count < 2) continue;
            axes.Add(new GridAxis(placement.Apply(points[0]), placement.Apply(points[^1]), axis.Arg(0).AsText("")));
        }
        return axes;
    }

    /// <summary>Khoảng cách giữa các trục LIỀN KỀ (chiếu lên trục đo khoảng cách); khoảng
    /// không dương (trục trùng hay lùi lại) bỏ qua.</summary>
    private static List<double> Spacings(List<GridAxis> axes, V2 origin, V2 along)
    {
        // Positions are taken in list order, so axes must be listed in increasing order. Example:
        // positions 0, 6000, 6000.5 and 12000 give 6000 and 5999.5; the 0.5 step is not above 1 mm
        // and is dropped.
        var positions = axes.Select(a => V2.Dot(a.Start - origin, along)).ToList();
        var result = new List<double>();
        for (var i = 1; i < positions.Count; i++)
        {
            var d = positions[i] - positions[i - 1];
            if (d > 1.0) result.Add(d);
        }
        return result;
    }

    private static int ParseStartNumber(string label)
        => int.TryParse(label.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1;

    private static int ParseLetterIndex(string label)
    {
        // Searches the first 1000 letter indices for the trimmed, upper-cased label; no match, a
        // numeric label included, gives 0.
        var letter = label.Trim().ToUpperInvariant();
        for (var i = 0; i < 1000; i++)   // đủ cho mọi nhãn một và hai chữ cái (A, B, …, AA …)
            if (AecAxisGrid.LetterAt(i) == letter) return i;
        return 0;
    }

    /// <summary>Giao của đường thẳng p+dp và q+dq (null khi song song).</summary>
    private static V2? LineIntersection(V2 p, V2 dp, V2 q, V2 dq)
    {
        // A near-zero denominator means the lines are parallel; t is how far along dp the point
        // lies on the line through q.
        var denom = V2.Cross(dp, dq);
        if (Math.Abs(denom) < 1e-12) return null;
        var t = V2.Cross(q - p, dq) / denom;
        return p + dp * t;
    }

    private void ReadMaterials()
    {
        // Material names are deduplicated case-insensitively, with the first kept; the description
        // is read from argument 1.
        foreach (var e in _f.OfType("IFCMATERIAL"))
        {
            var name = e.Arg(0).AsText("");
            if (name.Length == 0 || _m.Materials.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;
            _m.Materials.Add(new MaterialDefinition { Name = name, Description = e.Arg(1).AsText("") });
        }

        // Each named layer set becomes a wall style, deduplicated by name. Layer thickness is
        // scaled to millimetres, a missing material gives an empty name, and a set with no
        // readable layers is dropped.
        foreach (var e in _f.OfType("IFCMATERIALLAYERSET"))
        {
            var name = e.Arg(1).AsText("");
            if (name.Length == 0 || _m.WallStyles.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;

            var style = new WallStyle { Name = name };
            foreach (var v in e.Arg(0).Items)
            {
                var layer = _f.Get(v);
                if (layer is null || layer.Type != "IFCMATERIALLAYER") continue;
                var material = _f.Get(layer.Arg(0));
                style.Layers.Add(new WallLayer
                {
                    MaterialName = material?.Arg(0).AsText("") ?? "",
                    ThicknessMm = layer.Arg(1).AsNumber(0) * _scale,
                    Role = RoleOf(layer),
                });
            }
            if (style.Layers.Count == 0) continue;
            if (style.Layers.Count == 1)
                Note($"Bộ vật liệu chỉ có một lớp được nhập thành kiểu tường một lớp — " +
                     "không phân biệt được với kiểu chưa khai cấu tạo.");
            _m.WallStyles.Add(style);
        }
    }

    private WallLayerRole RoleOf(StepEntity layer)
    {
        // A role text in argument 5 maps by exact, case-sensitive name, and unknown text maps to
        // Finish. Without it, an enum U in IsVentilated (argument 2) gives an air gap.
        var tagged = layer.Arg(5).AsText("");
        if (tagged.Length == 0)
        {
            // IFC2X3 không có vai trò lớp: lớp có IsVentilated = U được đọc là khe thông gió.
            if (layer.Arg(2).Kind == StepValueKind.Enum && layer.Arg(2).Text == "U")
                return WallLayerRole.AirGap;
            Note("Lược đồ IFC2X3 không chở vai trò lớp vật liệu — mọi lớp nhập về mang vai trò " +
                 "\"hoàn thiện\".");
            return WallLayerRole.Finish;
        }
        return tagged switch
        {
            "LoadBearing" => WallLayerRole.Structure,
            "Insulation" => WallLayerRole.Insulation,
            "Finish" => WallLayerRole.Finish,
            "Cladding" => WallLayerRole.Cladding,
            "Waterproofing" => WallLayerRole.Waterproofing,
            "AirGap" => WallLayerRole.AirGap,
            _ => WallLayerRole.Finish,
        };
    }

    private void ApplyProperties()
    {
        // Values overwrite any existing property with the same key; ids with no imported entity
        // are skipped.
        foreach (var (stepId, bag) in _propsOf)
        {
            if (!_entityByStepId.TryGetValue(stepId, out var entity)) continue;
            foreach (var kv in bag) entity.Properties[kv.Key] = kv.Value;
        }
    }

    private void ReportUnread()
    {
        // Loại nào chưa được dựng lại thì nói rõ để người đọc biết mô hình bị thiếu gì.
        string[] unread =
        {
            "IFCROOF", "IFCSTAIR", "IFCSTAIRFLIGHT", "IFCRAILING", "IFCRAMPFLIGHT",
            "IFCCURTAINWALL", "IFCPLATE", "IFCMEMBER", "IFCFURNISHINGELEMENT",
            "IFCPILE", "IFCBUILDINGELEMENTPROXY",
            "IFCREINFORCINGMESH", "IFCTENDON",
            "IFCFLOWSEGMENT", "IFCFLOWTERMINAL", "IFCFLOWFITTING", "IFCENERGYCONVERSIONDEVICE",
            "IFCPIPESEGMENT", "IFCDUCTSEGMENT", "IFCDUCTFITTING", "IFCCABLECARRIERSEGMENT",
            "IFCAIRTERMINAL", "IFCSANITARYTERMINAL", "IFCUNITARYEQUIPMENT", "IFCOUTLET",
            "IFCSWITCHINGDEVICE", "IFCLIGHTFIXTURE", "IFCFAN", "IFCELECTRICAPPLIANCE",
        };
        // A type counts only for entities never registered, so MEP items rebuilt from their type
        // key are not reported.
        foreach (var type in unread)
        {
            // Entities that were imported through some other path, for example MEP items found by
            // the RennobexLoai tag, are not reported.
            var n = _f.OfType(type).Count(x => !_entityByStepId.ContainsKey(x.Id));
            if (n > 0)
                Warn($"Tệp có {n} {type} — ZalleTia chưa có đối tượng tương ứng, đã bỏ qua.");
        }
        // Complex entities are counted across the whole file, whether or not any reader looked at
        // them.
        var complex = _f.Entities.Values.Count(e => e.IsComplex);
        if (complex > 0)
            Warn($"Tệp có {complex} thực thể phức hợp (#N=(A(...)B(...));) — đã đọc cú pháp nhưng " +
                 "không dựng lại.");
    }

    // --- Hình học: vị trí đặt, trục, đường bao, lỗ ---------------------------------------

    /// <summary>Phép đặt cứng mặt bằng ⊕ Z (đủ cho cấu kiện thẳng đứng và lớp lát mặt bằng).</summary>
    private readonly record struct Plc(double X, double Y, double Z, double Cos, double Sin)
    {
        /// <summary>
        /// No offset, no height and a zero angle (cos 1, sin 0).
        /// </summary>
        public static readonly Plc Identity = new(0, 0, 0, 1, 0);

        /// <summary>
        /// Rotates by the stored cos and sin, then shifts by X and Y. Example: X 100, Y 0, cos 0,
        /// sin 1 maps (10, 0) to (100, 10). ApplyDir rotates without shifting.
        /// </summary>
        public V2 Apply(V2 p) => new(X + p.X * Cos - p.Y * Sin, Y + p.X * Sin + p.Y * Cos);
        public V2 ApplyDir(V2 d) => new(d.X * Cos - d.Y * Sin, d.X * Sin + d.Y * Cos);

        /// <summary>this ∘ local: đặt phần con <paramref name="local"/> bên trong this.</summary>
        public Plc Compose(Plc local)
        {
            var o = Apply(new V2(local.X, local.Y));
            // The local origin is mapped through this placement, the rotations add by the
            // angle-sum formulas, and the heights simply add. Example: this at (1000, 0) turned
            // 90° and local at (500, 0) turned 90° give origin (1000, 500), cos −1 and sin 0.
            return new Plc(o.X, o.Y, Z + local.Z, Cos * local.Cos - Sin * local.Sin, Sin * local.Cos + Cos * local.Sin);
        }
    }

    /// <summary>
    /// Used for points, directions and extrusion axes.
    /// </summary>
    private readonly record struct V3(double X, double Y, double Z);

    /// <summary>Khối đùn đã giải: tiết diện + vị trí + hướng đùn + chiều sâu.</summary>
    private sealed record Extrusion(StepEntity Profile, Plc Position, V3 LocalZ, double Depth);

    /// <summary>
    /// Outline vertices in project plan coordinates, BaseZ the absolute height of the solid
    /// position, and Depth in millimetres.
    /// </summary>
    private sealed record PlanBody(List<V2> Points, double BaseZ, double Depth);

    private Plc ResolvePlacement(StepValue value, int depth = 0)
    {
        // A value that is not a reference gives the identity. Results are cached by id, so a
        // parent shared by many elements is resolved once. The cache is checked before the depth
        // guard.
        if (value.Kind != StepValueKind.Ref) return Plc.Identity;
        if (_placementCache.TryGetValue(value.Ref, out var cached)) return cached;
        if (depth > 32)
        {
            Warn($"Chuỗi placement lồng quá sâu tại #{value.Ref} — có thể tệp bị vòng tham chiếu.");
            return Plc.Identity;
        }
        var e = _f.Get(value.Ref);
        Plc result;
        if (e is not null && e.Type == "IFCLOCALPLACEMENT")
        {
            // The parent chain is resolved first, then the relative placement is composed inside
            // it.
            var parent = ResolvePlacement(e.Arg(0), depth + 1);
            result = parent.Compose(ReadAxis2Placement3D(_f.Get(e.Arg(1)), out _));
        }
        else if (e is not null && e.Type == "IFCAXIS2PLACEMENT3D")
        {
            result = ReadAxis2Placement3D(e, out _);
        }
        else
        {
            result = Plc.Identity;
        }
        // Identity results for unknown or unsupported entities are cached too.
        _placementCache[value.Ref] = result;
        return result;
    }

    private Plc ReadAxis2Placement3D(StepEntity? e, out V3 axis)
    {
        // The Z axis defaults to (0, 0, 1) and is handed back through axis. The plan rotation
        // comes from the reference X direction projected to plan, ignoring tilt: (0, 2, 0) gives
        // cos 0 and sin 1. A missing or vertical X direction keeps cos 1 and sin 0.
        axis = new V3(0, 0, 1);
        if (e is null || e.Type != "IFCAXIS2PLACEMENT3D") return Plc.Identity;
        var o = Point3(e.Arg(0));
        if (Direction3(e.Arg(1)) is { } z) axis = z;

        double cos = 1, sin = 0;
        if (Direction3(e.Arg(2)) is { } x)
        {
            var len = Math.Sqrt(x.X * x.X + x.Y * x.Y);
            if (len > 1e-12) { cos = x.X / len; sin = x.Y / len; }
        }
        return new Plc(o.X, o.Y, o.Z, cos, sin);
    }

    private V3 Point3(StepValue value)
    {
        var e = _f.Get(value);
        // A missing or non-point value gives the origin. Coordinates are scaled to millimetres,
        // and absent components are 0, so a 2D point has Z 0.
        if (e is null || e.Type != "IFCCARTESIANPOINT") return new V3(0, 0, 0);
        var c = e.Arg(0).Items;
        return new V3(
            c.Count > 0 ? c[0].AsNumber(0) * _scale : 0,
            c.Count > 1 ? c[1].AsNumber(0) * _scale : 0,
            c.Count > 2 ? c[2].AsNumber(0) * _scale : 0);
    }

    private V3? Direction3(StepValue value)
    {
        // Directions are neither scaled nor normalised here; callers normalise or read only
        // ratios.
        var e = _f.Get(value);
        if (e is null || e.Type != "IFCDIRECTION") return null;
        var c = e.Arg(0).Items;
        return new V3(
            c.Count > 0 ? c[0].AsNumber(0) : 0,
            c.Count > 1 ? c[1].AsNumber(0) : 0,
            c.Count > 2 ? c[2].AsNumber(0) : 0);
    }

    /// <summary>Điểm liệt kê của một IfcPolyline (đã đổi sang mm).</summary>
    private List<V2> PolylinePoints(StepEntity curve)
    {
        var result = new List<V2>();
        // Any curve other than a polyline gives an empty list.
        if (curve.Type != "IFCPOLYLINE") return result;
        foreach (var v in curve.Arg(0).Items)
        {
            var p = Point3(v);
            result.Add(new V2(p.X, p.Y));
        }
        // Polyline đóng lặp lại điểm đầu ở cuối — bỏ đi để đỉnh trùng không lọt vào đường bao.
        if (result.Count > 2 && V2.Distance(result[0], result[^1]) < Tol)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    /// <summary>Các biểu diễn con của sản phẩm, lọc theo định danh ('Body', 'Axis', 'Box'…).</summary>
    private IEnumerable<StepEntity> ShapeItems(StepEntity product, string identifier)
    {
        // Argument 6 is the product's representation. An empty identifier matches every shape
        // representation. Items are yielded lazily in file order, and unresolved ones are skipped.
        var shape = _f.Get(product.Arg(6));
        if (shape is null || shape.Type != "IFCPRODUCTDEFINITIONSHAPE") yield break;
        foreach (var v in shape.Arg(2).Items)
        {
            var rep = _f.Get(v);
            if (rep is null || rep.Type != "IFCSHAPEREPRESENTATION") continue;
            if (identifier.Length > 0
                && !string.Equals(rep.Arg(1).AsText(""), identifier, StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var itemRef in rep.Arg(3).Items)
            {
                var item = _f.Get(itemRef);
                if (item is not null) yield return item;
            }
        }
    }

    private List<V2>? AxisPoints(StepEntity product, Plc placement)
    {
        foreach (var item in ShapeItems(product, "Axis"))
        {
            var points = PolylinePoints(item);
            // Every vertex is placed and kept, unlike AxisPolyline below, which keeps only the
            // ends.
            if (points.Count >= 2) return points.Select(placement.Apply).ToList();
        }
        return null;
    }

    private (V2 Start, V2 End)? AxisPolyline(StepEntity product, Plc placement)
    {
        foreach (var item in ShapeItems(product, "Axis"))
        {
            var points = PolylinePoints(item);
            if (points.Count >= 2)
                return (placement.Apply(points[0]), placement.Apply(points[^1]));
        }
        return null;
    }

    private Extrusion? FirstExtrusion(StepEntity product, string identifier)
    {
        // Trước hết tìm khối đùn trong biểu diễn mang đúng định danh.
        foreach (var item in ShapeItems(product, identifier))
        {
            // Returns the first item that reads as an extruded solid.
            var x = ReadExtrusion(item);
            if (x is not null) return x;
        }
        // Dự phòng: một số bộ xuất gắn khối đùn vào biểu diễn 'Body' nhưng ghi sai hoặc bỏ
        // trống định danh — vẫn quét rộng một lần.
        foreach (var item in ShapeItems(product, ""))
        {
            var x = ReadExtrusion(item);
            if (x is not null) return x;
        }
        return null;
    }

    private Extrusion? ReadExtrusion(StepEntity solid)
    {
        if (solid.Type != "IFCEXTRUDEDAREASOLID") return null;
        var profile = _f.Get(solid.Arg(0));
        if (profile is null) return null;
        // The profile is argument 0, the position argument 1 and the depth argument 3. The axis is
        // normalised unless its length is zero.
        var position = ReadAxis2Placement3D(_f.Get(solid.Arg(1)), out var axis);
        var axisLen = Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y + axis.Z * axis.Z);
        if (axisLen > 1e-12) axis = new V3(axis.X / axisLen, axis.Y / axisLen, axis.Z / axisLen);
        var depth = solid.Arg(3).AsNumber(0) * _scale;
        // Zero or negative depth rejects the solid, so the fallback scan in FirstExtrusion can try
        // another item.
        if (depth <= 0) return null;
        // Trục đùn lấy theo trục Z cục bộ của Position.
        return new Extrusion(profile, position, axis, depth);
    }

    private PlanBody? PlanSolid(StepEntity product, Plc placement, string identifier = "Body")
    {
        // The outline is placed by the element placement composed with the solid position; BaseZ
        // is that composed position's height.
        var x = FirstExtrusion(product, identifier);
        if (x is null) return null;
        var outline = ProfileOutline(x.Profile);
        if (outline is null || outline.Count < 3) return null;

        var world = placement.Compose(x.Position);
        return new PlanBody(outline.Select(world.Apply).ToList(), world.Z, x.Depth);
    }

    /// <summary>Đường bao tiết diện ở tọa độ cục bộ (trước khi áp dụng vị trí đặt).</summary>
    private List<V2>? ProfileOutline(StepEntity profile)
    {
        switch (profile.Type)
        {
            case "IFCARBITRARYCLOSEDPROFILEDEF":
                return CurveOutline(profile.Arg(2));
            case "IFCARBITRARYPROFILEDEFWITHVOIDS":
                // Lỗ trong tiết diện: chỉ đọc đường bao ngoài và có báo.
                Note("Tiết diện có lỗ trong (IfcArbitraryProfileDefWithVoids) — chỉ đọc đường bao ngoài.");
                return CurveOutline(profile.Arg(2));
            case "IFCRECTANGLEPROFILEDEF":
                if (ReadRectangle(profile) is not { } rect) return null;
                var (c, w, h) = rect;
                // Corners run counter-clockwise around the centre: centre (0, 0) with 400 × 200
                // gives (−200,−100), (200,−100), (200,100), (−200,100).
                return new List<V2>
                {
                    new(c.X - w / 2, c.Y - h / 2),
                    new(c.X + w / 2, c.Y - h / 2),
                    new(c.X + w / 2, c.Y + h / 2),
                    new(c.X - w / 2, c.Y + h / 2),
                };
            default:
                // Each unsupported profile warns every time it is met, not once.
                Warn($"Tiết diện {profile.Type} chưa đọc được — cấu kiện dùng nó bị bỏ qua.");
                return null;
        }
    }

    private List<V2>? CurveOutline(StepValue curveRef)
    {
        var curve = _f.Get(curveRef);
        if (curve is null) return null;
        // Only polylines are read, and an outline needs three distinct vertices after the closing
        // point is dropped.
        if (curve.Type != "IFCPOLYLINE")
        {
            Warn($"Đường bao tiết diện là {curve.Type} — bộ nhập chỉ dựng lại được IfcPolyline.");
            return null;
        }
        var pts = PolylinePoints(curve);
        return pts.Count < 3 ? null : pts;
    }

    private (V2 Center, double Width, double Height)? ReadRectangle(StepEntity profile)
    {
        // Argument 3 is the X dimension and argument 4 the Y dimension, both scaled; a
        // non-positive size gives null. Only the location of the profile's 2D position is used for
        // the centre.
        if (profile.Type != "IFCRECTANGLEPROFILEDEF") return null;
        var width = profile.Arg(3).AsNumber(0) * _scale;
        var height = profile.Arg(4).AsNumber(0) * _scale;
        if (width <= 0 || height <= 0) return null;

        var center = V2.Zero;
        var pos = _f.Get(profile.Arg(2));
        if (pos is not null && pos.Type == "IFCAXIS2PLACEMENT2D")
        {
            var p = Point3(pos.Arg(0));
            center = new V2(p.X, p.Y);
        }
        return (center, width, height);
    }

    /// <summary>
    /// A plain average of the vertices, not an area centroid: square (0,0), (4,0), (4,4), (0,4)
    /// gives (2, 2).
    /// </summary>
    private static V2 Centroid(IReadOnlyList<V2> pts)
        => new(pts.Average(p => p.X), pts.Average(p => p.Y));

    /// <summary>Bề dày đo vuông góc với phương tường: min/max phép chiếu vuông góc.</summary>
    private static double PerpendicularExtent(IReadOnlyList<V2> pts, V2 dir)
        => ExtentAlong(pts, dir.Perp());

    /// <summary>
    /// An empty list gives 0. Otherwise it is the spread of projections onto dir: points (0,0) and
    /// (3,4) along (1,0) give 3.
    /// </summary>
    private static double ExtentAlong(IReadOnlyList<V2> pts, V2 dir)
    {
        if (pts.Count == 0) return 0;
        var lo = double.MaxValue;
        var hi = double.MinValue;
        foreach (var p in pts)
        {
            var d = V2.Dot(p, dir);
            if (d < lo) lo = d;
            if (d > hi) hi = d;
        }
        return hi - lo;
    }

    /// <summary>Suy trục tim từ đường bao khối (dùng khi tường không có biểu diễn 'Axis').</summary>
    private static (V2 Start, V2 End)? AxisFromOutline(IReadOnlyList<V2> pts)
    {
        // The longest edge, the first one found on a tie, sets the direction. The outline's extent
        // along it sets the ends, and the midpoint across it sets the offset. Example: (0,0),
        // (5000,0), (5000,200), (0,200) gives (0,100)–(5000,100), whichever side the perpendicular
        // points to.
        if (pts.Count < 3) return null;
        var longest = 0.0;
        var dir = new V2(1, 0);
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            var len = V2.Distance(a, b);
            if (len <= longest) continue;
            longest = len;
            dir = (b - a).Normalized();
        }
        if (longest < 1e-9) return null;

        // Trục tim = giữa hai mặt dài của hình bao.
        var perp = dir.Perp();
        var lo = pts.Min(p => V2.Dot(p, dir));
        var hi = pts.Max(p => V2.Dot(p, dir));
        var off = (pts.Min(p => V2.Dot(p, perp)) + pts.Max(p => V2.Dot(p, perp))) / 2;
        return (dir * lo + perp * off, dir * hi + perp * off);
    }

    private Guid GuidOf(StepEntity e, string what)
    {
        // Only a 22-character GlobalId is expanded. Another length, or a decode that throws
        // ArgumentException, falls through to a new random Guid with a warning, so re-importing
        // gives different ids.
        var ifcId = e.Arg(0).AsText("");
        if (ifcId.Length == 22)
        {
            try { return IfcGuid.Expand(ifcId); }
            catch (ArgumentException) { /* GlobalId không giải ngược được: cấp mã mới */ }
        }
        Warn($"{what} #{e.Id}: GlobalId '{ifcId}' không giải ngược được — cấp mã định danh mới, " +
             $"lần nhập sau sẽ ra mã khác.");
        return Guid.NewGuid();
    }

    /// <summary>
    /// Returns the empty string when the element has no data set or the key is missing; keys
    /// compare case-insensitively.
    /// </summary>
    private string DataText(int stepId, string key)
        => _dataOf.TryGetValue(stepId, out var bag) && bag.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// Parsed with the invariant culture: "1.5" gives 1.5, while "1,5" and an empty string give
    /// null, so callers fall back to their defaults.
    /// </summary>
    private double? DataNumber(int stepId, string key)
        => double.TryParse(DataText(stepId, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// Integer only: "2.0" or "" gives null.
    /// </summary>
    private int? DataInt(int stepId, string key)
        => int.TryParse(DataText(stepId, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            ? v : null;

    /// <summary>
    /// Whitespace-only candidates count as empty; the chosen one is returned untrimmed.
    /// </summary>
    private static string FirstNonEmpty(params string[] candidates)
        => candidates.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? "";

    /// <summary>
    /// Warnings are not deduplicated, so each skipped element adds its own line.
    /// </summary>
    private void Warn(string message) => _m.Warnings.Add(message);

    /// <summary>
    /// HashSet.Add returns false for a repeat, so Losses keeps first-seen order with no duplicates.
    /// </summary>
    private void Note(string message)
    {
        if (_lossSeen.Add(message)) _m.Losses.Add(message);
    }

    /// <summary>Một trục lưới: điểm đầu/cuối trong tọa độ dự án + nhãn đọc được.</summary>
    private sealed record GridAxis(V2 Start, V2 End, string Label);
}
