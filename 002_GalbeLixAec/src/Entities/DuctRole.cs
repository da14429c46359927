namespace GalbeLix.Aec.Entities;

/// <summary>Vai trò ống gió: ống chính hay ống nhánh.</summary>
public enum DuctRole
{
    Main,
    Branch,
}
