namespace GalbeLix.Core.Drafting;

/// <summary>Loại chú thích QLEADER: MText hoặc không có.</summary>
public enum LoaiChuThichQLeader
{
    MtText,
    Khong,

    MText = MtText,
    DongChu = MtText,
}
