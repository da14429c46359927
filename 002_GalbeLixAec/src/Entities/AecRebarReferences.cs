using System;
using GalbeLix.Core.Entities;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Đăng ký kiểu quan hệ giữa thép và <see cref="AecReinforcement.HostMemberId"/> —
/// để xoá cấu kiện chứa thép cũng dọn luôn các tham chiếu bị mồ côi.
/// </summary>
public static class AecRebarReferences
{
    public const string KindHost = "thép→cấu kiện";

    public static void Register()
    {
        EntityReferenceRegistry.Register(
            KindHost,
            getTarget: e => e is AecReinforcement t ? t.HostMemberId : null,
            setTarget: (e, id) =>
            {
                if (e is AecReinforcement t)
                    t.HostMemberId = id.HasValue ? id.Value : Guid.Empty;
            });
    }
}
