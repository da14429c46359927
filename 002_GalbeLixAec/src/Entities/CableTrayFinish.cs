namespace GalbeLix.Aec.Entities;

/// <summary>Lớp hoàn thiện bề mặt máng cáp.</summary>
public enum CableTrayFinish
{
    Unspecified,
    PreGalvanized,
    HotDipGalvanized,
    PowderCoated,
    StainlessSteel,
}
