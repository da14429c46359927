namespace GalbeLix.Core.Drafting;

/// <summary>SELECTIONCYCLING: 0 Off, 1 On, 2 On kèm danh sách chọn.</summary>
public enum SelectionCycling
{
    Off = 0,
    On = 1,
    OnWithList = 2,
    CommandLine = OnWithList,
}
