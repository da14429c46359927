namespace GalbeLix.Core.Drafting;

/// <summary>Nhóm kiểu nét để vẽ nhanh trên màn hình/khi in: liền, theo lớp, nét đứt, nét chuyền (gạch-chấm).</summary>
public enum KieuNet
{
    Lien,
    TheoLop,
    Dashed,
    Center,

    NetDut = Dashed,
    NetChuyen = Center,
}
