// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Objects;

/// <summary>The image file that raster images show (IMAGEDEF).</summary>
[Attributes.DxfName("IMAGEDEF")]
public sealed class ImageDefinition : NonGraphicalObject
{
    public string FileName { get; set; } = "";
    /// <summary>Size in pixels.</summary>
    public XY Size { get; set; }
    public bool IsLoaded { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbRasterImageDef");
        m.I(90, 0);
        FileName = m.S(1, FileName);
        Size = m.P2(10, Size);
        IsLoaded = m.B(280, IsLoaded);
    }
}
