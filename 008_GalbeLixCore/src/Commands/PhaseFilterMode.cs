namespace GalbeLix.Core.Commands;

/// <summary>PHASEMODE: mọi phase đều hiện, hay chỉ phase của PHFILTER.</summary>
public enum PhaseFilterMode
{
    All,
    Filtered,
}
