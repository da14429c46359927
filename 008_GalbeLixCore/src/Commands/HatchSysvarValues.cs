using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Per-document values of the HATCH command system variables.
/// </summary>
public sealed record HatchSysvarValues(
    string Name,
    double Scale,
    double Angle,
    bool Double,
    double Spacing,
    bool ColorUseCurrent,
    int ColorIndex,
    int BackgroundColor,
    int OriginMode,
    string OriginPath,
    bool StoreOrigin,
    Vec2? TransientOriginPoint,
    int? TransientOriginMode,
    bool Annotative,
    bool Associative,
    bool Separate,
    int DrawOrder,
    string Layer,
    int TransparencyMode,
    int Transparency,
    int IslandDetection,
    bool RetainBoundaries,
    int BoundType,
    double GapTolerance,
    bool InheritSourceOrigin,
    bool Gradient,
    int GradientName,
    bool GradientOneColor,
    int GradientColor1,
    int GradientColor2,
    double GradientTint,
    bool GradientCentered,
    double GradientAngle,
    int TransparencyKind = 0);
