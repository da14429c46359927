using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Instances are plain mutable objects with no locking. Derived members such as PolarTrackAngles,
/// PolaraddangAngles, OsMode and the Effective properties recompute from the current fields on
/// every read, so they cannot drift from the stored values, but they pay for a loop or a string
/// parse each time they are read.
/// </summary>
public sealed class DraftingSettings
{
    /// <summary>
    /// Backs both Ortho and the int alias OrthoMode. Any non-zero OrthoMode turns it on and reads
    /// back as 1, so writing 5 and reading again gives 1. SaoChepChoBatDiem does not copy this
    /// field and takes ortho from its argument instead.
    /// </summary>
    private bool _ortho;
    /// <summary>
    /// Backs SnapToGrid and the int alias SnapMode, where any non-zero value means on. It also
    /// gates the snap type choice: SnapGridActive needs it together with a SnaptypeCount other than
    /// 1, and EffectivePolarDist needs it together with SnaptypeCount equal to 1, so with it off
    /// both report off.
    /// </summary>
    private bool _snapToGrid;
    /// <summary>
    /// Holds only the low four bits, which the PolarMode setter enforces: 0x01 is read by
    /// PolarRelative, 0x02 by PolarInOtrack, 0x04 by PolaraddangActive and 0x08 by AcquireByShift.
    /// It starts at 0, so all four read false until something sets them.
    /// </summary>
    private int _polarMode;
    /// <summary>
    /// Sits one bit above 0x2000, the highest bit ToAcadOsMode produces, so the enabled flag and
    /// the fourteen snap-mode bits never overlap. OsMode's clamp to 0x7FFF keeps exactly those
    /// fifteen bits. A set bit means object snap is off while the modes stay stored.
    /// </summary>
    public const int OsModeSuppressBit = 0x4000;
    /// <summary>
    /// Bit masks into _autoSnap. These four AutoSnap constants, plus the literal 0x02 read by
    /// AutoSnapTooltip, all fit inside the 0–63 range that AutoSnap clamps to, so one write through
    /// AutoSnap can set or clear any of them.
    /// </summary>
    public const int AutoSnapPolarBit = 0x08;
    public const int AutoSnapOtrackBit = 0x10;
    /// <summary>
    /// Fallback returned by EffectiveMLeaderScale when MLeaderScale is zero, negative or NaN.
    /// </summary>
    public const double DefaultMLeaderScale = 1.0;
    /// <summary>
    /// Smallest on-screen gap, measured as spacing divided by cameraScale, at which BuocLuoiMotTruc
    /// and TryGridSpacing accept a grid. In adaptive mode the spacing is multiplied until its gap
    /// reaches this value.
    /// </summary>
    public const double GridMinPixelGap = 8.0;
    /// <summary>
    /// Used only when GridSubdivide is on. The spacing is divided by the major interval while the
    /// smaller step would still be at least this wide on screen, so a subdivided grid never ends
    /// with a gap below 16.
    /// </summary>
    public const double GridSubdividePixelGap = 16.0;
    private const int KieuDaoBoQua = 2;
    private const int KieuDaoMacDinh = 1;
    /// <summary>
    /// Cap on how many extra angles PolaraddangAngles keeps. Parsing stops after the tenth valid
    /// entry, and the rest of the text is never parsed.
    /// </summary>
    public const int PolaraddangMaxAngles = 10;
    /// <summary>
    /// Starting value of AutoSnapMarkerRgb.
    /// </summary>
    public const int MauDauBatDiemMacDinh = 2156576;
    public const int AutoSnapMagnetBit = 0x04;
    public const int AutoSnapTrackTipBit = 0x20;
    /// <summary>
    /// Has the same numeric value as AutoSnapPolarBit but applies to _polarMode, not _autoSnap. It
    /// lies inside the 0x0F mask of the PolarMode setter, so a write to PolarMode can clear it as
    /// well.
    /// </summary>
    public const int PolarModeShiftAcquireBit = 0x08;
    /// <summary>
    /// From here on most members are independent auto-properties with no range checks. A member
    /// stays in step with another only where its getter or setter is written out, as with
    /// AttmodeCount, CelcolorCount, CleanscreenstateCount, FillmodeCount,
    /// HpislanddetectionmodeEnabled, LwdisplayEnabled, QtextmodeEnabled and PolarangValue.
    /// </summary>
    public bool AcadLastRun { get; set; }
    public int AcadlspasdocCount { get; set; }
    public bool AcadlspasdocLastRun { get; set; }
    public int AcadlspirenameCount { get; set; }
    public bool AcadlspirenameLastRun { get; set; }
    public bool AcadpalettepathLastRun { get; set; }
    public bool AcadprefixLastRun { get; set; }
    public bool AcadverLastRun { get; set; }
    public int ActbasepointEnabled { get; set; }
    public bool ActbasepointLastRun { get; set; }
    public bool ActivityinsightspathLastRun { get; set; }
    public int ActivityinsightsstateCount { get; set; }
    public bool ActivityinsightsstateLastRun { get; set; }
    public bool ActivityinsightssupportLastRun { get; set; }
    public int ActmanagerEnabled { get; set; }
    public bool ActmanagerLastRun { get; set; }
    public bool ActpathLastRun { get; set; }
    public int ActrecordEnabled { get; set; }
    public bool ActrecordLastRun { get; set; }
    public int ActrecorderstateCount { get; set; }
    public bool ActrecorderstateLastRun { get; set; }
    public int ActrecordmodeCount { get; set; }
    public bool ActrecordmodeLastRun { get; set; }
    public bool ActrecpathLastRun { get; set; }
    public int ActstopCount { get; set; }
    public bool ActstopLastRun { get; set; }
    public bool ActuiLastRun { get; set; }
    public bool ActuserinputLastRun { get; set; }
    public int AdcstateCount { get; set; }
    public bool AdcstateLastRun { get; set; }
    public bool AecobuildingstatusbarLastRun { get; set; }
    public int AflagsCount { get; set; }
    public bool AflagsLastRun { get; set; }
    public bool AiEditcustfileLastRun { get; set; }
    public int AliaseditEnabled { get; set; }
    public bool AliaseditLastRun { get; set; }
    public double AngbaseValue { get; set; }
    public bool AngbaseLastRun { get; set; }
    public int AngdirCount { get; set; }
    public bool AngdirLastRun { get; set; }
    public double AngleValue { get; set; }
    public bool AngleLastRun { get; set; }
    public bool AnnoautoscaleLastRun { get; set; }
    public int AnnomonitorEnabled { get; set; }
    public bool AnnomonitorLastRun { get; set; }
    public bool AnnoscalesizeLastRun { get; set; }
    public bool AnnoscalezoomLastRun { get; set; }
    public int AnnoselectedCount { get; set; }
    public bool AnnoselectedLastRun { get; set; }
    public int AnnotativedwgEnabled { get; set; }
    public bool AnnotativedwgLastRun { get; set; }
    public bool AppautoloadLastRun { get; set; }
    public bool AppletsafetymodeLastRun { get; set; }
    public int AppliedoffsetCount { get; set; }
    public bool AppliedoffsetLastRun { get; set; }
    public int ApplyglobalopacitiesCount { get; set; }
    public bool ApplyglobalopacitiesLastRun { get; set; }
    public int ApplyglobalopacityCount { get; set; }
    public bool ApplyglobalopacityLastRun { get; set; }
    public bool AppstatusbarstateLastRun { get; set; }
    public bool AppstatusbaruseiconsLastRun { get; set; }
    public int AppstoreEnabled { get; set; }
    public bool AppstoreLastRun { get; set; }
    public int ApstateCount { get; set; }
    public bool ApstateLastRun { get; set; }
    public double AreaValue { get; set; }
    public bool AreaLastRun { get; set; }
    public int ArrangeiconsEnabled { get; set; }
    public bool ArrangeiconsLastRun { get; set; }
    public bool ArrayassociativityLastRun { get; set; }
    public int ArraytypeCount { get; set; }
    public bool ArraytypeLastRun { get; set; }
    public bool ArxLastRun { get; set; }
    public bool ArxunloadLastRun { get; set; }
    public int AssistPanelEnabled { get; set; }
    public bool AssistLastRun { get; set; }
    public bool AssistantstateLastRun { get; set; }
    public bool AssistantsupportLastRun { get; set; }
    public bool AssiststateLastRun { get; set; }
    public bool AsyncselectionLastRun { get; set; }
    public bool AttachLastRun { get; set; }
    public int AttipeCount { get; set; }
    public bool AttipeLastRun { get; set; }
    /// <summary>
    /// Integer view of AttdispMode. Off reads 0, On reads 2, and Normal or any other enum value
    /// reads 1. Writing 0 or 2 selects Off or On, and every other number, such as 1, -3 or 7,
    /// selects Normal, so writing 7 reads back as 1.
    /// </summary>
    public int AttmodeCount
    {
        get => AttdispMode switch
        {
            AttdispMode.Off => 0,
            AttdispMode.On => 2,
            _ => 1,
        };
        set => AttdispMode = value switch
        {
            0 => AttdispMode.Off,
            2 => AttdispMode.On,
            _ => AttdispMode.Normal,
        };
    }

    public bool AttmodeLastRun { get; set; }
    public int AttmultiCount { get; set; }
    public bool AttmultiLastRun { get; set; }
    public int AuditctlCount { get; set; }
    public bool AuditctlLastRun { get; set; }
    public int AunitsCount { get; set; }
    public bool AunitsLastRun { get; set; }
    public int AuprecCount { get; set; }
    public bool AuprecLastRun { get; set; }
    public int AutocompletedelayCount { get; set; }
    public bool AutocompletedelayLastRun { get; set; }
    public bool AutocompletemodeLastRun { get; set; }
    public int AutodwfpublishCount { get; set; }
    public bool AutodwfpublishLastRun { get; set; }
    public bool AutoloadpathLastRun { get; set; }
    public int AutomaticpubCount { get; set; }
    public bool AutomaticpubLastRun { get; set; }
    public bool AutoplacementLastRun { get; set; }
    public int AutopublishEnabled { get; set; }
    public bool AutopublishLastRun { get; set; }
    public bool AutosnapmarkersizeLastRun { get; set; }
    public int AxismodeCount { get; set; }
    public bool AxismodeLastRun { get; set; }
    public bool AxisunitLastRun { get; set; }
    public bool BackgroundplotLastRun { get; set; }
    public bool BactionbarmodeLastRun { get; set; }
    public bool BactioncolorLastRun { get; set; }
    public int BcloseallEnabled { get; set; }
    public bool BcloseallLastRun { get; set; }
    public bool BdependencyhighlightLastRun { get; set; }
    public bool BeditnameLastRun { get; set; }
    public int BgcorepublishCount { get; set; }
    public bool BgcorepublishLastRun { get; set; }
    public bool BgripobjcolorLastRun { get; set; }
    public bool BgripobjsizeLastRun { get; set; }
    public bool BigfontaltLastRun { get; set; }
    public bool BimattachLastRun { get; set; }
    public int BindtypeEnabled { get; set; }
    public bool BindtypeLastRun { get; set; }
    public bool BitmappreviewLastRun { get; set; }
    public bool BlendSmooth { get; set; }
    public int BlockcreatemodeCount { get; set; }
    public bool BlockcreatemodeLastRun { get; set; }
    public int BlockeditlockCount { get; set; }
    public bool BlockeditlockLastRun { get; set; }
    public int BlockeditlockmodeCount { get; set; }
    public bool BlockeditlockmodeLastRun { get; set; }
    public int BlockeditorCount { get; set; }
    public bool BlockeditorLastRun { get; set; }
    public int BlockmultiCount { get; set; }
    public bool BlockmultiLastRun { get; set; }
    public bool BlocksrecentfolderLastRun { get; set; }
    public int BlockstateCount { get; set; }
    public bool BlockstateLastRun { get; set; }
    public bool BlocksyncfolderLastRun { get; set; }
    public int BlocktesttransparencyCount { get; set; }
    public bool BlocktesttransparencyLastRun { get; set; }
    public int BlocktestwindowCount { get; set; }
    public bool BlocktestwindowLastRun { get; set; }
    public bool BparametercolorLastRun { get; set; }
    public bool BparametersizeLastRun { get; set; }
    public bool BptexthorizontalLastRun { get; set; }
    public bool BrowserLastRun { get; set; }
    public bool BsaveasLastRun { get; set; }
    public bool BtmarkdisplayLastRun { get; set; }
    public int BvmodeCount { get; set; }
    public bool BvmodeLastRun { get; set; }
    public bool CachemaxfilesLastRun { get; set; }
    public bool CalcinputLastRun { get; set; }
    public double CaldateValue { get; set; }
    public bool CaldateLastRun { get; set; }
    public double CaltimeValue { get; set; }
    public bool CaltimeLastRun { get; set; }
    public bool CannoscalevalueLastRun { get; set; }
    public bool CapturethumbnailsLastRun { get; set; }
    public int CascadeEnabled { get; set; }
    public bool CascadeLastRun { get; set; }
    public double CdateValue { get; set; }
    public bool CdateLastRun { get; set; }

    /// <summary>
    /// Second name for CurrentColorIndex, with no conversion. CeColor reads and writes the same
    /// value as text, so all three change together.
    /// </summary>
    public int CelcolorCount
    {
        get => CurrentColorIndex;
        set => CurrentColorIndex = value;
    }

    public bool CelcolorLastRun { get; set; }
    public double CeltoleranceValue { get; set; }
    public bool CeltoleranceLastRun { get; set; }
    public int CentercrossgapCount { get; set; }
    public bool CentercrossgapLastRun { get; set; }
    public bool CentercrosssizeLastRun { get; set; }
    public int CenterexeCount { get; set; }
    public bool CenterexeLastRun { get; set; }
    public bool CenterlayerLastRun { get; set; }
    public bool CenterltgapLastRun { get; set; }
    public bool CenterltscaleLastRun { get; set; }
    public bool CenterltypeLastRun { get; set; }
    public bool CenterltypefileLastRun { get; set; }
    public int CentermarkexeCount { get; set; }
    public bool CentermarkexeLastRun { get; set; }
    public int CenterresetCount { get; set; }
    public bool CenterresetLastRun { get; set; }
    public bool CepsnidLastRun { get; set; }
    public int CepsntypeCount { get; set; }
    public bool CepsntypeLastRun { get; set; }
    public double ChamferaValue { get; set; }
    public bool ChamferaLastRun { get; set; }
    public double ChamferbValue { get; set; }
    public bool ChamferbLastRun { get; set; }
    public double ChamfercValue { get; set; }
    public bool ChamfercLastRun { get; set; }
    public double ChamferdValue { get; set; }
    public bool ChamferdLastRun { get; set; }
    public int ChammodeCount { get; set; }
    public bool ChammodeLastRun { get; set; }
    public double CircleradValue { get; set; }
    public bool CircleradLastRun { get; set; }
    public int ClassicgroupEnabled { get; set; }
    public bool ClassicgroupLastRun { get; set; }
    public int ClassicimageEnabled { get; set; }
    public bool ClassicimageLastRun { get; set; }
    public bool ClassicimageattachLastRun { get; set; }
    public int ClassickeysCount { get; set; }
    public bool ClassickeysLastRun { get; set; }
    public int ClassiclayerEnabled { get; set; }
    public bool ClassiclayerLastRun { get; set; }

    /// <summary>
    /// Integer view of CleanScreen. Any non-zero write turns it on and reads back as 1, and zero
    /// turns it off.
    /// </summary>
    public int CleanscreenstateCount
    {
        get => CleanScreen ? 1 : 0;
        set => CleanScreen = value != 0;
    }

    public bool CleanscreenstateLastRun { get; set; }
    public bool CleartypeLastRun { get; set; }
    public bool ClipboardLastRun { get; set; }
    public bool ClipboardtimeoutLastRun { get; set; }
    public bool ClipromptlinesLastRun { get; set; }
    public bool ClipromptupdateLastRun { get; set; }
    public bool ClistateLastRun { get; set; }
    public int CloseallotherEnabled { get; set; }
    public bool CloseallotherLastRun { get; set; }
    public int CloudEnabled { get; set; }
    public bool CloudLastRun { get; set; }
    public int CmdactiveCount { get; set; }
    public bool CmdactiveLastRun { get; set; }
    public bool CmdinputhistorymaxLastRun { get; set; }
    public bool CmdnamesLastRun { get; set; }
    public bool CmfadeopacityLastRun { get; set; }
    public bool CmleaderstyleLastRun { get; set; }
    public int CmljustCount { get; set; }
    public bool CmljustLastRun { get; set; }
    public bool CmlscaleLastRun { get; set; }
    public bool CmlstyleLastRun { get; set; }
    public bool ColorthemeLastRun { get; set; }
    public bool CommandpreviewLastRun { get; set; }
    public bool CommandwindowstateLastRun { get; set; }
    public bool CompareLastRun { get; set; }
    public int CompareProps { get; set; }
    public bool CompareHatch { get; set; }
    public int CompareRcShape { get; set; }
    public bool ComplexltpreviewLastRun { get; set; }
    public bool ComputernameLastRun { get; set; }
    public int ConfigEnabled { get; set; }
    public bool ConfigLastRun { get; set; }
    public bool ConstraintbarLastRun { get; set; }
    public bool ConstraintbardisplayLastRun { get; set; }
    public bool ConstraintbarmodeLastRun { get; set; }
    public int ConstraintinferCount { get; set; }
    public bool ConstraintinferLastRun { get; set; }
    public int ConstraintnameformatCount { get; set; }
    public bool ConstraintnameformatLastRun { get; set; }
    public bool ConstraintnotifyLastRun { get; set; }
    public int ConstraintrelaxCount { get; set; }
    public bool ConstraintrelaxLastRun { get; set; }
    public int ConstraintsettingsCount { get; set; }
    public bool ConstraintsettingsLastRun { get; set; }
    public bool ConstraintsolveconstraintsLastRun { get; set; }
    public bool ConstraintsolvemodeLastRun { get; set; }
    public int ConstraintstatusCount { get; set; }
    public bool ConstraintstatusLastRun { get; set; }
    public int ContentEnabled { get; set; }
    public bool ContentLastRun { get; set; }
    public int ConvertpstyleCount { get; set; }
    public bool ConvertpstyleLastRun { get; set; }
    public bool CoordinationmodelLastRun { get; set; }
    public bool CoordsLastRun { get; set; }
    public int CopymodeCount { get; set; }
    public bool CopymodeLastRun { get; set; }
    public int CountNumber { get; set; }
    public bool CprofileLastRun { get; set; }
    public bool CrosshairLastRun { get; set; }
    public int CrosshaircolorEnabled { get; set; }
    public bool CrosshaircolorLastRun { get; set; }
    public bool CrosshairgapLastRun { get; set; }
    public bool CrossingareacolorLastRun { get; set; }
    public bool Ortho
    {
        get => _ortho;
        set => _ortho = value;
    }

    /// <summary>
    /// Polar is bit 0x08 of the shared _autoSnap mask, so a write to AutoSnap can switch it, and
    /// setting Polar leaves the other five bits alone. With the starting mask 39 (0x27) it reads
    /// false; setting it true makes AutoSnap 47, and clearing it again restores 39.
    /// </summary>
    public bool Polar
    {
        get => (_autoSnap & AutoSnapPolarBit) != 0;
        set => _autoSnap = value
            ? _autoSnap | AutoSnapPolarBit
            : _autoSnap & ~AutoSnapPolarBit;
    }

    /// <summary>
    /// The OsMode setter also rewrites this field from the suppress bit. Turning it off does not
    /// touch OsnapModes, so switching it back on restores the same modes. While OsnapOverride holds
    /// a value, EffectiveOsnapEnabled ignores this flag.
    /// </summary>
    public bool OsnapEnabled
    {
        get => _osnapEnabled;
        set => _osnapEnabled = value;
    }
    
    /// <summary>
    /// Bit 0x10 of _autoSnap, handled like Polar: from the starting 39, setting Otrack true gives
    /// 55. PolarInOtrack does not read this bit; it reads Polar and bit 0x02 of _polarMode.
    /// </summary>
    public bool Otrack
    {
        get => (_autoSnap & AutoSnapOtrackBit) != 0;
        set => _autoSnap = value
            ? _autoSnap | AutoSnapOtrackBit
            : _autoSnap & ~AutoSnapOtrackBit;
    }
    /// <summary>
    /// Read-only view of bit 0x02, so only a write to AutoSnap changes it. The starting mask 39
    /// includes that bit, so it starts true.
    /// </summary>
    public bool AutoSnapTooltip => (_autoSnap & 0x02) != 0;

    /// <summary>
    /// Keeps _dyn and _dynMode consistent from the boolean side. Turning it on restores mode 3 only
    /// when the mode was 0 and keeps any other non-zero mode; turning it off forces mode 0. So from
    /// DynMode 1, setting Dyn false and then true ends at 3, not 1.
    /// </summary>
    public bool Dyn
    {
        get => _dyn;
        set
        {
            _dyn = value;
            if (value && _dynMode == 0) _dynMode = 3;
            else if (!value) _dynMode = 0;
        }
    }
    /// <summary>
    /// Backs LwdisplayEnabled and is copied by SaoChepChoBatDiem.
    /// </summary>
    public bool Lineweight
    {
        get => _lineweight;
        set => _lineweight = value;
    }

    /// <summary>
    /// The OsMode setter also rewrites this field, decoding the fourteen mode bits through
    /// FromAcadOsMode. EffectiveOsnapModes ignores it while OsnapOverride holds a value.
    /// </summary>
    public OsnapMode OsnapModes
    {
        get => _osnapModes;
        set => _osnapModes = value;
    }

    /// <summary>
    /// Null means no override. Any value, even OsnapMode.None, replaces OsnapModes in
    /// EffectiveOsnapModes and decides EffectiveOsnapEnabled on its own. It masks the stored
    /// settings without changing them, so clearing it back to null brings them back.
    /// </summary>
    public OsnapMode? OsnapOverride { get; set; }
    /// <summary>
    /// Example: with OsnapModes set to End | Mid and OsnapOverride set to Cen this yields Cen; with
    /// the override null it yields End | Mid.
    /// </summary>
    public OsnapMode EffectiveOsnapModes => OsnapOverride ?? OsnapModes;
    /// <summary>
    /// With an override present, only whether it is None matters. Cen gives true even when
    /// OsnapEnabled is false, and None gives false even when OsnapEnabled is true. Without an
    /// override, OsnapEnabled decides.
    /// </summary>
    public bool EffectiveOsnapEnabled =>
        OsnapOverride is { } o ? o != OsnapMode.None : OsnapEnabled;

    /// <summary>Bước lưới mặc định — tương đương Unit X và Unit Y</summary>
    public double GridSpacingMm
    {
        // Reads only GridUnitX. After GridUnitY is set on its own to a different value, the axes
        // differ and this getter does not show it; writing this property sets both axes and makes
        // them equal again.
        get => GridUnitX;
        set
        {
            // No range check happens here, so zero, negative or NaN spacings are stored on both
            // axes and later rejected by BuocLuoiMotTruc as an unusable base.
            GridUnitX = value;
            GridUnitY = value;
        }
    }

    /// <summary>
    /// Also backs GridMode, where any non-zero value means on. It starts true through the field
    /// initializer and is copied by SaoChepChoBatDiem.
    /// </summary>
    public bool ShowGrid { get => _showGrid; set => _showGrid = value; }

    public bool SnapToGrid
    {
        get => _snapToGrid;
        set => _snapToGrid = value;
    }
    public double SnapAngDeg { get; set; }
    public double SnapBaseX { get; set; }
    public double SnapBaseY { get; set; }
    public bool SnapLegacy { get; set; }
    /// <summary>Alias cũ của <see cref="_snapToGrid"/></summary>
    public int SnapMode { get => _snapToGrid ? 1 : 0; set => _snapToGrid = value != 0; }

    /// <summary>Alias cũ của <see cref="_showGrid"/></summary>
    public int GridMode { get => _showGrid ? 1 : 0; set => _showGrid = value != 0; }

    /// <summary>Alias cũ của <see cref="_ortho"/></summary>
    public int OrthoMode { get => _ortho ? 1 : 0; set => _ortho = value != 0; }

    /// <summary>
    /// Masks rather than clamps: 0x14 stores 0x04 and -1 stores 0x0F, because only the low four
    /// bits have readers. AcquireByShift writes the same field through its own bit, so the two
    /// setters can overwrite each other's bit 0x08.
    /// </summary>
    public int PolarMode
    {
        get => _polarMode;
        set => _polarMode = value & 0x0F;
    }

    /// <summary>
    /// Encodes object snap as one integer: the fourteen mode flags in the low bits, plus
    /// OsModeSuppressBit when snapping is off. With the starting modes and snapping on it reads
    /// 4133; with snapping off it reads 4133 | 0x4000 = 20517.
    /// </summary>
    public int OsMode
    {
        get
        {
            // Built fresh from _osnapModes on each read. OsnapOverride plays no part here, so this
            // reports the stored settings, not the effective ones.
            int v = ToAcadOsMode(_osnapModes);
            // The suppress bit is added only when snapping is off. Because the modes stay stored,
            // a disabled state still reports the modes that return when snapping is switched back
            // on.
            return _osnapEnabled ? v : v | OsModeSuppressBit;
        }
        set
        {
            // Clamps before decoding. A negative value becomes 0, giving no modes with snapping
            // on. Anything above 0x7FFF becomes 0x7FFF, which turns on all fourteen modes and also
            // sets the suppress bit, leaving snapping off.
            int v = Math.Clamp(value, 0, 0x7FFF);
            // The suppress bit is tested first and then removed before decoding. So 20517 gives
            // snapping off with the modes of 4133, and those modes survive until snapping is
            // turned back on.
            _osnapEnabled = (v & OsModeSuppressBit) == 0;
            // Only the low fourteen bits are decoded. The setter has no other side effects, and
            // OsnapOverride stays as it was.
            _osnapModes = FromAcadOsMode(v & ~OsModeSuppressBit);
        }
    }

    /// <summary>
    /// Clamps rather than masks, so 64 or 100 becomes 63 and turns on all six bits, and any
    /// negative value clears them all. Polar, Otrack, AutoSnapMagnet, AutoTrackTooltip and
    /// AutoSnapTooltip all read from this one field, so this write changes all five at once.
    /// </summary>
    public int AutoSnap
    {
        get => _autoSnap;
        set => _autoSnap = Math.Clamp(value, 0, 63);
    }


    /// <summary>Bit 0x02 của <c>POLARMODE</c> — otrack trên vector polar</summary>
    public bool PolarInOtrack => (_polarMode & 0x02) != 0 && Polar;

    /// <summary>Bit 0x01 của <c>POLARMODE</c></summary>
    public bool PolarRelative => (_polarMode & 0x01) != 0;

    /// <summary>
    /// Tập hợp góc polar: bội số của <see cref="PolarIncrementDeg"/> trong 0–360°,
    /// nạp thêm góc phụ trong <see cref="PolaraddangPath"/> khi polar addangles đang bật.
    /// </summary>
    public IReadOnlyList<double> PolarTrackAngles
    {
        // Builds a new list on every read, so each caller gets its own list, and every read
        // repeats the work, including a fresh parse of PolaraddangPath when extra angles are
        // active.
        get
        {
            // A zero, negative or NaN increment falls back to 90, since the comparison is false
            // for all three. An increment of 45 yields 0, 45, … 315, eight angles in all.
            double step = PolarIncrementDeg > 0
                ? PolarIncrementDeg
                : 90.0;
            var list = new List<double>();
            // The 1e-9 margin stops a running sum that lands a hair under 360, as repeated
            // addition of a step such as 7.2 may do, from adding an extra angle next to 360 that
            // repeats 0. With an exact step such as 120, it yields 0, 120 and 240.
            for (double a = 0; a < 360.0 - 1e-9; a += step) list.Add(a);
            // Extra angles are appended after the multiples without sorting or removing
            // duplicates, so an extra 90 with the default step appears twice. They are added only
            // when bit 0x04 of PolarMode is set and the text yields at least one valid angle.
            if (PolaraddangActive)
                list.AddRange(PolaraddangAngles);
            return list;
        }
    }

    public int ApBox { get; set; }
    public double PolarDist { get; set; }
    public Commands.PhaseFilterMode PhaseDisplayMode { get; set; }
    /// <summary>
    /// Stored value behind AttmodeCount.
    /// </summary>
    public AttdispMode AttdispMode { get; set; }
    public int PdMode { get; set; }
    public double PdSize { get; set; }
    public int Expert { get; set; }
    public bool QText { get; set; }
    /// <summary>
    /// Stored value behind CleanscreenstateCount.
    /// </summary>
    public bool CleanScreen { get; set; }
    public bool FullScreen { get; set; }
    public bool SteeringWheel { get; set; }
    public bool ClassicXrefDialog { get; set; }
    public bool OrbitActive { get; set; }
    public bool PanActive { get; set; }
    public double OrbitYaw { get; set; }
    public double OrbitPitch { get; set; }
    public double DimSpaceMm { get; set; }
    /// <summary>
    /// Any non-positive or NaN scale falls back to 1.0, so callers can multiply or divide by the
    /// result without first checking for zero.
    /// </summary>
    public double EffectiveMLeaderScale => MLeaderScale > 0 ? MLeaderScale : DefaultMLeaderScale;
    public double DimDle { get; set; }
    public int DimFxlon { get; set; }
    public int DimAdec { get; set; }
    public int DimAunit { get; set; }
    public int DimFrac { get; set; }
    public double DimRnd { get; set; }
    public int DimTol { get; set; }
    public int DimAlt { get; set; }
    public int DimSe1 { get; set; }
    public int DimSe2 { get; set; }
    public int DimSd2 { get; set; }
    public int DimSd1 { get; set; }
    public int DimArcsym { get; set; }
    public int DimSah { get; set; }
    public int DimAlttz { get; set; }
    public double DimTm { get; set; }
    public double DimTp { get; set; }
    public int DimClre { get; set; }
    public int DimClrd { get; set; }
    public int DimClrt { get; set; }
    public int DimTih { get; set; }
    public int DimTix { get; set; }
    public int DimSoxd { get; set; }
    public int DimTmove { get; set; }
    public int DimUpt { get; set; }
    public int DimToh { get; set; }
    public int DimJust { get; set; }
    public double DimTvp { get; set; }
    public bool PickDrag { get; set; }
    public bool BlipMode { get; set; }
    public int EdgeMode { get; set; }
    public bool QdimIntersectionPriority { get; set; }
    public bool MirrText { get; set; }
    public int OffsetGapType { get; set; }
    public bool GripBlock { get; set; }
    public double LwDefault { get; set; }
    public double CurrentLineweight { get; set; }
    /// <summary>
    /// Text form of CurrentColorIndex through Document.AciColor. Reads format the index, and writes
    /// change it only when TryParseCeColor accepts the text, so an unparsable string leaves the
    /// colour as it was and raises no error. Only the first parsed value is kept; the second output
    /// is discarded.
    /// </summary>
    public string CeColor { get => Document.AciColor.ToCeColorString(CurrentColorIndex); set { if (Document.AciColor.TryParseCeColor(value, out int a, out _)) CurrentColorIndex = a; } }
    /// <summary>
    /// This and CurrentTransparency both write the same field. This getter returns it raw, so the
    /// starting -1 reads as -1 here.
    /// </summary>
    public int CeTransparency { get => _transparency; set => _transparency = value; }
    /// <summary>
    /// Floors the shared value at 0 when read, so the starting -1 reads as 0 here while
    /// CeTransparency still reports -1. Writes are stored raw, so writing -5 reads back as 0 here
    /// and -5 there.
    /// </summary>
    public int CurrentTransparency { get => Math.Max(0, _transparency); set => _transparency = value; }
    public int UcsFollow { get; set; }

    /// <summary>
    /// Keeps _dyn and _dynMode consistent from the integer side. The value is clamped to 0–3 and
    /// Dyn follows whether it is non-zero, so 7 stores 3 with Dyn on, and -2 stores 0 with Dyn off.
    /// </summary>
    public int DynMode
    {
        get => _dynMode;
        set
        {
            _dynMode = Math.Clamp(value, 0, 3);
            // Derived after clamping, so Dyn matches the stored mode rather than the raw argument.
            _dyn = _dynMode != 0;
        }
    }
    public int MenuEcho { get; set; }
    public int DgnFrame { get; set; }
    public int IndexCtl { get; set; }
    public int OleHide { get; set; }
    public bool PlotStampOn { get; set; }
    public bool SysVarMonitorEnabled { get; set; }
    /// <summary>
    /// This and LastScriptPath start as null, unlike most string settings further down, which start
    /// as non-null text.
    /// </summary>
    public string? MultipleCommand { get; set; }
    public string? LastScriptPath { get; set; }
    public int LastReinitFlags { get; set; }
    public bool CtabLastRun { get; set; }
    public bool CtablestyleLastRun { get; set; }
    public bool CtrlmouseLastRun { get; set; }
    public int CuiEnabled { get; set; }
    public bool CuiLastRun { get; set; }
    public bool CuiexportLastRun { get; set; }
    public bool CuiimportLastRun { get; set; }
    public bool CuiloadLastRun { get; set; }
    public bool CuiunloadLastRun { get; set; }
    public bool CurrentprofileLastRun { get; set; }
    public bool CursorbadgeLastRun { get; set; }
    public int CursortypeCount { get; set; }
    public bool CursortypeLastRun { get; set; }
    public bool CustomfileLastRun { get; set; }
    public int CustomizeEnabled { get; set; }
    public bool CustomizeLastRun { get; set; }
    public int CustomizecuiEnabled { get; set; }
    public bool CustomizecuiLastRun { get; set; }
    public bool CvportLastRun { get; set; }
    public bool DatalinkLastRun { get; set; }
    public bool DatalinknotifyLastRun { get; set; }
    public bool DatalinkupdateLastRun { get; set; }
    public double DateValue { get; set; }
    public bool DateLastRun { get; set; }
    public int DbcstateCount { get; set; }
    public bool DbcstateLastRun { get; set; }
    public bool DblclkeditLastRun { get; set; }
    public int DbmodCount { get; set; }
    public bool DbmodLastRun { get; set; }
    public bool DctcustLastRun { get; set; }
    public bool DctmainLastRun { get; set; }
    public int DefaultgizmoCount { get; set; }
    public bool DefaultgizmoLastRun { get; set; }
    public bool DeflplstyleLastRun { get; set; }
    public bool DefplstyleLastRun { get; set; }
    public int DefplstyletblCount { get; set; }
    public bool DefplstyletblLastRun { get; set; }
    public bool DelobjLastRun { get; set; }
    public int DesignfeedEnabled { get; set; }
    public bool DesignfeedLastRun { get; set; }
    public int DgnimportmodeCount { get; set; }
    public bool DgnimportmodeLastRun { get; set; }
    public bool DgnmappingpathLastRun { get; set; }
    public bool DgnosnapLastRun { get; set; }
    public int DiastatCount { get; set; }
    public bool DiastatLastRun { get; set; }
    public int DigitalsignEnabled { get; set; }
    public bool DigitalsignLastRun { get; set; }
    public bool DigitsLastRun { get; set; }
    public double DimaltrndValue { get; set; }
    public bool DimaltrndLastRun { get; set; }
    public int DimaltzCount { get; set; }
    public bool DimaltzLastRun { get; set; }
    public int DimannoCount { get; set; }
    public bool DimannoLastRun { get; set; }
    public int DimannotativeCount { get; set; }
    public bool DimannotativeLastRun { get; set; }
    public bool DimasoLastRun { get; set; }
    public int DimazinCount { get; set; }
    public bool DimazinLastRun { get; set; }
    public bool DimconstrainticonLastRun { get; set; }
    public bool DimdsepLastRun { get; set; }
    public bool DimfitLastRun { get; set; }
    public bool DimlayerLastRun { get; set; }
    public double LeaderArrowSizeMm { get; set; }
    public bool DimldrblkLastRun { get; set; }
    public int DimlimCount { get; set; }
    public bool DimlimLastRun { get; set; }
    public bool Dimltex1LastRun { get; set; }
    public bool Dimltex2LastRun { get; set; }
    public bool DimltypeLastRun { get; set; }
    public bool DimshoLastRun { get; set; }
    public bool DimtdecLastRun { get; set; }
    public int DimtfillCount { get; set; }
    public bool DimtfillLastRun { get; set; }
    public int DimtfillclrCount { get; set; }
    public bool DimtfillclrLastRun { get; set; }
    public double DimtszValue { get; set; }
    public bool DimtszLastRun { get; set; }
    public int DimtxtdirectionCount { get; set; }
    public bool DimtxtdirectionLastRun { get; set; }
    public bool DimunitLastRun { get; set; }
    public bool DisplaystarttabLastRun { get; set; }
    public double DistanceValue { get; set; }
    public bool DistanceLastRun { get; set; }
    public bool DonutidLastRun { get; set; }
    public bool DonutodLastRun { get; set; }
    public bool DragopacityLastRun { get; set; }
    public bool Dragp1LastRun { get; set; }
    public bool Dragp2LastRun { get; set; }
    public bool DrawingstatusbarLastRun { get; set; }
    public int DrawingviewEnabled { get; set; }
    public bool DrawingviewLastRun { get; set; }
    public bool DraworderctlLastRun { get; set; }
    public bool DwfosnapLastRun { get; set; }
    public bool DwgcheckLastRun { get; set; }
    public bool DwgcodepageLastRun { get; set; }
    public bool DwgconvertLastRun { get; set; }
    public bool DwghistoryLastRun { get; set; }
    public bool DwgnameLastRun { get; set; }
    public bool DwgprefixLastRun { get; set; }
    public int DwgtitledCount { get; set; }
    public bool DwgtitledLastRun { get; set; }
    public bool DwgwritableLastRun { get; set; }
    public bool DynamicinputLastRun { get; set; }
    public bool DynconstraintdisplayLastRun { get; set; }
    public bool DynconstraintmodeLastRun { get; set; }
    public bool DyndelimLastRun { get; set; }
    public bool DyndigripLastRun { get; set; }
    public bool DyndivisLastRun { get; set; }
    public int DyninfotipsEnabled { get; set; }
    public bool DyninfotipsLastRun { get; set; }
    public bool DyninfotooltipsLastRun { get; set; }
    public int DynpicoordsCount { get; set; }
    public bool DynpicoordsLastRun { get; set; }
    public int DynpiformatCount { get; set; }
    public bool DynpiformatLastRun { get; set; }
    public bool DynpivisLastRun { get; set; }
    public bool DyntooltipsLastRun { get; set; }
    public bool DynucsLastRun { get; set; }
    public bool EnterpriseLastRun { get; set; }
    public bool EnterprisemenuLastRun { get; set; }
    public int ErrnoCount { get; set; }
    public bool ErrnoLastRun { get; set; }
    public bool ExedirLastRun { get; set; }
    public bool ExplmodeLastRun { get; set; }
    public bool ExtmaxLastRun { get; set; }
    public bool ExtminLastRun { get; set; }
    public bool ExtnamesLastRun { get; set; }
    public int FflimitCount { get; set; }
    public bool FflimitLastRun { get; set; }
    public bool FielddisplayLastRun { get; set; }
    public bool FieldevalLastRun { get; set; }
    public int FiledialogstyleCount { get; set; }
    public bool FiledialogstyleLastRun { get; set; }
    public bool FiletabLastRun { get; set; }
    public bool FiletabpreviewLastRun { get; set; }
    public bool FiletabstateLastRun { get; set; }
    public bool FiletabthumbhoverLastRun { get; set; }
    public bool FiletabvisibleLastRun { get; set; }
    public bool FiletypeassocLastRun { get; set; }
    public double FilletradValue { get; set; }
    public bool FilletradLastRun { get; set; }
    /// <summary>
    /// Integer view of FillMode. Since FillMode starts true, this starts as 1; any non-zero write
    /// turns it on.
    /// </summary>
    public int FillmodeCount
    {
        get => FillMode ? 1 : 0;
        set => FillMode = value != 0;
    }

    public bool FillmodeLastRun { get; set; }
    public bool FontpathLastRun { get; set; }
    public int FramemodeCount { get; set; }
    public bool FramemodeLastRun { get; set; }
    public bool FrameselectionLastRun { get; set; }
    public int FsmodeEnabled { get; set; }
    public bool FsmodeLastRun { get; set; }
    public bool FullnameLastRun { get; set; }
    public bool FullopenLastRun { get; set; }
    public bool FullplothatchLastRun { get; set; }
    public bool FullplotpathLastRun { get; set; }
    public bool GalleryviewLastRun { get; set; }
    public int GeodataunitCount { get; set; }
    public bool GeodataunitLastRun { get; set; }
    public int GeolatlongformatCount { get; set; }
    public bool GeolatlongformatLastRun { get; set; }
    public bool GeomapLastRun { get; set; }
    public int GeomapimageCount { get; set; }
    public bool GeomapimageLastRun { get; set; }
    public int GeomapmodeCount { get; set; }
    public bool GeomapmodeLastRun { get; set; }
    public bool GeomapresolutionLastRun { get; set; }
    public int GeomaptypeCount { get; set; }
    public bool GeomaptypeLastRun { get; set; }
    public bool GeomarkervisibilityLastRun { get; set; }
    public bool GeomarklatlongLastRun { get; set; }
    public int GeomarkorientationCount { get; set; }
    public bool GeomarkorientationLastRun { get; set; }
    public bool GeomarkpointLastRun { get; set; }
    public int GeomarkpositionCount { get; set; }
    public bool GeomarkpositionLastRun { get; set; }
    public int GeomarkpositionmodeCount { get; set; }
    public bool GeomarkpositionmodeLastRun { get; set; }
    public Document.GeometricConstraintKind GeomConstraintLast { get; set; }
    public bool GeoreorientmarkerLastRun { get; set; }
    public double GfangValue { get; set; }
    public bool GfangLastRun { get; set; }
    public bool Gfclr1LastRun { get; set; }
    public bool Gfclr2LastRun { get; set; }
    public bool GfclrlumLastRun { get; set; }
    public int GfclrstateCount { get; set; }
    public bool GfclrstateLastRun { get; set; }
    public bool GfnameLastRun { get; set; }
    public int GfshiftCount { get; set; }
    public bool GfshiftLastRun { get; set; }
    public bool GllistcacheLastRun { get; set; }
    public bool GlobalopacityLastRun { get; set; }
    public bool GpuretainLastRun { get; set; }
    public int GradientmodeCount { get; set; }
    public bool GradientmodeLastRun { get; set; }
    public int GraphicsconfigEnabled { get; set; }
    public bool GraphicsconfigLastRun { get; set; }
    public bool GridbaseLastRun { get; set; }
    public bool GriddisplayLastRun { get; set; }
    /// <summary>
    /// Bit 0x2 of GriddisplayCount. The starting value 2 turns it on, so BuocLuoiMotTruc and
    /// TryGridSpacing grow the spacing by default.
    /// </summary>
    public bool GridAdaptive => (GriddisplayCount & 0x2) != 0;
    /// <summary>
    /// Bit 0x1 of the same integer, so it is off with the starting value 2.
    /// </summary>
    public bool GridRestrictToLimits => (GriddisplayCount & 0x1) != 0;
    /// <summary>
    /// Starts false and is not copied by SaoChepChoBatDiem. Only BuocLuoiMotTruc reads it, so
    /// TryGridSpacing never subdivides whatever its value.
    /// </summary>
    public bool GridSubdivide { get; set; }

    /// <summary>
    /// Works out the grid step for one axis and whether that step is wide enough to draw. Example
    /// with interval 5 and base 100: at cameraScale 50 the gap is 2, so the step grows to 500 for a
    /// gap of 10 and returns true. At cameraScale 0.5 with GridSubdivide on, the gap of 200 shrinks
    /// to a step of 20 (gap 40) and stops there, because a step of 4 would give a gap of only 8.
    /// </summary>
    private bool BuocLuoiMotTruc(double baseSpacing, double cameraScale, out double spacing)
    {
        // Assigned first so the out value is defined on every path, including the early rejections
        // just below.
        spacing = baseSpacing;
        // Written as negated comparisons so that NaN in either argument also fails. An infinite
        // base spacing would pass those comparisons, so it is rejected explicitly.
        if (!(baseSpacing > 0) || !(cameraScale > 0) || double.IsInfinity(baseSpacing))
            return false;

        // Without adaptive mode the base spacing is used unchanged, and the grid is simply skipped
        // when its lines would be closer than 8.
        if (!GridAdaptive)
            return spacing / cameraScale >= GridMinPixelGap;

        // GridMajorInterval can be 1. That would leave the spacing unchanged in the growth loop
        // and let the subdivision loop spin through its passes dividing by 1; raising it to 2
        // makes every pass change the spacing.
        int interval = GridMajorInterval;
        if (interval < 2) interval = 2;

        // Multiplies by the interval until the gap reaches 8. The 64-pass cap bounds the loop when
        // cameraScale is extremely large, in which case the final check returns false.
        for (int i = 0; i < 64 && spacing / cameraScale < GridMinPixelGap; i++)
            spacing *= interval;

        // Subdivision can take effect only when no growth happened. After any growth step, the
        // previous size had a gap under 8, so one division back could never reach the 16 the loop
        // requires.
        if (GridSubdivide)
        {
            // Divides while the next smaller step would still be at least 16 wide on screen, so
            // the result can fall below the base spacing, as in the 100-to-20 example above.
            for (int i = 0; i < 64 && spacing / interval / cameraScale >= GridSubdividePixelGap; i++)
                spacing /= interval;
        }

        // After the loops the gap is at least 8, unless the growth loop ran out of passes or
        // overflowed for an extreme cameraScale; in those cases this check returns false.
        return spacing / cameraScale >= GridMinPixelGap;
    }

    /// <summary>
    /// Applies BuocLuoiMotTruc to each axis separately, so X and Y can grow to different steps, and
    /// one axis may be drawn while the other is not. The method returns false only when neither
    /// axis passes.
    /// </summary>
    public bool TryGridPlan(double baseX, double baseY, double cameraScale, out KeHoachLuoi plan)
    {
        // The X base decides BuocX and VeNetDoc in the plan, and the Y base decides BuocY and
        // VeNetNgang. Both axes use the same cameraScale.
        bool netDoc = BuocLuoiMotTruc(baseX, cameraScale, out double bx);
        bool netNgang = BuocLuoiMotTruc(baseY, cameraScale, out double by);
        // Built before returning, so callers get both axis results even when the method returns
        // false.
        plan = new KeHoachLuoi(bx, by, netDoc, netNgang);
        return netDoc || netNgang;
    }

    /// <summary>
    /// Same checks and growth as BuocLuoiMotTruc for a single value, but GridSubdivide is not
    /// consulted, so the step never shrinks below the base spacing. A base of 100 at cameraScale
    /// 0.5 stays 100 here, even where the subdividing helper returns 20.
    /// </summary>
    public bool TryGridSpacing(double baseSpacing, double cameraScale, out double spacing)
    {
        spacing = baseSpacing;
        if (!(baseSpacing > 0) || !(cameraScale > 0) || double.IsInfinity(baseSpacing))
            return false;

        if (!GridAdaptive)
            return spacing / cameraScale >= GridMinPixelGap;

        // Raised to at least 2 for the same reason as in BuocLuoiMotTruc: with an interval of 1,
        // the growth loop would never increase the spacing.
        int interval = GridMajorInterval;
        if (interval < 2) interval = 2;

        for (int i = 0; i < 64 && spacing / cameraScale < GridMinPixelGap; i++)
            spacing *= interval;

        return spacing / cameraScale >= GridMinPixelGap;
    }
    public bool GridmajorLastRun { get; set; }

    /// <summary>
    /// A non-positive GridmajorCount falls back to 5. A value of 1 passes through unchanged; the
    /// spacing helpers lift it to 2 themselves, while IsMajorGridLine uses it as is.
    /// </summary>
    public int GridMajorInterval => GridmajorCount < 1 ? 5 : GridmajorCount;

    /// <summary>
    /// Counts lines from coordinate 0, so 0 is always major. Pass the spacing the grid was drawn
    /// with. Rounding absorbs small floating error: with spacing 10 and interval 5, 49.9 rounds to
    /// index 5 and is major, while 70 gives index 7 and is not.
    /// </summary>
    public bool IsMajorGridLine(double coordinate, double spacing)
    {
        // A zero or negative spacing reports no major lines rather than dividing by zero.
        if (spacing <= 0) return false;
        long idx = (long)Math.Round(coordinate / spacing);
        int interval = GridMajorInterval;
        // Negative indexes behave like positive ones: -50 gives index -5 and is major, and -70
        // gives remainder -2, which is non-zero, so it is not major. With an interval of 1, every
        // line is major.
        return Math.Abs(idx % interval) == 0;
    }
    public int GridstyleCount { get; set; }
    public bool GridstyleLastRun { get; set; }
    public bool GripbyobjlimitLastRun { get; set; }
    public bool GripcontourLastRun { get; set; }
    public bool GripdyngrpLastRun { get; set; }
    public bool GripmultifunctionalLastRun { get; set; }
    public bool GripobjlimitLastRun { get; set; }
    public int GripsubobjmodeCount { get; set; }
    public bool GripsubobjmodeLastRun { get; set; }
    public bool GriptipsLastRun { get; set; }
    public bool GriptooltipLastRun { get; set; }
    public int GroupdisplaymodeEnabled { get; set; }
    public bool GroupdisplaymodeLastRun { get; set; }
    public bool GrouplayerLastRun { get; set; }
    public bool GtautoLastRun { get; set; }
    public int GtdefaultEnabled { get; set; }
    public bool GtdefaultLastRun { get; set; }
    public int GtlocationCount { get; set; }
    public bool GtlocationLastRun { get; set; }
    public bool HandlesLastRun { get; set; }
    public bool HandseedLastRun { get; set; }
    public int HatchcreationCount { get; set; }
    public bool HatchcreationLastRun { get; set; }
    public int HatchtypeCount { get; set; }
    public bool HatchtypeLastRun { get; set; }
    public bool HelpprefixLastRun { get; set; }
    public int HidepaletteCount { get; set; }
    public bool HidepaletteLastRun { get; set; }
    public int HidepalettesEnabled { get; set; }
    public bool HidepalettesLastRun { get; set; }
    public bool HighlightcolorLastRun { get; set; }
    public int HighlighteffectEnabled { get; set; }
    public bool HighlighteffectLastRun { get; set; }
    public bool HighlightsmoothingLastRun { get; set; }
    public double HpangValue { get; set; }
    public bool HpangLastRun { get; set; }
    public int HpannotativeEnabled { get; set; }
    public bool HpannotativeLastRun { get; set; }
    public bool HpassocLastRun { get; set; }
    public bool HpbackgroundLastRun { get; set; }
    public int HpbackgroundcolorCount { get; set; }
    public bool HpbackgroundcolorLastRun { get; set; }
    public bool HpboundLastRun { get; set; }
    public int HpboundretainEnabled { get; set; }
    public bool HpboundretainLastRun { get; set; }
    public bool HpcolorLastRun { get; set; }
    public bool HpdlgmodeLastRun { get; set; }
    public int HpdoubleEnabled { get; set; }
    public bool HpdoubleLastRun { get; set; }
    public bool HpdraworderLastRun { get; set; }
    public double HpgaptolValue { get; set; }
    public bool HpgaptolLastRun { get; set; }
    public int HpgidCount { get; set; }
    public bool HpgidLastRun { get; set; }
    public int HpinheritEnabled { get; set; }
    public bool HpinheritLastRun { get; set; }
    public bool HpislanddetectionLastRun { get; set; }
    /// <summary>
    /// Inverse integer view of HpislanddetectionCount. It reads 0 only when the count is 2, and 1
    /// for every other count.
    /// </summary>
    public int HpislanddetectionmodeEnabled
    {
        get => HpislanddetectionCount != 2 ? 1 : 0;
        set
        {
            // Writing 0 sets the count to 2. Writing a non-zero value changes the count only when
            // it was 2, moving it to 1, so a count of 0 survives a write of 1 and still reads back
            // as 1.
            if (value == 0) HpislanddetectionCount = 2;
            else if (HpislanddetectionCount == 2) HpislanddetectionCount = 1;
        }
    }
    public bool HpislanddetectionmodeLastRun { get; set; }
    public bool HplayerLastRun { get; set; }
    public int HplinetypeCount { get; set; }
    public bool HplinetypeLastRun { get; set; }
    public bool HpmaxareasLastRun { get; set; }
    public bool HpmaxcontoursLastRun { get; set; }
    public bool HpmaxlinesLastRun { get; set; }
    public int HpmaxthreadsCount { get; set; }
    public bool HpmaxthreadsLastRun { get; set; }
    public bool HpnameLastRun { get; set; }
    public bool HpobjwarningLastRun { get; set; }
    public bool HporiginLastRun { get; set; }
    public int HporiginmodeCount { get; set; }
    public bool HporiginmodeLastRun { get; set; }
    public int HppickmodeCount { get; set; }
    public bool HppickmodeLastRun { get; set; }
    public int HpplotstyleCount { get; set; }
    public bool HpplotstyleLastRun { get; set; }
    public bool HpquickpreviewLastRun { get; set; }
    public bool HpscaleLastRun { get; set; }
    public int HpseparateEnabled { get; set; }
    public bool HpseparateLastRun { get; set; }
    public bool HpsmoothLastRun { get; set; }
    public bool HpsolidfillLastRun { get; set; }
    public bool HpspaceLastRun { get; set; }
    public int HpstyleCount { get; set; }
    public bool HpstyleLastRun { get; set; }
    public int HptransparencyCount { get; set; }
    public int HptransparencyKind { get; set; }
    public bool HptransparencyLastRun { get; set; }
    public int HptransparencymodeCount { get; set; }
    public bool HptransparencymodeLastRun { get; set; }
    public bool HyperlinkbaseLastRun { get; set; }
    public bool IfcinLastRun { get; set; }
    public bool IfcoutLastRun { get; set; }
    public bool ImagehltLastRun { get; set; }
    public bool InetlocationLastRun { get; set; }
    public bool InputhistorymaxLastRun { get; set; }
    public bool InputhistorymodeLastRun { get; set; }
    public bool InputsearchdelayLastRun { get; set; }
    public bool InputsearchoptionflagsLastRun { get; set; }
    public bool InsbaseLastRun { get; set; }
    public bool InsnameLastRun { get; set; }
    public int InsunitsCount { get; set; }
    public bool InsunitsLastRun { get; set; }
    public int InsunitsdefsourceCount { get; set; }
    public bool InsunitsdefsourceLastRun { get; set; }
    public int InsunitsdeftargetCount { get; set; }
    public bool InsunitsdeftargetLastRun { get; set; }
    public bool IntelligentupdateLastRun { get; set; }
    public string? KetQuaDoGanNhat { get; set; }
    public int LargeiconsCount { get; set; }
    public bool LargeiconsLastRun { get; set; }
    public int LargeobjectsupportCount { get; set; }
    public bool LargeobjectsupportLastRun { get; set; }
    public double LastangleValue { get; set; }
    public bool LastangleLastRun { get; set; }
    public bool LastpointLastRun { get; set; }
    public bool LastpromptLastRun { get; set; }
    public bool LatitudeLastRun { get; set; }
    public bool LayercontrolstateLastRun { get; set; }
    public int LayerctlCount { get; set; }
    public bool LayerctlLastRun { get; set; }
    public int LayerdlgmodeCount { get; set; }
    public bool LayerdlgmodeLastRun { get; set; }
    public int LayerevalCount { get; set; }
    public bool LayerevalLastRun { get; set; }
    public bool LayerevalctlLastRun { get; set; }
    public bool LayerfilteralertLastRun { get; set; }
    public int LayermanagerstateCount { get; set; }
    public bool LayermanagerstateLastRun { get; set; }
    public bool LayernotifyLastRun { get; set; }
    public bool LayoutcreateviewportLastRun { get; set; }
    public bool ShowPageSetupForNewLayouts { get; set; }
    public bool LayoutregenctlLastRun { get; set; }
    public int LazyloadCount { get; set; }
    public bool LazyloadLastRun { get; set; }
    public int LegacycodeeditCount { get; set; }
    public bool LegacycodeeditLastRun { get; set; }
    public int LegacycodesearchCount { get; set; }
    public bool LegacycodesearchLastRun { get; set; }
    public int LegacyctrlpickEnabled { get; set; }
    public bool LegacyctrlpickLastRun { get; set; }
    public int LimcheckCount { get; set; }
    public bool LimcheckLastRun { get; set; }
    public bool LimmaxLastRun { get; set; }
    public bool LimminLastRun { get; set; }
    public int LinefadingEnabled { get; set; }
    public bool LinefadingLastRun { get; set; }
    public bool LinefadinglevelLastRun { get; set; }
    public bool LispenabledLastRun { get; set; }
    public bool LispinitLastRun { get; set; }
    public bool LisppathLastRun { get; set; }
    public int LispsysCount { get; set; }
    public bool LispsysLastRun { get; set; }
    public bool LocaleLastRun { get; set; }
    public bool LocalerootLastRun { get; set; }
    public int LocalerootprefixCount { get; set; }
    public bool LocalerootprefixLastRun { get; set; }
    public bool LocalrootprefixLastRun { get; set; }
    public int LockuiCount { get; set; }
    public bool LockuiLastRun { get; set; }
    public int LogfilemodeEnabled { get; set; }
    public bool LogfilemodeLastRun { get; set; }
    public bool LogfilenameLastRun { get; set; }
    public bool LogfilepathLastRun { get; set; }
    public bool LoginnameLastRun { get; set; }
    public bool LoginserverLastRun { get; set; }
    public bool LongfnameLastRun { get; set; }
    public bool LongitudeLastRun { get; set; }
    public bool LtgapselectionLastRun { get; set; }
    public bool LunitsLastRun { get; set; }
    public bool LuprecLastRun { get; set; }
    /// <summary>
    /// Integer view of Lineweight. Any non-zero value turns it on, and it starts as 1 because
    /// _lineweight starts true.
    /// </summary>
    public int LwdisplayEnabled
    {
        get => Lineweight ? 1 : 0;
        set => Lineweight = value != 0;
    }
    public bool LwdisplayLastRun { get; set; }

    /// <summary>
    /// Maps each of the fourteen OsnapMode flags to its own bit, 0x0001 through 0x2000. Other flags
    /// are dropped, and OsnapMode.None gives 0. Example: End | Int gives 0x21, which is 33.
    /// </summary>
    public static int ToAcadOsMode(OsnapMode modes)
    {
        // Bits are set independently, so the order of the tests does not matter. The table must
        // match FromAcadOsMode bit for bit, or a trip through OsMode would lose or move modes.
        int v = 0;
        if (modes.HasFlag(OsnapMode.End)) v |= 0x0001;
        if (modes.HasFlag(OsnapMode.Mid)) v |= 0x0002;
        if (modes.HasFlag(OsnapMode.Cen)) v |= 0x0004;
        if (modes.HasFlag(OsnapMode.Node)) v |= 0x0008;
        if (modes.HasFlag(OsnapMode.Quad)) v |= 0x0010;
        if (modes.HasFlag(OsnapMode.Int)) v |= 0x0020;
        if (modes.HasFlag(OsnapMode.Ins)) v |= 0x0040;
        if (modes.HasFlag(OsnapMode.Per)) v |= 0x0080;
        if (modes.HasFlag(OsnapMode.Tan)) v |= 0x0100;
        if (modes.HasFlag(OsnapMode.Nea)) v |= 0x0200;
        if (modes.HasFlag(OsnapMode.GeoCen)) v |= 0x0400;
        if (modes.HasFlag(OsnapMode.AppInt)) v |= 0x0800;
        if (modes.HasFlag(OsnapMode.Ext)) v |= 0x1000;
        if (modes.HasFlag(OsnapMode.Par)) v |= 0x2000;
        return v;
    }

    /// <summary>
    /// Inverse of ToAcadOsMode over the same fourteen bits. Higher bits, including
    /// OsModeSuppressBit, are ignored, so the enabled flag has to be read separately, as the OsMode
    /// setter does. Encoding the result again gives the input masked to 0x3FFF: 4133 decodes to
    /// End, Cen, Int and Ext and encodes back to 4133.
    /// </summary>
    public static OsnapMode FromAcadOsMode(int osMode)
    {
        // Starts from None, so an input of 0, or one with only bits above 0x2000, decodes to no
        // modes.
        OsnapMode m = OsnapMode.None;
        if ((osMode & 0x0001) != 0) m |= OsnapMode.End;
        if ((osMode & 0x0002) != 0) m |= OsnapMode.Mid;
        if ((osMode & 0x0004) != 0) m |= OsnapMode.Cen;
        if ((osMode & 0x0008) != 0) m |= OsnapMode.Node;
        if ((osMode & 0x0010) != 0) m |= OsnapMode.Quad;
        if ((osMode & 0x0020) != 0) m |= OsnapMode.Int;
        if ((osMode & 0x0040) != 0) m |= OsnapMode.Ins;
        if ((osMode & 0x0080) != 0) m |= OsnapMode.Per;
        if ((osMode & 0x0100) != 0) m |= OsnapMode.Tan;
        if ((osMode & 0x0200) != 0) m |= OsnapMode.Nea;
        if ((osMode & 0x0400) != 0) m |= OsnapMode.GeoCen;
        if ((osMode & 0x0800) != 0) m |= OsnapMode.AppInt;
        if ((osMode & 0x1000) != 0) m |= OsnapMode.Ext;
        if ((osMode & 0x2000) != 0) m |= OsnapMode.Par;
        return m;
    }

    public bool LwunitsLastRun { get; set; }
    public bool MacronotifyLastRun { get; set; }
    public int MacrotraceCount { get; set; }
    public bool MacrotraceLastRun { get; set; }
    public bool MarkupLastRun { get; set; }
    public int MarkupassistmodeCount { get; set; }
    public bool MarkupassistmodeLastRun { get; set; }
    public int MateditorstateCount { get; set; }
    public bool MateditorstateLastRun { get; set; }
    public bool MaxhatchLastRun { get; set; }
    public bool MaxhitchainLastRun { get; set; }
    public int MaxobjmemCount { get; set; }
    public bool MaxobjmemLastRun { get; set; }
    public bool MaxsortLastRun { get; set; }
    public int MaxtouchesCount { get; set; }
    public bool MaxtouchesLastRun { get; set; }
    public bool MbuttonpanLastRun { get; set; }
    public int MeasureinitCount { get; set; }
    public bool MeasureinitLastRun { get; set; }
    public int MeasurementCount { get; set; }
    public bool MeasurementLastRun { get; set; }
    public int MenubarEnabled { get; set; }
    public bool MenubarLastRun { get; set; }
    public bool MenuctlLastRun { get; set; }
    public bool MenuloadLastRun { get; set; }
    public bool MenunameLastRun { get; set; }
    public bool MenuunloadLastRun { get; set; }
    public int MillisecsCount { get; set; }
    public bool MillisecsLastRun { get; set; }
    public int MirrhatchCount { get; set; }
    public bool MirrhatchLastRun { get; set; }
    public bool MleaderlayerLastRun { get; set; }
    public bool MobilesendLastRun { get; set; }
    public bool ModeltooltipsizeLastRun { get; set; }
    public bool ModemacroLastRun { get; set; }
    public bool MsltscaleLastRun { get; set; }
    public int MsmstateCount { get; set; }
    public bool MsmstateLastRun { get; set; }
    public bool MsolescaleLastRun { get; set; }
    public bool MtextautodetectLastRun { get; set; }
    public bool MtextautostackLastRun { get; set; }
    public bool MtextcolumnLastRun { get; set; }
    public bool MtextcommandactiveLastRun { get; set; }
    public bool MtextdetectspaceLastRun { get; set; }
    public bool MtextedLastRun { get; set; }
    public bool MtextedencodingLastRun { get; set; }
    public int MtextexpandCount { get; set; }
    public bool MtextexpandLastRun { get; set; }
    public bool MtextfixedLastRun { get; set; }
    public bool MtexttoolbarLastRun { get; set; }
    public bool MydocumentsprefixLastRun { get; set; }
    public bool NavbarmodeLastRun { get; set; }
    public bool NewtabmodeLastRun { get; set; }
    public bool NewviewLastRun { get; set; }
    public bool NfilelistLastRun { get; set; }
    public int NfwstateCount { get; set; }
    public bool NfwstateLastRun { get; set; }
    public int NomuttCount { get; set; }
    public bool NomuttLastRun { get; set; }
    public double NorthdirectionValue { get; set; }
    public bool NorthdirectionLastRun { get; set; }
    public int ObjectisolationmodeEnabled { get; set; }
    public bool ObjectisolationmodeLastRun { get; set; }
    public bool OffsetdistLastRun { get; set; }
    public bool OffsetEraseSource { get; set; }
    public OffsetLayerMode OffsetLayer { get; set; }
    public bool OlequalityLastRun { get; set; }
    public int OlestartupEnabled { get; set; }
    public bool OlestartupLastRun { get; set; }
    public int OnlineEnabled { get; set; }
    public bool OnlineLastRun { get; set; }
    public bool OnlineautosavepathLastRun { get; set; }
    public bool OnlineopenLastRun { get; set; }
    public int OpenpartialCount { get; set; }
    public bool OpenpartialLastRun { get; set; }
    public int OpmstateCount { get; set; }
    public bool OpmstateLastRun { get; set; }
    public int OsnapcoordEnabled { get; set; }
    public bool OsnapcoordLastRun { get; set; }
    public int OsnaphatchEnabled { get; set; }
    public bool OsnaphatchLastRun { get; set; }
    public int OsnapnodelegacyCount { get; set; }
    public bool OsnapnodelegacyLastRun { get; set; }
    public int OsnapzCount { get; set; }
    public bool OsnapzLastRun { get; set; }
    public int OsoptionsCount { get; set; }
    public bool OsoptionsLastRun { get; set; }
    public bool PaletteiconstateLastRun { get; set; }
    public int PaletteopaqueCount { get; set; }
    public bool PaletteopaqueLastRun { get; set; }
    public int PaperupdateCount { get; set; }
    public bool PaperupdateLastRun { get; set; }
    public bool ParametercopymodeLastRun { get; set; }
    public bool PartialcuiLastRun { get; set; }
    public bool PasteashyperlinkLastRun { get; set; }
    public bool PdfimportLastRun { get; set; }
    public bool PdfimportimagepathLastRun { get; set; }
    public int PdfimportmodeCount { get; set; }
    public bool PdfimportmodeLastRun { get; set; }
    public bool PdfosnapLastRun { get; set; }
    public bool PdfshxLastRun { get; set; }
    public int PeditacceptCount { get; set; }
    public bool PeditacceptLastRun { get; set; }
    public int PellipseCount { get; set; }
    public bool PellipseLastRun { get; set; }
    public double PerimeterValue { get; set; }
    public bool PerimeterLastRun { get; set; }
    public bool PlatformLastRun { get; set; }
    public int PlineconvertmodeCount { get; set; }
    public bool PlineconvertmodeLastRun { get; set; }
    public int PlinegenCount { get; set; }
    public bool PlinegenLastRun { get; set; }
    public bool PlinetypeLastRun { get; set; }
    public double PlinewidValue { get; set; }
    public bool PlinewidLastRun { get; set; }
    public bool PlotidLastRun { get; set; }
    public int PlotlegacyCount { get; set; }
    public bool PlotlegacyLastRun { get; set; }
    public int PlotoffsetCount { get; set; }
    public bool PlotoffsetLastRun { get; set; }
    public int PlotrotmodeCount { get; set; }
    public bool PlotrotmodeLastRun { get; set; }
    public bool PlotstyleLastRun { get; set; }
    public bool PlotstylepathLastRun { get; set; }
    public bool PlotterLastRun { get; set; }
    public bool PlottofilepathLastRun { get; set; }
    public int PlottransparencyoverrideCount { get; set; }
    public bool PlottransparencyoverrideLastRun { get; set; }
    public int PlquietCount { get; set; }
    public bool PlquietLastRun { get; set; }
    public bool PolaraddangLastRun { get; set; }

    /// <summary>Góc POLARADDANGS trong khoảng 0–360°; tối đa <see cref="PolaraddangMaxAngles"/>.</summary>
    public IReadOnlyList<double> PolaraddangAngles
    {
        // Parses PolaraddangPath on every read; a null, empty or whitespace-only path returns the
        // shared empty array. PolaraddangActive and PolarTrackAngles call this list too, so each
        // of them pays for a fresh parse.
        get
        {
            if (string.IsNullOrWhiteSpace(PolaraddangPath)) return Array.Empty<double>();
            var list = new List<double>();
            // Both ';' and ',' separate entries, and empty pieces are dropped, so "15;;30," gives
            // two entries. Because the comma is a separator, a comma-decimal number such as "22,5"
            // arrives as two entries, 22 and 5.
            foreach (string tok in PolaraddangPath.Split(
                         new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = tok.Trim();
                // A piece made only of whitespace is empty after trimming and is skipped here.
                if (t.Length == 0) continue;
                // The invariant culture is tried first, so "22.5" parses the same in every
                // culture. The current culture is tried only when that attempt fails.
                bool ok = double.TryParse(t, NumberStyles.Float,
                              CultureInfo.InvariantCulture, out double a)
                    || double.TryParse(t, NumberStyles.Float,
                              CultureInfo.CurrentCulture, out a);
                // The NaN test is needed because both comparisons are false for NaN, so text such
                // as "NaN" would otherwise pass them. Zero, negatives, 360 and infinity fail the
                // range checks. Example: "15;22.5,abc;400;0;30" yields 15, 22.5 and 30.
                if (!ok || a <= 0 || a >= 360 || double.IsNaN(a)) continue;
                list.Add(a);
                // Stops once ten angles are collected, so later entries, valid or not, are never
                // parsed.
                if (list.Count == PolaraddangMaxAngles) break;
            }
            return list;
        }
    }

    /// <summary>Bit 0x04 <c>POLARMODE</c> + góc phụ trong <see cref="PolaraddangPath"/>.</summary>
    public bool PolaraddangActive =>
        (PolarMode & 0x04) != 0 && PolaraddangAngles.Count > 0;
    /// <summary>
    /// Second name for PolarIncrementDeg, so writing either one changes the step that
    /// PolarTrackAngles uses.
    /// </summary>
    public double PolarangValue { get => PolarIncrementDeg; set => PolarIncrementDeg = value; }
    public bool PolarangLastRun { get; set; }
    public bool PolysidesLastRun { get; set; }
    public bool PopupmodeLastRun { get; set; }
    public bool PopupsLastRun { get; set; }
    public int PreferencesEnabled { get; set; }
    public bool PreferencesLastRun { get; set; }
    public bool PreselectioneffectLastRun { get; set; }
    public bool PreviewcreationtransparencyLastRun { get; set; }
    public int PreviewdelayCount { get; set; }
    public bool PreviewdelayLastRun { get; set; }
    public int PrevieweffectEnabled { get; set; }
    public bool PrevieweffectLastRun { get; set; }
    public int PreviewfaceeffectEnabled { get; set; }
    public bool PreviewfaceeffectLastRun { get; set; }
    public bool PreviewfilterLastRun { get; set; }
    public bool ProductLastRun { get; set; }
    public bool ProgramLastRun { get; set; }
    public bool ProjectnameLastRun { get; set; }
    public int PropertiespalettestateCount { get; set; }
    public bool PropertiespalettestateLastRun { get; set; }
    public bool PropertypreviewLastRun { get; set; }
    public bool PropobjlimitLastRun { get; set; }
    public int ProxyboxCount { get; set; }
    public bool ProxyboxLastRun { get; set; }
    public int ProxynoticeEnabled { get; set; }
    public bool ProxynoticeLastRun { get; set; }
    public bool ProxywebsearchLastRun { get; set; }
    public bool PsprologLastRun { get; set; }
    public bool PsqualityLastRun { get; set; }
    public bool PstylemodeLastRun { get; set; }
    public bool PstylepolicyLastRun { get; set; }
    public double PsvpscaleValue { get; set; }
    public bool PsvpscaleLastRun { get; set; }
    public bool PublishallsheetsLastRun { get; set; }
    public bool PublishcollateLastRun { get; set; }
    public bool PublishhatchLastRun { get; set; }
    public bool PublishtowebLastRun { get; set; }
    public bool PucsbaseLastRun { get; set; }
    public int QaflagsCount { get; set; }
    public bool QaflagsLastRun { get; set; }
    public int QaucslockCount { get; set; }
    public bool QaucslockLastRun { get; set; }
    public int QccloseCount { get; set; }
    public bool QccloseLastRun { get; set; }
    public RangBuocGocQLeader QLeaderGocDoanDau { get; set; }
    public RangBuocGocQLeader QLeaderGocDoanHai { get; set; }
    public LoaiChuThichQLeader QLeaderLoaiChuThich { get; set; }
    public DungLaiChuThichQLeader QLeaderDungLai { get; set; }
    public bool QLeaderGachChan { get; set; }
    public int QplocationCount { get; set; }
    public bool QplocationLastRun { get; set; }
    public int QpmodeCount { get; set; }
    public bool QpmodeLastRun { get; set; }
    public bool QppreviewLastRun { get; set; }
    /// <summary>
    /// Integer view of QText. It starts at 0 because QText starts false; any non-zero write turns
    /// it on.
    /// </summary>
    public int QtextmodeEnabled
    {
        get => QText ? 1 : 0;
        set => QText = value != 0;
    }
    public bool QtextmodeLastRun { get; set; }
    public int QueuedregenmaxCount { get; set; }
    public bool QueuedregenmaxLastRun { get; set; }
    public int QuickcuiEnabled { get; set; }
    public bool QuickcuiLastRun { get; set; }
    public bool QuickpropertiesLastRun { get; set; }
    public int QvmaxCount { get; set; }
    public bool QvmaxLastRun { get; set; }
    public bool RasterdpiLastRun { get; set; }
    public bool RasterpercentLastRun { get; set; }
    public bool RasterthresholdLastRun { get; set; }
    public int ReadonlyCount { get; set; }
    public bool ReadonlyLastRun { get; set; }
    public bool RecoverautoLastRun { get; set; }
    public bool RecoverymodeLastRun { get; set; }
    public bool RefeditnameLastRun { get; set; }
    public bool RefpathtypeLastRun { get; set; }
    public bool RegenautoLastRun { get; set; }
    public bool RegenmodeLastRun { get; set; }
    public bool ReleaseLastRun { get; set; }
    public bool RememberfoldersLastRun { get; set; }
    public bool ReporterrorLastRun { get; set; }
    public int ReporthistCount { get; set; }
    public bool ReporthistLastRun { get; set; }
    public bool ResetblockLastRun { get; set; }
    public double RevCloudArcMin { get; set; }
    public double RevCloudArcMax { get; set; }
    public bool RevCloudCalligraphy { get; set; }
    public int RevcloudcreatemodeCount { get; set; }
    public bool RevcloudcreatemodeLastRun { get; set; }
    public bool RevcloudlayerLastRun { get; set; }
    public int RibbonEnabled { get; set; }
    public bool RibbonLastRun { get; set; }
    public bool RibbonbgloadLastRun { get; set; }
    public int RibboncloseEnabled { get; set; }
    public bool RibboncloseLastRun { get; set; }
    public bool RibboncontextselectLastRun { get; set; }
    public bool RibboncontextsellimLastRun { get; set; }
    public bool RibbondockedheightLastRun { get; set; }
    public bool RibboniconresizeLastRun { get; set; }
    public bool RibbonselectmodeLastRun { get; set; }
    public bool RibbonstateLastRun { get; set; }
    public bool RoamablerootLastRun { get; set; }
    public bool RoamablerootprefixLastRun { get; set; }
    public int RolloverEnabled { get; set; }
    public bool RolloverLastRun { get; set; }
    public bool RolloveropacityLastRun { get; set; }
    public bool RtdisplayLastRun { get; set; }
    public int SafemodeCount { get; set; }
    public bool SafemodeLastRun { get; set; }
    public bool SavefidelityLastRun { get; set; }
    public bool SavefileLastRun { get; set; }
    public bool SavefilepathLastRun { get; set; }
    public bool SaveimagesLastRun { get; set; }
    public bool SavenameLastRun { get; set; }
    public int ScreenboxCount { get; set; }
    public bool ScreenboxLastRun { get; set; }
    public int ScreenboxesCount { get; set; }
    public bool ScreenboxesLastRun { get; set; }
    public int ScreenmodeCount { get; set; }
    public bool ScreenmodeLastRun { get; set; }
    public bool ScreensizeLastRun { get; set; }
    public int SdiCount { get; set; }
    public bool SdiLastRun { get; set; }
    public int SecureloadEnabled { get; set; }
    public bool SecureloadLastRun { get; set; }
    public bool SeekLastRun { get; set; }
    public int SelectionareaEnabled { get; set; }
    public bool SelectionareaLastRun { get; set; }
    public bool SelectionareaopacityLastRun { get; set; }
    public bool SelectioncyclingmodeLastRun { get; set; }
    public int SelectioneffectEnabled { get; set; }
    public bool SelectioneffectLastRun { get; set; }
    public int SelectioneffectcolorCount { get; set; }
    public bool SelectioneffectcolorLastRun { get; set; }
    public int SelectionoffscreenCount { get; set; }
    public bool SelectionoffscreenLastRun { get; set; }
    public int SelectionpreviewEnabled { get; set; }
    public bool SelectionpreviewLastRun { get; set; }
    public bool SelectionpreviewlimitLastRun { get; set; }
    public bool SelectsimilarmodeLastRun { get; set; }
    public bool SetbylayermodeLastRun { get; set; }
    public bool ShareLastRun { get; set; }
    public bool ShareviewLastRun { get; set; }
    public bool SheetsetLastRun { get; set; }
    public bool ShortcutmenudurationLastRun { get; set; }
    public int ShowlayerusageCount { get; set; }
    public bool ShowlayerusageLastRun { get; set; }
    public int ShowpalettesEnabled { get; set; }
    public bool ShowpalettesLastRun { get; set; }
    public bool ShpnameLastRun { get; set; }
    public bool SigwarnLastRun { get; set; }
    public bool SketchincLastRun { get; set; }
    public int SkpolyCount { get; set; }
    public bool SkpolyLastRun { get; set; }
    public int SnapisopairCount { get; set; }
    public bool SnapisopairLastRun { get; set; }
    /// <summary>
    /// Returns a new, independent instance carrying only the settings listed. Ortho comes from the
    /// argument, and the polar, otrack, magnet and tooltip bits travel inside AutoSnap. Every other
    /// member, including GridSubdivide, the colours and Display, takes its starting value, and
    /// later changes to either object leave the other untouched. DynMode is not copied: Dyn true
    /// leaves the fresh mode 3 and Dyn false sets 0, so a source mode of 1 arrives as 3.
    /// </summary>
    public DraftingSettings SaoChepChoBatDiem(bool ortho) => new()
    {
        Ortho = ortho,
        AutoSnap = AutoSnap,
        OsnapEnabled = OsnapEnabled,
        OsnapModes = OsnapModes,
        OsnapOverride = OsnapOverride,
        SnapToGrid = SnapToGrid,
        ShowGrid = ShowGrid,
        Dyn = Dyn,
        Lineweight = Lineweight,
        GridUnitX = GridUnitX,
        GridUnitY = GridUnitY,
        SnapUnitX = SnapUnitX,
        SnapUnitY = SnapUnitY,
        SnapBaseX = SnapBaseX,
        SnapBaseY = SnapBaseY,
        SnapAngDeg = SnapAngDeg,
        SnapstylCount = SnapstylCount,
        SnapisopairCount = SnapisopairCount,
        SnaptypeCount = SnaptypeCount,
        GridmajorCount = GridmajorCount,
        GriddisplayCount = GriddisplayCount,
        GridstyleCount = GridstyleCount,
        GridstyleLastRun = GridstyleLastRun,
        SnapApertureMm = SnapApertureMm,
        OsnaphatchEnabled = OsnaphatchEnabled,
        AutosnapmarkersizeCount = AutosnapmarkersizeCount,
        ApBox = ApBox,
        PolarIncrementDeg = PolarIncrementDeg,
        PolarDist = PolarDist,
        PolarMode = PolarMode,
        PolaraddangPath = PolaraddangPath,
        RightClickMode = RightClickMode,
    };
    public int SnapstylCount { get; set; }
    public bool SnapstylLastRun { get; set; }
    /// <summary>
    /// Only the value 1 counts as isometric; 0, 2 or any other number reads false.
    /// </summary>
    public bool SnapIsometric => SnapstylCount == 1;

    /// <summary>Mặt phẳng isometric hiện hành: 0, 1 hoặc 2.</summary>
    public int SnapIsoPlane => SnapisopairCount is >= 0 and <= 2 ? SnapisopairCount : 0;
    public int SnaptypeCount { get; set; }
    public bool SnaptypeLastRun { get; set; }
    /// <summary>
    /// Only the value 1 selects polar snap; any other value counts as grid snap in SnapGridActive.
    /// </summary>
    public bool SnapPolarType => SnaptypeCount == 1;
    /// <summary>
    /// Polar snap distance applies only with polar snap type and snap on. Example: PolarDist 50
    /// with SnaptypeCount 1 and SnapToGrid on gives 50, and turning SnapToGrid off gives 0.
    /// </summary>
    public double EffectivePolarDist => SnapPolarType && SnapToGrid ? PolarDist : 0;
    /// <summary>
    /// True only when snap is on and the polar type is not selected, so grid snap and polar
    /// distance snap are never both in force.
    /// </summary>
    public bool SnapGridActive => SnapToGrid && !SnapPolarType;
    public bool SortentsLastRun { get; set; }
    public bool SpaceswitchLastRun { get; set; }
    public int SplframeCount { get; set; }
    public bool SplframeLastRun { get; set; }
    public int SplMethod { get; set; }
    public int SplKnots { get; set; }
    public bool SplinesegsLastRun { get; set; }
    public bool SplinetypeLastRun { get; set; }
    public bool SsfoundLastRun { get; set; }
    public bool SslocateLastRun { get; set; }
    public bool SsmautoopenLastRun { get; set; }
    public int SsmodeCount { get; set; }
    public bool SsmodeLastRun { get; set; }
    public bool SsmpolltimeLastRun { get; set; }
    public bool SsmsheetstatusLastRun { get; set; }
    public int SsmstateCount { get; set; }
    public bool SsmstateLastRun { get; set; }
    public int SspublishEnabled { get; set; }
    public bool SspublishLastRun { get; set; }
    public bool StandaloneLastRun { get; set; }
    public bool StartinfolderLastRun { get; set; }
    public bool StartinsfxLastRun { get; set; }
    public bool StartmodeLastRun { get; set; }
    public bool StartpageLastRun { get; set; }
    public int StartupEnabled { get; set; }
    public bool StartupLastRun { get; set; }
    public bool StartuptodayLastRun { get; set; }
    public int StatusbarEnabled { get; set; }
    public bool StatusbarLastRun { get; set; }
    public bool StatusbarstateLastRun { get; set; }
    public bool StatusShowCoords { get; set; }
    public bool StylesheetLastRun { get; set; }
    public int SubobjselectionmodeCount { get; set; }
    public bool SubobjselectionmodeLastRun { get; set; }
    public bool SupportpathLastRun { get; set; }
    public bool SyscodepageLastRun { get; set; }
    public int SyswindowsEnabled { get; set; }
    public bool SyswindowsLastRun { get; set; }
    public bool TableindicatorLastRun { get; set; }
    public bool TablelayerLastRun { get; set; }
    public int TabletoolbarCount { get; set; }
    public bool TabletoolbarLastRun { get; set; }
    public int TabmodeCount { get; set; }
    public bool TabmodeLastRun { get; set; }
    public bool TaskbarLastRun { get; set; }
    public bool TbcustomizeLastRun { get; set; }
    public int TbshowlockCount { get; set; }
    public bool TbshowlockLastRun { get; set; }
    public bool TbtooltipsLastRun { get; set; }
    public double TdcreateValue { get; set; }
    public bool TdcreateLastRun { get; set; }
    public double TdindwgValue { get; set; }
    public bool TdindwgLastRun { get; set; }
    public double TducreateValue { get; set; }
    public bool TducreateLastRun { get; set; }
    public double TdupdateValue { get; set; }
    public bool TdupdateLastRun { get; set; }
    public double TdusrtimerValue { get; set; }
    public bool TdusrtimerLastRun { get; set; }
    public double TduupdateValue { get; set; }
    public bool TduupdateLastRun { get; set; }
    public bool TempprefixLastRun { get; set; }
    public int TextallcapsCount { get; set; }
    public bool TextallcapsLastRun { get; set; }
    public bool TextautocorrectcapsLastRun { get; set; }
    public int TexteditmodeCount { get; set; }
    public bool TexteditmodeLastRun { get; set; }
    public bool TexteditorLastRun { get; set; }
    public int TextevalCount { get; set; }
    public bool TextevalLastRun { get; set; }
    public bool TextfillLastRun { get; set; }
    public bool TextgapselectionLastRun { get; set; }
    public bool TextlayerLastRun { get; set; }
    public int TextoutputfileformatCount { get; set; }
    public bool TextoutputfileformatLastRun { get; set; }
    public bool TextqltyLastRun { get; set; }
    public bool TextstyleLastRun { get; set; }
    public double ThicknessValue { get; set; }
    public bool ThicknessLastRun { get; set; }
    public bool ThumbnailLastRun { get; set; }
    public bool ThumbsizeLastRun { get; set; }
    public int TilehorizontallyEnabled { get; set; }
    public bool TilehorizontallyLastRun { get; set; }
    public int TileverticallyEnabled { get; set; }
    public bool TileverticallyLastRun { get; set; }
    public double TimemarkValue { get; set; }
    public bool TimemarkLastRun { get; set; }
    public bool TimezoneLastRun { get; set; }
    public int ToolbarEnabled { get; set; }
    public bool ToolbarLastRun { get; set; }
    public bool ToolbarstateLastRun { get; set; }
    public int ToolpalettepathCount { get; set; }
    public bool ToolpalettepathLastRun { get; set; }
    public int ToolpalettesEnabled { get; set; }
    public bool ToolpalettesLastRun { get; set; }
    public bool TooltipLastRun { get; set; }
    public int TooltipmergeEnabled { get; set; }
    public bool TooltipmergeLastRun { get; set; }
    public int TooltipsizeCount { get; set; }
    public bool TooltipsizeLastRun { get; set; }
    public int TooltiptransparencyCount { get; set; }
    public bool TooltiptransparencyLastRun { get; set; }
    public int TpstateCount { get; set; }
    public bool TpstateLastRun { get; set; }
    public int TraceEnabled { get; set; }
    public bool TraceLastRun { get; set; }
    public bool TracefadectlLastRun { get; set; }
    public bool TracewidLastRun { get; set; }
    public bool TrackpathLastRun { get; set; }
    public bool TransparencydisplayLastRun { get; set; }
    public bool TrayiconsLastRun { get; set; }
    public bool TraynotifyLastRun { get; set; }
    public bool TraytimeoutLastRun { get; set; }
    public bool TreemaxLastRun { get; set; }
    public int TreestatCount { get; set; }
    public bool TreestatLastRun { get; set; }
    public bool TrimmodeLastRun { get; set; }
    public bool TrusteddomainsLastRun { get; set; }
    public bool TrustedpathsLastRun { get; set; }
    public bool TspacefacLastRun { get; set; }
    public bool TspacetypeLastRun { get; set; }
    public bool TstackalignLastRun { get; set; }
    public bool TstacksizeLastRun { get; set; }
    /// <summary>
    /// These start as null and, unlike AutoSnapMarkerRgb, have no starting colour.
    /// </summary>
    public int? CrosshairRgb { get; set; }
    public int? TrackVectorRgb { get; set; }
    public int? GridRgb { get; set; }
    /// <summary>
    /// Bit 0x04 of _autoSnap, which is on in the starting mask 39. Setting or clearing it leaves
    /// the other bits as they are.
    /// </summary>
    public bool AutoSnapMagnet
    {
        get => (_autoSnap & AutoSnapMagnetBit) != 0;
        set => _autoSnap = value
            ? _autoSnap | AutoSnapMagnetBit
            : _autoSnap & ~AutoSnapMagnetBit;
    }

    /// <summary>Bit 0x20 <c>AUTOSNAP</c>.</summary>
    public bool AutoTrackTooltip
    {
        // Also on in the starting 39; clearing it from 39 leaves 7.
        get => (_autoSnap & AutoSnapTrackTipBit) != 0;
        set => _autoSnap = value
            ? _autoSnap | AutoSnapTrackTipBit
            : _autoSnap & ~AutoSnapTrackTipBit;
    }

    /// <summary>Bit 0x08 của <c>POLARMODE</c>.</summary>
    public bool AcquireByShift
    {
        // Changes only bit 0x08 of _polarMode, so it stays within the four-bit range PolarMode
        // enforces. From a _polarMode of 0, setting it gives a PolarMode of 8.
        get => (_polarMode & PolarModeShiftAcquireBit) != 0;
        set => _polarMode = value
            ? _polarMode | PolarModeShiftAcquireBit
            : _polarMode & ~PolarModeShiftAcquireBit;
    }
    public bool UcsaxisangLastRun { get; set; }
    public bool UcsbaseLastRun { get; set; }
    public bool UcsdetectLastRun { get; set; }
    public bool UcsnameLastRun { get; set; }
    public bool UcsorgLastRun { get; set; }
    public bool UcsorthoLastRun { get; set; }
    public bool UcsviewLastRun { get; set; }
    public bool UcsvpLastRun { get; set; }
    public bool UcsxdirLastRun { get; set; }
    public bool UcsydirLastRun { get; set; }
    public bool UndoctlLastRun { get; set; }
    public int UndomarksCount { get; set; }
    public bool UndomarksLastRun { get; set; }
    public int UndoondiskCount { get; set; }
    public bool UndoondiskLastRun { get; set; }
    public int UnitmodeCount { get; set; }
    public bool UnitmodeLastRun { get; set; }
    public bool UosnapLastRun { get; set; }
    public bool UpdatethumbnailLastRun { get; set; }
    public int Useri1Count { get; set; }
    public bool Useri1LastRun { get; set; }
    public int Useri2Count { get; set; }
    public bool Useri2LastRun { get; set; }
    public int Useri3Count { get; set; }
    public bool Useri3LastRun { get; set; }
    public int Useri4Count { get; set; }
    public bool Useri4LastRun { get; set; }
    public int Useri5Count { get; set; }
    public bool Useri5LastRun { get; set; }
    public bool UsernameLastRun { get; set; }
    public double Userr1Value { get; set; }
    public bool Userr1LastRun { get; set; }
    public double Userr2Value { get; set; }
    public bool Userr2LastRun { get; set; }
    public double Userr3Value { get; set; }
    public bool Userr3LastRun { get; set; }
    public double Userr4Value { get; set; }
    public bool Userr4LastRun { get; set; }
    public double Userr5Value { get; set; }
    public bool Userr5LastRun { get; set; }
    public bool Users1LastRun { get; set; }
    public bool Users2LastRun { get; set; }
    public bool Users3LastRun { get; set; }
    public bool Users4LastRun { get; set; }
    public bool Users5LastRun { get; set; }
    public int VbaEnabled { get; set; }
    public bool VbaLastRun { get; set; }
    public int VbamanEnabled { get; set; }
    public bool VbamanLastRun { get; set; }
    public bool VbarunLastRun { get; set; }
    public bool VersionLastRun { get; set; }
    public int ViewcomponentEnabled { get; set; }
    public bool ViewcomponentLastRun { get; set; }
    public bool ViewctrLastRun { get; set; }
    public bool ViewsizeLastRun { get; set; }
    public int VisretainmodeCount { get; set; }
    public bool VisretainmodeLastRun { get; set; }
    public int VplayeroverridesCount { get; set; }
    public bool VplayeroverridesLastRun { get; set; }
    public int VplayeroverridesmodeCount { get; set; }
    public bool VplayeroverridesmodeLastRun { get; set; }
    public int VpmaximizedstateCount { get; set; }
    public bool VpmaximizedstateLastRun { get; set; }
    public bool VprotateassocLastRun { get; set; }
    public bool VsmaxLastRun { get; set; }
    public bool VsminLastRun { get; set; }
    public bool VtdurationLastRun { get; set; }
    public int VtenableEnabled { get; set; }
    public bool VtenableLastRun { get; set; }
    public bool VtfastfpsLastRun { get; set; }
    public bool VtfpsLastRun { get; set; }
    public bool VttypeLastRun { get; set; }
    public int VwheelCount { get; set; }
    public bool VwheelLastRun { get; set; }
    public bool WeblinkLastRun { get; set; }
    public int WhiparcEnabled { get; set; }
    public bool WhiparcLastRun { get; set; }
    public int WhipthreadEnabled { get; set; }
    public bool WhipthreadLastRun { get; set; }
    public int WhitetoolbarsCount { get; set; }
    public bool WhitetoolbarsLastRun { get; set; }
    public bool WindowareacolorLastRun { get; set; }
    public bool WmfbkgndLastRun { get; set; }
    public int WmfforegndCount { get; set; }
    public bool WmfforegndLastRun { get; set; }
    public bool WndlmainLastRun { get; set; }
    public bool WndlscrlLastRun { get; set; }
    public bool WndltexLastRun { get; set; }
    public bool WndpmdiLastRun { get; set; }
    public bool WorkingfolderLastRun { get; set; }
    public bool WorlducsLastRun { get; set; }
    public bool WorldviewLastRun { get; set; }
    public bool WritestatLastRun { get; set; }
    public bool WssaveLastRun { get; set; }
    public int WssettingsEnabled { get; set; }
    public bool WssettingsLastRun { get; set; }
    public int XdetailCount { get; set; }
    public bool XdetailLastRun { get; set; }
    public bool XdwgfadectlLastRun { get; set; }
    public bool XeditLastRun { get; set; }
    public bool XloadpathLastRun { get; set; }
    public bool XrefctlLastRun { get; set; }
    public bool XreflayerLastRun { get; set; }
    public int XrefnotifyEnabled { get; set; }
    public bool XrefnotifyLastRun { get; set; }
    public int XrefoverrideCount { get; set; }
    public bool XrefoverrideLastRun { get; set; }
    public int XrefstateCount { get; set; }
    public bool XrefstateLastRun { get; set; }
    public int XreftypeEnabled { get; set; }
    public bool XreftypeLastRun { get; set; }
    public bool ZoomfactorLastRun { get; set; }
    public bool ZoompercentLastRun { get; set; }
    public int ZoomwheelCount { get; set; }
    public bool ZoomwheelLastRun { get; set; }
    /// <summary>
    /// String settings from here on start as non-null text, many of them empty, so readers can call
    /// string methods on them without null checks unless a caller assigns null.
    /// </summary>
    public string AcadPath { get; set; } = "";
    public string AcadpalettepathPath { get; set; } = "";
    public string AcadprefixPath { get; set; } = "";
    public string AcadverPath { get; set; } = "";
    public string ActivityinsightspathPath { get; set; } = "";
    public int ActivityinsightssupportCount { get; set; } = 1;
    public string ActpathPath { get; set; } = "";
    public string ActrecpathPath { get; set; } = "";
    public int ActuiCount { get; set; } = 6;
    public string ActuserinputPrompt { get; set; } = "";
    public int AecobuildingstatusbarCount { get; set; } = 1;
    public string AiEditcustfilePath { get; set; } = "";
    public int AnnoautoscaleCount { get; set; } = 1;
    public double AnnoscalesizeValue { get; set; } = 1.0;
    public int AnnoscalezoomCount { get; set; } = 1;
    public int AppautoloadCount { get; set; } = 1;
    public int AppletsafetymodeCount { get; set; } = 1;
    public int AppstatusbarstateCount { get; set; } = 1;
    public int AppstatusbaruseiconsCount { get; set; } = 1;
    public int ArrayassociativityCount { get; set; } = 1;
    public string ArxPath { get; set; } = "";
    public string ArxunloadPath { get; set; } = "";
    public double AssistConfidenceThreshold { get; set; } = 0.6;
    public int AssistantstateCount { get; set; } = 1;
    public int AssistantsupportCount { get; set; } = 1;
    public int AssiststateCount { get; set; } = 1;
    public int AsyncselectionCount { get; set; } = 1;
    public string AttachPath { get; set; } = "";
    public int AutocompletemodeCount { get; set; } = 15;
    public string AutoloadpathPath { get; set; } = "";
    public int AutoplacementCount { get; set; } = 1;
    public int AutosnapmarkersizeCount { get; set; } = 5;
    public string AxisunitPath { get; set; } = "";
    public int BackgroundplotCount { get; set; } = 2;
    public int BactionbarmodeCount { get; set; } = 1;
    public int BactioncolorCount { get; set; } = 7;
    public int BdependencyhighlightCount { get; set; } = 1;
    public string BeditnamePath { get; set; } = "";
    public int BgripobjcolorCount { get; set; } = 141;
    public int BgripobjsizeCount { get; set; } = 8;
    public string BigfontaltPath { get; set; } = "";
    public string BimattachPath { get; set; } = "";
    public int BitmappreviewCount { get; set; } = 1;
    public string BlocksrecentfolderPath { get; set; } = "";
    public string BlocksyncfolderPath { get; set; } = "";
    public int BparametercolorCount { get; set; } = 7;
    public int BparametersizeCount { get; set; } = 12;
    public int BptexthorizontalCount { get; set; } = 1;
    public string BrowserUrl { get; set; } = "";
    public string BsaveasPath { get; set; } = "";
    public int BtmarkdisplayCount { get; set; } = 1;
    public int CachemaxfilesCount { get; set; } = 256;
    public int CalcinputCount { get; set; } = 1;
    public double CannoscalevalueValue { get; set; } = 1.0;
    public int CapturethumbnailsCount { get; set; } = 1;
    public int CentercrosssizeCount { get; set; } = 10;
    public string CenterlayerPath { get; set; } = "";
    public double CenterltgapValue { get; set; } = 0.05;
    public int CenterltscaleCount { get; set; } = 1;
    public string CenterltypePath { get; set; } = "CENTER2";
    public string CenterltypefilePath { get; set; } = "";
    public string CepsnidPath { get; set; } = "";
    public string ClassicimageattachPath { get; set; } = "";
    public int CleartypeCount { get; set; } = 1;
    public string ClipboardPath { get; set; } = "";
    public int ClipboardtimeoutCount { get; set; } = 15000;
    public int ClipromptlinesCount { get; set; } = 3;
    public int ClipromptupdateCount { get; set; } = 1;
    public int ClistateCount { get; set; } = 1;
    public int CmdinputhistorymaxCount { get; set; } = 20;
    public string CmdnamesPath { get; set; } = "";
    public int CmfadeopacityCount { get; set; } = 50;
    public string CmleaderstylePath { get; set; } = "Standard";
    public double CmlscaleValue { get; set; } = 1.0;
    public string CmlstylePath { get; set; } = "STANDARD";
    public int ColorthemeCount { get; set; } = 1;
    public int CommandpreviewCount { get; set; } = 1;
    public int CommandwindowstateCount { get; set; } = 1;
    public string ComparePath { get; set; } = "";
    public int CompareTolerance { get; set; } = 6;
    public bool CompareText { get; set; } = true;
    public int CompareRcMargin { get; set; } = 5;
    public string CompareColor1 { get; set; } = "82";
    public string CompareColor2 { get; set; } = "1";
    public string CompareColorCommon { get; set; } = "253";
    public int CompareFront { get; set; } = 1;
    public bool CompareShow1 { get; set; } = true;
    public bool CompareShow2 { get; set; } = true;
    public bool CompareShowCommon { get; set; } = true;
    public bool CompareShowRc { get; set; } = true;
    public int ComplexltpreviewCount { get; set; } = 1;
    public string ComputernamePath { get; set; } = "";
    public int ConstraintbarCount { get; set; } = 1;
    public int ConstraintbardisplayCount { get; set; } = 1;
    public int ConstraintbarmodeCount { get; set; } = 1;
    public int ConstraintnotifyCount { get; set; } = 1;
    public int ConstraintsolveconstraintsCount { get; set; } = 1;
    public int ConstraintsolvemodeCount { get; set; } = 1;
    public string CoordinationmodelPath { get; set; } = "";
    public int CoordsCount { get; set; } = 1;
    public string CprofilePath { get; set; } = "<<Unnamed Profile>>";
    public int CrosshairCount { get; set; } = 1;
    public int CrosshairgapCount { get; set; } = 5;
    public int CrossingareacolorCount { get; set; } = 3;
    /// <summary>
    /// Starting values of the private backing state. Each field is also reachable through its
    /// public properties and aliases, and the starting values agree with one another, such as _dyn
    /// true alongside _dynMode 3.
    /// </summary>
    private bool _showGrid = true;
    /// <summary>
    /// 39 is 0x27, so bits 0x01, 0x02, 0x04 and 0x20 are set. AutoSnapTooltip, AutoSnapMagnet and
    /// AutoTrackTooltip therefore start true, while Polar (0x08) and Otrack (0x10) start false.
    /// </summary>
    private int _autoSnap = 39;
    private bool _dyn = true;
    private bool _lineweight = true;
    /// <summary>
    /// Matches _dyn being true. The Dyn and DynMode setters rewrite both fields together, so the
    /// pair stays in agreement after either setter runs.
    /// </summary>
    private int _dynMode = 3;
    /// <summary>
    /// Decoded through FromAcadOsMode, so the starting modes are End, Cen, Int and Ext, and OsMode
    /// reads 4133 while _osnapEnabled is true.
    /// </summary>
    private OsnapMode _osnapModes = FromAcadOsMode(4133);
    private bool _osnapEnabled = true;

    /// <summary>
    /// All four units start at 100, and GridSpacingMm reads GridUnitX. With adaptive grid off, a
    /// spacing of 100 is drawn only while cameraScale is at most 12.5, where the gap is exactly 8.
    /// </summary>
    public double GridUnitX { get; set; } = 100.0;
    public double GridUnitY { get; set; } = 100.0;
    public double SnapUnitX { get; set; } = 100.0;
    public double SnapUnitY { get; set; } = 100.0;
    public int TempOverrides { get; set; } = 1;
    public string MtJigString { get; set; } = "abc";
    public double SnapApertureMm { get; set; } = 10.0;
    /// <summary>
    /// Gives four tracking angles by default: 0, 90, 180 and 270. PolarangValue is another name for
    /// this property.
    /// </summary>
    public double PolarIncrementDeg { get; set; } = 90.0;
    public string RightClickMode { get; set; } = "ContextMenu";
    public string ActivePhaseFilter { get; set; } = "";
    /// <summary>
    /// Get-only and created once per instance, so every reader of this settings object sees the
    /// same DisplaySettings. SaoChepChoBatDiem does not carry it over, so the copy gets a fresh
    /// one.
    /// </summary>
    public DisplaySettings Display { get; } = new();
    public double LtScale { get; set; } = 1.0;
    public double AnnotationScale { get; set; } = 1.0;
    public bool AnnoAllVisible { get; set; } = true;
    public bool SelectionAnnoDisplay { get; set; } = true;
    public double TextSize { get; set; } = 250.0;
    public double TSpaceFactor { get; set; } = 1.0;
    public int PsLtScale { get; set; } = 1;
    public int ViewRes { get; set; } = 1000;
    public bool FillMode { get; set; } = true;
    public bool CmdDia { get; set; } = true;
    public bool FileDia { get; set; } = true;
    public bool AttReq { get; set; } = true;
    public bool AttDia { get; set; } = true;
    public bool VtEnable { get; set; } = true;
    public int VtDurationMs { get; set; } = 500;
    public bool NavVCube { get; set; } = true;
    public bool NavBar { get; set; } = true;
    public string SteeringWheelMode { get; set; } = "Full";
    public string VisualStyle { get; set; } = "2D Wireframe";
    /// <summary>
    /// Collections start as new empty instances for each settings object, but their setters allow
    /// another collection to be swapped in, after which two settings objects may share it.
    /// </summary>
    public List<string> VisualStyles { get; set; } = new();
    public string BackgroundType { get; set; } = "Solid";
    public string BackgroundColor { get; set; } = "Black";
    public double DimAsz { get; set; } = 2.5;
    public double DimScale { get; set; } = 1.0;
    /// <summary>
    /// Read through EffectiveMLeaderScale, which replaces a non-positive or NaN value with 1.0.
    /// </summary>
    public double MLeaderScale { get; set; } = 1.0;
    public double DimTxt { get; set; } = 2.5;
    public string DimTxsty { get; set; } = "Standard";
    public double DimExe { get; set; } = 1.25;
    public double DimFxl { get; set; } = 1.0;
    public double DimGap { get; set; } = 0.625;
    public double DimExo { get; set; } = 0.625;
    public double DimDli { get; set; } = 3.75;
    public int DimDec { get; set; } = 2;
    public int DimAssoc { get; set; } = 2;
    public double DimLfac { get; set; } = 1.0;
    public int DimLunit { get; set; } = 2;
    public int DimTolj { get; set; } = 1;
    public double DimTfac { get; set; } = 1.0;
    public double DimAltf { get; set; } = 0.0393701;
    public int DimAltd { get; set; } = 3;
    public int DimAltu { get; set; } = 2;
    public string DimApost { get; set; } = "";
    public string DimPost { get; set; } = "";
    public string DimBlk { get; set; } = "";
    public string DimBlk1 { get; set; } = "";
    public string DimBlk2 { get; set; } = "";
    public int DimTzin { get; set; } = 8;
    public int DimAlttd { get; set; } = 3;
    public int DimZin { get; set; } = 8;
    public int DimLwd { get; set; } = -2;
    public int DimLwe { get; set; } = -2;
    public int DimTad { get; set; } = 1;
    public int DimAtfit { get; set; } = 3;
    public int DimTofl { get; set; } = 1;
    public double DimCen { get; set; } = 2.5;
    public double DimJogang { get; set; } = 45.0;
    public bool PickFirst { get; set; } = true;
    public int PickBox { get; set; } = 3;
    public bool PickAdd { get; set; } = true;
    public bool PickAuto { get; set; } = true;
    public int PickStyle { get; set; } = 1;
    public int GripSize { get; set; } = 5;
    public int CursorSize { get; set; } = 5;
    public int GripHot { get; set; } = 1;
    public int GripColor { get; set; } = 150;
    public int GripHover { get; set; } = 11;
    public bool Highlight { get; set; } = true;
    public DragMode DragMode { get; set; } = DragMode.Auto;
    public ProjMode ProjMode { get; set; } = ProjMode.Ucs;
    public int TrimExtendMode { get; set; } = 1;
    public GripsMode Grips { get; set; } = GripsMode.On;
    public SelectionCycling SelectionCycling { get; set; } = SelectionCycling.OnWithList;
    /// <summary>
    /// Shared by CelcolorCount and CeColor, so the int, its alias and its text form all reflect
    /// this one value.
    /// </summary>
    public int CurrentColorIndex { get; set; } = 256;
    public string CeLtype { get; set; } = "BYLAYER";
    public double CeLtScale { get; set; } = 1.0;
    public string CPlotStyle { get; set; } = "ByColor";
    /// <summary>
    /// Starts at -1, so CeTransparency reads -1 and CurrentTransparency reads 0 until something is
    /// assigned.
    /// </summary>
    private int _transparency = -1;
    public int MaxActVp { get; set; } = 64;
    public int TileMode { get; set; } = 1;
    public int UcsIcon { get; set; } = 3;
    public int DynPrompt { get; set; } = 1;
    public int ShortcutMenu { get; set; } = 11;
    public int RolloverTips { get; set; } = 1;
    public int ToolTips { get; set; } = 1;
    public int CmdEcho { get; set; } = 1;
    public int ProxyShow { get; set; } = 1;
    public int WipeoutFrame { get; set; } = 1;
    public int XClipFrame { get; set; } = 2;
    public int Frame { get; set; } = 3;
    public int ImageFrame { get; set; } = 1;
    public int ImageQuality { get; set; } = 1;
    public int DwfFrame { get; set; } = 2;
    public int PdfFrame { get; set; } = 1;
    public int OleFrame { get; set; } = 2;
    public int ProxyGraphics { get; set; } = 1;
    public int RasterPreview { get; set; } = 1;
    public int ThumbSave { get; set; } = 1;
    public int XLoadCtl { get; set; } = 1;
    public int XFadeCtl { get; set; } = 50;
    public int LayLockFadeCtl { get; set; } = 50;
    public int SaveTime { get; set; } = 10;
    public string RecoveryFolder { get; set; } = "";
    public int ISavePercent { get; set; } = 50;
    public int ISaveBak { get; set; } = 1;
    public bool VisRetain { get; set; } = true;
    public int TreeDepth { get; set; } = 3020;
    public int DemandLoad { get; set; } = 3;
    public string PlotStampText { get; set; } = "$DATE $FILENAME";
    /// <summary>
    /// Plain list with no case folding or duplicate check, unlike the dictionary next to it.
    /// </summary>
    public List<string> SysVarMonitorList { get; set; } = new();
    /// <summary>
    /// Keys compare with ordinal ignore-case, so "Osmode" and "OSMODE" address the same entry.
    /// Assigning a different dictionary through the setter replaces this comparer with whatever the
    /// new dictionary uses.
    /// </summary>
    public Dictionary<string, string> SysVarMonitorExpected { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Same ignore-case key rule as SysVarMonitorExpected, so font names differing only in case map
    /// to one entry.
    /// </summary>
    public Dictionary<string, string> FontMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string FontAlt { get; set; } = "simplex.shx";
    public Dictionary<string, string> EnvVars { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> LoadedApps { get; set; } = new();
    public List<string> LoadedNetAssemblies { get; set; } = new();
    public int SecurityMacroLevel { get; set; } = 2;
    public List<string> TrustedPaths { get; set; } = new();
    public string CtabPath { get; set; } = "Model";
    public string CtablestylePath { get; set; } = "Standard";
    public int CtrlmouseCount { get; set; } = 1;
    public string CuiexportPath { get; set; } = "";
    public string CuiimportPath { get; set; } = "";
    public string CuiloadPath { get; set; } = "";
    public string CuiunloadPath { get; set; } = "";
    public string CurrentprofilePath { get; set; } = "";
    public int CursorbadgeCount { get; set; } = 1;
    public string CustomfilePath { get; set; } = "";
    public int CvportCount { get; set; } = 2;
    public string DatalinkPath { get; set; } = "";
    public int DatalinknotifyCount { get; set; } = 2;
    public int DatalinkupdateCount { get; set; } = 1;
    public int DblclkeditCount { get; set; } = 1;
    public string DctcustPath { get; set; } = "";
    public string DctmainPath { get; set; } = "en-us";
    public string DeflplstylePath { get; set; } = "ByLayer";
    public string DefplstylePath { get; set; } = "ByColor";
    public int DelobjCount { get; set; } = 3;
    public string DgnmappingpathPath { get; set; } = "";
    public int DgnosnapCount { get; set; } = 1;
    public int DigitsCount { get; set; } = 6;
    public int DimasoCount { get; set; } = 1;
    public string DimConstraintLast { get; set; } = "Form";
    public int DimconstrainticonCount { get; set; } = 3;
    public string DimdsepPath { get; set; } = ".";
    public int DimfitCount { get; set; } = 3;
    public string DimlayerPath { get; set; } = "";
    public string DimldrblkPath { get; set; } = "";
    public string Dimltex1Path { get; set; } = "";
    public string Dimltex2Path { get; set; } = "";
    public string DimltypePath { get; set; } = "";
    public int DimshoCount { get; set; } = 1;
    public int DimtdecCount { get; set; } = 2;
    public int DimunitCount { get; set; } = 2;
    public int DisplaystarttabCount { get; set; } = 1;
    public double DonutidValue { get; set; } = 0.5;
    public double DonutodValue { get; set; } = 1.0;
    public int DragopacityCount { get; set; } = 50;
    public int Dragp1Count { get; set; } = 10;
    public int Dragp2Count { get; set; } = 10;
    public int DrawingstatusbarCount { get; set; } = 1;
    public int DraworderctlCount { get; set; } = 3;
    public int DwfosnapCount { get; set; } = 1;
    public int DwgcheckCount { get; set; } = 1;
    public string DwgcodepagePath { get; set; } = "";
    public string DwgconvertPath { get; set; } = "";
    public int DwghistoryEnabled { get; set; } = 1;
    public string DwgnamePath { get; set; } = "";
    public string DwgprefixPath { get; set; } = "";
    public int DwgwritableCount { get; set; } = 1;
    public int DynamicinputCount { get; set; } = 1;
    public int DynconstraintdisplayCount { get; set; } = 1;
    public int DynconstraintmodeCount { get; set; } = 1;
    public string DyndelimPath { get; set; } = ",";
    public int DyndigripCount { get; set; } = 31;
    public int DyndivisCount { get; set; } = 1;
    public int DyninfotooltipsCount { get; set; } = 1;
    public int DynpivisCount { get; set; } = 1;
    public int DyntooltipsCount { get; set; } = 1;
    public int DynucsCount { get; set; } = 1;
    public string EnterprisePath { get; set; } = "";
    public string EnterprisemenuPath { get; set; } = ".";
    public string ExedirPath { get; set; } = "";
    public int ExplmodeCount { get; set; } = 1;
    public string ExtmaxPath { get; set; } = "0,0";
    public string ExtminPath { get; set; } = "0,0";
    public int ExtnamesCount { get; set; } = 1;
    public int FielddisplayCount { get; set; } = 1;
    public int FieldevalCount { get; set; } = 31;
    public int FiletabCount { get; set; } = 1;
    public int FiletabpreviewCount { get; set; } = 1;
    public int FiletabstateCount { get; set; } = 1;
    public int FiletabthumbhoverCount { get; set; } = 1;
    public int FiletabvisibleCount { get; set; } = 1;
    public int FiletypeassocCount { get; set; } = 1;
    public string FontpathPath { get; set; } = "";
    public int FrameselectionEnabled { get; set; } = 1;
    public string FullnamePath { get; set; } = "";
    public int FullopenCount { get; set; } = 1;
    public int FullplothatchCount { get; set; } = 1;
    public int FullplotpathCount { get; set; } = 1;
    public int GalleryviewCount { get; set; } = 1;
    public string GeomapMode { get; set; } = "Aerial";
    public int GeomapresolutionCount { get; set; } = 1;
    public int GeomarkervisibilityCount { get; set; } = 1;
    public string GeomarklatlongPath { get; set; } = "";
    public string GeomarkpointPath { get; set; } = "0.0000,0.0000,0.0000";
    public int GeoreorientmarkerCount { get; set; } = 1;
    public int Gfclr1Count { get; set; } = 5;
    public int Gfclr2Count { get; set; } = 2;
    public double GfclrlumValue { get; set; } = 1.0;
    public int GfnameCount { get; set; } = 1;
    public int GllistcacheCount { get; set; } = 1;
    public int GlobalopacityCount { get; set; } = 100;
    public int GpuretainCount { get; set; } = 1;
    public string GridbasePath { get; set; } = "";
    /// <summary>
    /// The starting value 2 sets bit 0x2, so GridAdaptive starts on and GridRestrictToLimits starts
    /// off.
    /// </summary>
    public int GriddisplayCount { get; set; } = 2;
    /// <summary>
    /// Read through GridMajorInterval, which treats any value below 1 as 5.
    /// </summary>
    public int GridmajorCount { get; set; } = 5;
    public int GripbyobjlimitCount { get; set; } = 100;
    public int GripcontourCount { get; set; } = 251;
    public int GripdyngrpCount { get; set; } = 1;
    public int GripmultifunctionalCount { get; set; } = 2;
    public int GripobjlimitCount { get; set; } = 100;
    public int GriptipsEnabled { get; set; } = 1;
    public int GriptooltipCount { get; set; } = 1;
    public string GrouplayerPath { get; set; } = "";
    public int GtautoEnabled { get; set; } = 1;
    public int HandlesCount { get; set; } = 1;
    public string HandseedPath { get; set; } = "";
    public string HelpprefixPath { get; set; } = "";
    public int HighlightcolorCount { get; set; } = 7;
    public int HighlightsmoothingCount { get; set; } = 1;
    public int HpassocEnabled { get; set; } = 1;
    public int HpbackgroundCount { get; set; } = 2;
    public int HpboundCount { get; set; } = 1;
    public int HpcolorCount { get; set; } = 256;
    public bool HpcolorUseCurrent { get; set; } = true;
    public int HpdlgmodeCount { get; set; } = 2;
    public int HpdraworderCount { get; set; } = 3;
    /// <summary>
    /// With this starting value, HpislanddetectionmodeEnabled reads 1; it reads 0 only when this is
    /// 2.
    /// </summary>
    public int HpislanddetectionCount { get; set; } = 1;
    public string HplayerPath { get; set; } = ".";
    public int HpmaxareasCount { get; set; } = 100;
    public int HpmaxcontoursCount { get; set; } = 10000;
    public int HpmaxlinesCount { get; set; } = 1000000;
    public string HpnamePath { get; set; } = "ANSI31";
    public int HpobjwarningCount { get; set; } = 10000;
    public string HporiginPath { get; set; } = "0,0";
    public int HpquickpreviewEnabled { get; set; } = 1;
    public double HpscaleValue { get; set; } = 1.0;
    public int HpsmoothCount { get; set; } = 1;
    public int HpsolidfillEnabled { get; set; } = 1;
    public double HpspaceValue { get; set; } = 50.0;
    public string HyperlinkbasePath { get; set; } = "";
    public string IfcinPath { get; set; } = "";
    public string IfcoutPath { get; set; } = "";
    public int ImagehltCount { get; set; } = 1;
    public string InetlocationPath { get; set; } = "";
    public int InputhistorymaxCount { get; set; } = 20;
    public int InputhistorymodeCount { get; set; } = 15;
    public int InputsearchdelayCount { get; set; } = 300;
    public int InputsearchoptionflagsCount { get; set; } = 15;
    public string InsbasePath { get; set; } = "0.0000,0.0000,0.0000";
    public string InsertName { get; set; } = "";
    public string InsnamePath { get; set; } = "";
    public int IntelligentupdateCount { get; set; } = 20;
    public string LastpointPath { get; set; } = "0,0,0";
    public string LastpromptPath { get; set; } = "";
    public double LatitudeValue { get; set; } = 37.795;
    public int LayercontrolstateCount { get; set; } = 1;
    public int LayerevalctlCount { get; set; } = 1;
    public int LayerfilteralertCount { get; set; } = 2;
    public int LayernotifyCount { get; set; } = 15;
    public int LayoutcreateviewportCount { get; set; } = 1;
    public int LayoutregenctlCount { get; set; } = 2;
    public int LightingunitsCount { get; set; } = 2;
    public string LimmaxPath { get; set; } = "12,9";
    public string LimminPath { get; set; } = "0,0";
    public int LinefadinglevelCount { get; set; } = 50;
    public int LispenabledCount { get; set; } = 1;
    public int LispinitCount { get; set; } = 1;
    public string LisppathPath { get; set; } = "";
    public string LocalePath { get; set; } = "";
    public string LocalerootPath { get; set; } = "";
    public string LocalrootprefixPath { get; set; } = "";
    public string LogfilenamePath { get; set; } = "";
    public string LogfilepathPath { get; set; } = "";
    public string LoginnamePath { get; set; } = "";
    public string LoginserverPath { get; set; } = "";
    public int LongfnameCount { get; set; } = 1;
    public double LongitudeValue { get; set; } = -122.394;
    public int LtgapselectionCount { get; set; } = 1;
    public int LunitsCount { get; set; } = 2;
    public int LuprecCount { get; set; } = 4;
    public int LwunitsCount { get; set; } = 1;
    public int MacronotifyCount { get; set; } = 1;
    public string MarkupPath { get; set; } = "";
    public int MaxhatchCount { get; set; } = 10000;
    public int MaxhitchainCount { get; set; } = 10000;
    public int MaxsortCount { get; set; } = 1000;
    public int MbuttonpanCount { get; set; } = 1;
    public int MenuctlCount { get; set; } = 1;
    public string MenuloadPath { get; set; } = "";
    public string MenunamePath { get; set; } = ".";
    public string MenuunloadPath { get; set; } = "";
    public string MleaderlayerPath { get; set; } = "";
    public string MobilesendPath { get; set; } = "";
    public int ModeltooltipsizeCount { get; set; } = 1;
    public string ModemacroPath { get; set; } = "";
    public int MsltscaleCount { get; set; } = 1;
    public double MsolescaleValue { get; set; } = 1.0;
    public int MtextautodetectCount { get; set; } = 1;
    public int MtextautostackCount { get; set; } = 1;
    public int MtextcolumnEnabled { get; set; } = 2;
    public int MtextdetectspaceCount { get; set; } = 1;
    public string MtextedPath { get; set; } = "";
    public string MtextedencodingPath { get; set; } = "";
    public int MtextfixedCount { get; set; } = 2;
    public int MtexttoolbarCount { get; set; } = 2;
    public string MydocumentsprefixPath { get; set; } = "";
    public int NavbarmodeCount { get; set; } = 1;
    public int NewtabmodeCount { get; set; } = 1;
    public string NewviewName { get; set; } = "";
    public int NfilelistCount { get; set; } = 10;
    public double OffsetdistValue { get; set; } = 1.0;
    public int OlequalityCount { get; set; } = 3;
    public string OnlineautosavepathPath { get; set; } = "";
    public int OnlineopenCount { get; set; } = 1;
    public int PaletteiconstateCount { get; set; } = 1;
    public int ParametercopymodeCount { get; set; } = 1;
    public string PartialcuiPath { get; set; } = "";
    public string PasteashyperlinkUrl { get; set; } = "";
    public string PdfimportPath { get; set; } = "";
    public string PdfimportimagepathPath { get; set; } = "";
    public int PdfosnapCount { get; set; } = 1;
    public int PdfshxCount { get; set; } = 1;
    public string PgpPath { get; set; } = "";
    public string PlatformPath { get; set; } = "";
    public int PlinetypeCount { get; set; } = 2;
    public string PlotidPath { get; set; } = "";
    public string PlotstylePath { get; set; } = "";
    public string PlotstylepathPath { get; set; } = "";
    public string PlotterPath { get; set; } = "";
    public string PlottofilepathPath { get; set; } = "";
    /// <summary>
    /// Starts empty, so PolaraddangAngles is empty and PolaraddangActive is false whatever
    /// PolarMode holds. SaoChepChoBatDiem copies the raw text, and the copy parses it again on its
    /// own reads.
    /// </summary>
    public string PolaraddangPath { get; set; } = "";
    public int PolysidesCount { get; set; } = 4;
    public int PopupmodeCount { get; set; } = 1;
    public int PopupsCount { get; set; } = 1;
    public int PreselectioneffectCount { get; set; } = 1;
    public int PreviewcreationtransparencyCount { get; set; } = 50;
    public int PreviewfilterCount { get; set; } = 7;
    public string ProductPath { get; set; } = "ZalleTia";
    public string ProgramPath { get; set; } = "ZALLETIA";
    public string ProjectnamePath { get; set; } = "";
    public int PropertypreviewCount { get; set; } = 1;
    public int PropobjlimitCount { get; set; } = 25000;
    public int ProxywebsearchCount { get; set; } = 1;
    public string PsprologPath { get; set; } = "";
    public int PsqualityCount { get; set; } = 75;
    public int PstylemodeCount { get; set; } = 1;
    public int PstylepolicyCount { get; set; } = 1;
    public int PublishallsheetsCount { get; set; } = 1;
    public int PublishcollateCount { get; set; } = 1;
    public int PublishhatchCount { get; set; } = 1;
    public string PublishtowebPath { get; set; } = "";
    public string PucsbasePath { get; set; } = "";
    public int QLeaderSoDiemToiDa { get; set; } = 3;
    public bool QLeaderHoiBeRong { get; set; } = true;
    public GalbeLix.Core.Entities.DiemGanChuDuongDan QLeaderGanChuTrai { get; set; }
        = GalbeLix.Core.Entities.DiemGanChuDuongDan.GiuaDongCuoi;
    public GalbeLix.Core.Entities.DiemGanChuDuongDan QLeaderGanChuPhai { get; set; }
        = GalbeLix.Core.Entities.DiemGanChuDuongDan.GiuaDongDau;
    public string QLeaderChuDungLai { get; set; } = "";
    public int QppreviewCount { get; set; } = 1;
    public int QuickpropertiesCount { get; set; } = 1;
    public int RasterdpiCount { get; set; } = 300;
    public int RasterpercentCount { get; set; } = 20;
    public int RasterthresholdCount { get; set; } = 20;
    public int RecoverautoCount { get; set; } = 1;
    public int RecoverymodeCount { get; set; } = 2;
    public string RefeditnamePath { get; set; } = "";
    public int RefpathtypeCount { get; set; } = 2;
    public int RegenautoCount { get; set; } = 1;
    public int RegenmodeCount { get; set; } = 1;
    public string ReleasePath { get; set; } = "";
    public int RememberfoldersCount { get; set; } = 1;
    public int ReporterrorCount { get; set; } = 1;
    public int ResetblockCount { get; set; } = 1;
    public string RevcloudlayerPath { get; set; } = "";
    public int RibbonbgloadCount { get; set; } = 1;
    public int RibboncontextselectCount { get; set; } = 1;
    public int RibboncontextsellimCount { get; set; } = 2500;
    public int RibbondockedheightCount { get; set; } = 100;
    public int RibboniconresizeCount { get; set; } = 1;
    public int RibbonselectmodeCount { get; set; } = 1;
    public int RibbonstateCount { get; set; } = 1;
    public string RoamablerootPath { get; set; } = "";
    public string RoamablerootprefixPath { get; set; } = "";
    public int RolloveropacityCount { get; set; } = 50;
    public int RtdisplayEnabled { get; set; } = 1;
    public int SavefidelityEnabled { get; set; } = 1;
    public string SavefilePath { get; set; } = "";
    public string SavefilepathPath { get; set; } = "";
    public int SaveimagesCount { get; set; } = 1;
    public string SavenamePath { get; set; } = "";
    public string ScreensizePath { get; set; } = "0.0000,0.0000";
    public string SeekQuery { get; set; } = "";
    public int SelectionareaopacityCount { get; set; } = 25;
    public int SelectioncyclingmodeCount { get; set; } = 2;
    public int SelectionpreviewlimitCount { get; set; } = 2000;
    public int SelectsimilarmodeCount { get; set; } = 130;
    public int SetbylayermodeCount { get; set; } = 127;
    public string ShareName { get; set; } = "";
    public string ShareviewName { get; set; } = "";
    public string SheetsetPath { get; set; } = "";
    public int ShortcutmenudurationCount { get; set; } = 1;
    public string ShpnamePath { get; set; } = "";
    public int SigwarnCount { get; set; } = 1;
    public double SketchincValue { get; set; } = 0.1;
    public int SortentsCount { get; set; } = 127;
    public int SpaceswitchCount { get; set; } = 1;
    public int SplDegree { get; set; } = 3;
    public int SplinesegsCount { get; set; } = 8;
    public int SplinetypeCount { get; set; } = 6;
    public string SsfoundPath { get; set; } = "";
    public int SslocateCount { get; set; } = 1;
    public int SsmautoopenCount { get; set; } = 1;
    public int SsmpolltimeCount { get; set; } = 60;
    public int SsmsheetstatusCount { get; set; } = 2;
    public int StandaloneCount { get; set; } = 1;
    public string StartinfolderPath { get; set; } = "";
    public string StartinsfxPath { get; set; } = "";
    public int StartmodeCount { get; set; } = 1;
    public int StartpageCount { get; set; } = 1;
    public int StartuptodayCount { get; set; } = 1;
    public int StatusbarstateCount { get; set; } = 1;
    public bool StatusShowGrid { get; set; } = true;
    public bool StatusShowSnap { get; set; } = true;
    public bool StatusShowOrtho { get; set; } = true;
    public bool StatusShowPolar { get; set; } = true;
    public bool StatusShowOsnap { get; set; } = true;
    public bool StatusShowOtrack { get; set; } = true;
    public bool StatusShowDyn { get; set; } = true;
    public bool StatusShowLwt { get; set; } = true;
    public bool StatusShowModel { get; set; } = true;
    public bool StatusShowTransparency { get; set; } = true;
    public bool StatusShowSelCycle { get; set; } = true;
    public bool StatusShowAnnoVis { get; set; } = true;
    public bool StatusShowAnnoScale { get; set; } = true;
    public bool StatusShowWorkspace { get; set; } = true;
    public bool StatusShowIsolate { get; set; } = true;
    public bool StatusShowCleanScreen { get; set; } = true;
    public bool StatusShowLanguage { get; set; } = true;
    public string StylesheetPath { get; set; } = "";
    public string SupportpathPath { get; set; } = "";
    public string SyscodepagePath { get; set; } = "";
    public int TableColsMacDinh { get; set; } = 2;
    public int TableRowsMacDinh { get; set; } = 4;
    public int TableindicatorCount { get; set; } = 1;
    public string TablelayerPath { get; set; } = "";
    public int TaskbarCount { get; set; } = 1;
    public int TbcustomizeCount { get; set; } = 1;
    public int TbtooltipsCount { get; set; } = 1;
    public string TempprefixPath { get; set; } = "";
    public int TextautocorrectcapsCount { get; set; } = 1;
    public string TexteditorPath { get; set; } = "";
    public int TextfillEnabled { get; set; } = 1;
    public int TextgapselectionCount { get; set; } = 1;
    public string TextlayerPath { get; set; } = "";
    public int TextqltyCount { get; set; } = 50;
    public string TextstylePath { get; set; } = "Standard";
    public int ThumbnailCount { get; set; } = 1;
    public int ThumbsizeCount { get; set; } = 1;
    public int TimezoneCount { get; set; } = -8000;
    public int ToolbarstateCount { get; set; } = 1;
    public int TooltipEnabled { get; set; } = 1;
    public int TooltipBackAci { get; set; } = -1;
    public int TooltipTextAci { get; set; } = -1;
    public int TracefadectlCount { get; set; } = 50;
    public int TracewidCount { get; set; } = 1;
    public int TrackpathCount { get; set; } = 1;
    public int TransparencydisplayCount { get; set; } = 1;
    public int TrayiconsCount { get; set; } = 1;
    public int TraynotifyCount { get; set; } = 1;
    public int TraytimeoutCount { get; set; } = 5;
    public int TreemaxCount { get; set; } = 10000000;
    public int TrimmodeCount { get; set; } = 1;
    public string TrusteddomainsPath { get; set; } = "";
    public string TrustedpathsPath { get; set; } = "";
    public double TspacefacValue { get; set; } = 1.0;
    public int TspacetypeCount { get; set; } = 1;
    public int TstackalignCount { get; set; } = 1;
    public int TstacksizeCount { get; set; } = 70;
    public bool TuCapNhat { get; set; } = true;
    /// <summary>
    /// Starts from the MauDauBatDiemMacDinh constant; SaoChepChoBatDiem does not copy it.
    /// </summary>
    public int AutoSnapMarkerRgb { get; set; } = MauDauBatDiemMacDinh;
    public bool AutoTrackPolarVector { get; set; } = true;
    public bool AutoTrackFullScreen { get; set; } = true;
    public bool ShowLayoutTabs { get; set; } = true;
    public double UcsaxisangValue { get; set; } = 90.0;
    public string UcsbasePath { get; set; } = "";
    public int UcsdetectCount { get; set; } = 1;
    public string UcsnamePath { get; set; } = "";
    public string UcsorgPath { get; set; } = "0.0000,0.0000,0.0000";
    public int UcsorthoCount { get; set; } = 1;
    public int UcsviewCount { get; set; } = 1;
    public int UcsvpCount { get; set; } = 1;
    public string UcsxdirPath { get; set; } = "1,0,0";
    public string UcsydirPath { get; set; } = "0,1,0";
    public int UndoctlCount { get; set; } = 21;
    public int UosnapCount { get; set; } = 1;
    public int UpdatethumbnailCount { get; set; } = 15;
    public string UsernamePath { get; set; } = "";
    public string Users1Path { get; set; } = "";
    public string Users2Path { get; set; } = "";
    public string Users3Path { get; set; } = "";
    public string Users4Path { get; set; } = "";
    public string Users5Path { get; set; } = "";
    public string VbarunPath { get; set; } = "";
    public string VersionPath { get; set; } = "";
    public string ViewctrPath { get; set; } = "0,0";
    public double ViewsizeValue { get; set; } = 1.0;
    public int VprotateassocCount { get; set; } = 1;
    public string VsmaxPath { get; set; } = "";
    public string VsminPath { get; set; } = "";
    public int VtdurationCount { get; set; } = 750;
    public int VtfastfpsCount { get; set; } = 7;
    public int VtfpsCount { get; set; } = 7;
    public int VttypeCount { get; set; } = 1;
    public string WeblinkUrl { get; set; } = "";
    public int WindowareacolorCount { get; set; } = 5;
    public int WmfbkgndCount { get; set; } = 1;
    public int WndlmainCount { get; set; } = 1;
    public int WndlscrlCount { get; set; } = 1;
    public int WndltexCount { get; set; } = 1;
    public int WndpmdiCount { get; set; } = 1;
    public string WorkingfolderPath { get; set; } = "";
    public int WorlducsCount { get; set; } = 1;
    public int WorldviewCount { get; set; } = 1;
    public int WritestatCount { get; set; } = 1;
    public string WssavePath { get; set; } = "";
    public int XdwgfadectlCount { get; set; } = 50;
    public int XeditCount { get; set; } = 1;
    public string XloadpathPath { get; set; } = "";
    public int XrefctlCount { get; set; } = 1;
    public string XreflayerPath { get; set; } = "";
    public int ZoomfactorCount { get; set; } = 60;
    public int ZoompercentCount { get; set; } = 100;
    public bool LineSmoothing { get; set; } = true;
    public bool AdaptiveDegradation { get; set; } = true;

    /// <summary>
    /// Result of TryGridPlan: BuocX and VeNetDoc come from the X base, and BuocY and VeNetNgang
    /// from the Y base, each pair produced by BuocLuoiMotTruc. As a readonly record struct it is
    /// copied by value and compares member by member.
    /// </summary>
    public readonly record struct KeHoachLuoi(
        double BuocX,
        double BuocY,
        bool VeNetDoc,
        bool VeNetNgang);
}
