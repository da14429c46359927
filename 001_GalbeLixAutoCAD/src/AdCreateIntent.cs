using System.Collections.Generic;

namespace GalbeLix.AutoCAD;

/// <summary>
/// One row of an AdCreateIntent[] bridge script. Plain data:
/// <paramref name="Command"/> is the AD command the row stands for,
/// <paramref name="SourceEntityId"/> the entity it came from and
/// <paramref name="Parameters"/> its named parameter bag.
/// </summary>
public sealed record AdCreateIntent(
    string Command,
    System.Guid SourceEntityId,
    IReadOnlyDictionary<string, object> Parameters);

/// <summary>
/// Parameter-bag keys used by <see cref="AdCreateIntent.Parameters"/>.
/// </summary>
public static class AdBridgeParamKeys
{
    /// <summary>
    /// Each value is the literal key stored in and looked up from the bag, so renaming a constant
    /// is harmless but editing its string changes the key every bag uses.
    /// </summary>
    public const string StartX = "startX";
    public const string StartY = "startY";
    public const string EndX = "endX";
    public const string EndY = "endY";
    public const string Thickness = "thickness";
    public const string StyleName = "styleName";
    public const string Reversed = "reversed";

    /// <summary>
    /// The blank-line groups carry no meaning in code; nothing here restricts which keys one bag
    /// may hold or what value type each key carries.
    /// </summary>
    public const string HostWallSourceId = "hostWallSourceId";
    public const string Parameter = "parameter";
    public const string Width = "width";
    public const string SwingLeft = "swingLeft";
    public const string Tag = "tag";

    public const string CenterX = "centerX";
    public const string CenterY = "centerY";
    public const string Depth = "depth";
    public const string HeightMm = "heightMm";

    public const string LevelId = "levelId";
    public const string LevelName = "levelName";
    public const string Boundary = "boundary";
    public const string SpaceName = "spaceName";
    public const string AreaOverride = "areaOverride";

    public const string SlopePercent = "slopePercent";
    public const string EaveHeightMm = "eaveHeightMm";

    public const string Run = "run";
    public const string RiserCount = "riserCount";
    public const string MullionSpacing = "mullionSpacing";

    public const string Path = "path";
}
