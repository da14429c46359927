namespace GalbeLix.Aec.Entities;

using GalbeLix.Core.Entities;

/// <summary>
/// Đăng ký (một lần) các tham chiếu thiết bị vệ sinh → ống cấp / ống thoát
/// với <c>EntityReferenceRegistry</c>.
/// </summary>
public static class AecPlumbingReferences
{
    public const string KindFixtureToSupply = "thiết bị vệ sinh→ống cấp";
    public const string KindFixtureToDrain = "thiết bị vệ sinh→ống thoát";
    private static bool _daKhai;

    public static void Register()
    {
        // Guards against registering the two reference kinds twice; the flag is not synchronised
        // across threads.
        if (_daKhai) return;
        _daKhai = true;
        EntityReferenceRegistry.Register(KindFixtureToSupply,
            e => e is AecPlumbingFixture f ? f.SupplyPipeId : null,
            (e, id) => { if (e is AecPlumbingFixture f) f.SupplyPipeId = id ?? Guid.Empty; });
        EntityReferenceRegistry.Register(KindFixtureToDrain,
            e => e is AecPlumbingFixture f ? f.DrainPipeId : null,
            (e, id) => { if (e is AecPlumbingFixture f) f.DrainPipeId = id ?? Guid.Empty; });
    }
}
