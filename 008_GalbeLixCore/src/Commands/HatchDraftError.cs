namespace GalbeLix.Core.Commands;

/// <summary>Ô nhập sai đầu tiên của hộp thoại HATCH (None = hợp lệ).</summary>
public enum HatchDraftError
{
    None,
    Scale,
    Angle,
    Spacing,
    Origin,
    GapTolerance,
    Transparency,
    CustomPatternMissing,
}
