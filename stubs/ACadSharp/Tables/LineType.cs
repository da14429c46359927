// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Tables;

/// <summary>A linetype (LTYPE table): a description and a dash pattern.</summary>
[Attributes.DxfName("LTYPE")]
public sealed class LineType : TableEntry
{
    internal const string ByLayerName = "ByLayer";
    internal const string ByBlockName = "ByBlock";
    internal const string ContinuousName = "Continuous";
    public LineType() : this("") { }
    public LineType(string name) : base(name) { }

    public string Description { get; set; } = "";
    /// <summary>Dash lengths: positive a dash, negative a gap, 0 a dot.</summary>
    public List<Segment> Segments { get; } = new();
    public void AddSegment(Segment segment) => Segments.Add(segment);
    public double PatternLength => Segments.Sum(s => Math.Abs(s.Length));
    internal override string SubclassMarker => "AcDbLinetypeTableRecord";

    public sealed class Segment
    {
        public double Length { get; set; }
    }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Description = m.S(3, Description);
        m.I(72, 65);
        m.Items(73, Segments, () => new Segment(), s => { s.Length = m.D(49, s.Length); m.I(74, 0); });
        m.D(40, PatternLength);
    }
}
