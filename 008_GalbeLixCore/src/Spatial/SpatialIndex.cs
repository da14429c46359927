using System.Runtime.InteropServices;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Spatial;

/// <summary>
/// Chỉ mục không gian dựa trên lưới phẳng (uniform grid).
/// Mục đích: Hit-testing nhanh khi con trỏ di chuyển.
/// </summary>
public sealed class SpatialIndex
{
    private readonly double _cell;
    private const int TranOMotVat = 1024; // số ô tối đa một vật được chiếm; vượt thì coi là vật quá khổ

    private readonly Dictionary<(int X, int Y), List<Entity>> _cells = new();
    private readonly List<Entity> _voHan = new(); // vật vô hạn (IsUnbounded), không nằm trong lưới
    private readonly List<CamQuaKho> _quaKho = new(); // vật quá khổ: không nằm trong lưới, Query so bao chữ nhật
    /// <summary>
    /// Entities are tracked by reference, not Equals. Query and IndexedIds work by Id instead.
    /// </summary>
    private readonly Dictionary<Entity, ChoCam> _choCam = new(ReferenceEqualityComparer.Instance);

    /// <summary>Nguồn điểm của vật — mặc định <see cref="Entity.GetSnapPoints"/>.</summary>
    private Func<Entity, IEnumerable<Vec2>> _diemBao = e => e.GetSnapPoints();

    /// <summary>Kích thước ô lưới (mm), tối thiểu 100 mm.</summary>
    public SpatialIndex(double cellSizeMm = 2000)
    {
        // The 100 mm minimum also keeps zero or negative sizes out of the cell arithmetic.
        _cell = Math.Max(cellSizeMm, 100);
    }

    /// <summary>Xây lại, đặt nguồn điểm <paramref name="nguonDiem"/> (chỉ khi khác null) — <see cref="Rebuild(IEnumerable{Entity})"/>.</summary>
    public void Rebuild(IEnumerable<Entity> entities, Func<Entity, IEnumerable<Vec2>>? nguonDiem)
    {
        // A null source keeps the previous one; it does not restore the default.
        if (nguonDiem is not null) _diemBao = nguonDiem;
        Rebuild(entities);
    }

    /// <summary>Xoá toàn bộ chỉ mục.</summary>
    public void Clear()
    {
        _cells.Clear();
        _voHan.Clear();
        _quaKho.Clear();
        _choCam.Clear();
    }

    /// <summary>Xây lại toàn bộ chỉ mục.</summary>
    public void Rebuild(IEnumerable<Entity> entities)
    {
        Clear();
        foreach (var e in entities) Insert(e);
    }

    /// <summary>Thêm 1 vật vào chỉ mục (đã có thì thay).</summary>
    public void Insert(Entity e)
    {
        if (_choCam.ContainsKey(e)) Remove(e);
        var choCam = new ChoCam();
        // The entity is registered before branching so Remove can undo whichever of the three
        // placements follows.
        _choCam[e] = choCam;
        if (e.IsUnbounded)
        {
            _voHan.Add(e);
            choCam.VoHan = true;
            return;
        }
        var o = KeysFor(e, out var quaKho);
        if (quaKho is not null)
        {
            _quaKho.Add(quaKho);
            choCam.QuaKho = quaKho;
            return;
        }
        foreach (var key in o)
        {
            if (!_cells.TryGetValue(key, out var list))
            {
                list = new List<Entity>();
                _cells[key] = list;
            }
            list.Add(e);
        }
        choCam.O = o;
    }

    /// <summary>Xoá vật khỏi chỉ mục.</summary>
    public void Remove(Entity e)
    {
        // Removing an entity that is not indexed does nothing.
        if (!_choCam.Remove(e, out var choCam)) return;
        if (choCam.VoHan) _voHan.Remove(e);
        if (choCam.QuaKho is { } quaKho) _quaKho.Remove(quaKho);
        if (choCam.O is { } keys)
        {
            foreach (var key in keys)
            {
                if (_cells.TryGetValue(key, out var list))
                {
                    list.Remove(e);
                    // Empty lists are dropped so that _cells.Count stays the number of occupied
                    // cells, which Query compares against.
                    if (list.Count == 0) _cells.Remove(key);
                }
            }
        }
    }

    /// <summary>Cập nhật vật trong chỉ mục.</summary>
    public void Update(Entity e)
    {
        Remove(e);
        Insert(e);
    }

    /// <summary>Truy vấn vật trong phạm vi hình chữ nhật.</summary>
    public IEnumerable<Entity> Query(Vec2 min, Vec2 max)
    {
        // An entity spanning several cells sits in several lists, so results are deduplicated by
        // Id. Entities sharing an Id are reported once.
        var seen = new HashSet<Guid>();
        foreach (var v in _voHan)
            if (seen.Add(v.Id)) yield return v;      // vật vô hạn qua mọi truy vấn
        foreach (var c in _quaKho) // vật quá khổ: so giao với bao chữ nhật
            if (!(c.MaxX < min.X) && !(c.MinX > max.X) && !(c.MaxY < min.Y) && !(c.MinY > max.Y) && seen.Add(c.Vat.Id))
                yield return c.Vat;
        // The grid walk runs only when the query covers no more cells than are occupied; otherwise
        // scanning the occupied keys is cheaper. The product is computed in double so a huge
        // rectangle cannot overflow int. Example: cells 0..9 by 0..9 is 100 cells, so with 40
        // occupied cells the scan below is used.
        if (TryCellRange(min.X, max.X, out var x0, out var x1) && TryCellRange(min.Y, max.Y, out var y0, out var y1) &&
            (double)(x1 - x0 + 1) * (y1 - y0 + 1) <= _cells.Count)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    if (_cells.TryGetValue((x, y), out var list))
                        foreach (var e in list)
                            if (seen.Add(e.Id)) yield return e;
            yield break;
        }
        // Dự phòng: vùng truy vấn ngoài phạm vi Int32 hoặc phủ nhiều ô hơn số ô đang có — duyệt các ô hiện có.
        var zoom = new List<(int X, int Y)>();
        foreach (var key in _cells.Keys)
        {
            var (kx, ky) = key;
            var x = kx * _cell; var y = ky * _cell;
            // Key k covers [k*_cell, (k+1)*_cell]. A cell that only touches the rectangle's edge
            // still counts.
            if (x + _cell < min.X || x > max.X || y + _cell < min.Y || y > max.Y) continue;
            zoom.Add(key);
        }
        // Dictionary key order is unspecified, so keys are sorted to make the result order
        // repeatable.
        zoom.Sort();    // thứ tự trả về ổn định
        foreach (var key in zoom)
            foreach (var e in _cells[key])
                if (seen.Add(e.Id)) yield return e;
    }

    /// <summary>Dãy ô lưới phủ <c>[lo, hi]</c>; <c>false</c> khi giá trị không hữu hạn, <c>lo &gt; hi</c>
    /// hoặc chỉ số ô vượt phạm vi Int32.</summary>
    private bool TryCellRange(double lo, double hi, out int c0, out int c1)
    {
        c0 = c1 = 0;
        var f0 = Math.Floor(lo / _cell);
        var f1 = Math.Floor(hi / _cell);
        // Floor maps negative coordinates to negative cells. Example: with 2000 mm cells, -1 falls
        // in cell -1, not 0.
        if (!double.IsFinite(f0) || !double.IsFinite(f1) || f0 > f1) return false;
        // The range is checked before casting because a double outside the Int32 range has no
        // meaningful int value.
        if (f0 < int.MinValue || f1 > int.MaxValue) return false;
        c0 = (int)f0;
        c1 = (int)f1;
        return true;
    }

    /// <summary>Truy vấn vật trong bán kính quanh điểm (cho snap).</summary>
    public IEnumerable<Entity> QueryNear(Vec2 p, double radius)
    {
        return Query(new Vec2(p.X - radius, p.Y - radius), new Vec2(p.X + radius, p.Y + radius));
    }

    /// <summary>
    /// This counts registered references, so it can exceed IndexedIds().Count when Ids repeat.
    /// </summary>
    public int EntityCount => _choCam.Count;   // số vật trong chỉ mục — kể cả vật quá khổ lẫn vật vô hạn

    /// <summary>Id của mọi vật trong chỉ mục.</summary>
    public IReadOnlySet<Guid> IndexedIds()
    {
        var ids = new HashSet<Guid>();
        foreach (var e in _voHan) ids.Add(e.Id);
        foreach (var c in _quaKho) ids.Add(c.Vat.Id);
        foreach (var list in _cells.Values)
            foreach (var e in list) ids.Add(e.Id);
        return ids;
    }

    /// <summary>Các ô mà vật chạm tới. Điểm không hữu hạn, ra ngoài phạm vi ô hoặc chạm quá
    /// <see cref="TranOMotVat"/> ô thì vật thành vật quá khổ (<paramref name="quaKho"/>).</summary>
    private List<(int X, int Y)> KeysFor(Entity e, out CamQuaKho? quaKho)
    {
        quaKho = null;
        var minX = double.PositiveInfinity; var minY = minX;
        var maxX = double.NegativeInfinity; var maxY = maxX;
        var any = false;
        var nonFinite = false;
        foreach (var p in _diemBao(e))
        {
            any = true;
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) { nonFinite = true; continue; }
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        // An entity with no points is still filed under cell (0,0), so only queries reaching that
        // cell find it.
        if (!any) return new List<(int, int)> { (0, 0) };             // không hình học → ô (0,0)
        // A non-finite point gives an infinite box, so every query with finite bounds returns this
        // entity.
        if (nonFinite || !double.IsFinite(minX))
        {
            quaKho = new CamQuaKho(e, double.NegativeInfinity, double.NegativeInfinity,
                double.PositiveInfinity, double.PositiveInfinity);
            return new List<(int, int)>();
        }
        // An entity touching more than TranOMotVat cells leaves the grid and is tested by its
        // bounding box. Example: with 2000 mm cells, a box from 0 to 70000 on both axes touches 36
        // by 36 = 1296 cells, so it becomes oversized.
        if (!TryCellRange(minX, maxX, out var x0, out var x1) ||
            !TryCellRange(minY, maxY, out var y0, out var y1) ||
            (double)(x1 - x0 + 1) * (y1 - y0 + 1) > TranOMotVat)
        {
            quaKho = new CamQuaKho(e, minX, minY, maxX, maxY);
            return new List<(int, int)>();
        }
        var keys = new List<(int, int)>((x1 - x0 + 1) * (y1 - y0 + 1));
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                keys.Add((x, y));
        return keys;
    }

    /// <summary>Vật quá khổ: không nằm trong lưới, Query so với bao chữ nhật của nó.</summary>
    private sealed record CamQuaKho(Entity Vat, double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>Nơi vật được ghi trong chỉ mục (để xoá nhanh).</summary>
    private sealed class ChoCam
    {
        public List<(int X, int Y)>? O;
        public CamQuaKho? QuaKho;
        public bool VoHan;
    }
}

/// <summary>Kết quả so chỉ mục không gian với danh sách vật của Construct.</summary>
public sealed record SpatialIndexAudit(
    bool Checked,                     // đã so được hay chưa
    int IndexedCount,                 // số vật trong chỉ mục
    int ConstructCount,               // số vật trong Construct
    IReadOnlyList<Guid> Stale,        // có trong chỉ mục nhưng không có trong Construct
    IReadOnlyList<Guid> Missing)      // có trong Construct nhưng thiếu trong chỉ mục
{
    /// <summary>Chưa so, hoặc không thừa không thiếu vật.</summary>
    public bool IsConsistent => !Checked || (Stale.Count == 0 && Missing.Count == 0);

    /// <summary>Dòng mô tả kết quả.</summary>
    public string Describe() => !Checked
        ? "chỉ mục đang bẩn hoặc chưa dựng — không so được"
        : $"chỉ mục {IndexedCount} vật / construct {ConstructCount} vật; thừa {Stale.Count}, thiếu {Missing.Count}";
}
