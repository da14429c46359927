using System;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Đăng ký các tham chiếu giữa entity vào <see cref="EntityReferenceRegistry"/>:
/// ô mở → tường chủ, cột → lưới trục, dầm → lưới trục ở đầu và cuối.
/// </summary>
public static class AecEntityReferences
{
    private static bool _daKhai;

    public static void Register()
    {
        // The flag makes repeated calls do nothing, so each kind is registered only once.
        if (_daKhai) return;
        _daKhai = true;

        // Clearing the host reference stores Guid.Empty rather than leaving the old wall id in
        // place.
        EntityReferenceRegistry.Register("ô mở→tường",
            e => (e as AecHostedOpening)?.HostWallId,
            (e, id) => { if (e is AecHostedOpening o) o.HostWallId = id ?? Guid.Empty; });

        // Neo của cột/dầm là định danh lưới trục.
        EntityReferenceRegistry.Register("cột→lưới trục",
            e => (e as AecColumn)?.GridAnchor.GridId,
            (e, id) => { if (e is AecColumn c) c.GridAnchor = c.GridAnchor.WithGrid(id); });
        // A beam's start and end anchors are registered separately so that each end can be
        // relinked on its own.
        EntityReferenceRegistry.Register("dầm→lưới trục (đầu)",
            e => (e as AecBeam)?.StartAnchor.GridId,
            (e, id) => { if (e is AecBeam b) b.StartAnchor = b.StartAnchor.WithGrid(id); });
        EntityReferenceRegistry.Register("dầm→lưới trục (cuối)",
            e => (e as AecBeam)?.EndAnchor.GridId,
            (e, id) => { if (e is AecBeam b) b.EndAnchor = b.EndAnchor.WithGrid(id); });
    }
}
