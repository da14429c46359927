namespace GalbeLix.Core.Commands;

/// <summary>Cách hiển thị theo phase (DraftingSettings.PhaseDisplayMode); mặc định hiện mọi phase.</summary>
public enum PhaseFilterMode
{
    All,
}
