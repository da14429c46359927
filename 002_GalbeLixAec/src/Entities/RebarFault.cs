namespace GalbeLix.Aec.Entities;

/// <summary>Lỗi kiểm tra cốt thép.</summary>
public enum RebarFault
{
    DiameterNotStandard,
    NoHost,
    CoverTooThin,
    DoesNotFit,
    BarsClash,
}
