namespace GalbeLix.Aec.Entities;

/// <summary>Tiết diện ống gió.</summary>
public enum DuctShape
{
    Rectangular,
    Round,
}
