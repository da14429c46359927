/*
 * PhienSoanKhoi holds a block-editing session. Mo copies the block's entities into a separate
 * Construct on a fresh LevelId and takes an AnhKhoi snapshot that DoVao can write back later. It
 * also keeps the undo depth and the view from before the session. ApHienThi hides entities left
 * out of the current visibility state and records which ones it hid, so it can undo exactly those.
 * DongBoVatMoi adds newly seen entities to that state. GhiVeDinhNghia writes clones back to the
 * definition, restoring levels and removing state-imposed hiding. PhienSoSanh holds a comparison
 * result with its path.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Standards;

namespace GalbeLix.Core.Document;

public sealed class PhienSoanKhoi
{
    /// <summary>
    /// The constructor is private, so sessions are created only through Mo.
    /// </summary>
    private PhienSoanKhoi(BlockDefinition khoi, Construct khongGian, Guid tangGoc, AnhKhoi truocPhien,
        int sanHoanTac, Vec2 tamNhinTruoc, double tiLeNhinTruoc)
    {
        Khoi = khoi;
        KhongGian = khongGian;
        TangGoc = tangGoc;
        TruocPhien = truocPhien;
        SanHoanTac = sanHoanTac;
        TamNhinTruoc = tamNhinTruoc;
        TiLeNhinTruoc = tiLeNhinTruoc;
    }

    public BlockDefinition Khoi { get; }
    public Construct KhongGian { get; }
    public Guid TangGoc { get; }
    internal AnhKhoi TruocPhien { get; }
    public int SanHoanTac { get; }
    public Vec2 TamNhinTruoc { get; }
    public double TiLeNhinTruoc { get; }
    public bool DaGhiGiuaPhien { get; internal set; }
    public string? TrangThaiHienHanh { get; internal set; }

    internal HashSet<Guid> AnTheoTrangThai { get; } = new();
    internal HashSet<Guid> DaBiet { get; } = new();

    /// <summary>
    /// DaBiet.Add runs first, so every id is marked as known even when no state resolves. Only an
    /// entity's first sighting with a state resolved appends it to VisibleIds, so entities drawn in
    /// the session start visible in the current state.
    /// </summary>
    internal void DongBoVatMoi()
    {
        var trangThai = TrangThaiDangXem();
        foreach (var vat in KhongGian.Entities)
            if (DaBiet.Add(vat.Id) && trangThai is not null && !trangThai.VisibleIds.Contains(vat.Id))
                trangThai.VisibleIds.Add(vat.Id);
    }

    /// <summary>Ẩn/hiện vật theo trạng thái hiển thị chuỗi khối hiện hành.</summary>
    internal void ApHienThi()
    {
        // Unhides only what the previous call hid. Entities hidden by other means stay hidden.
        foreach (var vat in KhongGian.Entities)
            if (AnTheoTrangThai.Contains(vat.Id))
                vat.IsHidden = false;
        AnTheoTrangThai.Clear();
        _vatAnDangHien.Clear();
        var trangThai = TrangThaiDangXem();
        if (trangThai is null) return;
        var thay = new HashSet<Guid>(trangThai.VisibleIds);
        // Entities that are already hidden are skipped, so they are never recorded in
        // AnTheoTrangThai and never unhidden later.
        foreach (var vat in KhongGian.Entities)
            if (!thay.Contains(vat.Id) && !vat.IsHidden)
            {
                // With HienVatAn set, out-of-state entities stay visible and are only listed in
                // _vatAnDangHien.
                if (HienVatAn) _vatAnDangHien.Add(vat.Id);
                else { vat.IsHidden = true; AnTheoTrangThai.Add(vat.Id); }
            }
    }

    /// <summary>Đang hiện vật bị ẩn bởi trạng thái (BVSTATE).</summary>
    public bool HienVatAn { get; internal set; }
    private readonly HashSet<Guid> _vatAnDangHien = new();

    public IReadOnlyCollection<Guid> VatAnDangHien => _vatAnDangHien;

    /// <summary>
    /// Returns null when the block has no Visibility parameter. The state name is
    /// TrangThaiHienHanh, or the parameter's DefaultValue when that is null, matched
    /// case-insensitively. An unmatched name falls back to the default. For example, "open" with no
    /// such state and a DefaultValue of "Closed" returns a state named "closed". If neither name
    /// matches, the result is null.
    /// </summary>
    internal BlockVisibilityState? TrangThaiDangXem()
    {
        var ts = Khoi.Parameters.FirstOrDefault(p => p.Kind == BlockParamKind.Visibility);
        if (ts is null) return null;
        var ten = TrangThaiHienHanh ?? ts.DefaultValue;
        return Khoi.VisibilityStates.FirstOrDefault(s => string.Equals(s.Name, ten,
            StringComparison.OrdinalIgnoreCase))
            ?? Khoi.VisibilityStates.FirstOrDefault(s =>
                string.Equals(s.Name, ts.DefaultValue, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Mở một phiên: khung không gian riêng + ảnh chụp để huỷ.</summary>
    internal static PhienSoanKhoi Mo(BlockDefinition khoi, Guid tangGoc, int sanHoanTac,
        Vec2 tamNhinTruoc, double tiLeNhinTruoc)
    {
        // The fresh LevelId keeps the session's entities on their own level.
        var khong = new Construct { Name = "BEDIT:" + khoi.Name, LevelId = Guid.NewGuid() };
        foreach (var vat in Entity.CloneSet(khoi.Entities, e => e.Id))
        {
            vat.LevelId = khong.LevelId;
            vat.IsSelected = false;
            khong.Entities.Add(vat);
        }
        var phien = new PhienSoanKhoi(khoi, khong, tangGoc, AnhKhoi.Chup(khoi), sanHoanTac,
            tamNhinTruoc, tiLeNhinTruoc);
        // DaBiet is seeded with the definition's ids, so DongBoVatMoi treats only other ids as
        // new.
        foreach (var vat in khoi.Entities) phien.DaBiet.Add(vat.Id);
        return phien;
    }

    /// <summary>Ghi phiên về định nghĩa khối.</summary>
    internal void GhiVeDinhNghia()
    {
        var tangCu = TruocPhien.TangCuaVat;
        // Syncs first, so entities added since the last sync join the visible list before they are
        // written.
        DongBoVatMoi();
        var vats = Entity.CloneSet(KhongGian.Entities, e => e.Id);
        foreach (var vat in vats)
        {
            vat.IsSelected = false;
            // Ids present when the session opened get back the level recorded in the snapshot. All
            // others get TangGoc.
            vat.LevelId = tangCu.TryGetValue(vat.Id, out var giu) ? giu : TangGoc;
            // Clears only the session's state hiding, so the definition keeps the other hidden
            // flags.
            if (AnTheoTrangThai.Contains(vat.Id)) vat.IsHidden = false;
        }
        Khoi.Entities = vats;
    }
}

/// <summary>Ảnh chụp thuộc tính tức thời của khối — để BCANCEL quay về.</summary>
internal sealed class AnhKhoi
{
    /// <summary>
    /// Copies the lists through the clone helpers instead of keeping the definition's own lists.
    /// </summary>
    public static AnhKhoi Chup(BlockDefinition def)
    {
        var anh = new AnhKhoi
        {
            _net = Entity.CloneSet(def.Entities, e => e.Id),
            _thamSo = def.Parameters.Select(ChepThamSo).ToList(),
            _hanhDong = def.Actions.Select(ChepHanhDong).ToList(),
            _trangThai = def.VisibilityStates.Select(ChepTrangThai).ToList(),
        };
        foreach (var vat in def.Entities)
            anh.TangCuaVat[vat.Id] = vat.LevelId;
        return anh;
    }

    private List<Entity> _net = new();
    private List<BlockParameter> _thamSo = new();
    private List<BlockAction> _hanhDong = new();
    private List<BlockVisibilityState> _trangThai = new();

    /// <summary>
    /// Each entity's LevelId at capture time, keyed by entity id. GhiVeDinhNghia reads it.
    /// </summary>
    public Dictionary<Guid, Guid> TangCuaVat { get; } = new();

    /// <summary>
    /// Copies again on every call, so the snapshot stays separate from def and can be applied more
    /// than once.
    /// </summary>
    public void DoVao(BlockDefinition def)
    {
        def.Entities = Entity.CloneSet(_net, e => e.Id);
        def.Parameters = _thamSo.Select(ChepThamSo).ToList();
        def.Actions = _hanhDong.Select(ChepHanhDong).ToList();
        def.VisibilityStates = _trangThai.Select(ChepTrangThai).ToList();
    }

    private static BlockParameter ChepThamSo(BlockParameter p) => p.Clone();
    private static BlockAction ChepHanhDong(BlockAction a) => a.Clone();

    /// <summary>
    /// VisibleIds goes into a new list, so adding to a state's ids, as DongBoVatMoi does, never
    /// reaches the copy.
    /// </summary>
    private static BlockVisibilityState ChepTrangThai(BlockVisibilityState s) =>
        new() { Name = s.Name, VisibleIds = new List<Guid>(s.VisibleIds) };
}

/// <summary>Phiên so sánh bản vẽ.</summary>
public sealed class PhienSoSanh
{
    public required KetQuaSoSanh KetQua { get; init; }
    public required string DuongDan { get; init; }
    /// <summary>Vị trí trong khung trình bày.</summary>
    public int ViTri { get; set; } = -1;
}
