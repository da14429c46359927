namespace GalbeLix.Aec.Entities;

/// <summary>Dàn lạnh hay dàn nóng.</summary>
public enum AcUnitKind
{
    Indoor,
    Outdoor,
}
