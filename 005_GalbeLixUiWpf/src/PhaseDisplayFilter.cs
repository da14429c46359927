using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Ui.Wpf;

/// <summary>Lọc hiển thị theo phase: PHASEMODE = All hiện mọi vật, Filtered chỉ hiện phase của PHFILTER.</summary>
public static class PhaseDisplayFilter
{
    public static bool IsVisible(Entity ent, DraftingSettings settings) =>
        settings.PhaseDisplayMode == PhaseFilterMode.All || PhaseSelectionFilter.IsSelectable(ent, settings);
}
