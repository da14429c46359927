/*
 * Runs two in-place editing sessions. The array session copies an array's source entities, ids
 * kept, into a temporary construct on a fresh level and on exit returns copies with their old
 * levels restored. The reference session clones a block definition's entities into the active
 * construct in drawing coordinates, along with context from outer blocks on a nested path. It then
 * hides the insert and tracks which ids are editable, view-only or context. Mo comes first;
 * GhiVeDinhNghia maps the working set back into block coordinates, rewrites the definition and
 * returns an undo step that swaps whole-definition snapshots.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Document;

/// <summary>Phiên sửa mảng tại chỗ: cấu kiện sinh ra nằm trong construct tạm; khi thoát mang mới đổi không gian.</summary>
public sealed class PhienSuaNguonMang
{
    private readonly List<Entity> _truocPhien;
    /// <summary>
    /// Maps each source entity id to its level before the session so NetDeGhiVe can put it back;
    /// ids missing here were created during the session.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _tangCuaVat;

    private PhienSuaNguonMang(CadArray mang, Construct khongGian, Guid tangGoc,
        List<Entity> truocPhien, Dictionary<Guid, Guid> tangCuaVat,
        int sanHoanTac, Vec2 tamNhinTruoc, double tiLeNhinTruoc)
    {
        Mang = mang; KhongGian = khongGian; TangGoc = tangGoc;
        _truocPhien = truocPhien; _tangCuaVat = tangCuaVat;
        SanHoanTac = sanHoanTac; TamNhinTruoc = tamNhinTruoc; TiLeNhinTruoc = tiLeNhinTruoc;
    }

    public CadArray Mang { get; }
    public Construct KhongGian { get; }
    public Guid TangGoc { get; }
    public int SanHoanTac { get; }
    public Vec2 TamNhinTruoc { get; }
    public double TiLeNhinTruoc { get; }

    internal static PhienSuaNguonMang Mo(CadArray mang, Guid tangGoc, int sanHoanTac,
        Vec2 tamNhinTruoc, double tiLeNhinTruoc)
    {
        // A new level id keeps the working copies apart from every existing level while the
        // session runs.
        var khongGian = new Construct { Name = "ARRAYEDIT:nguon", LevelId = Guid.NewGuid() };
        var tangCuaVat = new Dictionary<Guid, Guid>();
        foreach (var e in mang.SourceEntities)
            tangCuaVat[e.Id] = e.LevelId;

        foreach (var ban in Entity.CloneSet(mang.SourceEntities, e => e.Id))
        {
            ban.LevelId = khongGian.LevelId;
            ban.IsSelected = false;
            khongGian.Entities.Add(ban);
        }
        // A second clone, separate from the working copies, is kept as the untouched pre-session
        // image.
        return new PhienSuaNguonMang(mang, khongGian, tangGoc, Entity.CloneSet(mang.SourceEntities, e => e.Id),
            tangCuaVat, sanHoanTac, tamNhinTruoc, tiLeNhinTruoc);
    }

    /// <summary>
    /// Returns a fresh clone on each call so the stored image cannot be altered through it.
    /// </summary>
    internal List<Entity> AnhTruocPhien() => Entity.CloneSet(_truocPhien, e => e.Id);

    internal List<Entity> NetDeGhiVe()
    {
        var ds = Entity.CloneSet(KhongGian.Entities, e => e.Id);
        foreach (var e in ds)
        {
            e.IsSelected = false;
            // Entities added during the session have no recorded level and fall back to TangGoc.
            e.LevelId = _tangCuaVat.TryGetValue(e.Id, out var tang) ? tang : TangGoc;
        }
        return ds;
    }
}

public sealed class PhienSuaThamChieu
{
    /// <summary>
    /// Ids shown but not editable: locked block clones plus every context entity.
    /// </summary>
    public HashSet<Guid> VatChiHien { get; } = [];

    /// <summary>
    /// Only context entities copied from outer blocks of a nested path; these have no entry in
    /// MaGoc.
    /// </summary>
    public HashSet<Guid> VatBoiCanh { get; } = [];

    public HashSet<Guid> VatCuaPhien { get; } = [];

    private PhienSuaThamChieu(CadBlockReference banChen, CadBlockReference bienHinh,
        BlockDefinition khoi, Construct noiSua, AnhKhoi truocPhien,
        int sanHoanTac, bool banChenAnTruoc, List<Entity> banSao,
        Dictionary<Guid, Guid> maGoc, CachMoPhienThamChieu cach, IReadOnlyCollection<Guid> khoa,
        IReadOnlyCollection<Guid> boiCanh)
    {
        BanChen = banChen;
        BienHinh = bienHinh;
        Khoi = khoi;
        NoiSua = noiSua;
        TruocPhien = truocPhien;
        SanHoanTac = sanHoanTac;
        BanChenAnTruoc = banChenAnTruoc;
        BanSaoBanDau = banSao;
        MaGoc = maGoc;
        DemThuocTinh = cach.DemThuocTinh;
        KhoaVatNgoai = cach.KhoaVatNgoai;
        foreach (var id in khoa)
            VatChiHien.Add(id);
        foreach (var id in boiCanh)
        {
            VatChiHien.Add(id);
            VatBoiCanh.Add(id);
        }
        foreach (var e in banSao)
            if (!VatChiHien.Contains(e.Id))
                VatCuaPhien.Add(e.Id);
    }

    public CadBlockReference BanChen { get; }
    public CadBlockReference BienHinh { get; }
    public bool DemThuocTinh { get; }
    public bool KhoaVatNgoai { get; }
    public BlockDefinition Khoi { get; }
    public Construct NoiSua { get; }
    internal AnhKhoi TruocPhien { get; }
    public int SanHoanTac { get; }
    public bool BanChenAnTruoc { get; }
    public IReadOnlyList<Entity> BanSaoBanDau { get; }
    /// <summary>
    /// Maps each clone id in the drawing to the id of the definition entity it was copied from.
    /// </summary>
    public IReadOnlyDictionary<Guid, Guid> MaGoc { get; }
    public bool DaDoiTapLamViec { get; set; }
    internal IUndoable? BuocVao { get; private set; }

    internal static PhienSuaThamChieu Mo(ProjectDocument doc, CadBlockReference banChen,
        BlockDefinition khoi, int sanHoanTac, CachMoPhienThamChieu? cach = null)
    {
        cach ??= new CachMoPhienThamChieu();
        var noiSua = doc.ActiveConstruct ?? throw new InvalidOperationException("Không có construct active.");
        // Without a nested path the insert alone is the path, which runs outermost reference
        // first.
        IReadOnlyList<CadBlockReference> duong = cach.DuongLong is { Count: > 0 } d ? d : [banChen];
        var bienHinh = BienHinhGhep(duong);
        // Attribute definitions are left out of the editable copy unless DemThuocTinh is set.
        var banSaoGoc = khoi.Entities.Where(e => cach.DemThuocTinh || e is not CadAttributeDef).ToList();
        var banSao = Entity.CloneSet(banSaoGoc);
        var maGoc = new Dictionary<Guid, Guid>();
        var khoa = new List<Guid>();
        for (var i = 0; i < banSao.Count; i++)
        {
            var bs = banSao[i];
            maGoc[bs.Id] = banSaoGoc[i].Id;
            DuaRaBanVe(bs, bienHinh, banChen);
            // With ChiLayMa given, only entities whose original id is in it stay editable; the
            // rest become view-only, but attribute definitions are never locked this way.
            if (cach.ChiLayMa is { } chiLayMa && !chiLayMa.Contains(banSaoGoc[i].Id)
                                              && banSaoGoc[i] is not CadAttributeDef)
                khoa.Add(bs.Id);
        }

        var boiCanh = DungBoiCanh(doc, duong, banChen);
        var tanDung = banSao.Concat(boiCanh).ToList();
        var anTruoc = banChen.IsHidden;
        var phien = new PhienSuaThamChieu(banChen, bienHinh, khoi, noiSua,
            AnhKhoi.Chup(khoi), sanHoanTac, anTruoc, banSao, maGoc, cach, khoa,
            boiCanh.Select(e => e.Id).ToList());
        foreach (var e in tanDung)
            doc.AddEntity(e);
        // The clones stand in for the hidden insert; BuocVao undoes the additions and the hiding
        // together.
        banChen.IsHidden = true;
        phien.BuocVao = new LambdaUndo("REFEDIT", () =>
        {
            doc.RemoveEntitiesIn(noiSua, tanDung, false);
            banChen.IsHidden = anTruoc;
        }, () =>
        {
            doc.RestoreEntities(noiSua, tanDung);
            banChen.IsHidden = true;
        });
        return phien;
    }

    private static void DuaRaBanVe(Entity bs, CadBlockReference bienHinh, CadBlockReference banChen)
    {
        bs.Transform(bienHinh.RaToaDoBanVe);
        bienHinh.DuaChuTheoBanChen(bs, preview: false);
        bs.IsSelected = false;
        bs.PaperLayout = banChen.PaperLayout;
    }

    public static CadBlockReference BienHinhGhep(IReadOnlyList<CadBlockReference> duong)
    {
        if (duong.Count == 1) return duong[0];
        // The path is outermost first, so the innermost reference is cloned and carried out
        // through each enclosing one: for [A, B, C], C is transformed by B's placement, then by
        // A's.
        var b = (CadBlockReference)duong[^1].CloneEntity();
        for (var i = duong.Count - 2; i >= 0; i--)
            b.Transform(duong[i].RaToaDoBanVe);
        return b;
    }

    private static List<Entity> DungBoiCanh(ProjectDocument doc, IReadOnlyList<CadBlockReference> duong,
        CadBlockReference banChen)
    {
        var boiCanh = new List<Entity>();
        // Each level except the innermost adds its block's other entities; the child reference on
        // the path is skipped because its content is what is being edited, and a name that does
        // not resolve skips the level.
        for (var i = 0; i < duong.Count - 1; i++)
        {
            var conTrenDuong = duong[i + 1];
            var tenKhoi = BEditCommand.ResolveBlockName(doc, duong[i].BlockName);
            if (tenKhoi is null) continue;
            // Level i is placed by the composed transform of references 0 through i.
            var bienHinh = BienHinhGhep(duong.Take(i + 1).ToList());
            var banSao = doc.Blocks[tenKhoi].Entities
                .Where(e => !ReferenceEquals(e, conTrenDuong) && e is not CadAttributeDef).ToList();
            foreach (var bs in Entity.CloneSet(banSao))
            {
                DuaRaBanVe(bs, bienHinh, banChen);
                boiCanh.Add(bs);
            }
        }
        return boiCanh;
    }

    public bool TrongTapLamViec(ProjectDocument doc, Guid id)
        => id != BanChen.Id && (VatCuaPhien.Contains(id) || doc.RefEditWorkingSet.Contains(id));

    public bool Khoa(ProjectDocument doc, Guid id)
        => !TrongTapLamViec(doc, id) && (KhoaVatNgoai || VatChiHien.Contains(id));

    internal IUndoable GhiVeDinhNghia(ProjectDocument doc)
    {
        var vatTap = NoiSua.Entities.Where(e => TrongTapLamViec(doc, e.Id)).ToList();
        var vatCuaKhoi = NoiSua.Entities
            .Where(e => VatChiHien.Contains(e.Id) && !TrongTapLamViec(doc, e.Id)).ToList();
        var boHoaCanh = new HashSet<Guid>();
        // Locked block clones, not context, give original ids whose definition entities stay as
        // they are.
        foreach (var id in VatChiHien)
            if (!VatBoiCanh.Contains(id) && !TrongTapLamViec(doc, id)
                && MaGoc.TryGetValue(id, out var goc))
                boHoaCanh.Add(goc);
        var goKhoiBanVe = vatTap.Concat(vatCuaKhoi).ToList();

        // Clones take back their original definition ids; entities new to the session have no
        // entry and get Guid.Empty from the selector.
        var banSao = Entity.CloneSet(vatTap, v => MaGoc.TryGetValue(v.Id, out var goc) ? goc : Guid.Empty);
        var cu = new Dictionary<Guid, Entity>();
        foreach (var e in Khoi.Entities) cu.TryAdd(e.Id, e);
        foreach (var v in banSao)
        {
            v.Transform(BienHinh.VeHeToaDoKhoi);
            BienHinh.DuaChuVeHeKhoi(v, preview: false);
            v.IsSelected = false;
            // Existing entities keep their level and layout; new ones take the insert's level and
            // no paper layout.
            if (cu.TryGetValue(v.Id, out var goc))
            {
                v.LevelId = goc.LevelId;
                v.PaperLayout = goc.PaperLayout;
            }
            else
            {
                v.LevelId = BanChen.LevelId;
                v.PaperLayout = null;
            }
        }
        var theoMa = banSao.ToDictionary(v => v.Id);
        var sau = new List<Entity>();
        foreach (var e in Khoi.Entities)
        {
            // Reads as (attribute definition while attributes are not edited) or kept-locked, and
            // such entities stay as the original object. Edited ones replace theirs in place so
            // order holds, and originals absent from the working set are dropped.
            if (!DemThuocTinh && e is CadAttributeDef || boHoaCanh.Contains(e.Id)) { sau.Add(e); continue; }
            if (theoMa.Remove(e.Id, out var v)) sau.Add(v);
        }
        // Whatever is left in theoMa has no original, so new entities are appended at the end.
        sau.AddRange(banSao.Where(v => theoMa.ContainsKey(v.Id)));
        Khoi.Entities = sau;
        var huyHieu = AnhKhoi.Chup(Khoi);
        var gỡKhôngGian = doc.RemoveEntitiesIn(NoiSua, goKhoiBanVe, false);
        BanChen.IsHidden = BanChenAnTruoc;
        var truoc = TruocPhien;
        var khoi = Khoi;
        var noi = NoiSua;
        var chen = BanChen;
        var anTruoc = BanChenAnTruoc;
        return new LambdaUndo("REFCLOSE", () =>
        {
            // Undo restores the pre-session definition and puts the session entities back into the
            // drawing with the insert hidden again.
            truoc.DoVao(khoi);
            doc.RestoreEntities(noi, goKhoiBanVe);
            gỡKhôngGian.Undo();
            chen.IsHidden = true;
            doc.InvalidateSpatialIndex();
        }, () =>
        {
            doc.RemoveEntitiesIn(noi, goKhoiBanVe, false);
            huyHieu.DoVao(khoi);
            chen.IsHidden = anTruoc;
            doc.InvalidateSpatialIndex();
        });
    }
}

public sealed class CachMoPhienThamChieu
{
    /// <summary>
    /// Outermost reference first, ending with the one being edited; null or empty means the insert
    /// alone.
    /// </summary>
    public IReadOnlyList<CadBlockReference>? DuongLong { get; init; }
    /// <summary>
    /// Original definition ids that stay editable; null leaves all of them editable.
    /// </summary>
    public IReadOnlySet<Guid>? ChiLayMa { get; init; }
    public bool DemThuocTinh { get; init; }
    /// <summary>
    /// Defaults to locking everything outside the working set.
    /// </summary>
    public bool KhoaVatNgoai { get; init; } = true;
}
