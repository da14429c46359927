namespace GalbeLix.Core.Commands;

/// <summary>
/// An item <c>arch purge</c> deliberately does NOT remove, with the reasons it was skipped,
/// so <c>arch purge</c> can say why it didn't clean something up.
/// </summary>
public sealed class PurgeInUseItem
{
    /// <summary>Which table the skipped item belongs to.</summary>
    public required PurgeCategory Category { get; init; }

    /// <summary>The item's own identifier within that category's id space.</summary>
    public required string Name { get; init; }

    /// <summary>All applicable reasons this item was skipped.</summary>
    public required IReadOnlyList<PurgeReason> Reasons { get; init; }

    /// <summary>
    /// How many surviving elements currently reference this item.
    /// </summary>
    public int UsageCount { get; init; }

    /// <summary>
    /// Representative surviving uses, as (tag, description) pairs.
    /// </summary>
    public IReadOnlyList<(string Tag, string What)> Uses { get; init; } = Array.Empty<(string, string)>();
}
