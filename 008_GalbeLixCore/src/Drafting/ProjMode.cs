namespace GalbeLix.Core.Drafting;

/// <summary>PROJMODE: phép chiếu cạnh cắt/biên khi TRIM/EXTEND (0 None, 1 UCS, 2 View).</summary>
public enum ProjMode
{
    None = 0,
    Ucs = 1,
    View = 2,
}
