using System.Text.Json.Serialization;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using GalbeLix.Core.NgonNgu;
using GalbeLix.Core.Spatial;

namespace GalbeLix.Core.Document;

/// <summary>
///   <para>Tài liệu gốc của GalbeLix: lớp, tầng, construct, thư viện kiểu, bố cục và
///   trạng thái các phiên soạn thảo.</para>
/// </summary>
public sealed class ProjectDocument
{
    private SpatialIndex? _spatialIndex;
    private bool _spatialDirty = true;
    private Guid _spatialConstructId = Guid.Empty;
    private readonly List<LuotBoVat> _soViTriCu = new();

    public string Name { get; set; } = "DuAnMoi";
    public string? FilePath { get; set; }
    /// <summary>Tệp CAD nguồn đã nhập, nếu có.</summary>
    public string? TepCadNguon { get; set; }

    /// <summary>Gốc để giải đường dẫn tham chiếu: tệp dự án nếu có, không thì tệp CAD nguồn.</summary>
    public string? GocGiaiThamChieu => !string.IsNullOrWhiteSpace(FilePath) ? FilePath
        : TepCadNguon;
    public CheDoNhayVuot NhayVuot { get; set; }
    /// <summary>GUID của tầng active hiện tại.</summary>
    public Guid ActiveLevelId { get; set; }
    public Guid CurrentLayerId { get; set; }

    /// <summary>Khung nhìn đã lưu; không ghi vào .arch.</summary>
    [JsonIgnore]
    public KhungNhinLuu? KhungNhinLuu { get; set; }

    /// <summary>Đơn vị chèn của bản vẽ nguồn lúc nhập.</summary>
    public int? DonViChenNguon { get; set; }

    public bool ObjectIsolationActive { get; set; } = false;

    /// <summary>Kích thước tuyến tính vừa tạo gần nhất; null nếu không có.</summary>
    public System.Guid? LastLinearDimId { get; set; }

    /// <summary>Snapshot để phục hồi sau khi cô lập đối tượng.</summary>
    public ObjectIsolationSnapshot? ObjectIsolationRestore { get; set; }

    /// <summary>Snapshot hiển thị lớp để phục hồi.</summary>
    public LayerVisibilitySnapshot? LayerIsoRestore { get; set; }

    /// <summary>Các đối tượng bị xoá gần nhất.</summary>
    public List<Entity>? LastErased { get; set; }

    /// <summary>Vết tách tham chiếu của lần xoá gần nhất. Không lưu vào .arch.</summary>
    [JsonIgnore]
    public GalbeLix.Core.Undo.ReferenceDetach? LastDetach { get; set; }

    /// <summary>Bảng kiểu in đang dùng.</summary>
    public PlotStyleTable? ActivePlotStyleTable { get; set; }

    /// <summary>Tên thiết lập trang đang dùng.</summary>
    public string? ActivePageSetupName { get; set; }

    /// <summary>Tên thiết lập trang ghi đè.</summary>
    public string? PageSetupOverrideName { get; set; }

    /// <summary>Thiết lập trang của phiên in hiện tại; không lưu vào .arch.</summary>
    [JsonIgnore]
    public PageSetupRecord? PlotSessionSetup { get; set; }

    /// <summary>Vùng in: khung nhìn, cửa sổ và giới hạn.</summary>
    public PlotRect? PlotViewRect { get; set; }
    public PlotRect? PlotWindow { get; set; }
    public PlotRect? PlotLimits { get; set; }

    /// <summary>Đang mở xem trước bản in.</summary>
    public bool PlotPreviewActive { get; set; }

    /// <summary>Đích và trạng thái sửa tham chiếu.</summary>
    public Guid? RefEditTargetId { get; set; }
    public bool RefEditActive { get; set; }

    /// <summary>Phiên sửa tham chiếu đang mở; không lưu vào .arch.</summary>
    [JsonIgnore]
    public PhienSuaThamChieu? PhienSuaThamChieu { get; internal set; }

    /// <summary>Phiên so sánh hai nguồn; không lưu vào .arch.</summary>
    [JsonIgnore]
    public PhienSoSanh? PhienSoSanh { get; set; }

    /// <summary>Khối đang sửa tại chỗ.</summary>
    public string? BlockEditTargetName { get; set; }
    public bool BlockEditActive { get; set; }

    /// <summary>Mảng đang sửa tại chỗ.</summary>
    public Guid? ArrayEditTargetId { get; set; }
    public bool ArrayEditActive { get; set; }

    /// <summary>Phóng đại khung nhìn và camera đã lưu để trả lại.</summary>
    public bool VpMaxActive { get; set; }
    public VpMaxSavedCamera? VpMaxSavedCamera { get; set; }

    /// <summary>Khung nhìn giấy đang kích hoạt; null = đang ở không gian giấy.</summary>
    public Guid? ActivePaperViewportId { get; set; }

    /// <summary>Tỉ lệ của khung nhìn giấy đang kích hoạt.</summary>
    public double? ActiveViewportScale { get; set; }

    /// <summary>UCS hiện hành: gốc và góc quay (độ).</summary>
    public Vec2 UcsOrigin { get; set; }
    public double UcsAngleDeg { get; set; }

    /// <summary>UCS trước đó; không lưu vào .arch.</summary>
    [JsonIgnore]
    public Ucs2D? PreviousUcs { get; set; }

    internal LayerStateHistory LayerPrevious { get; } = new();

    /// <summary>Đường dẫn xuất bố cục gần nhất.</summary>
    public string? LastExportLayoutPath { get; set; }

    /// <summary>Trạng thái script đang chờ tiếp tục.</summary>
    public Commands.ScriptResumeState? ScriptResume { get; set; }

    /// <summary>Ngày tạo/sửa (UTC).</summary>
    public System.DateTime? CreatedUtc { get; set; }
    public System.DateTime? ModifiedUtc { get; set; }

    /// <summary>Đơn vị chiều dài hiển thị; mặc định "mm".</summary>
    public string Units { get; set; } = "mm";

    /// <summary>V3.1.7: bội số tỉ lệ tổng thể của kiểu đường nét (AutoCAD `$LTSCALE`).</summary>
    public double LtScale { get; set; } = 1.0;

    /// <summary>V3.1.7: lưu/phục hồi trạng thái hiển thị mục lớp (AutoCAD `$VISRETAIN`),
    /// mặc định bật.</summary>
    public bool VisRetain { get; set; } = true;

    /// <summary>V3.1.7: điểm gốc chèn bản vẽ (AutoCAD `$INSBASE`).</summary>
    public Vec2 InsBase { get; set; } = Vec2.Zero;

    public List<Layer> Layers { get; set; } = new();

    public List<Level> Levels { get; set; } = new();

    public List<Construct> Constructs { get; set; } = new();

    /// <summary>Trạng thái lớp đã lưu theo tên.</summary>
    public LayerStateLibrary LayerStates { get; set; } = new();

    /// <summary>Nhóm đối tượng.</summary>
    public GroupLibrary Groups { get; set; } = new();

    /// <summary>Ràng buộc hình học.</summary>
    public ConstraintLibrary Constraints { get; set; } = new();

    /// <summary>Kiểu chữ.</summary>
    public TextStyleLibrary TextStyles { get; set; } = new();

    /// <summary>Kiểu kích thước.</summary>
    public DimStyleLibrary DimStyles { get; set; } = new();

    /// <summary>Kiểu bảng.</summary>
    public TableStyleLibrary TableStyles { get; set; } = new();
    /// <summary>Kiểu đa tuyến (Mline).</summary>
    public MlStyleLibrary MlStyles { get; set; } = new();
    /// <summary>Kiểu ghi chú đa dẫn (MLEADER).</summary>
    public MLeaderStyleLibrary MLeaderStyles { get; set; } = new();

    /// <summary>Kiểu đường nét.</summary>
    public LinetypeLibrary Linetypes { get; set; } = new();

    /// <summary>Bộ lọc chọn đối tượng.</summary>
    public SelectionFilterLibrary SelectionFilters { get; set; } = new();

    /// <summary>Thiết lập trang in.</summary>
    public PageSetupLibrary PageSetups { get; set; } = new();

    /// <summary>Vùng in; mặc định "Display".</summary>
    public string PlotArea { get; set; } = "Display";

    /// <summary>Tập đối tượng đang sửa trong phiên sửa tham chiếu.</summary>
    public HashSet<Guid> RefEditWorkingSet { get; } = new();

    /// <summary>GUID các mảng cổ điển.</summary>
    public HashSet<Guid> ClassicArrayIds { get; } = new();

    /// <summary>Lớp bị đóng băng riêng theo từng khung nhìn.</summary>
    public Dictionary<string, HashSet<string>> ViewportLayerFrozen { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Biên cắt riêng của từng khung nhìn giấy.</summary>
    public Dictionary<string, List<Vec2>> ViewportClipBoundaries { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Khung nhìn giấy.</summary>
    public List<PaperViewportStub> PaperViewports { get; } = new();

    /// <summary>UCS đặt tên.</summary>
    public Dictionary<string, Ucs2D> NamedUcs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Khung nhìn đặt tên.</summary>
    public Dictionary<string, Commands.NamedViewState> NamedViews { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Cấu hình khung nhìn đặt tên.</summary>
    public Dictionary<string, List<PaperViewportStub>> NamedViewportConfigs { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Bố cục đặt tên và khung nhìn giấy của chúng.</summary>
    public Dictionary<string, List<PaperViewportStub>> NamedLayouts { get; } =
        new(StringComparer.OrdinalIgnoreCase);
    public string CurrentLayoutName { get; set; } = "Model";

    /// <summary>Tỉ lệ chú giải riêng từng đối tượng: key = GUID entity.</summary>
    public Dictionary<Guid, HashSet<double>> ObjectAnnotationScales { get; } = new();

    /// <summary>Đường dẫn tham chiếu ngoài của văn bản theo GUID entity.</summary>
    public Dictionary<Guid, string> RTextPaths { get; } = new();

    /// <summary>Nguồn của super hatch theo GUID entity.</summary>
    public Dictionary<Guid, string> SuperHatchSources { get; } = new();

    /// <summary>Thuộc tính tài liệu do người dùng nhập.</summary>
    public DrawingProperties DrawingProperties { get; set; } = new();

    /// <summary>Vị trí địa lý của dự án.</summary>
    public GeoLocation GeoLocation { get; set; } = new();

    public string Version { get; set; } = "1.0";

    /// <summary>Tập chọn trước đó.</summary>
    public IReadOnlyList<Guid> PreviousSelectionIds { get; set; } = Array.Empty<Guid>();

    /// <summary>Cảnh báo khi nhập; không lưu vào .arch.</summary>
    [JsonIgnore]
    public List<string> ImportWarnings { get; } = new();

    /// <summary>Cảnh báo khi xuất; không lưu vào .arch.</summary>
    [JsonIgnore]
    public List<string> ExportWarnings { get; } = new();

    /// <summary>Tỉ lệ chú giải khi in; không lưu vào .arch.</summary>
    [JsonIgnore]
    public double PlotAnnotationScale { get; set; } = 1.0;

    /// <summary>Túi kiểu tự do theo khoá.</summary>
    public Dictionary<string, object> StyleBag { get; set; } = new();

    /// <summary>Định nghĩa khối theo tên (không phân biệt hoa thường).</summary>
    public Dictionary<string, BlockDefinition> Blocks { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Dấu vân tay của bảng khối: đổi khi thêm/bớt khối hoặc số phần tử của khối đổi.</summary>
    private long VanTayBangKhoi()
    {
        // Fingerprint mixing the block count with each name length and member counts by repeated
        // multiply-by-31; renaming a block to a name of equal length or editing an entity in place
        // leaves it unchanged. Example with one block named "A" holding 2 entities and no other
        // members: ((((1·31+1)·31+2)·31+0)·31+0)·31+0.
        long vanTay = Blocks.Count;
        foreach (var (ten, khoi) in Blocks)
        {
            vanTay = vanTay * 31L + ten.Length;
            vanTay = vanTay * 31L + (khoi?.Entities?.Count ?? 0);
            vanTay = vanTay * 31L + (khoi?.Parameters?.Count ?? 0);
            vanTay = vanTay * 31L + (khoi?.Actions?.Count ?? 0);
            vanTay = vanTay * 31L + (khoi?.VisibilityStates?.Count ?? 0);
        }
        return vanTay;
    }

    /// <summary>Chỉ mục không gian của construct hiện hành; dựng lại khi hỏng, khi đổi
    /// construct hoặc khi bảng khối đổi.</summary>
    public SpatialIndex GetSpatialIndex()
    {
        var construct = ActiveConstruct;
        if (construct is null)
        {
            // Chưa có construct: trả chỉ mục rỗng.
            return _spatialIndex ??= new SpatialIndex(2000d);
        }

        var vanTayKhoi = VanTayBangKhoi();
        // The index is rebuilt when marked dirty, never built, built for a different construct, or
        // when the block-table fingerprint changed, since block references take their bounds from
        // definitions.
        if (_spatialDirty || _spatialIndex is null || _spatialConstructId != construct.Id
            || _vanTayKhoi != vanTayKhoi)
        {
            _spatialIndex ??= new SpatialIndex(2000d);
            // Per-rebuild cache of definition bounds keyed by reference identity, so many
            // references to one definition compute its box once; it exists only during Rebuild and
            // is cleared in finally even if Rebuild throws.
            _hopKhoiLanDung = new Dictionary<BlockDefinition, (Vec2 Min, Vec2 Max)?>(
                ReferenceEqualityComparer.Instance);
            try
            {
                _spatialIndex.Rebuild(
                    construct.Entities,
                    _nguonDiemBao ??= DiemBaoChoChiMuc);
            }
            finally { _hopKhoiLanDung = null; }
            // State is marked current only after Rebuild returns; if it throws, the flags stay as
            // they were and the next call tries again.
            _spatialDirty = false;
            _spatialConstructId = construct.Id;
            _vanTayKhoi = vanTayKhoi;
        }
        return _spatialIndex;
    }

    /// <summary>Đánh dấu chỉ mục hỏng sau thay đổi hàng loạt.</summary>
    public void InvalidateSpatialIndex() => _spatialDirty = true;

    private long _vanTayKhoi = long.MinValue;

    /// <summary>Điểm bao của entity cho chỉ mục; khối không tham số dùng hộp bao của định
    /// nghĩa, lưu tạm theo khối trong một lần dựng.</summary>
    private IEnumerable<Vec2> DiemBaoChoChiMuc(Entity e)
    {
        // Only references to definitions without parameters use the cached definition box;
        // parameterised blocks and calls outside a rebuild fall through to the generic bounds
        // path.
        if (e is CadBlockReference bl
            && _hopKhoiLanDung is not null
            && Blocks.TryGetValue(bl.BlockName, out var khoi) && khoi is not null
            && (khoi.Parameters is not { Count: > 0 }))
        {
            if (!_hopKhoiLanDung.TryGetValue(khoi, out var cuc))
            {
                cuc = HopCucBo(khoi);
                _hopKhoiLanDung[khoi] = cuc;
            }
            // A null box means the definition had no finite points; the reference then falls back
            // to its view points only, since block references skip the TryGetBounds branch.
            if (cuc is (var lo, var hi))
            {
                // The four corners of the local box are transformed into drawing coordinates, so a
                // rotated or scaled reference still gets an enclosing set of points.
                return new[]
                {
                    bl.RaToaDoBanVe(lo),
                    bl.RaToaDoBanVe(new Vec2(hi.X, lo.Y)),
                    bl.RaToaDoBanVe(hi),
                    bl.RaToaDoBanVe(new Vec2(lo.X, hi.Y)),
                };
            }
        }
        // Bounds are used only when all four coordinates are finite; otherwise infinities would
        // spread into the index.
        if (e is not CadBlockReference && e.TryGetBounds(out var bMin, out var bMax)
            && double.IsFinite(bMin.X) && double.IsFinite(bMin.Y)
            && double.IsFinite(bMax.X) && double.IsFinite(bMax.Y))
        {
            return DiemKhungNhin.Cua(this,e).Concat(new[]
            {
                bMin,
                new Vec2(bMax.X, bMin.Y),
                bMax,
                new Vec2(bMin.X, bMax.Y),
            });
        }
        return DiemKhungNhin.Cua(this,e);
    }
    private Dictionary<BlockDefinition, (Vec2 Min, Vec2 Max)?>? _hopKhoiLanDung;

    private Func<Entity, IEnumerable<Vec2>>? _nguonDiemBao;


    /// <summary>Hộp bao của định nghĩa khối theo toạ độ khối; rỗng → null.</summary>
    private (Vec2 Min, Vec2 Max)? HopCucBo(BlockDefinition dinhNghia)
    {
        if (dinhNghia.Entities is null)
        {
            return null;
        }
        // Starting from infinities means an empty or all-null definition leaves them infinite,
        // which the finiteness check below turns into null.
        double xMin = double.PositiveInfinity, yMin = double.PositiveInfinity;
        double xMax = double.NegativeInfinity, yMax = double.NegativeInfinity;
        foreach (var con in dinhNghia.Entities)
        {
            if (con is null)
            {
                continue;
            }
            foreach (var d in DiemKhungNhin.Cua(this,con))
            {
                if (d.X < xMin) { xMin = d.X; }
                if (d.X > xMax) { xMax = d.X; }
                if (d.Y < yMin) { yMin = d.Y; }
                if (d.Y > yMax) { yMax = d.Y; }
            }
        }
        if (!double.IsFinite(xMin) || !double.IsFinite(xMax)
            || !double.IsFinite(yMin) || !double.IsFinite(yMax))
        {
            return null;
        }
        return (new Vec2(xMin, yMin), new Vec2(xMax, yMax));
    }

    /// <summary>Đối chứng chỉ mục với quét tuyến tính construct hiện hành.</summary>
    public SpatialIndexAudit AuditSpatialIndex()
    {
        var construct = ActiveConstruct;
        // The audit only compares when the index is current for the active construct; otherwise it
        // reports invalid with the raw counts and empty difference lists.
        if (construct is null || _spatialIndex is null || _spatialDirty
            || _spatialConstructId != construct.Id)
        {
            return new SpatialIndexAudit(
                false,
                _spatialIndex?.EntityCount ?? 0,
                construct?.Entities.Count ?? 0,
                Array.Empty<Guid>(),
                Array.Empty<Guid>());
        }
        var chiMuc = _spatialIndex.IndexedIds();
        var thuc = construct.Entities.Select(e => e.Id).ToHashSet();
        // "thieu" holds ids present in the index but absent from the construct, and "thua" the
        // reverse.
        var thieu = chiMuc.Where(id => !thuc.Contains(id)).ToList();
        var thua = thuc.Where(id => !chiMuc.Contains(id)).ToList();
        return new SpatialIndexAudit(true, chiMuc.Count, construct.Entities.Count, thieu, thua);
    }

    /// <summary>Khôi phục lại vị trí cũ của đối tượng vừa xóa trong session hiện tại.</summary>
    public void RestoreEntities(Construct construct, IReadOnlyList<Entity> entities)
    {
        ArgumentNullException.ThrowIfNull(construct);
        if (entities.Count == 0) { return; }
        var viTriCu = TraSoViTriCu(construct, entities);
        var hoanHanh = new List<(Entity E, int ViTri)>();
        var noiCuoi = new List<Entity>();
        foreach (var e in entities)
        {
            if (e is null) { continue; }
            if (viTriCu.TryGetValue(e.Id, out var viTri)) { hoanHanh.Add((e, viTri)); }
            else { noiCuoi.Add(e); }
        }

        // Chèn tăng dần theo vị trí cũ.
        foreach (var (e, viTri) in hoanHanh.OrderBy(x => x.ViTri))
        {
            // A remembered index can exceed the current count when earlier neighbours were not
            // restored, so it is clamped to append instead of throwing. Inserting in ascending
            // old-index order makes each earlier item occupy its slot before later ones are
            // placed, so a set removed together comes back in its original relative order.
            construct.Entities.Insert(Math.Min(viTri, construct.Entities.Count), e);
            IndexInsert(construct, e);
        }
        foreach (var e in noiCuoi)
        {
            construct.Entities.Add(e);
            IndexInsert(construct, e);
        }
    }

    /// <summary>ID → vị trí trong construct trước khi xoá.</summary>
    private static Dictionary<Guid, int> ChupChoDung(Construct construct)
    {
        var viTri = new Dictionary<Guid, int>(construct.Entities.Count);
        for (var i = 0; i < construct.Entities.Count; i++) { viTri[construct.Entities[i].Id] = i; }
        return viTri;
    }

    private void NhoLuotBoVat(LuotBoVat luot)
    {
        // Empty batches are not logged, so a removal that removed nothing never pushes out useful
        // history.
        if (luot.ChiSo.Count == 0) { return; }
        _soViTriCu.Add(luot);
        // The log keeps at most 4096 batches; the oldest is dropped first, and entities from it
        // are restored by appending at the end.
        if (_soViTriCu.Count > TranSoLuotNho) { _soViTriCu.RemoveAt(0); }
    }

    private const int TranSoLuotNho = 4096;

    /// <summary>Duyệt NGƯỢC từ lượt gần nhất, dừng khi tìm đủ.</summary>
    private Dictionary<Guid, int> TraSoViTriCu(
        Construct construct, IReadOnlyList<Entity> entities)
    {
        var idCanTim = new HashSet<Guid>();
        foreach (var e in entities) { if (e is not null) { idCanTim.Add(e.Id); } }
        var ketQua = new Dictionary<Guid, int>();
        // Walks from the newest removal batch backwards so that an entity removed, restored and
        // removed again takes the index from its latest removal; the loop stops as soon as every
        // requested id has been found.
        for (var i = _soViTriCu.Count - 1; i >= 0 && idCanTim.Count > 0; i--)
        {
            var luot = _soViTriCu[i];
            // Only batches recorded for the same construct are consulted; indices from another
            // construct describe a different list.
            if (luot.TangId != construct.Id) { continue; }
            var tim = idCanTim.Where(luot.ChiSo.ContainsKey).ToList();
            if (tim.Count == 0) { continue; }
            foreach (var id in tim)
            {
                ketQua[id] = luot.ChiSo[id];
                // Found entries are consumed so the same index cannot be applied twice; a batch
                // emptied this way is dropped from the log.
                luot.ChiSo.Remove(id);
                idCanTim.Remove(id);
            }
            if (luot.ChiSo.Count == 0) { _soViTriCu.RemoveAt(i); }
        }
        return ketQua;
    }

    public int RemoveEntitiesFrom(Construct construct, IReadOnlyList<Entity> entities)
    {
        ArgumentNullException.ThrowIfNull(construct);
        if (entities.Count == 0) { return 0; }
        // Positions are captured before any removal, so each recorded index is the slot the entity
        // held in the unmodified list, not one shifted by earlier removals in the same call.
        var viTriTruocXoa = ChupChoDung(construct);
        var luot = new LuotBoVat(construct.Id);
        var removed = 0;
        foreach (var entity in entities)
        {
            if (entity is null || !construct.Entities.Remove(entity)) { continue; }
            removed++;
            if (viTriTruocXoa.TryGetValue(entity.Id, out var viTri)) { luot.ChiSo[entity.Id] = viTri; }
            IndexRemove(construct, entity);
        }
        NhoLuotBoVat(luot);
        return removed;
    }

    private void IndexInsert(Construct construct, Entity entity)
    {
        // If the index is not current for this construct an incremental update would be wrong, so
        // it is only marked dirty and rebuilt on next access.
        if (_spatialIndex is null || _spatialDirty || _spatialConstructId != construct.Id)
        {
            _spatialDirty = true;
            return;
        }
        _spatialIndex.Insert(entity);
    }

    private void IndexRemove(Construct construct, Entity entity)
    {
        if (_spatialIndex is null || _spatialDirty || _spatialConstructId != construct.Id)
        {
            _spatialDirty = true;
            return;
        }
        _spatialIndex.Remove(entity);
    }
    private Construct? NhaCuaVat(Guid levelId)
    {
        if (levelId == Guid.Empty) { return null; }
        // During a block-editing session its workspace is matched first by level id, ahead of the
        // regular constructs.
        if (this.PhienSoanKhoi is { } soan && soan.KhongGian.LevelId == levelId) { return soan.KhongGian; }
        return Constructs.FirstOrDefault(c => c.LevelId == levelId);
    }

    private void ChepTiLeChuGiaiTuNguon(Entity entity)
    {
        // The clone-source link is cleared whether or not scales are copied, so it is consumed
        // once; scales the entity already has are never overwritten, and a self-reference copies
        // nothing.
        if (entity.NguonNhanBan is not { } nguonId) { return; }
        entity.NguonNhanBan = null;
        if (nguonId == entity.Id || ObjectAnnotationScales.ContainsKey(entity.Id)) { return; }
        if (ObjectAnnotationScales.TryGetValue(nguonId, out var scales) && scales.Count > 0)
        {
            // A new set is created so later edits to the clone's scales do not change the
            // source's.
            ObjectAnnotationScales[entity.Id] = new HashSet<double>(scales);
        }
    }

    private Construct? ConstructDich(IReadOnlyList<Entity> entities)
    {
        if (!UndoStack.DangPhatLai) { return ActiveConstruct; }
        foreach (var entity in entities)
        {
            if (entity is null) { continue; }
            var construct = NhaCuaVat(entity.LevelId);
            if (construct is not null) { return construct; }
        }
        return ActiveConstruct;
    }

    /// <summary>Thêm entity vào construct hiện hành; khi đang phát lại Undo/Redo thì vào
    /// construct của tầng entity (nếu tìm thấy).</summary>
    public void AddEntity(Entity entity)
    {
        ChepTiLeChuGiaiTuNguon(entity);
        // Only during undo/redo replay is the entity sent to its own level's construct; otherwise
        // it goes to the active construct and takes that construct's level id.
        var construct = UndoStack.DangPhatLai ? NhaCuaVat(entity.LevelId) : null;
        var construct_final = construct ?? ActiveConstruct
            ?? throw new InvalidOperationException("Không có construct active.");
        if (construct is null)
        {
            entity.LevelId = construct_final.LevelId;
        }
        if (entity.LayerId == Guid.Empty)
        {
            entity.LayerId = CurrentLayerId;
        }

        // Paper layout is stamped only on fresh additions made while in paper space; replayed
        // entities keep their stored layout.
        if (construct is null && entity.PaperLayout is null && DangOKhongGianGiay)
        {
            entity.PaperLayout = CurrentLayoutName;
        }

        construct_final.Entities.Add(entity);
        IndexInsert(construct_final, entity);

        // Vật tạo mới trong phiên sửa tham chiếu được ghi vào phiên.
        if (construct is null)
        {
            // Only fresh additions are recorded in the reference-edit session; replayed ones are
            // not.
            if (this.PhienSuaThamChieu is { } phienPhat && construct_final == phienPhat.NoiSua)
            {
                phienPhat.VatCuaPhien.Add(entity.Id);
            }
        }

        // Gắn lại tham chiếu đã tách: ưu tiên bản ghi của lượt phát lại, sau đó vết xoá gần nhất.
        if (UndoStack.ODangPhatLai?.BanGhi is { IsEmpty: false } banGhi
            && banGhi.Reattach(entity.Id, id => construct_final.Entities.Any(e => e.Id == id)) > 0)
        {
            return;
        }
        if (LastDetach is { IsEmpty: false } vet)
        {
            vet.Reattach(entity.Id, id => construct_final.Entities.Any(e => e.Id == id));
        }
    }

    public bool RemoveEntity(Guid id)
    {
        var construct = ActiveConstruct;
        var entity = construct?.Entities.FirstOrDefault(e => e.Id == id);
        // Outside replay only the active construct is searched; during replay other constructs are
        // searched too, since the entity may live on another level.
        if (entity is null && UndoStack.DangPhatLai)
        {
            foreach (var phu in Constructs)
            {
                if (ReferenceEquals(phu, construct)) { continue; }
                var ung_vien = phu.Entities.FirstOrDefault(e => e.Id == id);
                if (ung_vien is not null) { construct = phu; entity = ung_vien; break; }
            }
        }
        if (construct is null || entity is null) { return false; }
        var viTri = construct.Entities.IndexOf(entity);
        if (viTri < 0) { return false; }
        construct.Entities.RemoveAt(viTri);
        IndexRemove(construct, entity);
        var luot = new LuotBoVat(construct.Id);
        luot.ChiSo[entity.Id] = viTri;
        NhoLuotBoVat(luot);
        var ids = new HashSet<Guid> { id };
        DetachReferencesIn(construct, ids);
        return true;
    }

    public ReferenceDetach RemoveEntities(
        IReadOnlyList<Entity> entities, bool datTayCam = true)
        => RemoveEntitiesIn(ConstructDich(entities), entities, datTayCam);

    public ReferenceDetach RemoveEntitiesIn(
        Construct? construct, IReadOnlyList<Entity> entities, bool datTayCam = true)
    {
        if (construct is null || entities.Count == 0) { return ReferenceDetach.Empty; }
        // Same snapshot-before-removal rule as in RemoveEntitiesFrom, so restoring the batch
        // reproduces the original ordering.
        var viTriTruocXoa = ChupChoDung(construct);
        var luot = new LuotBoVat(construct.Id);
        var ids = new HashSet<Guid>();
        foreach (var entity in entities)
        {
            if (entity is not null && construct.Entities.Remove(entity))
            {
                ids.Add(entity.Id);
                if (viTriTruocXoa.TryGetValue(entity.Id, out var viTri)) { luot.ChiSo[entity.Id] = viTri; }
                IndexRemove(construct, entity);
            }
        }
        NhoLuotBoVat(luot);
        return DetachReferencesIn(construct, ids, datTayCam);
    }

    public ReferenceDetach DetachReferences(IReadOnlySet<Guid> daXoa, bool datTayCam = true)
        => DetachReferencesIn(ActiveConstruct, daXoa, datTayCam);

    public ReferenceDetach DetachReferencesIn(
        Construct? construct, IReadOnlySet<Guid> daXoa, bool datTayCam = true)
    {
        if (construct is null || daXoa.Count == 0) { return ReferenceDetach.Empty; }
        var slots = EntityReferenceRegistry.Detach(
            construct.Entities, daXoa);
        if (slots.Count == 0) { return ReferenceDetach.Empty; }
        var detach = new ReferenceDetach(slots);
        // With the flag off the detach is returned to the caller but recorded nowhere. During
        // replay it is stored on the replay entry rather than overwriting LastDetach.
        if (datTayCam)
        {
            if (UndoStack.ODangPhatLai is { } phat) { phat.BanGhi = detach; }
            else { LastDetach = detach; }
        }
        return detach;
    }

    public IEnumerable<Entity> SelectedEntities() =>
        ActiveEntities.Where(e => e.IsSelected && !IsOnLockedLayer(e) && !KhoaBoiPhienSuaThamChieu(e));

    public bool KhoaBoiPhienSuaThamChieu(Entity entity)
        => PhienSuaThamChieu is { } phien && phien.Khoa(this, entity.Id);

    /// <summary>Các entity đang chọn, bỏ qua khoá của phiên sửa tham chiếu.</summary>
    public IEnumerable<Entity> SelectedEntitiesBoQuaKhoaThamChieu() =>
        ActiveEntities.Where(e => e.IsSelected && !IsOnLockedLayer(e));

    /// <summary>Mọi entity đang được chọn, kể cả trên lớp bị khoá.</summary>
    public IEnumerable<Entity> SelectedEntitiesIncludingLocked() =>
        ActiveEntities.Where(e => e.IsSelected);

    /// <summary>Lớp bị khoá hay không. Entity trên lớp khoá vẫn thấy được nhưng không
    /// được chọn.</summary>
    public bool IsOnLockedLayer(Entity entity)
    {
        var calque = Layers.FirstOrDefault(l => l.Id == entity.LayerId);
        return calque is not null && calque.IsLocked;
    }

    public void ClearSelection()
    {
        foreach (var e in MoiDoiTuongTrongTang) { e.IsSelected = false; }
        LastSelectionRect = null;
    }

    /// <summary>Hình chữ nhật của lần quét chọn gần nhất (window/crossing).</summary>
    public (Vec2 P1, Vec2 P2, bool Crossing)? LastSelectionRect { get; set; }


    // ─── ACTIVE VIEW ─────────────────────────────────────────────────────────

    /// <summary>Layer hiện hành; null nếu CurrentLayerId không hợp lệ.</summary>
    public Layer? CurrentLayer =>
        Layers.FirstOrDefault(l => l.Id == CurrentLayerId);

    /// <summary>Mọi entity của construct hiện hành.</summary>
    public IEnumerable<Entity> MoiDoiTuongTrongTang => ActiveConstruct?.Entities
        ?? Enumerable.Empty<Entity>();

    public IEnumerable<Entity> ModelEntities => MoiDoiTuongTrongTang
        .Where(e => e.PaperLayout is null);
    public Level? ActiveLevel => Levels.FirstOrDefault(lv => lv.Id == ActiveLevelId);

    /// <summary>Entity của không gian hiện hành: giấy nếu đang ở không gian giấy, không thì
    /// mô hình.</summary>
    public IEnumerable<Entity> ActiveEntities
    {
        get
        {
            if (DangOKhongGianGiay)
            {
                return PaperEntities;
            }
            return ModelEntities;
        }
    }

    /// <summary>Đang ở không gian giấy: bố cục hiện hành không phải Model và không có
    /// khung nhìn giấy nào đang kích hoạt.</summary>
    public bool DangOKhongGianGiay => !string.IsNullOrWhiteSpace(CurrentLayoutName)
        && !NamedLayoutLibrary.IsModelLayout(CurrentLayoutName)
        && !ActivePaperViewportId.HasValue;

    public IEnumerable<Entity> PaperEntities
    {
        get
        {
            var layoutName = CurrentLayoutName;
            if (string.IsNullOrWhiteSpace(layoutName) || NamedLayoutLibrary.IsModelLayout(layoutName))
            {
                return Enumerable.Empty<Entity>();
            }
            return MoiDoiTuongTrongTang.Where(e =>
                e.PaperLayout is not null
                && e.PaperLayout.Equals(layoutName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Phiên soạn khối tại chỗ; không lưu vào .arch.</summary>
    [JsonIgnore]
    public PhienSoanKhoi? PhienSoanKhoi { get; internal set; }

    /// <summary>Phiên sửa nguồn mảng; không lưu vào .arch.</summary>
    [JsonIgnore]
    public PhienSuaNguonMang? PhienSuaNguonMang { get; internal set; }

    /// <summary>Construct hiện hành: không gian của phiên soạn khối, rồi phiên sửa mảng,
    /// rồi construct của tầng active.</summary>
    public Construct? ActiveConstruct
    {
        get
        {
            // Precedence: block-editing workspace, then array-source workspace, then the active
            // level's construct.
            if (this.PhienSoanKhoi?.KhongGian is { } soan) { return soan; }
            if (this.PhienSuaNguonMang?.KhongGian is { } mang) { return mang; }
            return Constructs.FirstOrDefault(c => c.LevelId == ActiveLevelId);
        }
    }
    public PhienSuaNguonMang MoPhienSuaNguonMang(CadArray mang, int sanHoanTac,
        Vec2 tamNhin, double tiLeNhin)
    {
        var phien = PhienSuaNguonMang.Mo(mang, ActiveLevelId, sanHoanTac, tamNhin, tiLeNhin);
        PhienSuaNguonMang = phien;
        return phien;
    }
    public void DongPhienSuaNguonMang() => PhienSuaNguonMang = null;
    public PhienSoanKhoi MoPhienSoanKhoi(
        BlockDefinition khoi, int sanHoanTac, Vec2 tamNhin, double tiLeNhin)
    {
        // Opening or closing a block-editing session changes the active construct, so the index is
        // invalidated; the array session does not do this but relies on the construct-id check in
        // GetSpatialIndex.
        var phien = PhienSoanKhoi.Mo(khoi, ActiveLevelId, sanHoanTac, tamNhin, tiLeNhin);
        PhienSoanKhoi = phien;
        InvalidateSpatialIndex();
        return phien;
    }
    public void DongPhienSoanKhoi()
    {
        PhienSoanKhoi = null;
        InvalidateSpatialIndex();
    }
    public void SetActiveLevel(Guid levelId)
    {
        // An unknown level id is ignored and leaves the active level unchanged.
        if (Levels.Any(l => l.Id == levelId))
        {
            ActiveLevelId = levelId;
            InvalidateSpatialIndex();
        }
    }

    public static ProjectDocument CreateDefault()
        => CreateDefault(NgonNguLenh.Ma);

    /// <summary>Dựng dự án mặc định theo ngôn ngữ <paramref name="ma"/>: tên tầng và tên
    /// Construct được dịch theo ngôn ngữ đó.</summary>
    public static ProjectDocument CreateDefault(string ma)
    {
        var now = DateTime.UtcNow;
        var doc = new ProjectDocument { CreatedUtc = now, ModifiedUtc = now };
        var layers = CreateDefaultLayers();
        doc.Layers.AddRange(layers);
        // First throws if the default layer list lacks "0"; CreateDefaultLayers always contains
        // it.
        doc.CurrentLayerId = layers.First(l => l.Name == "0").Id;

        // Hai tầng, mỗi tầng một Construct.
        string TenTang(int n) => NgonNguLenh.Dich($"Tầng {n}", ma);
        string TenConstruct(int n) => NgonNguLenh.Dich($"Construct_Tang{n}", ma);
        var level1 = new Level { Name = TenTang(1), ElevationMm = 0 };
        // The second level sits at 3300 mm above the first, at 0.
        var level2 = new Level { Name = TenTang(2), ElevationMm = 3300 };
        var c1 = new Construct { Name = TenConstruct(1), LevelId = level1.Id };
        var c2 = new Construct { Name = TenConstruct(2), LevelId = level2.Id };
        level1.ConstructId = c1.Id; level2.ConstructId = c2.Id;
        doc.Levels.Add(level1);
        doc.Levels.Add(level2);
        doc.Constructs.Add(c1);
        doc.Constructs.Add(c2);
        doc.ActiveLevelId = level1.Id;

        doc.NamedLayouts["Layout1"] = new List<PaperViewportStub>
        {
            new(Guid.NewGuid(), new Vec2(25, 25), new Vec2(395, 272)),
        };

        doc.CurrentLayoutName = "Model";
        doc.NhayVuot = CheDoNhayVuot.CungLoai;

        return doc;
    }

    /// <summary>Danh sách lớp mặc định.</summary>
    public static List<Layer> CreateDefaultLayers() =>
    [
        new() { Name = "0", ColorIndex = 7 },
        new() { Name = "WALL", ColorIndex = 3 },
        new() { Name = "DOOR", ColorIndex = 1 },
        new() { Name = "WINDOW", ColorIndex = 4 },
        new() { Name = "OPENING", ColorIndex = 2 },
        new() { Name = "SPACE", ColorIndex = 6 },
        new() { Name = "DIM", ColorIndex = 1 },
        new() { Name = "TEXT", ColorIndex = 7 },
        new() { Name = "FURN", ColorIndex = 8 },
        new() { Name = "SANITARY", ColorIndex = 5 },
    ];

    public Layer GetOrCreateLayer(string name)
    {
        // Layer lookup is case-insensitive, so "wall" returns the existing "WALL" layer rather
        // than creating a duplicate.
        var layer = Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer is not null) { return layer; }
        var created = new Layer { Name = name };
        Layers.Add(created);
        return created;
    }

    /// <summary>
    /// One removal batch: the construct id and each removed entity's index before removal.
    /// </summary>
    private sealed class LuotBoVat
    {
        public LuotBoVat(Guid tangId)
        {
            TangId = tangId;
            ChiSo = new Dictionary<Guid, int>();
        }
        public Guid TangId { get; }
        public Dictionary<Guid, int> ChiSo { get; }
    }
}
