namespace GalbeLix.Aec.Entities;

/// <summary>Lối đi dây: trần, sàn hay tường.</summary>
public enum WireRoute
{
    Ceiling,
    Floor,
    Wall,
}
