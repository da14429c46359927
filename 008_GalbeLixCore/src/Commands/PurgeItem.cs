namespace GalbeLix.Core.Commands;

/// <summary>
/// A single item that <c>arch purge</c> will remove from the model, identified by its
/// <see cref="PurgeCategory"/> plus an identifier in that category's own id space.
/// </summary>
/// <param name="Category">Which table the orphaned item belongs to.</param>
/// <param name="Name">The item's own identifier within that category's id space.</param>
public sealed record PurgeItem(PurgeCategory Category, string Name);
