namespace GalbeLix.Aec.Styles;

/// <summary>Vai trò một lớp cấu tạo tường (đủ 6 vai trò S/F/I/C/W/A).</summary>
public enum WallLayerRole
{
    Structure,
    Finish,
    Insulation,
    Cladding,
    Waterproofing,
    AirGap,
}
