// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Entities;

public enum ClipType : short { Rectangular = 1, Polygonal = 2 }

[Flags]
public enum ImageDisplayFlags : short
{
    None = 0, ShowImage = 1, ShowNotAlignedImage = 2, UseClippingBoundary = 4,
}

/// <summary>What images and wipeouts share: placement in pixels, display flags and the clip boundary.</summary>
public abstract class CadWipeoutBase : Entity
{
    public XYZ InsertPoint { get; set; }
    /// <summary>One pixel along the image's X.</summary>
    public XYZ UVector { get; set; } = new(1, 0, 0);
    /// <summary>One pixel along the image's Y.</summary>
    public XYZ VVector { get; set; } = new(0, 1, 0);
    /// <summary>Size in pixels.</summary>
    public XY Size { get; set; }
    public ImageDisplayFlags Flags { get; set; } = ImageDisplayFlags.ShowImage;
    public bool ClippingState { get; set; }
    public byte Brightness { get; set; } = 50;
    public byte Contrast { get; set; } = 50;
    public byte Fade { get; set; }
    /// <summary>Two vertices make a rectangle, more a polygon.</summary>
    public ClipType ClipType => ClipBoundaryVertices.Count > 2 ? ClipType.Polygonal : ClipType.Rectangular;
    /// <summary>In pixel coordinates.</summary>
    public List<XY> ClipBoundaryVertices { get; } = new();
    public ImageDefinition? Definition { get; set; }
    internal override string SubclassMarker => "AcDbRasterImage";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.I(90, 0);
        InsertPoint = m.P(10, InsertPoint);
        UVector = m.P(11, UVector);
        VVector = m.P(12, VVector);
        Size = m.P2(13, Size);
        Definition = m.H(340, Definition);
        Flags = m.E(70, Flags);
        ClippingState = m.B(280, ClippingState);
        Brightness = (byte)m.I(281, Brightness);
        Contrast = (byte)m.I(282, Contrast);
        Fade = (byte)m.I(283, Fade);
        m.I(71, (int)ClipType);
        m.Values(91, ClipBoundaryVertices, v => m.P2(14, v));
    }
}

/// <summary>A raster image (IMAGE) showing an <see cref="ImageDefinition"/>.</summary>
[Attributes.DxfName("IMAGE")]
public sealed class RasterImage : CadWipeoutBase
{
    internal RasterImage() { }
    public RasterImage(ImageDefinition definition) => Definition = definition;
}

/// <summary>An area that hides what lies behind it (WIPEOUT).</summary>
[Attributes.DxfName("WIPEOUT")]
public sealed class Wipeout : CadWipeoutBase
{
    internal override string SubclassMarker => "AcDbWipeout";
}
