// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Types.Units;

namespace ACadSharp.Tables;

/// <summary>A dimension style (DIMSTYLE table), with the dimension variables the exchange uses.</summary>
[Attributes.DxfName("DIMSTYLE")]
public sealed class DimensionStyle : TableEntry
{
    internal const string DefaultName = "Standard";
    public DimensionStyle() : this(DefaultName) { }
    public DimensionStyle(string name) : base(name) { }

    public string PostFix { get; set; } = "";               // DIMPOST
    public double ScaleFactor { get; set; } = 1;            // DIMSCALE
    public double ArrowSize { get; set; } = 0.18;           // DIMASZ
    public double ExtensionLineOffset { get; set; } = 0.0625; // DIMEXO
    public double ExtensionLineExtension { get; set; } = 0.18; // DIMEXE
    public double Rounding { get; set; }                    // DIMRND
    public double DimensionLineExtension { get; set; }      // DIMDLE
    public double TextHeight { get; set; } = 0.18;          // DIMTXT
    public double TickSize { get; set; }                    // DIMTSZ
    public double LinearScaleFactor { get; set; } = 1;      // DIMLFAC
    public double DimensionLineGap { get; set; } = 0.09;    // DIMGAP
    public bool TextInsideHorizontal { get; set; } = true;  // DIMTIH
    public bool TextOutsideHorizontal { get; set; } = true; // DIMTOH
    public DimensionTextVerticalAlignment TextVerticalAlignment { get; set; } // DIMTAD
    public ZeroHandling ZeroHandling { get; set; }          // DIMZIN
    public AngularZeroHandling AngularZeroHandling { get; set; } // DIMAZIN
    public Color DimensionLineColor { get; set; } = Color.ByBlock; // DIMCLRD
    public Color ExtensionLineColor { get; set; } = Color.ByBlock; // DIMCLRE
    public Color TextColor { get; set; } = Color.ByBlock;   // DIMCLRT
    public short AngularDecimalPlaces { get; set; }         // DIMADEC
    public short DecimalPlaces { get; set; } = 4;           // DIMDEC
    public AngularUnitFormat AngularUnit { get; set; }      // DIMAUNIT
    public char DecimalSeparator { get; set; } = '.';       // DIMDSEP
    public TextMovement TextMovement { get; set; }          // DIMTMOVE
    public DimensionTextHorizontalAlignment TextHorizontalAlignment { get; set; } // DIMJUST
    public LineWeightType DimensionLineWeight { get; set; } = LineWeightType.ByBlock; // DIMLWD
    public LineWeightType ExtensionLineWeight { get; set; } = LineWeightType.ByBlock; // DIMLWE
    public TextStyle? Style { get; set; }                   // DIMTXSTY
    internal override string SubclassMarker => "AcDbDimStyleTableRecord";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        PostFix = m.S(3, PostFix);
        ScaleFactor = m.D(40, ScaleFactor);
        ArrowSize = m.D(41, ArrowSize);
        ExtensionLineOffset = m.D(42, ExtensionLineOffset);
        ExtensionLineExtension = m.D(44, ExtensionLineExtension);
        Rounding = m.D(45, Rounding);
        DimensionLineExtension = m.D(46, DimensionLineExtension);
        TextHeight = m.D(140, TextHeight);
        TickSize = m.D(142, TickSize);
        LinearScaleFactor = m.D(144, LinearScaleFactor);
        DimensionLineGap = m.D(147, DimensionLineGap);
        TextInsideHorizontal = m.B(73, TextInsideHorizontal);
        TextOutsideHorizontal = m.B(74, TextOutsideHorizontal);
        TextVerticalAlignment = m.E(77, TextVerticalAlignment);
        ZeroHandling = m.E(78, ZeroHandling);
        AngularZeroHandling = m.E(79, AngularZeroHandling);
        DimensionLineColor = new Color(m.Sh(176, DimensionLineColor.Index));
        ExtensionLineColor = new Color(m.Sh(177, ExtensionLineColor.Index));
        TextColor = new Color(m.Sh(178, TextColor.Index));
        AngularDecimalPlaces = m.Sh(179, AngularDecimalPlaces);
        DecimalPlaces = m.Sh(271, DecimalPlaces);
        AngularUnit = m.E(275, AngularUnit);
        DecimalSeparator = (char)m.I(278, DecimalSeparator);
        TextMovement = m.E(279, TextMovement);
        TextHorizontalAlignment = m.E(280, TextHorizontalAlignment);
        DimensionLineWeight = m.E(371, DimensionLineWeight);
        ExtensionLineWeight = m.E(372, ExtensionLineWeight);
        Style = m.H(340, Style);
    }
}

/// <summary>DIMTAD.</summary>
public enum DimensionTextVerticalAlignment : short { Centered = 0, Above = 1, Below = 4 }

/// <summary>DIMJUST.</summary>
public enum DimensionTextHorizontalAlignment : byte
{
    Centered = 0, NextToFirstExtensionLine = 1, NextToSecondExtensionLine = 2, OverFirstExtensionLine = 3, OverSecondExtensionLine = 4,
}

/// <summary>DIMTMOVE.</summary>
public enum TextMovement : short { MoveDimensionLineWithText = 0, AddLederWhenDimensionTextIsMoved = 1, MoveTextFreely = 2 }

/// <summary>DIMZIN: bit 4 drops leading, bit 8 trailing decimal zeros.</summary>
public enum ZeroHandling : byte
{
    /// <summary>
    /// DIMZIN values 1, 2 and 3 (the feet-and-inches cases) have no named member in this stub,
    /// while ACadSharp's ZeroHandling names them.
    /// </summary>
    SuppressZeroFeetAndInches = 0, SuppressDecimalLeadingZeroes = 4, SuppressDecimalTrailingZeroes = 8, SuppressDecimalLeadingAndTrailingZeroes = 12,
}

/// <summary>DIMAZIN.</summary>
public enum AngularZeroHandling : byte { DisplayAll = 0, SuppressTrailingZeroes = 2, SuppressAll = 3 }
