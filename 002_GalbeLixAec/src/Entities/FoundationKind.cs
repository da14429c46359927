namespace GalbeLix.Aec.Entities;

/// <summary>Móng đơn hay móng băng.</summary>
public enum FoundationKind
{
    Isolated,
    Strip,
}
