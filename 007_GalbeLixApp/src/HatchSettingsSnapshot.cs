/*
 * Captures the hatch and gradient fields of a DraftingSettings object into an immutable record and
 * can write them back later. Chup reads each property into the matching record parameter, and
 * KhoiPhuc assigns every stored value back onto a settings instance. Because it is a record, two
 * snapshots compare equal when all fields match.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.App;

public sealed record HatchSettingsSnapshot(
    string Name,
    double Scale,
    double Angle,
    int Double,
    double Space,
    bool ColorUseCurrent,
    int Color,
    int Background,
    int OriginMode,
    string OriginPath,
    int Annotative,
    int Assoc,
    int Separate,
    int DrawOrder,
    string Layer,
    int TransparencyMode,
    int Transparency,
    int Island,
    int BoundRetain,
    int Bound,
    double GapTol,
    int Inherit,
    int GfName,
    int GfState,
    int Gfclr1,
    int Gfclr2,
    double GfLum,
    int GfShift,
    double GfAng,
    int TransparencyKind = 0)
{
    /// <summary>
    /// Arguments are passed by position, so they must stay in the record's parameter order. Many
    /// neighbouring parameters share a type (int or double), so a swapped pair would still compile
    /// and silently store values in the wrong fields.
    /// </summary>
    public static HatchSettingsSnapshot Chup(DraftingSettings s) => new(
        s.HpnamePath,
        s.HpscaleValue,
        s.HpangValue,
        s.HpdoubleEnabled,
        s.HpspaceValue,
        s.HpcolorUseCurrent,
        s.HpcolorCount,
        s.HpbackgroundcolorCount,
        s.HporiginmodeCount,
        s.HporiginPath,
        s.HpannotativeEnabled,
        s.HpassocEnabled,
        s.HpseparateEnabled,
        s.HpdraworderCount,
        s.HplayerPath,
        s.HptransparencymodeCount,
        s.HptransparencyCount,
        s.HpislanddetectionCount,
        s.HpboundretainEnabled,
        s.HpboundCount,
        s.HpgaptolValue,
        s.HpinheritEnabled,
        s.GfnameCount,
        s.GfclrstateCount,
        s.Gfclr1Count,
        s.Gfclr2Count,
        s.GfclrlumValue,
        s.GfshiftCount,
        s.GfangValue,
        s.HptransparencyKind);

    /// <summary>
    /// All thirty stored values are written back. Calling Chup and later KhoiPhuc on the same
    /// object returns these properties to their captured state, while leaving every other property
    /// of the settings unchanged.
    /// </summary>
    public void KhoiPhuc(DraftingSettings s)
    {
        s.HpnamePath = Name;
        s.HpscaleValue = Scale;
        s.HpangValue = Angle;
        s.HpdoubleEnabled = Double;
        s.HpspaceValue = Space;
        s.HpcolorUseCurrent = ColorUseCurrent;
        s.HpcolorCount = Color;
        s.HpbackgroundcolorCount = Background;
        s.HporiginmodeCount = OriginMode;
        s.HporiginPath = OriginPath;
        s.HpannotativeEnabled = Annotative;
        s.HpassocEnabled = Assoc;
        s.HpseparateEnabled = Separate;
        s.HpdraworderCount = DrawOrder;
        s.HplayerPath = Layer;
        s.HptransparencymodeCount = TransparencyMode;
        s.HptransparencyCount = Transparency;
        // TransparencyKind is the record's last, optional parameter, so a snapshot built without
        // it carries 0 and restores 0 here.
        s.HptransparencyKind = TransparencyKind;
        s.HpislanddetectionCount = Island;
        s.HpboundretainEnabled = BoundRetain;
        s.HpboundCount = Bound;
        s.HpgaptolValue = GapTol;
        s.HpinheritEnabled = Inherit;
        s.GfnameCount = GfName;
        s.GfclrstateCount = GfState;
        s.Gfclr1Count = Gfclr1;
        s.Gfclr2Count = Gfclr2;
        s.GfclrlumValue = GfLum;
        s.GfshiftCount = GfShift;
        s.GfangValue = GfAng;
    }
}
