namespace GalbeLix.Core.Drafting;

/// <summary>Hướng nhìn mặt đứng; Front là mặt phía nam.</summary>
public enum ElevationView
{
    South,
    North,
    East,
    West,

    Front = South,
}
