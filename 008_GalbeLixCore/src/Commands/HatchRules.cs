/*
 * Immutable record of boolean flags, one per named dialog control; being a record, two rule sets
 * with identical flags compare equal.
 */
namespace GalbeLix.Core.Commands;

public sealed record HatchRules(
    bool PatternBox, bool PatternPicker, bool CustomPattern, bool Angle, bool Scale, bool Double,
    bool RelativeToPaper, bool Spacing, bool IsoPenWidth, bool SetOrigin, bool DefaultToExtents,
    bool ExtentsCorner, bool StoreAsDefaultOrigin, bool TransparencyValue, bool IslandStyles,
    bool RetainType, bool BoundarySetNew, bool Preview, bool RemoveBoundaries, bool RecreateBoundary,
    bool ViewSelections, bool GradientColor2, bool GradientTint);
