namespace GalbeLix.Core.Commands;

/// <summary>Việc phiên HATCH làm thay hộp thoại: chỉ điểm trong (Pick) hay chỉ điểm rồi tô ngay (Direct), gom đối tượng biên, gom tập biên, bỏ biên, xem, xem trước, chỉ gốc mẫu, lấy mẫu từ hatch nguồn, hay tô các biên đã gom (Apply).</summary>
public enum HatchSessionMode
{
    Pick,
    Direct,
    CollectObjects,
    CollectBoundarySet,
    Remove,
    View,
    Preview,
    PickOrigin,
    PickSource,
    Apply,
}
