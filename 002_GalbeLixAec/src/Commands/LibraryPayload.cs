using GalbeLix.Aec.Styles;
using System.Collections.Generic;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Container for wall, door and window styles plus the shared materials; each list starts empty
/// rather than null.
/// </summary>
public sealed class LibraryPayload
{
    public List<WallStyle> Walls { get; set; } = new();
    public List<DoorStyle> Doors { get; set; } = new();
    public List<WindowStyle> Windows { get; set; } = new();
    /// <summary>
    /// Vật liệu dùng chung của thư viện (<see cref="MaterialDefinition"/>).
    /// </summary>
    public List<MaterialDefinition> Materials { get; set; } = new();
}
