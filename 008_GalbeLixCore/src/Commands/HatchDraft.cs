/*
 * Holds the in-memory state of a hatch creation dialog as mutable properties with defaults, next
 * to enums naming the choices for pattern type, origin, draw order, transparency, island style and
 * retained boundary type. Building a draft from drafting settings and validating it both hand off
 * to HatchDialogEngine, passing the optional laMauNap predicate through unchanged. SetType changes
 * the pattern type and fills a blank custom name from the engine's custom names. PatternName
 * derives the effective pattern from Type.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public enum HatchPatternType { Predefined, UserDefined, Custom }

public enum HatchOriginKind { CurrentOrigin, Specified }

public enum HatchDrawOrder
{
    DoNotAssign,
    SendToBack,
    BringToFront,
    SendBehindBoundary,
    BringInFrontOfBoundary,
}

public enum HatchTransparencyKind { UseCurrent, ByLayer, ByBlock, Value }

public enum HatchIslandStyle { Normal, Outer, Ignore }
public enum HatchRetainType { Polyline, Region }

/// <summary>Bản nháp trạng thái hộp thoại HatchCreation trong RAM.</summary>
public sealed class HatchDraft
{
    public HatchPatternType Type { get; set; }
    public string PredefinedName { get; set; } = "ANSI31";
    public string CustomName { get; set; } = "";
    public int? Color { get; set; }
    public int? ColorRgb { get; set; }
    public int Background { get; set; }
    public double Angle { get; set; }
    public double Scale { get; set; } = 1;
    public bool Double { get; set; }
    public bool RelativeToPaper { get; set; }
    public double Spacing { get; set; } = 50;
    public HatchOriginKind OriginKind { get; set; }
    public Vec2 OriginPoint { get; set; } = Vec2.Zero;
    public bool DefaultToExtents { get; set; }
    public int ExtentsCorner { get; set; } = 1;
    public bool StoreAsDefaultOrigin { get; set; }
    public bool Associative { get; set; } = true;
    public bool Annotative { get; set; }
    public bool CreateSeparate { get; set; }
    public HatchTransparencyKind TransparencyKind { get; set; }
    public int TransparencyValue { get; set; }
    public HatchDrawOrder DrawOrder { get; set; } = HatchDrawOrder.SendBehindBoundary;
    public string Layer { get; set; } = ".";
    public bool IslandDetection { get; set; } = true;
    public HatchIslandStyle IslandStyle { get; set; } = HatchIslandStyle.Outer;
    public bool RetainBoundaries { get; set; }
    public HatchRetainType RetainType { get; set; }
    public double GapTolerance { get; set; }
    public bool InheritSourceOrigin { get; set; } = true;
    public bool GradientActive { get; set; }
    public int GradientName { get; set; } = 1;
    public double GradientAngle { get; set; }
    public bool GradientTwoColors { get; set; } = true;
    public int GradientColor1 { get; set; } = 5;
    public int GradientColor2 { get; set; } = 2;
    public double GradientTint { get; set; } = 1;
    public bool GradientCentered { get; set; } = true;

    /// <summary>
    /// UserDefined always yields "LINE" whatever the stored names are, Custom yields CustomName
    /// even when it is empty, and Predefined falls to PredefinedName, so a fresh draft reports
    /// "ANSI31".
    /// </summary>
    public string PatternName => Type switch
    {
        HatchPatternType.UserDefined => "LINE",
        HatchPatternType.Custom      => CustomName,
        _                            => PredefinedName,
    };

    /// <summary>
    /// Returns whatever HatchDialogEngine.NapTuBienHeThong builds from the settings; laMauNap may
    /// be null.
    /// </summary>
    public static HatchDraft From(DraftingSettings s, Func<string, bool>? laMauNap = null) =>
        HatchDialogEngine.NapTuBienHeThong(s, laMauNap);

    public void SetType(HatchPatternType type, IEnumerable<string>? mauNap = null)
    {
        // Type is assigned before the check, so it changes even when no custom name is filled in.
        Type = type;
        // Only a switch to Custom with a blank or whitespace CustomName is filled; an existing
        // custom name is kept, and when the engine yields no names the name becomes "" rather than
        // null.
        if (type == HatchPatternType.Custom && string.IsNullOrWhiteSpace(CustomName))
            CustomName = HatchDialogEngine.CustomNames(mauNap).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// The error list comes straight from HatchDialogEngine.Validate for this draft.
    /// </summary>
    public IReadOnlyList<HatchDraftError> Validate(Func<string, bool>? laMauNap = null) =>
        HatchDialogEngine.Validate(this, laMauNap);
}
