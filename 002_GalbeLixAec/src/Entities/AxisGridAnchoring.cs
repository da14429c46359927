using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Giữ các thanh AEC bám theo giao trục mà chúng neo vào (<see cref="AxisGridAnchor"/>).
/// </summary>
public static class AxisGridAnchoring
{
    public const string KindColumn       = "cột→lưới trục";
    public const string KindBeamStart    = "dầm→lưới trục (đầu)";
    public const string KindBeamEnd      = "dầm→lưới trục (cuối)";

    /// <summary>
    /// Đặt lại mọi thanh có neo theo các lưới trục trong cùng tập; trả số thanh đã đổi.
    /// Tập null hoặc rỗng → 0.
    /// </summary>
    public static int Sync(IReadOnlyCollection<Entity>? entities)
    {
        if (entities is null || entities.Count == 0) return 0;
        Dictionary<Guid, AecAxisGrid>? vk = null;
        // A later grid with the same Id replaces an earlier one. The dictionary is created only
        // when a grid exists, so a set with no grids returns 0.
        foreach (var e in entities) if (e is AecAxisGrid g) (vk ??= new())[g.Id] = g;
        if (vk is null) return 0;

        int moi = 0;
        foreach (var e in entities)
        {
            if (e is AecColumn c)
            {
                if (vk.TryGetValue(c.GridAnchor.GridId, out var g) && c.ResolveFromGrid(g)) moi++;
            }
            else if (e is AecBeam b)
            {
                bool doi = false;
                if (vk.TryGetValue(b.StartAnchor.GridId, out var g1)) doi |= b.ResolveFromGrid(g1);
                // ResolveFromGrid takes a grid, not an end. When both ends share one grid it is
                // called once, and the end grid is looked up only when it differs.
                if (b.EndAnchor.GridId != b.StartAnchor.GridId
                    && vk.TryGetValue(b.EndAnchor.GridId, out var g2))   doi |= b.ResolveFromGrid(g2);
                // A beam counts once, even when both ends changed.
                if (doi) moi++;
            }
        }
        return moi;
    }

    /// <summary>
    /// Hấp thụ độ lệch của các thanh vào offset neo đối với một lưới; trả số thanh đã đổi.
    /// </summary>
    public static int AbsorbDriftToGrid(AecAxisGrid grid, IEnumerable<Entity>? entities)
    {
        if (grid is null || entities is null) return 0;
        int moi = 0;
        foreach (var e in entities)
        {
            bool doi = e switch
            {
                AecColumn c => c.AbsorbDriftFrom(grid),
                AecBeam b   => b.AbsorbDriftFrom(grid),
                _           => false,
            };
            if (doi) moi++;
        }
        return moi;
    }

    /// <summary>Như <see cref="AbsorbDriftToGrid"/>, với các lưới trục tìm trong cùng tập.</summary>
    public static int AbsorbDrift(IReadOnlyCollection<Entity>? entities)
    {
        if (entities is null || entities.Count == 0) return 0;
        Dictionary<Guid, AecAxisGrid>? vk = null;
        foreach (var e in entities) if (e is AecAxisGrid g) (vk ??= new())[g.Id] = g;
        if (vk is null) return 0;

        int moi = 0;
        foreach (var e in entities)
        {
            if (e is AecColumn c)
            {
                if (vk.TryGetValue(c.GridAnchor.GridId, out var g) && c.AbsorbDriftFrom(g)) moi++;
            }
            else if (e is AecBeam b)
            {
                bool doi = false;
                if (vk.TryGetValue(b.StartAnchor.GridId, out var g1)) doi |= b.AbsorbDriftFrom(g1);
                if (b.EndAnchor.GridId != b.StartAnchor.GridId
                    && vk.TryGetValue(b.EndAnchor.GridId, out var g2))   doi |= b.AbsorbDriftFrom(g2);
                if (doi) moi++;
            }
        }
        return moi;
    }

    /// <summary>
    /// Đặt lại các thanh trong <paramref name="entities"/> theo một lưới; trả số thanh đã đổi.
    /// </summary>
    public static int SyncToGrid(AecAxisGrid grid, IEnumerable<Entity>? entities)
    {
        // No anchor filtering happens here. Every column and beam is handed this grid, and its own
        // method decides.
        if (grid is null || entities is null) return 0;
        int moi = 0;
        foreach (var e in entities)
        {
            bool doi = e switch
            {
                AecColumn c => c.ResolveFromGrid(grid),
                AecBeam b   => b.ResolveFromGrid(grid),
                _           => false,
            };
            if (doi) moi++;
        }
        return moi;
    }

    /// <summary>Các neo của một thực thể: cột có một, dầm có đầu và cuối.</summary>
    public static IEnumerable<(Entity Member, string Kind, AxisGridAnchor Anchor)> Anchors(Entity e)
    {
        // yield break makes a column produce exactly one anchor.
        if (e is AecColumn c) { yield return (c, KindColumn, c.GridAnchor); yield break; }
        if (e is AecBeam b)
        {
            // Both ends are yielded even when unanchored. Callers filter with IsAnchored.
            yield return (b, KindBeamStart, b.StartAnchor);
            yield return (b, KindBeamEnd, b.EndAnchor);
        }
    }

    /// <summary>
    /// Kiểm tra neo: lưới đã mất, giao trục không còn, hoặc thanh lệch khỏi điểm neo quá
    /// <see cref="AxisGridAnchor.DungSaiMm"/>.
    /// </summary>
    public static IReadOnlyList<AxisAnchorIssue> Audit(IReadOnlyCollection<Entity>? entities)
    {
        var ket = new List<AxisAnchorIssue>();
        if (entities is null || entities.Count == 0) return ket;
        var lưới = new Dictionary<Guid, AecAxisGrid>();
        foreach (var e in entities) if (e is AecAxisGrid g) lưới[g.Id] = g;

        foreach (var e in entities)
            foreach (var (member, kind, neo) in Anchors(e))
            {
                if (!neo.IsAnchored) continue;
                if (!lưới.TryGetValue(neo.GridId, out var g))
                    { ket.Add(new(member, kind, AxisAnchorFault.MatLuoi, "lưới trục đã mất khỏi bản vẽ")); continue; }
                if (!neo.TryResolve(g, out var giaoHienTai))
                    { ket.Add(new(member, kind, AxisAnchorFault.MatTruc, $"lưới không còn {neo.MoTa(null)}")); continue; }
                // The member is compared against the resolved anchor point, which already includes
                // the offset, not against the bare intersection.
                var tai = DiemHienTai(member, kind, giaoHienTai);
                var lech = Vec2.Distance(tai, giaoHienTai);
                // Strictly greater than, matching the <= check in TryAbsorb. A drift Audit reports
                // is exactly one that AbsorbDrift would fold into the offset, and exactly 0.5 mm
                // is reported by neither.
                if (lech > AxisGridAnchor.DungSaiMm)
                    ket.Add(new(member, kind, AxisAnchorFault.LechNeo,
                        $"lệch {lech:0.#} mm khỏi giao trục {neo.MoTa(g)}"));
            }
        return ket;
    }

    /// <summary>
    /// For a beam, any kind other than KindBeamEnd reads Start. For other entity types the anchor
    /// point itself is returned, so the distance is 0 and no issue is raised.
    /// </summary>
    private static Vec2 DiemHienTai(Entity member, string kind, Vec2 macDinh)
        => member switch
        {
            AecColumn c => c.Center,
            AecBeam b   => kind == KindBeamEnd ? b.End : b.Start,
            _           => macDinh,
        };
}
