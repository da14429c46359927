/*
 * Selects entities of a ProjectDocument by rectangle, lasso, fence, click pick and group
 * expansion, and finds a grip under the cursor. Each path takes broad-phase candidates from the
 * document's spatial index, or every active entity when the index is empty. It then drops hidden,
 * phase-filtered, off or locked-layer, reference-edit-locked, viewport-frozen and viewport-clipped
 * entities before an exact hit test. Selection lives in each entity's IsSelected flag: Replace
 * clears the document's selection first, Remove sets hits false, and other modes set them true.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Spatial;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Box selection and entity picking (DraftSight-like) with optional phase display filter.
/// </summary>
public static class SelectionService
{
    /// <param name="isWindow">Chọn hẳn bên trong (true). Nếu false → cầu vượt chọn cả thực thể cắt khung.</param>
    public static void SelectByRect(
        ProjectDocument doc,
        Vec2 cornerA,
        Vec2 cornerB,
        SelectionMode mode = SelectionMode.Replace,
        bool? isWindow = null,
        DraftingSettings? settings = null)
    {
        // Corners are normalised so a drag in any direction gives the same box, e.g. A=(5,1),
        // B=(2,4) gives min (2,1) and max (5,4).
        var min = new Vec2(Math.Min(cornerA.X, cornerB.X), Math.Min(cornerA.Y, cornerB.Y));
        var max = new Vec2(Math.Max(cornerA.X, cornerB.X), Math.Max(cornerA.Y, cornerB.Y));
        // With no explicit isWindow, a left-to-right drag (B.X >= A.X) is a window selection and a
        // right-to-left drag is a crossing one; A.X=5, B.X=2 gives crossing.
        bool window = isWindow ?? cornerB.X >= cornerA.X;

        // Only Replace clears, so Add and Remove act on the existing selection.
        if (mode == SelectionMode.Replace) doc.ClearSelection();

        // Broad-phase query (spatial index) — chỉ ứng viên giao khung; ChamKhoi
        // dưới đây giữ là narrow-phase chính xác.
        foreach (var ent in QueryRectCandidates(doc, min, max))
        {
            // Same filter chain as IsSelectable, inlined; an entity whose layer id is not found
            // has a null layer, which skips the layer and viewport-freeze checks.
            if (ent.IsHidden || !MatchesPhaseFilter(ent, settings)) continue;
            var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
            if (layer is { IsVisible: false } or { IsLocked: true }) continue;
            if (doc.KhoaBoiPhienSuaThamChieu(ent)) continue;
            if (IsViewportFrozen(doc, settings, layer)) continue;
            if (IsOutsideViewportClip(doc, settings, ent)) continue;
            bool hit = window
                ? ChamKhoi.TrongKhung(doc, ent, min, max)
                : ChamKhoi.CatKhung(doc, ent, min, max);
            // Misses leave IsSelected untouched, so in Add mode earlier picks survive.
            if (hit)
                ent.IsSelected = mode != SelectionMode.Remove;
        }

        // Only a Replace pick records the box and its window flag; Add and Remove reset it to
        // null.
        doc.LastSelectionRect = mode == SelectionMode.Replace ? (min, max, window) : null;
    }

    /// <summary>Chọn tự do (lasso) — vẽ đường tay bao đối tượng.
    /// <paramref name="isWindow"/>=true → kín trọn bên trong; false → cắt vào.</summary>
    public static int SelectByLasso(
        ProjectDocument doc,
        IReadOnlyList<Vec2> path,
        SelectionMode mode = SelectionMode.Replace,
        bool isWindow = true,
        DraftingSettings? settings = null)
    {
        // Fewer than three points cannot enclose an area; the method returns 0 before clearing,
        // even in Replace mode.
        if (path.Count < 3) return 0;
        if (mode == SelectionMode.Replace) doc.ClearSelection();

        // The padded bounding box of the lasso serves as the broad-phase query.
        var (lMin, lMax) = HopBao(path);
        int dem = 0;
        foreach (var ent in QueryRectCandidates(doc, lMin, lMax))
        {
            if (!IsSelectable(doc, ent, settings)) continue;
            var dinhHinhThat = DuongHinhThat.Cua(doc, ent);
            // Entities that yield no point paths can never be lasso-selected.
            if (dinhHinhThat.Count == 0) continue;
            // Window needs every path inside the lasso without crossing its edge; crossing needs
            // any one path to intersect it.
            bool chon = isWindow
                ? dinhHinhThat.All(d => PolygonSelection.ContainedInPolygon(d, path)
                    && !PolygonSelection.CatBienDaGiac(d, path))
                : dinhHinhThat.Any(d => PolygonSelection.IntersectsPolygon(d, path));
            // The count includes entities deselected in Remove mode.
            if (chon) { ent.IsSelected = mode != SelectionMode.Remove; dem++; }
        }
        return dem;
    }

    /// <summary>Chọn hàng rào (fence) — vẽ gấp khúc, mọi thực thể nó CHẠM đều được chọn.</summary>
    public static int SelectByFence(
        ProjectDocument doc,
        IReadOnlyList<Vec2> fence,
        SelectionMode mode = SelectionMode.Add,
        DraftingSettings? settings = null)
    {
        // A fence needs at least one segment.
        if (fence.Count < 2) return 0;
        if (mode == SelectionMode.Replace) doc.ClearSelection();

        var (lMin, lMax) = HopBao(fence);
        int dem = 0;
        foreach (var ent in QueryRectCandidates(doc, lMin, lMax))
        {
            if (!IsSelectable(doc, ent, settings)) continue;
            var dinhHinhThat = DuongHinhThat.Cua(doc, ent);
            if (dinhHinhThat.Count == 0) continue;
            // Besides true intersection, a vertex lying within 1e-3 of any fence segment also
            // counts as a touch.
            bool chon = dinhHinhThat.Any(d => PolygonSelection.IntersectsFence(d, fence)
                || d.Any(p => NearFence(p, fence)));
            if (chon) { ent.IsSelected = mode != SelectionMode.Remove; dem++; }
        }
        return dem;
    }

    private static (Vec2 lo, Vec2 hi) HopBao(IReadOnlyList<Vec2> diem)
    {
        // Starting from opposite extremes lets the first point set both bounds; callers guard the
        // count because an empty list would leave the box inverted.
        double x1 = double.MaxValue, y1 = x1, x2 = double.MinValue, y2 = x2;
        foreach (var p in diem)
        {
            if (p.X < x1) x1 = p.X; if (p.Y < y1) y1 = p.Y;
            if (p.X > x2) x2 = p.X; if (p.Y > y2) y2 = p.Y;
        }
        // The margin keeps a flat path from giving a zero-height box, e.g. (0,0),(4,0) becomes
        // (-0.001,-0.001) to (4.001,0.001).
        const double m = 1e-3;
        return (new Vec2(x1 - m, y1 - m), new Vec2(x2 + m, y2 + m));
    }

    private static bool NearFence(Vec2 p, IReadOnlyList<Vec2> fence)
    {
        const double tol = 1e-3;
        // Consecutive pairs give n-1 segments; the fence is open, with no closing segment.
        for (int i = 0; i < fence.Count - 1; i++)
            if (DistToSegment(p, fence[i], fence[i + 1]) < tol) return true;
        return false;
    }

    private static double DistToSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // A near-zero-length segment is treated as a point to avoid dividing by almost zero.
        if (len2 < 1e-12) return Vec2.Distance(p, a);
        // The projection is clamped to the segment, e.g. a=(0,0), b=(10,0), p=(12,3) gives t=1.2,
        // clamped to 1, so the distance is from (10,0), which is about 3.606.
        double t = Math.Clamp(Vec2.Dot(p - a, ab) / len2, 0, 1);
        return Vec2.Distance(p, a + ab * t);
    }

    /// <summary>
    /// Shared filter for lasso and fence; it returns false at the first failing check.
    /// </summary>
    private static bool IsSelectable(ProjectDocument doc, Entity ent, DraftingSettings? settings)
    {
        if (ent.IsHidden || !MatchesPhaseFilter(ent, settings)) return false;
        var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
        if (layer is { IsVisible: false } or { IsLocked: true }) return false;
        if (doc.KhoaBoiPhienSuaThamChieu(ent)) return false;
        if (IsViewportFrozen(doc, settings, layer)) return false;
        if (IsOutsideViewportClip(doc, settings, ent)) return false;
        return true;
    }

    /// <summary>
    /// Click to pick ONE entity (top-most). Returns null if nothing within tolerance.
    /// <para>
    /// Layer-visibility / lock filtering is applied <em>inside</em> hit-testing so
    /// OSNAP and click-pick both ignore invisible geometry — a toggled-off layer
    /// must not snap the cursor.
    /// </para>
    /// </summary>
    public static Entity? PickEntity(
        ProjectDocument doc,
        Vec2 world,
        double tol,
        DraftingSettings? settings = null,
        bool includeOffLayers = false,
        bool includeLockedLayers = false,
        bool includeNgoaiTapLamViec = false)
    {
        var hits = PickEntities(doc, world, tol, settings, includeOffLayers, includeLockedLayers, includeNgoaiTapLamViec);
        // The list is sorted bottom to top, so the last entry is the top-most entity.
        return hits.Count > 0 ? hits[^1] : null;
    }

    /// <summary>Mọi thực thể khớp điểm click (theo thứ tự z ActiveEntities, trên nhất cuối) — TT7 duyệt theo chồng.</summary>
    public static List<Entity> PickEntities(
        ProjectDocument doc,
        Vec2 world,
        double tol,
        DraftingSettings? settings = null,
        bool includeOffLayers = false,
        bool includeLockedLayers = false,
        bool includeNgoaiTapLamViec = false)
    {
        var res = new List<Entity>();
        foreach (var ent in QueryNearCandidates(doc, world, tol))
        {
            if (ent.IsHidden || !MatchesPhaseFilter(ent, settings)) continue;
            var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
            if (!includeOffLayers && layer is { IsVisible: false }) continue;
            if (!includeLockedLayers && layer is { IsLocked: true }) continue;
            // The reference-edit lock is bypassed when either includeLockedLayers or
            // includeNgoaiTapLamViec is set.
            if (!includeLockedLayers && !includeNgoaiTapLamViec
                && doc.KhoaBoiPhienSuaThamChieu(ent)) continue;
            if (IsViewportFrozen(doc, settings, layer)) continue;
            // Here the clip test uses the click point, not the entity extent as the box paths do.
            if (settings is not null
                && ViewportClipOverrides.IsPointOutsideClip(doc, settings, world)) continue;
            if (ChamKhoi.Cham(doc, ent, world, tol))
                res.Add(ent);
        }

        // Sắp theo vị trí z trong ActiveEntities (dưới←trên).
        if (res.Count > 1)
        {
            // Ranks come from each entity's position in ActiveEntities; ids not found rank
            // int.MaxValue and sort to the top.
            var thuTu = new Dictionary<Guid, int>();
            int k = 0;
            foreach (var e in doc.ActiveEntities) thuTu[e.Id] = k++;
            res.Sort((a, b) =>
                (thuTu.TryGetValue(a.Id, out int ia) ? ia : int.MaxValue)
                    .CompareTo(thuTu.TryGetValue(b.Id, out int ib) ? ib : int.MaxValue));
        }
        return res;
    }

    public static void SelectWithGroupExpand(
        ProjectDocument doc,
        Entity hit,
        SelectionMode mode = SelectionMode.Replace,
        DraftingSettings? settings = null)
    {
        if (mode == SelectionMode.Replace) doc.ClearSelection();

        // Bit 1 of PickStyle turns group expansion on; with no settings it is always on.
        bool expandGroup = settings is null || (settings.PickStyle & 1) != 0;
        var ids = expandGroup
            ? DocumentGroups.ExpandMembers(doc, hit.Id).ToList()
            : new List<Entity>();

        // With no group members, or expansion off, the hit entity alone is set without running the
        // filter chain.
        if (ids.Count == 0)
        {
            hit.IsSelected = mode != SelectionMode.Remove;
            return;
        }

        // Members go through the full filter chain, so filtered members, possibly including the
        // hit itself, are left unchanged.
        foreach (var ent in ids)
        {
            if (ent.IsHidden || !MatchesPhaseFilter(ent, settings)) continue;
            var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
            if (layer is { IsVisible: false } or { IsLocked: true }) continue;
            if (doc.KhoaBoiPhienSuaThamChieu(ent)) continue;
            if (IsViewportFrozen(doc, settings, layer)) continue;
            if (IsOutsideViewportClip(doc, settings, ent)) continue;
            ent.IsSelected = mode != SelectionMode.Remove;
        }
    }

    public static Grip? HitGrip(ProjectDocument doc, Vec2 world, double tol)
    {
        // Returns the first grip within tol in selection order, not the nearest one.
        foreach (var ent in doc.SelectedEntities())
            foreach (var g in ent.GetGrips())
                if (Vec2.Distance(world, g.Position) <= tol)
                    return g;
        return null;
    }

    private static IEnumerable<Entity> QueryRectCandidates(ProjectDocument doc, Vec2 min, Vec2 max)
    {
        var index = doc.GetSpatialIndex();
        // An empty index makes every active entity a candidate, so the narrow phase still sees
        // everything.
        if (index.EntityCount == 0)
            return doc.ActiveEntities;
        return index.Query(min, max);
    }

    private static IEnumerable<Entity> QueryNearCandidates(ProjectDocument doc, Vec2 world, double tol)
    {
        var index = doc.GetSpatialIndex();
        if (index.EntityCount == 0)
            return doc.ActiveEntities;
        return index.QueryNear(world, tol);
    }

    private static bool MatchesPhaseFilter(Entity ent, DraftingSettings? settings) =>
        PhaseSelectionFilter.IsSelectable(ent, settings);

    private static bool IsViewportFrozen(ProjectDocument doc, DraftingSettings? settings, Layer? layer)
    {
        // With no settings or no matching layer, nothing counts as frozen.
        if (settings is null || layer is null) return false;
        return ViewportLayerOverrides.IsLayerHiddenInView(doc, settings, layer.Name);
    }

    /// <summary>
    /// Without settings, no entity is treated as clipped.
    /// </summary>
    private static bool IsOutsideViewportClip(ProjectDocument doc, DraftingSettings? settings, Entity ent) =>
        settings is not null && ViewportClipOverrides.IsEntityOutsideClip(doc, settings, ent);
}
