namespace GalbeLix.Aec.Entities;

/// <summary>Miệng gió cấp hay hồi.</summary>
public enum AirTerminalKind
{
    Supply,
    Return,
}
