namespace GalbeLix.Core.Entities;

/// <summary>Loại grip — quyết định hình vẽ và cách kéo.</summary>
public enum GripKind
{
    Normal,
    Endpoint,
    Midpoint,
    Center,
    Vertex,
    Corner,
    Move,
    Parameter,
    Edit,
    Custom,
    Generic,
    MidMove,
}
