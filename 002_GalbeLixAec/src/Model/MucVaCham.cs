namespace GalbeLix.Aec.Model;

/// <summary>Cấp va chạm MEP, nhẹ đến nặng.</summary>
public enum MucVaCham
{
    HoHep,
    ChongLan,
    DamKetCau,
}
