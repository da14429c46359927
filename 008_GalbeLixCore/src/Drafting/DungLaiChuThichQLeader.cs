namespace GalbeLix.Core.Drafting;

/// <summary>Dùng lại chú thích QLEADER: không, lần kế tiếp, hiện tại.</summary>
public enum DungLaiChuThichQLeader
{
    Khong,
    KeTiep,
    HienTai,

    LanKeTiep = KeTiep,
}
