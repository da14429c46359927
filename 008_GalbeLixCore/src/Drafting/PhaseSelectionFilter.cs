using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Chọn theo phase đang hiển thị.
/// </summary>
public static class PhaseSelectionFilter
{
    /// <summary>
    /// <paramref name="filter"/> rỗng → mọi thực thể được chọn. Có phase → chỉ <see cref="Entity.PhaseName"/> khớp (bỏ qua hoa thường).
    /// </summary>
    public static bool IsSelectable(Entity ent, string? filter)
    {
        // Whitespace-only counts as no filter, so every entity passes.
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // Only the filter is trimmed, so a PhaseName with surrounding spaces never matches.
        return string.Equals(ent.PhaseName, filter.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No settings means no filtering.
    /// </summary>
    public static bool IsSelectable(Entity ent, DraftingSettings? settings) =>
        settings is null || IsSelectable(ent, settings.ActivePhaseFilter);

    /// <summary>Gắn filter từ UI.</summary>
    public static void ApplyTo(DraftingSettings settings, string filter) =>
        settings.ActivePhaseFilter = filter.Trim();
}
