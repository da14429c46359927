namespace GalbeLix.Core.Commands;

/// <summary>
/// The full classification a <c>arch purge</c> run works from: the items that will actually be
/// removed (<see cref="Purgeable"/>), the items that are deliberately skipped
/// (<see cref="InUse"/>), and counts of special cases.
/// </summary>
public sealed class PurgeInventory
{
    /// <summary>
    /// Orphaned items safe to remove.
    /// </summary>
    public required IReadOnlyList<PurgeItem> Purgeable { get; init; }

    /// <summary>
    /// Items that are deliberately skipped — see <see cref="PurgeInUseItem"/>.
    /// </summary>
    public required IReadOnlyList<PurgeInUseItem> InUse { get; init; }

    /// <summary>
    /// Count of degenerate data rows whose payload is empty or absent.
    /// </summary>
    public int ZeroLengthCount { get; init;
    }

    /// <summary>
    /// Count of entries whose text is empty.
    /// </summary>
    public int EmptyTextCount { get; init; }

    /// <summary>Count of orphaned entries.</summary>
    public int OrphanedCount { get; init; }
}
