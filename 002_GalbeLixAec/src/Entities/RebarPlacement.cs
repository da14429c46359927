namespace GalbeLix.Aec.Entities;

/// <summary>Vị trí thanh thép trên tiết diện.</summary>
public enum RebarPlacement
{
    Bottom,
    Top,
    Perimeter,
}
