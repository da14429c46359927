namespace GalbeLix.Aec.Model;

/// <summary>Hệ MEP của một tuyến: nước, gió, điện.</summary>
public enum HeMep
{
    Nuoc,
    Gio,
    Dien,
}
