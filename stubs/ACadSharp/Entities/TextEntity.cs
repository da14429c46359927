// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>Group 71 of TEXT.</summary>
[Flags]
public enum TextMirrorFlag : short { None = 0, Backward = 2, UpsideDown = 4 }

/// <summary>Group 72 of TEXT.</summary>
public enum TextHorizontalAlignment : short { Left = 0, Center = 1, Right = 2, Aligned = 3, Middle = 4, Fit = 5 }

/// <summary>Group 73 of TEXT (74 of ATTRIB).</summary>
public enum TextVerticalAlignmentType : short { Baseline = 0, Bottom = 1, Middle = 2, Top = 3 }

/// <summary>Single-line text (TEXT). Angles in radians (degrees in the file).</summary>
[Attributes.DxfName("TEXT")]
public class TextEntity : Entity
{
    public string Value { get; set; } = "";
    public double Height { get; set; } = 1;
    public double Rotation { get; set; }
    public double WidthFactor { get; set; } = 1;
    public double ObliqueAngle { get; set; }
    public TextStyle? Style { get; set; }
    public TextMirrorFlag Mirror { get; set; }
    public TextHorizontalAlignment HorizontalAlignment { get; set; }
    public TextVerticalAlignmentType VerticalAlignment { get; set; }
    public XYZ InsertPoint { get; set; }
    public XYZ AlignmentPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    internal override string SubclassMarker => "AcDbText";
    /// <summary>The group of the vertical alignment: 73 for TEXT, 74 for ATTRIB and ATTDEF.</summary>
    private protected virtual int VerticalCode => 73;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        InsertPoint = m.P(10, InsertPoint);
        Height = m.D(40, Height);
        Value = m.S(1, Value);
        Rotation = m.D(50, Rotation * 180 / Math.PI) * Math.PI / 180;
        WidthFactor = m.D(41, WidthFactor);
        ObliqueAngle = m.D(51, ObliqueAngle * 180 / Math.PI) * Math.PI / 180;
        var style = m.S(7, Style?.Name ?? TextStyle.DefaultName);
        if (m.Reading) Style = m.Document.TextStyles.Named(style);
        Mirror = m.E(71, Mirror);
        HorizontalAlignment = m.E(72, HorizontalAlignment);
        AlignmentPoint = m.P(11, AlignmentPoint);
        Normal = m.P(210, Normal);
        VerticalAlignment = m.E(VerticalCode, VerticalAlignment);
    }
}

[Flags]
public enum AttributeFlags : short { None = 0, Hidden = 1, Constant = 2, Verify = 4, Preset = 8 }

public enum AttributeType : short { SingleLine = 1, MultiLine = 2, ConstantMultiLine = 4 }

/// <summary>What ATTRIB and ATTDEF share: the tag, flags and, for several lines, an MTEXT.</summary>
public abstract class AttributeBase : TextEntity
{
    public string Tag { get; set; } = "";
    public AttributeFlags Flags { get; set; }
    public AttributeType AttributeType { get; set; } = AttributeType.SingleLine;
    public MText? MText { get; set; }
    private protected override int VerticalCode => 74;

    private protected void MapAttribute(DxfMap m)
    {
        Tag = m.S(2, Tag);
        Flags = m.E(70, Flags);
        if (m.Reading ? m.Has(71) : AttributeType != AttributeType.SingleLine)
        {
            AttributeType = m.E(71, AttributeType);
            MText ??= new MText();
            MText.MapEmbedded(m);
        }
    }
}

/// <summary>An attribute value of an insert (ATTRIB).</summary>
[Attributes.DxfName("ATTRIB")]
public sealed class AttributeEntity : AttributeBase
{
    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbAttribute");
        MapAttribute(m);
    }
}

/// <summary>An attribute definition of a block (ATTDEF).</summary>
[Attributes.DxfName("ATTDEF")]
public sealed class AttributeDefinition : AttributeBase
{
    public string Prompt { get; set; } = "";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbAttributeDefinition");
        Prompt = m.S(3, Prompt);
        MapAttribute(m);
    }
}
