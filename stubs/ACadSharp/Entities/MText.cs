// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using System.Text;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>Group 71 of MTEXT: where the insertion point sits on the text box.</summary>
public enum AttachmentPointType : short
{
    TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
    BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
}

public enum ColumnType : short { NoColumns = 0, StaticColumns = 1, DynamicColumns = 2 }

/// <summary>The columns of an MTEXT.</summary>
public sealed class TextColumn
{
    public ColumnType ColumnType { get; set; }
    public int ColumnCount { get; set; }
    public double Width { get; set; }
    public double Gutter { get; set; }
    public bool AutoHeight { get; set; }
    public List<double> Heights { get; } = new();
}

/// <summary>Formatted paragraph text (MTEXT).</summary>
[Attributes.DxfName("MTEXT")]
public sealed class MText : Entity
{
    public MText() { }
    public MText(string value) => Value = value;

    public string Value { get; set; } = "";
    public XYZ InsertPoint { get; set; }
    public double Height { get; set; } = 1;
    public double RectangleWidth { get; set; }
    public double RectangleHeight { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.TopLeft;
    /// <summary>The text direction (group 11).</summary>
    public XYZ AlignmentPoint { get; set; } = new(1, 0, 0);
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public TextStyle? Style { get; set; }
    public TextColumn ColumnData { get; } = new();

    /// <summary>Radians, the angle of <see cref="AlignmentPoint"/>.</summary>
    public double Rotation
    {
        get => Math.Atan2(AlignmentPoint.Y, AlignmentPoint.X);
        set => AlignmentPoint = new XYZ(Math.Cos(value), Math.Sin(value), 0);
    }

    /// <summary>The text without formatting codes: \P a new line, other codes and braces dropped.</summary>
    public string PlainText
    {
        get
        {
            var s = Value ?? "";
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c is '{' or '}') continue;
                if (c != '\\' || i + 1 >= s.Length) { b.Append(c); continue; }
                char k = s[++i];
                if (k is 'P' or 'N') b.Append('\n');
                else if (k == '~') b.Append(' ');
                else if (k is '\\' or '{' or '}') b.Append(k);
                else if (k is 'L' or 'l' or 'O' or 'o' or 'K' or 'k') { }
                else { int e = s.IndexOf(';', i); if (e < 0) break; i = e; }
            }
            return b.ToString();
        }
    }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        MapEmbedded(m);
    }

    /// <summary>The MTEXT groups, also written inside a multi-line ATTRIB or ATTDEF.</summary>
    internal void MapEmbedded(DxfMap m)
    {
        InsertPoint = m.P(10, InsertPoint);
        Height = m.D(40, Height);
        RectangleWidth = m.D(41, RectangleWidth);
        RectangleHeight = m.D(46, RectangleHeight);
        AttachmentPoint = m.E(71, AttachmentPoint);
        m.I(72, 5);
        // Text over 250 characters goes out in group 3 chunks before the last group 1.
        if (!m.Reading)
        {
            int i = 0;
            for (; Value.Length - i > 250; i += 250) m.Write(3, Value.Substring(i, 250));
            m.Write(1, Value[i..]);
        }
        else
        {
            var b = new StringBuilder();
            while (m.Has(3)) b.Append(m.S(3, ""));
            Value = b.Append(m.S(1, "")).ToString();
        }
        var style = m.S(7, Style?.Name ?? TextStyle.DefaultName);
        if (m.Reading) Style = m.Document.TextStyles.Named(style);
        AlignmentPoint = m.P(11, AlignmentPoint);
        Normal = m.P(210, Normal);
        ColumnData.ColumnType = m.E(75, ColumnData.ColumnType);
        if (ColumnData.ColumnType == ColumnType.NoColumns) return;
        ColumnData.ColumnCount = m.I(76, ColumnData.ColumnCount);
        m.B(78, false);
        ColumnData.AutoHeight = m.B(79, ColumnData.AutoHeight);
        ColumnData.Width = m.D(48, ColumnData.Width);
        ColumnData.Gutter = m.D(49, ColumnData.Gutter);
        m.Values(76, ColumnData.Heights, h => m.D(50, h));
    }
}
