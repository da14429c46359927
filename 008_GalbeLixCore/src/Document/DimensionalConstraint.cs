using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

public enum DimensionalConstraintKind
{
    Aligned,
    Linear,
    Vertical,
    Angular,
    Radius,
    Diameter,
}

/// <summary>Rang buoc thu evrofen: mot ten dinh danh va mot gia tri so.</summary>
public sealed class DimensionalConstraint
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DimensionalConstraintKind Kind { get; set; }
    public Guid FirstId { get; set; }
    public Guid SecondId { get; set; }

    /// <summary>
    /// How Value is read depends on Kind. Describe prints it to at most three decimals.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// Matches either end, so a constraint whose two ends are the same entity still matches that
    /// Id.
    /// </summary>
    public bool Involves(Guid id) => FirstId == id || SecondId == id;
}
