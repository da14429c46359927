namespace GalbeLix.Core.Entities;

/// <summary>Khai các tham chiếu nội bộ của các lớp Entity lõi (kích thước↔tường):
/// kích thước neo tường qua <see cref="CadDimension.HostWallId"/>.
/// Gọi một lần từ <c>GalbeLix.Avalonia/Adapters/CadEntityReferences.cs</c>.</summary>
public static class CoreEntityReferences
{
    /// <summary>
    /// Flag that guards the single registration; it is not synchronized.
    /// </summary>
    private static bool _daKhai;

    /// <summary>Đăng ký reference kích thước↔tường (idempotent).</summary>
    public static void Register()
    {
        // Repeat calls return early, so the reference is never registered twice.
        if (_daKhai) return;
        _daKhai = true;
        EntityReferenceRegistry.Register("kích thước→tường",
            e => e is CadDimension d ? d.HostWallId : null,
            (e, id) => { if (e is CadDimension d) d.HostWallId = id; });
    }
}
