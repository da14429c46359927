using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Gốc của mọi đối tượng bản vẽ (Cad* của lõi, Aec* của kiến trúc/MEP): định danh, lớp, tầng,
/// thuộc tính hiển thị chung và hợp đồng hình học (bắt điểm, chọn, biến đổi, grip, khung bao, nhân bản).
/// </summary>
public abstract class Entity
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid LayerId { get; set; }
    public Guid LevelId { get; set; }

    /// <summary>Tên phase (null = không gán).</summary>
    public string? PhaseName { get; set; }
    /// <summary>Tên tab layout giấy chứa vật; null = không gian mô hình.</summary>
    public string? PaperLayout { get; set; }

    /// <summary>Tên linetype riêng; null/"ByLayer" = theo lớp.</summary>
    public string? LinetypeName { get; set; }
    public double LinetypeScale { get; set; } = 1.0;
    /// <summary>Màu ACI: 256 = ByLayer, 0 = ByBlock, 1..255 = màu riêng.</summary>
    public int ColorIndex { get; set; } = 256;
    /// <summary>Màu thật 0xRRGGBB; null = dùng <see cref="ColorIndex"/>.</summary>
    public int? TrueColorRgb { get; set; }
    /// <summary>Nét in (mm); 0 = theo lớp.</summary>
    public double LineweightMm { get; set; }
    /// <summary>Độ trong suốt 0..90 (%), hiểu theo <see cref="TransparencyMode"/>.</summary>
    public int Transparency { get; set; }
    public TransparencyMode TransparencyMode { get; set; }

    public string? Hyperlink { get; set; }
    public string? Material { get; set; }

    /// <summary>Ẩn tạm (HIDEOBJECTS / ISOLATE).</summary>
    public bool IsHidden { get; set; }
    /// <summary>Đang nằm trong tập chọn của tài liệu.</summary>
    public bool IsSelected { get; set; }

    /// <summary>Thuộc tính phụ dạng khoá/giá trị (ghi chú, đánh dấu markup, dữ liệu mở rộng).</summary>
    public Dictionary<string, string> Properties { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Id của vật được nhân bản ra vật này; tài liệu đọc một lần khi thêm vật (chép tỉ lệ chú giải) rồi xoá.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid? NguonNhanBan { get; set; }

    /// <summary>Tên loại — tên lớp C# (CadLine, AecWall …).</summary>
    public string EntityType => GetType().Name;

    /// <summary>Vật vô hạn (XLINE, RAY) không có khung bao hữu hạn.</summary>
    public virtual bool IsUnbounded => false;

    public abstract IEnumerable<Vec2> GetSnapPoints();
    public abstract bool HitTest(Vec2 world, double tol);
    public abstract void Transform(Func<Vec2, Vec2> map);
    protected abstract Entity CloneCore();

    public virtual IReadOnlyList<Grip> GetGrips() =>
        GetSnapPoints().Select((p, i) => new Grip(Id, i, p)).ToList();

    public virtual void MoveGrip(int index, Vec2 newWorld)
    {
        foreach (var g in GetGrips())
            if (g.Index == index) { var d = newWorld - g.Position; Transform(p => p + d); return; }
    }

    /// <summary>Khung bao; mặc định lấy từ các điểm bắt.</summary>
    public virtual bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        min = default;
        max = default;
        bool any = false;
        foreach (var p in GetSnapPoints())
        {
            if (!any) { min = max = p; any = true; continue; }
            min = new Vec2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
            max = new Vec2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
        }
        return any;
    }

    /// <summary>Giao khung chữ nhật (chọn kiểu crossing): mặc định theo khung bao.</summary>
    public virtual bool IntersectsRect(Vec2 min, Vec2 max)
    {
        if (!TryGetBounds(out var a, out var b)) return false;
        return a.X <= max.X && b.X >= min.X && a.Y <= max.Y && b.Y >= min.Y;
    }

    /// <summary>Nằm trọn trong khung (chọn kiểu window): mặc định theo khung bao.</summary>
    public virtual bool ContainedInRect(Vec2 min, Vec2 max)
    {
        if (!TryGetBounds(out var a, out var b)) return false;
        return a.X >= min.X && b.X <= max.X && a.Y >= min.Y && b.Y <= max.Y;
    }

    /// <summary>Loại điểm bắt riêng của vật tại điểm đặc trưng; null = để SnapEngine tự phân loại.</summary>
    public virtual OsnapMode? KieuDiemBat(Vec2 diem) => null;

    /// <summary>Các nét (đoạn / tia / đường vô hạn) để tính giao điểm bắt.</summary>
    public virtual void GhiNetBatDiem(List<NetBatDiem> ra) { }

    /// <summary>Chép phần chung (thuộc tính hiển thị) từ vật nguồn; lớp con chép thêm hình học của mình.</summary>
    public virtual void ApplyGeometryFrom(Entity source)
        => CopyCommon(source, this);

    /// <summary>Bản sao có Id mới, giữ lớp, tầng, layout, thuộc tính hiển thị và thuộc tính phụ; không giữ trạng thái chọn/ẩn.</summary>
    public Entity CloneEntity()
    {
        var c = CloneCore();
        if (c.Id == Id) c.Id = Guid.NewGuid();
        ChepThuocTinhChungSang(c);
        c.NguonNhanBan = Id;
        return c;
    }

    /// <summary>
    /// Nhân bản một tập vật: Id bản sao lấy từ <paramref name="idBanSao"/> (Guid.Empty hoặc bỏ trống = Id mới);
    /// tham chiếu giữa các vật trong tập (đăng ký ở <see cref="EntityReferenceRegistry"/>) được nối lại vào bản sao.
    /// </summary>
    public static List<Entity> CloneSet(IEnumerable<Entity> sources, Func<Entity, Guid>? idBanSao = null)
    {
        var nguon = sources.ToList();
        var ketQua = new List<Entity>(nguon.Count);
        var doiId = new Dictionary<Guid, Guid>();
        foreach (var e in nguon)
        {
            var c = e.CloneEntity();
            if (idBanSao?.Invoke(e) is { } id && id != Guid.Empty) c.Id = id;
            doiId.TryAdd(e.Id, c.Id);
            ketQua.Add(c);
        }
        EntityReferenceRegistry.Remap(ketQua, doiId);
        return ketQua;
    }

    /// <summary>Chép thuộc tính chung (lớp, tầng, layout, hiển thị, thuộc tính phụ) sang <paramref name="dich"/>; không chép Id, hình học, trạng thái chọn/ẩn.</summary>
    public void ChepThuocTinhChungSang(Entity dich)
    {
        dich.LayerId = LayerId;
        dich.LevelId = LevelId;
        dich.PaperLayout = PaperLayout;
        dich.Hyperlink = Hyperlink;
        dich.Material = Material;
        CopyCommon(this, dich);
        dich.Properties = new Dictionary<string, string>(Properties, StringComparer.Ordinal);
    }

    /// <summary>Cho CloneCore của lớp con: chép phần chung sang bản sao.</summary>
    protected void CopyBaseFieldsTo(Entity target) => ChepThuocTinhChungSang(target);

    private static void CopyCommon(Entity from, Entity to)
    {
        to.PhaseName = from.PhaseName;
        to.LinetypeName = from.LinetypeName;
        to.LinetypeScale = from.LinetypeScale;
        to.ColorIndex = from.ColorIndex;
        to.TrueColorRgb = from.TrueColorRgb;
        to.LineweightMm = from.LineweightMm;
        to.Transparency = from.Transparency;
        to.TransparencyMode = from.TransparencyMode;
    }
}
