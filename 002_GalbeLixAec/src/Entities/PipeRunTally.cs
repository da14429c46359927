namespace GalbeLix.Aec.Entities;

/// <summary>
/// What a pipe run serves, and whether it holds its fall — the tally a run is
/// sized and graded against.
/// </summary>
/// <param name="FixtureCount">Fixtures discharging into it.</param>
/// <param name="LargestStubMm">The largest stub entering it — what sizes it.</param>
/// <param name="Undersized">Whether its size is smaller than LargestStubMm demands.</param>
/// <param name="PlanLengthMm">Its length on plan: the two ends' distance, not the path's.</param>
/// <param name="FallMm">Inlet rise minus outlet rise; <c>0</c> when the slope is unchecked.</param>
/// <param name="Slope">
/// FallMm over plan length — dimensionless, so millimetres cancel. <c>0</c> when the
/// slope is unchecked or the run is plan-zero.
/// </param>
/// <param name="MinimumSlope">What the run's diameter demands; <c>0</c> when unchecked.</param>
/// <param name="SlopeChecked">
/// Whether the slope was measured at all. A switch, because the run's size is
/// separate: most runs have one stub end at the stack or building drain, and most
/// topographies carry no elevation on the stub elements. Size and slope stand alone.
/// </param>
/// <param name="Backfall">Outlet higher than inlet — sewage running the wrong way.</param>
/// <param name="TooFlat">Graded, but flatter than what the diameter demands.</param>
public readonly record struct PipeRunTally(
    int FixtureCount,
    double LargestStubMm,
    bool Undersized,
    double PlanLengthMm,
    double FallMm,
    double Slope,
    double MinimumSlope,
    bool SlopeChecked,
    bool Backfall,
    bool TooFlat);
