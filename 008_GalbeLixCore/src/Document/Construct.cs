using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Mot Construct = nhom cac entity cua mot tang (LevelId).
/// </summary>
public sealed class Construct
{
    /// <summary>
    /// Starts as an empty list, so callers can add entities without a null check.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Construct";
    public Guid LevelId { get; set; }
    public List<Entity> Entities { get; set; } = [];
}
