namespace GalbeLix.Aec.Model;

/// <summary>
/// The depth a pair of boxes may be caught inside before it counts as a clash, in millimetres.
/// </summary>
public sealed record NguongVaCham(
    double HoCungHeMm          = 25,
    double HoKhacHeMm          = 50,
    double HoNuocTrenDienMm    = 300)
{
    /// <summary>The largest threshold, used when one clash query has to cover every layer.</summary>
    public double LonNhatMm => Math.Max(HoCungHeMm, Math.Max(HoKhacHeMm, HoNuocTrenDienMm));
}
