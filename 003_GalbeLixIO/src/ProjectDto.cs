using System.Text.Json.Serialization;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO;

/// <summary>Serializable snapshot of a whole project.</summary>
public sealed class ProjectDto
{
    public string Name { get; set; } = "";
    public string Units { get; set; } = "mm";
    public DrawingProperties DrawingProperties { get; set; } = new();
    public List<Layer> Layers { get; set; } = new();
    public List<Level> Levels { get; set; } = new();
    public List<ConstructDto> Constructs { get; set; } = new();
    public StyleLibrary Styles { get; set; } = new();
    public TextStyleLibrary TextStyles { get; set; } = new();
    public DimStyleLibrary DimStyles { get; set; } = new();
    public TableStyleLibrary TableStyles { get; set; } = new();
    public MlStyleLibrary MlStyles { get; set; } = new();
    public MLeaderStyleLibrary MLeaderStyles { get; set; } = new();
    public LinetypeLibrary Linetypes { get; set; } = new();
    public PageSetupLibrary PageSetups { get; set; } = new();
    /// <summary>
    /// A blank value on load is read back as "1.0".
    /// </summary>
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Linetype scale applied for the whole drawing. Absent (null) on documents saved
    /// before this existed. The default below keeps old behaviour (no global
    /// scaling, visibility retained), and is also what a fresh drawing gets.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? LtScale { get; set; }

    /// <summary>
    /// From writes this only as false; a missing value reads back as true.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? VisRetain { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? NhayVuot { get; set; }

    /// <summary>
    /// Copied unchanged in both directions, so null stays null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? DonViChenNguon { get; set; }

    /// <summary>
    /// Unlike most optional fields, these timestamps carry no JsonIgnore, so a null timestamp is
    /// written as an explicit null.
    /// </summary>
    public DateTime? CreatedUtc { get; set; }
    public DateTime? ModifiedUtc { get; set; }

    /// <summary>
    /// Both ids are always written, even when they are Guid.Empty.
    /// </summary>
    public Guid ActiveLevelId { get; set; }
    public Guid CurrentLayerId { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PlotStyleTableDto? ActivePlotStyleTable { get; set; }
    /// <summary>
    /// Null when the document has no filters; each set passes through SelectionFilterSetDto in both
    /// directions.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, SelectionFilterSetDto>? SelectionFilters { get; set; }

    // Named content that is not tied to a Construct or Level.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, BlockDefinition>? Blocks { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, EntityGroup>? Groups { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, LayerState>? LayerStates { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConstraintLibraryDto? Constraints { get; set; }

    // Document settings with defaults.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2? InsBase { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2? UcsOrigin { get; set; }
    /// <summary>
    /// WhenWritingDefault leaves out an angle of 0, which reads back as 0, so the angle needs no
    /// nullable form.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double UcsAngleDeg { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlotRectDto? PlotLimits { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlotRectDto? PlotWindow { get; set; }
    /// <summary>
    /// Null stands for the default held in MacDinhPlotArea.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlotArea { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActivePageSetupName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GeoLocation? GeoLocation { get; set; }
    /// <summary>
    /// This has no JsonIgnore, so it is written even when null; on load, a present value is passed
    /// to LevelHeights.Freeze along with the levels.
    /// </summary>
    public double? DefaultWallHeightMm { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PaperViewportDto>? PaperViewports { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, List<PaperViewportDto>>? NamedLayouts { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CurrentLayoutName { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, NamedViewState>? NamedViews { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, List<PaperViewportDto>>? NamedViewportConfigs { get; set; }
    /// <summary>
    /// Keyed by viewport name; when writing, empty lists are dropped and each remaining list is
    /// sorted case-insensitively.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, List<string>>? ViewportLayerFrozen { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, List<Vec2>>? ViewportClipBoundaries { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? ActiveViewportScale { get; set; }
    /// <summary>
    /// Keyed by object id; each list of scales is written in ascending order.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<Guid, List<double>>? ObjectAnnotationScales { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<Guid, string>? RTextPaths { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<Guid>? ClassicArrayIds { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PageSetupOverrideName { get; set; }

    /// <summary>
    /// The default plot area: it is written as null, and a blank value on load is restored to it.
    /// </summary>
    private const string MacDinhPlotArea = "Display";

    /// <summary>
    /// When defaultWallHeightMm is null, 3000.0 is used before LevelHeights.DrawingDefaultMm is
    /// applied.
    /// </summary>
    public static ProjectDto From(ProjectDocument doc, StyleLibrary styles, double? defaultWallHeightMm = null)
    {
        // Example for LtScale below: a value of 1.0 differs from 1 by 0, so it is written as null
        // and omitted, and 1.0000000001 also counts as 1; 0.5 is written as 0.5.
        var dto = new ProjectDto { Name = doc.Name, Units = doc.Units };

        // These fields sit at defaults in an ordinary drawing and are then
        // written as null, so ordinary files stay byte-identical.
        dto.LtScale = Math.Abs(doc.LtScale - 1) > 1e-9 ? doc.LtScale : null;
        dto.VisRetain = doc.VisRetain ? null : false;
        // Any value other than MatDinh is written as its integer.
        dto.NhayVuot = doc.NhayVuot != CheDoNhayVuot.MatDinh ? (int)doc.NhayVuot : null;
        dto.DonViChenNguon = doc.DonViChenNguon;
        // The properties are cloned, and a null is replaced with a fresh DrawingProperties, so the
        // DTO never holds null here.
        dto.DrawingProperties = doc.DrawingProperties?.Clone() ?? new DrawingProperties();
        dto.CreatedUtc = doc.CreatedUtc;
        dto.ModifiedUtc = doc.ModifiedUtc;
        dto.ActiveLevelId = doc.ActiveLevelId;
        dto.CurrentLayerId = doc.CurrentLayerId;
        // From here down to PageSetups, the lists and libraries are assigned by reference, so the
        // DTO and the document share the same instances.
        dto.Layers = doc.Layers;
        dto.Levels = doc.Levels;
        dto.Styles = styles;
        dto.TextStyles = doc.TextStyles;
        dto.DimStyles = doc.DimStyles;
        dto.MlStyles = doc.MlStyles;
        dto.TableStyles = doc.TableStyles;
        dto.MLeaderStyles = doc.MLeaderStyles;
        dto.Linetypes = doc.Linetypes;
        dto.PageSetups = doc.PageSetups;
        // The table is converted only when one is active; otherwise the key is omitted.
        dto.ActivePlotStyleTable = doc.ActivePlotStyleTable is { } activePlotStyles
            ? PlotStyleTableDto.From(activePlotStyles)
            : null;
        // Rebuilt in case-insensitive key order but with the default, case-sensitive comparer; an
        // empty filter collection becomes null.
        dto.SelectionFilters = doc.SelectionFilters.Filters.Count == 0 ? null
            : new Dictionary<string, SelectionFilterSetDto>(doc.SelectionFilters.Filters
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new KeyValuePair<string, SelectionFilterSetDto>(kv.Key,
                    SelectionFilterSetDto.From(kv.Value))));
        // DeTenTheoTen sorts by name and turns an empty map into null, so drawings without blocks,
        // groups or layer states omit those keys.
        dto.Blocks = DeTenTheoTen(doc.Blocks);
        dto.Groups = DeTenTheoTen(doc.Groups.Groups);
        dto.LayerStates = DeTenTheoTen(doc.LayerStates.States);
        dto.Constraints = ConstraintLibraryDto.From(doc.Constraints);
        dto.InsBase = doc.InsBase.Equals(Vec2.Zero) ? null : doc.InsBase;
        dto.UcsOrigin = doc.UcsOrigin.Equals(Vec2.Zero) ? null : doc.UcsOrigin;
        dto.UcsAngleDeg = doc.UcsAngleDeg;
        dto.PlotLimits = PlotRectDto.From(doc.PlotLimits);
        dto.PlotWindow = PlotRectDto.From(doc.PlotWindow);
        // Example: "display" and "  " both become null and read back as "Display"; any other
        // non-blank value is kept as it is.
        dto.PlotArea = string.IsNullOrWhiteSpace(doc.PlotArea) ||
            string.Equals(doc.PlotArea, MacDinhPlotArea, StringComparison.OrdinalIgnoreCase)
                ? null : doc.PlotArea;
        dto.ActivePageSetupName = doc.ActivePageSetupName;
        // Only a location with IsSet true is cloned and written; an unset one reads back as a new
        // GeoLocation().
        dto.GeoLocation = doc.GeoLocation is { IsSet: true }
            ? doc.GeoLocation.Clone() : null;
        dto.Version = doc.Version;
        dto.DefaultWallHeightMm = LevelHeights.DrawingDefaultMm(
            defaultWallHeightMm ?? 3000.0);
        dto.PaperViewports = DeGhiKhung(doc.PaperViewports);
        dto.NamedLayouts = ToDeGhi(doc);
        // Blank or model-space names are written as null, which ChonToHienHanh reads back as
        // "Model".
        dto.CurrentLayoutName = string.IsNullOrWhiteSpace(doc.CurrentLayoutName) ||
            NamedLayoutLibrary.IsModelLayout(doc.CurrentLayoutName)
                ? null : doc.CurrentLayoutName;
        // Sorted like the other maps but given an OrdinalIgnoreCase comparer, unlike
        // SelectionFilters.
        dto.NamedViews = doc.NamedViews.Count == 0 ? null
            : new Dictionary<string, NamedViewState>(doc.NamedViews
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new KeyValuePair<string, NamedViewState>(kv.Key, kv.Value)),
                StringComparer.OrdinalIgnoreCase);
        dto.NamedViewportConfigs = DeGhiKhoKhung(doc.NamedViewportConfigs);
        // Viewports with no frozen layers are dropped, and each remaining name list is sorted
        // case-insensitively, so the same set always writes the same way.
        dto.ViewportLayerFrozen = DeTenTheoTen(doc.ViewportLayerFrozen
            .Where(kv => kv.Value is { Count: > 0 })
            .ToDictionary(kv => kv.Key, kv => kv.Value
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()));
        // Null boundaries are skipped, and ToList gives the DTO its own point list.
        dto.ViewportClipBoundaries = DeTenTheoTen(doc.ViewportClipBoundaries
            .Where(kv => kv.Value is not null)
            .ToDictionary(kv => kv.Key, kv => kv.Value.ToList()));
        // Null, zero, negative and NaN scales are all written as null, because the "is > 0"
        // pattern fails for each.
        dto.ActiveViewportScale = doc.ActiveViewportScale is > 0 ? doc.ActiveViewportScale : null;
        // Empty scale lists are dropped, the rest are sorted ascending, and DeTenTheoMa orders the
        // ids by Guid value.
        dto.ObjectAnnotationScales = DeTenTheoMa(doc.ObjectAnnotationScales
            .Where(kv => kv.Value is { Count: > 0 })
            .ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(s => s).ToList()));
        // Blank paths are dropped.
        dto.RTextPaths = DeTenTheoMa(doc.RTextPaths
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
            .ToDictionary(kv => kv.Key, kv => kv.Value));
        // Sorted by Guid so the list order is stable; an empty list becomes null.
        dto.ClassicArrayIds = doc.ClassicArrayIds.Count == 0 ? null
            : doc.ClassicArrayIds.OrderBy(id => id).ToList();
        dto.PageSetupOverrideName = string.IsNullOrWhiteSpace(doc.PageSetupOverrideName)
            ? null : doc.PageSetupOverrideName;

        // Each construct gets a new entity list through ToList, but the entity objects themselves
        // are shared with the document.
        dto.Constructs = doc.Constructs.Select(c => new ConstructDto
        {
            Id = c.Id, Name = c.Name, LevelId = c.LevelId, Entities = c.Entities.ToList()
        }).ToList();
        return dto;
    }

    /// <summary>
    /// Orders entries by key so the written snapshot is stable; an empty map
    /// is written as null.
    /// </summary>
    private static Dictionary<string, T>? DeTenTheoTen<T>(Dictionary<string, T> source) =>
        source.Count == 0 ? null
            : new Dictionary<string, T>(source
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => new KeyValuePair<string, T>(kv.Key, kv.Value)));

    /// <summary>
    /// Guid-keyed counterpart of DeTenTheoTen, ordered by the Guid's own comparison.
    /// </summary>
    private static Dictionary<Guid, T>? DeTenTheoMa<T>(Dictionary<Guid, T> source) =>
        source.Count == 0 ? null
            : new Dictionary<Guid, T>(source
                .OrderBy(kv => kv.Key)
                .Select(kv => new KeyValuePair<Guid, T>(kv.Key, kv.Value)));

    /// <summary>
    /// Converts each stub with PaperViewportDto.From; an empty list yields null rather than an
    /// empty array.
    /// </summary>
    private static List<PaperViewportDto>? DeGhiKhung(IReadOnlyList<PaperViewportStub> source) =>
        source.Count == 0 ? null : source.Select(PaperViewportDto.From).ToList();

    /// <summary>
    /// A null viewport list inside a named config is written as an empty list, and an empty config
    /// map becomes null through DeTenTheoTen.
    /// </summary>
    private static Dictionary<string, List<PaperViewportDto>>? DeGhiKhoKhung(
        Dictionary<string, List<PaperViewportStub>> source) =>
        DeTenTheoTen(source.ToDictionary(
            kv => kv.Key,
            kv => (kv.Value ?? []).Select(PaperViewportDto.From).ToList()));

    /// <summary>
    /// Writes every named layout; the layout being edited is written from the
    /// live paper viewports rather than its stored list.
    /// </summary>
    private static Dictionary<string, List<PaperViewportDto>>? ToDeGhi(ProjectDocument doc)
    {
        // With no named layouts, the key is omitted entirely.
        if (doc.NamedLayouts.Count == 0)
            return null;
        // The name is trimmed so that a current name with stray spaces still matches its layout
        // key.
        var current = doc.CurrentLayoutName?.Trim() ?? "";
        var output = new Dictionary<string, List<PaperViewportDto>>();
        foreach (var (name, viewports) in doc.NamedLayouts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            // Example: with layouts "A" and "B" and current name "a ", A is written from
            // doc.PaperViewports and B from its own stored list; a null stored list is written as
            // empty.
            IReadOnlyList<PaperViewportStub> source = name.Equals(current,
                StringComparison.OrdinalIgnoreCase) ? doc.PaperViewports : viewports ?? [];
            output[name] = source.Select(PaperViewportDto.From).ToList();
        }
        return output;
    }
    /// <summary>
    /// Resolves the saved current-layout name against the loaded layouts, so it needs
    /// PaperViewports and NamedLayouts filled first. A blank or model name gives "Model", and a
    /// known layout keeps its trimmed name. An unknown name with live paper viewports gets a new
    /// layout built from copies of them; otherwise the result is "Model".
    /// </summary>
    private static string ChonToHienHanh(ProjectDocument doc, string? tenTuTep)
    {
        var name = tenTuTep?.Trim() ?? "";
        if (name.Length == 0 || NamedLayoutLibrary.IsModelLayout(name))
            return "Model";
        if (doc.NamedLayouts.ContainsKey(name))
            return name;
        if (doc.PaperViewports.Count == 0)
            return "Model";

        // Example: a name "Sheet" that is missing from NamedLayouts, with two live viewports,
        // creates NamedLayouts["Sheet"] holding two copies, kept separate from the live list.
        doc.NamedLayouts[name] = doc.PaperViewports.Select(v => v.Copy()).ToList();
        return name;
    }

    /// <summary>
    /// Copies the non-null entries into the document's library, replacing
    /// entries with the same key.
    /// </summary>
    private static void DoVaoKho<T>(Dictionary<string, T>? source, Dictionary<string, T> target)
        where T : class
    {
        // A null map, as in a file that omitted the key, leaves the target untouched.
        if (source is null)
            return;
        foreach (var (key, value) in source)
        {
            if (value is not null)
                target[key] = value;
        }
    }

    /// <summary>
    /// Copies the entries into an OrdinalIgnoreCase map. Keys that differ only by case collapse
    /// into one entry, the one enumerated last, and a null input yields an empty map.
    /// </summary>
    private static Dictionary<string, T> KhongPhanBietHoaThuong<T>(Dictionary<string, T>? source)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (source is null)
            return result;
        foreach (var (key, value) in source)
            result[key] = value;
        return result;
    }

    /// <summary>
    /// Replaces a library that was read as null with a new, empty one.
    /// </summary>
    private static T KhoRong<T>(T? library) where T : class, new() =>
        library ?? new T();

    /// <summary>
    /// Rebuilds a live document from the snapshot. It also changes this DTO: null libraries are
    /// replaced and rekeyed in place, and the document then holds those same instances, as well as
    /// the Layers, Levels and entity lists.
    /// </summary>
    public (ProjectDocument Document, StyleLibrary Styles) ToDocument()
    {
        // These must run before the rekeying below, which reads each library's map.
        TextStyles = KhoRong(TextStyles);
        DimStyles = KhoRong(DimStyles);
        TableStyles = KhoRong(TableStyles);
        MlStyles = KhoRong(MlStyles);
        MLeaderStyles = KhoRong(MLeaderStyles);
        Linetypes = KhoRong(Linetypes);
        PageSetups = KhoRong(PageSetups);
        Styles = KhoRong(Styles);

        // A saved name may have been written with a different letter-case, so
        // every library is rekeyed into a case-insensitive map.
        TextStyles.Styles = KhongPhanBietHoaThuong(TextStyles.Styles);
        DimStyles.Styles = KhongPhanBietHoaThuong(DimStyles.Styles);
        TableStyles.Styles = KhongPhanBietHoaThuong(TableStyles.Styles);
        MlStyles.Styles = KhongPhanBietHoaThuong(MlStyles.Styles);
        MLeaderStyles.Styles = KhongPhanBietHoaThuong(MLeaderStyles.Styles);
        Linetypes.Types = KhongPhanBietHoaThuong(Linetypes.Types);
        PageSetups.Setups = KhongPhanBietHoaThuong(PageSetups.Setups);

        // Example for LtScale: a stored 0, -1 or NaN, or a missing value, all give 1.0, while a
        // stored 2.5 stays 2.5.
        var doc = new ProjectDocument { Name = Name, Units = Units };
        // An absent or unusable LtScale is treated as the neutral, unscaled
        // default, so no NaN or zero scale can ever reach a layout or plot.
        doc.LtScale = LtScale is { } storedScale && double.IsFinite(storedScale) && storedScale > 0
            ? storedScale : 1.0;
        doc.VisRetain = VisRetain ?? true;
        // An integer that is not a defined CheDoNhayVuot member falls back to MatDinh rather than
        // becoming an undefined enum value.
        doc.NhayVuot = NhayVuot is { } hopLe && Enum.IsDefined(typeof(CheDoNhayVuot), hopLe)
            ? (CheDoNhayVuot)hopLe : CheDoNhayVuot.MatDinh;
        doc.DonViChenNguon = DonViChenNguon;
        doc.DrawingProperties = DrawingProperties?.Clone() ?? new DrawingProperties();
        doc.CreatedUtc = CreatedUtc;
        doc.ModifiedUtc = ModifiedUtc;
        doc.ActiveLevelId = ActiveLevelId;
        doc.CurrentLayerId = CurrentLayerId;
        doc.Layers = Layers;
        doc.Levels = Levels;
        // Each Construct reuses the DTO's entity list directly.
        doc.Constructs = Constructs.Select(c => new Construct
        {
            Id = c.Id, Name = c.Name, LevelId = c.LevelId, Entities = c.Entities
        }).ToList();
        doc.TextStyles = TextStyles;
        doc.DimStyles = DimStyles;
        doc.MlStyles = MlStyles;
        doc.TableStyles = TableStyles;
        doc.MLeaderStyles = MLeaderStyles;
        doc.Linetypes = Linetypes;
        doc.PageSetups = PageSetups;
        // Null when the file had no active table.
        doc.ActivePlotStyleTable = ActivePlotStyleTable?.ToTable();
        doc.InsBase = InsBase ?? Vec2.Zero;
        doc.UcsOrigin = UcsOrigin ?? Vec2.Zero;
        doc.UcsAngleDeg = UcsAngleDeg;
        doc.PlotLimits = PlotLimits?.ToRect();
        doc.PlotWindow = PlotWindow?.ToRect();
        // A blank or missing plot area returns to the "Display" default.
        doc.PlotArea = string.IsNullOrWhiteSpace(PlotArea) ? MacDinhPlotArea : PlotArea;
        doc.ActivePageSetupName = ActivePageSetupName;
        doc.GeoLocation = GeoLocation ?? new GeoLocation();
        doc.Version = string.IsNullOrWhiteSpace(Version) ? "1.0" : Version;

        // Applied only when the file carried a height; otherwise the levels stay as loaded.
        if (DefaultWallHeightMm is { } frozenHeightMm)
            LevelHeights.Freeze(doc.Levels, frozenHeightMm);

        // Loaded filter sets are merged into the document's collection by name, and a set with the
        // same name is replaced.
        if (SelectionFilters is not null)
            foreach (var (name, set) in SelectionFilters)
                doc.SelectionFilters.Filters[name] = set.ToSet();
        // Null entries are skipped, and entries with the same name overwrite existing ones.
        DoVaoKho(Blocks, doc.Blocks);
        DoVaoKho(Groups, doc.Groups.Groups);
        DoVaoKho(LayerStates, doc.LayerStates.States);
        // A drawing without any Constraints keeps the fresh, default library.
        Constraints?.CopyTo(doc.Constraints);

        // Null stubs in the list are skipped.
        if (PaperViewports is not null)
            foreach (var stub in PaperViewports)
                if (stub is not null)
                    doc.PaperViewports.Add(stub.ToStub());

        // A null viewport list reads as empty, and null stubs inside it are dropped.
        if (NamedLayouts is not null)
            foreach (var (name, viewports) in NamedLayouts)
                doc.NamedLayouts[name] = (viewports ?? []).Where(v => v is not null)
                    .Select(v => v.ToStub()).ToList();
        if (NamedViews is not null)
            foreach (var (name, view) in NamedViews)
                doc.NamedViews[name] = view;
        if (NamedViewportConfigs is not null)
            foreach (var (name, viewports) in NamedViewportConfigs)
                doc.NamedViewportConfigs[name] = (viewports ?? []).Where(v => v is not null)
                    .Select(v => v.ToStub()).ToList();
        // Placed after PaperViewports and NamedLayouts are loaded, because ChonToHienHanh reads
        // both and may add a layout.
        doc.CurrentLayoutName = ChonToHienHanh(doc, CurrentLayoutName);
        if (ViewportLayerFrozen is not null)
            foreach (var (name, names) in ViewportLayerFrozen)
                if (names is { Count: > 0 })
                {
                    // The frozen set for this viewport name is fetched from the document, and
                    // blank layer names are skipped.
                    var set = ViewportLayerOverrides.GetFrozenSet(doc, name);
                    foreach (var ten in names)
                        if (!string.IsNullOrWhiteSpace(ten))
                            set.Add(ten);
                }

        if (ViewportClipBoundaries is not null)
            foreach (var (name, points) in ViewportClipBoundaries)
                if (points is not null)
                    doc.ViewportClipBoundaries[name] = points.ToList();
        // The same positive-only rule as when writing.
        doc.ActiveViewportScale = ActiveViewportScale is > 0 ? ActiveViewportScale : null;
        // A null scale list is passed on as empty.
        if (ObjectAnnotationScales is not null)
            foreach (var (id, scales) in ObjectAnnotationScales)
                ObjectAnnotationScaleLibrary.ReplaceScales(doc, id, scales ?? []);
        if (RTextPaths is not null)
            foreach (var (id, path) in RTextPaths)
                if (!string.IsNullOrWhiteSpace(path))
                    doc.RTextPaths[id] = path;
        if (ClassicArrayIds is not null)
            foreach (var id in ClassicArrayIds) doc.ClassicArrayIds.Add(id);
        doc.PageSetupOverrideName = string.IsNullOrWhiteSpace(PageSetupOverrideName)
            ? null : PageSetupOverrideName;
        // SuperHatchSources is not stored in the snapshot. It is rebuilt from every hatch with a
        // non-empty SuperHatchSource, so this must run after the constructs are restored.
        foreach (var construct in doc.Constructs)
            foreach (var hatch in construct.Entities.OfType<CadHatch>())
            {
                if (!string.IsNullOrEmpty(hatch.SuperHatchSource))
                    doc.SuperHatchSources[hatch.Id] = hatch.SuperHatchSource;
            }

        // Older project documents did not store a definition's own Name, so it
        // is filled in from its dictionary key.
        foreach (var (key, definition) in doc.Blocks)
            if (string.IsNullOrWhiteSpace(definition.Name)) definition.Name = key;
        // The same name backfill for groups and layer states, done after DoVaoKho so that loaded
        // entries are covered.
        foreach (var (key, group) in doc.Groups.Groups)
            if (string.IsNullOrWhiteSpace(group.Name)) group.Name = key;
        foreach (var (key, state) in doc.LayerStates.States)
            if (string.IsNullOrWhiteSpace(state.Name)) state.Name = key;

        // Styles is returned beside the document, because it is never placed on the
        // ProjectDocument here.
        return (doc, Styles);
    }
}
