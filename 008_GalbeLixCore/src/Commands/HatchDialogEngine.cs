namespace GalbeLix.Core.Commands;

using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// Pure engine for the interactive HATCH dialog (HATCH/BHATCH; SDS 9.2.3, 9.5.38):
/// the pattern palette for the “hpname” selector, numeric parsing/validation of the
/// property parameters, and inheritance of an existing hatch (“Inherit Properties”).
/// No Avalonia/UI dependency — everything here unit-tests in milliseconds and the
/// editor drives it.
/// </summary>
public static class HatchDialogEngine
{
    /// <summary>Transparency range 0..90 (SDS 8.3 HpTransparency).</summary>
    public const int TransparencyMax = 90;

    /// <summary>Add-Pick-Points tolerance is a non-negative distance in drawing units.</summary>
    public const double GapToleranceMax = 5000.0;

    /// <summary>Gradient names usable from the dialog.</summary>
    public static IReadOnlyList<string> GradientPatterns => GradientNames.All;

    /// <summary>Predefined pattern names: <c>SOLID</c>, then the classic patterns,
    /// the material patterns and the geometry catalog (ordinal order), each name
    /// once (case-insensitive) and without <c>LINE</c>.
    /// Built on demand rather than a static list: the geometry catalog is a
    /// property, so a pattern added at runtime appears the next time the palette opens.</summary>
    public static IReadOnlyList<string> PredefinedNames()
    {
        var names = new List<string> { "SOLID" };
        // Seeding the set with SOLID and LINE means SOLID is never added twice and LINE is never
        // added, even when a later source lists it.
        var seen = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase) { "LINE" };
        foreach (var name in HatchPatterns.ClassicPatterns
                     .Concat(HatchPatterns.MaterialPatterns)
                     .Concat(HatchPatternGeometry.Definitions.Keys.OrderBy(k => k, StringComparer.Ordinal)))
        {
            // The first occurrence wins, so a name that is in several sources keeps its classic or
            // material position. Later duplicates that differ only in case are dropped.
            if (seen.Add(name)) names.Add(name);
        }
        return names;
    }

    /// <summary>User pattern names (SDS 9.2.3); sorted. Defaults to the registry keys.</summary>
    public static IReadOnlyList<string> CustomNames(IEnumerable<string>? mauNap = null)
        => (mauNap ?? HatchPatternGeometry.UserDefinitions.Keys)
            .OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>The “Pattern name” selector in the dialog (SDS 9.5.38), in groups:
    ///   Classic (SOLID plus the classic patterns except LINE),
    ///   then Materials, then Other (every remaining predefined name),
    ///   then Custom (the user pattern names).
    /// Built on demand (custom names live in an editable registry, SDS 9.2.3).</summary>
    public static IReadOnlyList<(string Group, IReadOnlyList<string> Names)> Palette(
        IEnumerable<string>? mauNap = null)
    {
        var predefinedGroup = PredefinedNames();
        // SOLID leads the Classic group here as well, so its order matches PredefinedNames.
        var classic = new List<string> { "SOLID" }
            .Concat(HatchPatterns.ClassicPatterns
                .Where(n => !n.Equals("LINE", StringComparison.OrdinalIgnoreCase)));
        var materials = HatchPatterns.MaterialPatterns.ToList();
        // Other is everything predefined minus Classic and Materials. LINE never reaches Other
        // because PredefinedNames already drops it.
        var seen = new HashSet<string>(classic.Concat(materials), StringComparer.OrdinalIgnoreCase);
        var other = predefinedGroup.Where(n => !seen.Contains(n)).ToList();
        return new[]
        {
            ("Classic", (IReadOnlyList<string>)classic.ToList()),
            ("Materials", materials),
            ("Other", other),
            ("Custom", CustomNames(mauNap)),
        };
    }

    /// <summary>Values offered by the angle control (every 15°).</summary>
    public static readonly IReadOnlyList<int> AngleChoices
        = Enumerable.Range(0, 24).Select(i => i * 15).ToArray();

    /// <summary>Scale choices: “0.25..2, 4, 5, 8, 10, 12”.</summary>
    public static readonly IReadOnlyList<double> ScaleChoices
        = new double[] { 0.25, 0.5, 0.75, 1, 1.5, 2, 4, 5, 8, 10, 12 };

    /// <summary>hporigin corners 1/2/3/4 + 5 = use current hporigin (SDS 8.3).</summary>
    public static readonly IReadOnlyList<int> OriginCorners = new[] { 1, 2, 3, 4, 5 };

    /// <summary>Draw-order choices.</summary>
    public static readonly IReadOnlyList<HatchDrawOrder> DrawOrders = new[]
    {
        HatchDrawOrder.DoNotAssign, HatchDrawOrder.SendToBack, HatchDrawOrder.BringToFront,
        HatchDrawOrder.SendBehindBoundary, HatchDrawOrder.BringInFrontOfBoundary,
    };

    /// <summary>Hatch pen selector (ACI): ByLayer / ByBlock / ACI 1..7.</summary>
    public static readonly IReadOnlyList<int> ColorChoices = new[] { 256, 0, 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>Background color selector (ACI).</summary>
    public static readonly IReadOnlyList<int> BackgroundChoices = new[] { 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>Pen widths offered for the ISO pen-width combo (mm).</summary>
    public static readonly IReadOnlyList<double> IsoPenWidths
        = new[] { 0.25, 0.30, 0.35, 0.50, 0.70, 1.0, 1.4, 2.0 };

    /// <summary>
    /// Only a Predefined name starting with "ISO" (any case) enables the ISO pen-width control in
    /// Rules.
    /// </summary>
    public static bool IsIsoPattern(string name)
        => !string.IsNullOrEmpty(name) && name.StartsWith("ISO", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<HatchBoundarySetChoice> BoundarySetChoices(HatchDialogSession session)
        => session.BoundarySet is null
            ? new[] { HatchBoundarySetChoice.CurrentViewport }
            : new[] { HatchBoundarySetChoice.CurrentViewport, HatchBoundarySetChoice.ExistingSet };

    /// <summary>
    /// Existing set is reported only when a set exists and is turned on. Otherwise the choice falls
    /// back to the current viewport.
    /// </summary>
    public static HatchBoundarySetChoice SelectedBoundarySet(HatchDialogSession session)
        => session.BoundarySet is not null && session.UseBoundarySet
            ? HatchBoundarySetChoice.ExistingSet
            : HatchBoundarySetChoice.CurrentViewport;

    /// <summary>
    /// Choosing Existing set without a stored set leaves UseBoundarySet off, so ActiveBoundarySet
    /// stays null.
    /// </summary>
    public static void ChooseBoundarySet(HatchDialogSession session, HatchBoundarySetChoice choice)
        => session.UseBoundarySet = choice == HatchBoundarySetChoice.ExistingSet && session.BoundarySet is not null;

    public static bool TryParseAngle(string? text, out double value)
        => NumberInput.TryParse(text, out value) && double.IsFinite(value);

    public static bool TryParseScale(string? text, out double value)
        => NumberInput.TryParsePositive(text, out value);

    public static bool TryParseSpacing(string? text, out double value)
        => NumberInput.TryParsePositive(text, out value);

    public static bool TryParseGapTolerance(string? text, out double value)
        => NumberInput.TryParse(text, out value) && IsValidGapTolerance(value);

    public static bool TryParseTransparency(string? text, out int value)
    {
        value = 0;
        if (!NumberInput.TryParse(text, out var n) || !double.IsFinite(n)) return false;
        // Fractions are rejected rather than rounded, so "12.5" fails even though 12 would be in
        // range.
        if (n != Math.Floor(n)) return false;              // whole numbers only
        // The value is clamped before the cast so that huge inputs such as 1e12 become
        // int.MaxValue and then fail the range check. Casting an out-of-range double directly
        // gives no useful result.
        var intValue = (int)Math.Clamp(n, int.MinValue, int.MaxValue);
        if (!IsValidTransparency(intValue)) return false;
        value = intValue;
        return true;
    }

    public static bool IsValidAngle(double v) => double.IsFinite(v);
    public static bool IsValidScale(double v) => double.IsFinite(v) && v > 0;
    public static bool IsValidSpacing(double v) => double.IsFinite(v) && v > 0;
    public static bool IsValidGapTolerance(double v)
        => double.IsFinite(v) && v >= 0 && v <= GapToleranceMax;

    public static bool IsValidTransparency(int v) => v >= 0 && v <= TransparencyMax;

    /// <summary>
    /// Pre-Apply validation. A gradient draft skips the pattern numerics.
    /// <paramref name="laMauNap"/> tells whether a name is a registered user pattern
    /// (SDS 9.2.3).
    /// </summary>
    public static IReadOnlyList<HatchDraftError> Validate(HatchDraft d, Func<string, bool>? laMauNap = null)
    {
        laMauNap ??= HatchPatternGeometry.IsUserPattern;
        var bad = new List<HatchDraftError>();
        // Only the Angle, Scale and Spacing flags are read here. The boundary count and the
        // paper-space argument are passed as fixed placeholders.
        var rules = Rules(d, boundaryCount: 0, inPaperSpace: false);
        if (!d.GradientActive)
        {
            // A Custom draft is invalid unless its name is registered. The default lookup is
            // HatchPatternGeometry.IsUserPattern.
            if (d.Type == HatchPatternType.Custom && !laMauNap(d.CustomName))
                bad.Add(HatchDraftError.CustomPatternMissing);
            if (rules.Angle && !IsValidAngle(d.Angle)) bad.Add(HatchDraftError.Angle);
            if (rules.Scale && !IsValidScale(d.Scale)) bad.Add(HatchDraftError.Scale);
            if (rules.Spacing && !IsValidSpacing(d.Spacing)) bad.Add(HatchDraftError.Spacing);
            // An origin point is checked only when it will actually be used: the Specified origin
            // kind without the extents default.
            if (d.OriginKind == HatchOriginKind.Specified && !d.DefaultToExtents
                && (!double.IsFinite(d.OriginPoint.X) || !double.IsFinite(d.OriginPoint.Y)))
                bad.Add(HatchDraftError.Origin);
        }
        else if (!IsValidAngle(d.GradientAngle)) bad.Add(HatchDraftError.Angle);
        // Transparency is checked only for the Value kind. The ByLayer, ByBlock and Explicit kinds
        // ignore TransparencyValue here, whatever the draft type.
        if (d.TransparencyKind == HatchTransparencyKind.Value && !IsValidTransparency(d.TransparencyValue))
            bad.Add(HatchDraftError.Transparency);
        // The gap tolerance is checked for gradient drafts too, because Add-Pick-Points uses it
        // either way. The allowed range is 0..GapToleranceMax.
        if (!IsValidGapTolerance(d.GapTolerance)) bad.Add(HatchDraftError.GapTolerance);
        return bad;
    }

    /// <summary>The control enable/visibility table (SDS 9.5.38).</summary>
    public static HatchRules Rules(HatchDraft d, int boundaryCount, bool inPaperSpace,
        bool suaVungTo = false)
    {
        var user = d.Type == HatchPatternType.UserDefined;
        var predef = d.Type == HatchPatternType.Predefined;
        var custom = d.Type == HatchPatternType.Custom;
        // The predefined SOLID pattern disables the pattern numerics.
        var standardPattern = !predef || !d.PredefinedName.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
        var editFill = standardPattern;
        var editPlan = standardPattern;
        var specified = d.OriginKind == HatchOriginKind.Specified;
        var value = d.TransparencyKind == HatchTransparencyKind.Value;
        return new HatchRules(
            predef, predef, custom, editFill, editPlan,
            user, false, user,
            predef && IsIsoPattern(d.PredefinedName),
            specified, specified, specified && d.DefaultToExtents, specified,
            value,
            d.IslandDetection,
            d.RetainBoundaries,
            !suaVungTo,
            !suaVungTo && boundaryCount > 0,
            !suaVungTo && boundaryCount > 0,
            suaVungTo,
            !suaVungTo && boundaryCount > 0,
            d.GradientTwoColors,
            !d.GradientTwoColors);
    }

    /// <summary>Seed draft from the system variables.
    /// <paramref name="laMauNap"/> tells whether the name is a registered user
    /// pattern (SDS 9.2.3) — derived from the user definitions when omitted.</summary>
    internal static HatchDraft NapTuBienHeThong(DraftingSettings s,
        Func<string, bool>? laMauNap = null)
    {
        laMauNap ??= HatchPatternGeometry.IsUserPattern;
        var d = new HatchDraft();
        var pat = (s.HpnamePath ?? "").Trim();
        // A blank or whitespace-only hpname falls back to ANSI31.
        if (pat.Length == 0) pat = "ANSI31";
        // The user-defined test runs before the registry lookup, so a name that passes both
        // becomes UserDefined. In that case CustomName and PredefinedName keep their defaults.
        if (HatchPatterns.IsUserDefined(pat)) d.Type = HatchPatternType.UserDefined;
        else if (laMauNap(pat))
        {
            d.Type = HatchPatternType.Custom;
            d.CustomName = HatchPatternGeometry.NormalizeUserName(pat);
        }
        else d.PredefinedName = HatchPatterns.Normalize(pat);

        // When the current color is used, null is stored and later written back as ACI 256.
        d.Color = s.HpcolorUseCurrent ? null : HpcolorCommand.ResolveCount(s);   // null = ACI 256 ByLayer
        d.Background = HpbackgroundcolorCommand.ResolveCount(s);
        d.Angle = HpangCommand.ResolveValue(s);
        d.Scale = HpscaleCommand.ResolveValue(s);
        d.Double = s.HpdoubleEnabled == 1;
        d.Spacing = HpspaceCommand.ResolveValue(s);
        var origMode = HporiginmodeCommand.ResolveCount(s);        // sysvar range clamp
        // The origin point is parsed whatever the mode, so switching to Specified later starts
        // from the stored hporigin. If parsing fails, the draft default stays.
        if (HporiginCommand.TryParseOrigin(s.HporiginPath ?? "", out var x, out var y))
            d.OriginPoint = new Vec2(x, y);
        // Mode 0 leaves the draft's default origin kind. Modes 1..5 select the extents corner,
        // with 5 meaning the current hporigin.
        if (origMode >= 1)
        {
            d.OriginKind = HatchOriginKind.Specified;
            d.DefaultToExtents = true;
            d.ExtentsCorner = origMode;
            // hporigin mode >= 1 ⇒ the extents default becomes the drawing's
            // default pattern origin.
            d.StoreAsDefaultOrigin = true;
        }
        d.Annotative = HpannotativeCommand.ResolveEnabled(s) == 1;
        d.Associative = HpassocCommand.ResolveEnabled(s) == 1;
        d.CreateSeparate = HpseparateCommand.ResolveEnabled(s) == 1;
        d.DrawOrder = (HatchDrawOrder)HpdraworderCommand.ResolveCount(s);
        d.Layer = HplayerCommand.ResolvePath(s);
        // Kinds 1 and 2 map directly to ByLayer and ByBlock. Any other kind defers to the mode
        // variable, where 1 means Value and anything else means UseCurrent.
        d.TransparencyKind = HptransparencyCommand.ResolveKind(s) switch
        {
            1 => HatchTransparencyKind.ByLayer,
            2 => HatchTransparencyKind.ByBlock,
            _ => HptransparencymodeCommand.ResolveCount(s) == 1
                ? HatchTransparencyKind.Value : HatchTransparencyKind.UseCurrent,
        };
        // The value is seeded even when the kind is not Value, so choosing Value in the dialog
        // starts from the stored number.
        d.TransparencyValue = HptransparencyCommand.ResolveCount(s);
        // Island detection is always on; the variable selects the island style.
        var islandMode = HpislanddetectionCommand.ResolveCount(s);
        d.IslandDetection = true;
        // The style is clamped to 0..2 so that an out-of-range variable cannot produce an
        // undefined enum value.
        d.IslandStyle = (HatchIslandStyle)Math.Clamp(islandMode, 0, 2);
        d.RetainBoundaries = HpboundretainCommand.ResolveEnabled(s) == 1;
        // A nonzero value selects Polyline and zero selects Region. Sysvars writes the reverse
        // mapping.
        d.RetainType = HpboundCommand.ResolveCount(s) != 0
            ? HatchRetainType.Polyline : HatchRetainType.Region;
        d.GapTolerance = HpgaptolCommand.ResolveValue(s);
        d.InheritSourceOrigin = HpinheritCommand.ResolveEnabled(s) == 1;
        // Gradient settings: seed from the GF* variables.
        d.GradientName = GfnameCommand.ResolveCount(s);
        // Only the value 1 means one color. Every other value is read as two colors.
        d.GradientTwoColors = GfclrstateCommand.ResolveCount(s) != 1;
        d.GradientColor1 = Gfclr1Command.ResolveCount(s);
        d.GradientColor2 = Gfclr2Command.ResolveCount(s);
        // The tint is kept in 0..1 here and again in Sysvars and Inherit.
        d.GradientTint = Math.Clamp(GfclrlumCommand.ResolveValue(s), 0.0, 1.0);
        d.GradientCentered = GfshiftCommand.ResolveCount(s) == 0;
        d.GradientAngle = GfangCommand.ResolveValue(s);
        return d;
    }

    /// <summary>Dialog draft → system variable values (SDS 9.5.38).</summary>
    public static HatchSysvarValues Sysvars(HatchDraft d)
    {
        var mode = 0;
        string? origin = null;
        // The defaults apply when the origin is not Specified: mode 0, no origin string, and store
        // on.
        var store = true;
        Vec2? originPt = null;
        int? originPtMod = null;
        if (d.OriginKind == HatchOriginKind.Specified)
        {
            store = d.StoreAsDefaultOrigin;
            if (d.DefaultToExtents)
            {
                // The corner is forced into 1..5, so a stored corner of 0 is written as 1.
                mode = Math.Clamp(d.ExtentsCorner, 1, 5);
                // When the origin is not stored as the default, the corner travels as the
                // transient modifier and the variable mode stays 0. For example, corner 3 gives
                // mode 0 and originPtMod 3.
                if (!store) { originPtMod = mode; mode = 0; }
            }
            else if (!store)
                originPt = d.OriginPoint;
            else
                origin = FormatCoord(d.OriginPoint.X)
                       + "," + FormatCoord(d.OriginPoint.Y);
        }
        // The argument order must match the HatchSysvarValues constructor. Most arguments are
        // positional, so a swapped pair still compiles.
        return new HatchSysvarValues(
            d.PatternName, d.Scale, d.Angle, d.Double, d.Spacing,
            !d.Color.HasValue, d.Color ?? 256, d.Background,
            mode, origin, store,
            originPt, originPtMod,
            d.Annotative, d.Associative,
            d.CreateSeparate, (int)d.DrawOrder,
            string.IsNullOrWhiteSpace(d.Layer) ? "." : d.Layer.Trim(),
            d.TransparencyKind == HatchTransparencyKind.Value ? 1 : 0,
            Math.Clamp(d.TransparencyValue, 0, TransparencyMax),
            d.IslandDetection ? (int)d.IslandStyle : 2,
            d.RetainBoundaries, d.RetainType == HatchRetainType.Region ? 0 : 1,
            d.GapTolerance, d.InheritSourceOrigin,
            d.GradientActive,
            // GfName 1..9
            Math.Clamp(d.GradientName, 1, 9), !d.GradientTwoColors,
            d.GradientColor1, d.GradientColor2,
            Math.Clamp(d.GradientTint, 0.0, 1.0),
            d.GradientCentered, d.GradientAngle,
            d.TransparencyKind switch
            {
                HatchTransparencyKind.ByLayer => 1,
                HatchTransparencyKind.ByBlock => 2,
                _ => 0,
            });
    }

    /// <summary>
    /// Up to four decimals, with trailing zeros dropped. For example, 0.123456 becomes "0.1235" and
    /// 2.0 becomes "2".
    /// </summary>
    public static string FormatNumber(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static string FormatCoord(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>“Inherit Properties” — fills the session draft from an existing
    /// <c>CadHatch</c> (SDS 9.5.38: pattern name/angle/etc. taken from the source
    /// hatch). <paramref name="laMauNap"/> tells whether the name is a registered
    /// user pattern; <paramref name="layerName"/>: the source entity's layer name,
    /// applied when not blank.</summary>
    public static void Inherit(HatchDraft d, CadHatch src, string? layerName,
        Func<string, bool>? laMauNap = null)
    {
        laMauNap ??= HatchPatternGeometry.IsUserPattern;
        if (src.IsGradientFill)
        {
            d.GradientActive = true;
            // The gradient name is stored as the index that GradientNames.IndexOf returns. Sysvars
            // later clamps it to 1..9.
            d.GradientName = GradientNames.IndexOf(src.GradientName);
            d.GradientTwoColors = !src.GradientOneColor;
            d.GradientColor1 = src.GradientColorStart;
            d.GradientColor2 = src.GradientColorEnd;
            d.GradientTint = Math.Clamp(src.GradientTint, 0.0, 1.0);
            d.GradientCentered = src.GradientCentered;
            d.GradientAngle = src.GradientAngleDeg;
        }
        else
        {
            d.GradientActive = false;
            var pat = (src.Pattern ?? "").Trim();
            if (HatchPatterns.IsUserDefined(pat))
            {
                d.Type = HatchPatternType.UserDefined;
                // Spacing, like scale below, is taken only when positive, so a zero or negative
                // source value keeps the draft's current setting.
                if (src.PatternSpacingMm > 0) d.Spacing = src.PatternSpacingMm;
            }
            else if (laMauNap(pat))
            {
                d.Type = HatchPatternType.Custom;
                d.CustomName = HatchPatternGeometry.NormalizeUserName(pat);
            }
            else
            {
                d.Type = HatchPatternType.Predefined;
                d.PredefinedName = HatchPatterns.Normalize(pat);
            }
            // The angle and Double flag are copied as they are. Unlike scale, a zero angle is a
            // valid value to inherit.
            d.Angle = src.PatternAngleDeg;
            if (src.PatternScale > 0) d.Scale = src.PatternScale;
            d.Double = src.PatternDouble;
        }
        // The source color index replaces the draft color unconditionally.
        d.Color = src.ColorIndex;
        if (!string.IsNullOrWhiteSpace(layerName)) d.Layer = layerName;
        switch (src.TransparencyMode)
        {
            case TransparencyMode.ByLayer:
                d.TransparencyKind = HatchTransparencyKind.ByLayer;
                break;
            case TransparencyMode.ByBlock:
                d.TransparencyKind = HatchTransparencyKind.ByBlock;
                break;
            case TransparencyMode.Explicit:
                d.TransparencyKind = HatchTransparencyKind.Value;
                // An explicit source value is forced into 0..TransparencyMax. For example, 95
                // becomes 90.
                d.TransparencyValue = Math.Clamp(src.Transparency, 0, TransparencyMax);
                break;
            default:
                // Legacy/direct model-objects use the old transparency byte only.
                if (src.Transparency > 0)
                {
                    d.TransparencyKind = HatchTransparencyKind.Value;
                    d.TransparencyValue = Math.Min(src.Transparency, TransparencyMax);
                }
                else d.TransparencyKind = HatchTransparencyKind.ByLayer;
                break;
        }
        // The background color applies only to pattern fills. A gradient source leaves the draft's
        // background unchanged.
        if (!src.IsGradientFill) d.Background = Math.Clamp(src.BackgroundColorIndex, 0, 255);
        // This depends on the draft's own InheritSourceOrigin, which is seeded from the variables,
        // not on anything in the source hatch.
        if (d.InheritSourceOrigin)
        {
            d.OriginKind = HatchOriginKind.Specified;
            d.OriginPoint = src.PatternOrigin;
            d.DefaultToExtents = false;
            // Turning off StoreAsDefaultOrigin with DefaultToExtents off makes Sysvars send the
            // point as a transient origin (originPt). It then leaves hporigin unchanged.
            d.StoreAsDefaultOrigin = false;     // inherit the entity origin, not the hporigin sysvar
        }
    }
}

/// <summary>
/// One boundary loop the HATCH routine will be given, in DRAWING space (mm, Y-up).
/// </summary>
public sealed class HatchBoundaryEntry
{
    /// <summary>The boundary ring in drawing mm (Y-up).</summary>
    public required IReadOnlyList<Vec2> Loop { get; init; }

    /// <summary>Island/hole seed in drawing mm — null when there is no seed.</summary>
    public Vec2? Seed { get; init; }

    /// <summary>Source entities this boundary was traced from.</summary>
    public IReadOnlyList<Guid> SourceIds { get; init; } = Array.Empty<Guid>();

    /// <summary>The loop's own layer, or null.</summary>
    public Guid? LayerId { get; init; }

    /// <summary>True for loops picked through “Select Objects”.</summary>
    public bool FromSelect { get; init; }
}

/// <summary>
/// Mutable state the dialog editor carries across re-opens of the dialog
/// (SDS 9.5.38: the dialog keeps its last parameters between invocations).
/// </summary>
public sealed class HatchDialogSession
{
    /// <summary>The pattern name selected in the dialog.</summary>
    public string? PatternName { get; set; }

    /// <summary>Transient origin point picked from the dialog.</summary>
    public Vec2? TransientOriginPoint { get; set; }

    /// <summary>Mode of the transient origin pick.</summary>
    public int? TransientOriginMode { get; set; }

    /// <summary>True = gradient fill, false = pattern.</summary>
    public bool Gradient { get; set; }

    /// <summary>Point returned by “Pick a point” in the Origin section.</summary>
    public Vec2? PickedOrigin { get; set; }

    /// <summary>The source hatch in “Modify mode” (null ⇒ new hatch).</summary>
    public CadHatch? Source { get; set; }

    /// <summary>Boundary object set (SDS 9.2.8) — ids only, no live selection.</summary>
    public HashSet<Guid>? BoundarySet { get; set; }

    /// <summary>ON once the dialog's “Existing set” option is taken (SDS 9.2.8).</summary>
    public bool UseBoundarySet { get; set; }

    /// <summary>Resolved boundary set for placement: <c>BoundarySet</c> when
    /// <c>UseBoundarySet</c> is ON, else null. Kept separate from <c>BoundarySet</c>
    /// so switching back to “Current view” leaves the set unchanged.</summary>
    public IReadOnlySet<Guid>? ActiveBoundarySet => UseBoundarySet ? BoundarySet : null;

    /// <summary>Last accepted boundaries (drawing-unit rings + seeds), kept
    /// across dialog re-opens.</summary>
    public List<HatchBoundaryEntry> Boundaries { get; } = new();

    /// <summary>True after the editor applied a hatch.</summary>
    public bool Accepted { get; set; }
}
