using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Text annotation. Single-line = "DTEXT", multi = "MTEXT".
/// </summary>
public sealed class CadText : Entity
{
    public const double CharWidthFactor = 0.6; // approximate without real font metrics
    /// <summary>Grip index for the wrap-width grip.</summary>
    public const int GripBeRong = 1;

    /// <summary>
    /// Grip index for the column-height grip that sets <see cref="ColumnHeightMm"/>; shown for any
    /// wrapped column count.
    /// </summary>
    public const int GripChieuCao = 2;

    private const double Descender = 0.25; // extra depth below the baseline for letters with descenders (g, j, p, q, y…)

    public string Content { get; set; } = "";   // DTEXT = a line/paragraph; MTEXT = multiline text (supports \P, \I, \L...)
    public double Height { get; set; } = 250.0; // cap height in mm
    public double WidthFactor { get; set; } = 1.0;
    public string StyleName { get; set; } = "";
    /// <summary>The text's position — the point the 9 anchors are based on. World coordinates.</summary>
    public Vec2 Position { get; set; }
    public TextJustify Justify { get; set; }
    /// <summary>The vertical-justify group — together with the horizontal <see cref="Justify"/> it makes up the 9 anchor points.</summary>
    public TextVerticalJustify VerticalJustify { get; set; }
    /// <summary>The world coordinates of the baseline's left end (reference for drawing and <see cref="FrameTopLeft"/>).</summary>
    [JsonIgnore] public Vec2 BaselineOrigin => VerticalJustify.BaselineOrigin(Position, Height, RotationDeg, BlockDepth);
    public double RotationDeg { get; set; } // degrees, CCW, relative to the sheet
    public bool IsMultiline { get; set; }  // MTEXT
    /// <summary>Angle (degrees) to italicize text — added to each styled run's own oblique.</summary>
    public double ObliqueDeg { get; set; }
    /// <summary>Mirror both axes around the position — upside-down/reverse.</summary>
    public TextMirror Mirror { get; set; }

    /// <summary>The mirror mapping for the current justify, width and block depth.</summary>
    [JsonIgnore] public TextMirrorMap PhepLat => TextMirrorMap.Tao(Mirror, Justify, NaturalWidth, Height, BlockDepth);
    /// <summary>The MTEXT wrap width in mm; 0 = no wrapping.</summary>
    public double WrapWidthMm { get; set; }
    /// <summary>Gap between flowed columns in mm.</summary>
    public double ColumnGutterMm { get; set; }
    /// <summary>A wrapped text's per-column height in mm; 0 = unset.</summary>
    public double ColumnHeightMm { get; set; }
    /// <summary>Column mode: 1 = single column, 0 = as many as needed, otherwise a fixed count.</summary>
    public int ColumnCount { get; set; } = 1;
    // ── Column plan (the layout shared by every draw/measure path) ──────────────────────────
    // The wrap band is ONE vertical pile whose height is ColumnHeightMm; when the text is longer than
    // that band it FLOWS into further columns to the right (WrapWidthMm + ColumnGutterMm per column),
    // each flowed column getting the SAME rows-per-column.
    private (int perColumn, int columns, string[] lines) ColumnPlan()
    {
        // Every layout path splits the same DisplayContent, so ColumnBlocks, BlockDepth and the
        // grips always agree on the line list.
        string[] lines = DisplayContent.Split('\n');
        if (ColumnCount == 1)
            return (lines.Length, 1, lines);

        // One row is Height * LineStep: at Height 250 and the default LineStep 1.2 that is 300 mm,
        // so a 1000 mm ColumnHeightMm fits floor(1000 / 300) = 3 rows.
        double rowStep = Height * LineStep;
        // With no column height set (or a zero row step), everything stays in one pile of all the
        // lines; Math.Max keeps at least one row per column so the later division never sees zero.
        int perColumn = ColumnHeightMm > 0 && rowStep > 0
            ? Math.Max(1, (int)Math.Floor(ColumnHeightMm / rowStep))
            : lines.Length;
        // Auto mode (0) makes just enough columns, e.g. 7 lines at 3 per column gives ceil(7 / 3)
        // = 3 columns; a fixed count is used as given, even when some columns end up empty.
        int columns = ColumnCount == 0
            ? Math.Max(1, (int)Math.Ceiling(lines.Length / (double)perColumn))
            : ColumnCount;
        return (perColumn, columns, lines);
    }

    /// <summary>Rows in the tallest column — the block's vertical extent.</summary>
    private int TallestColumnLines()
    {
        var (perColumn, columns, lines) = ColumnPlan();
        if (columns == 1) return Math.Max(1, lines.Length);
        // Rows left over for the last column; it may hold more than perColumn when ColumnCount is
        // fixed, or fewer. Example: 10 lines, perColumn 4, 2 columns gives lastRows 6, so the
        // tallest is 6.
        int lastRows = lines.Length - (columns - 1) * perColumn;
        return Math.Max(1, Math.Max(Math.Min(perColumn, lines.Length), lastRows));
    }

    /// <summary>
    /// Depth from the first baseline down to the last baseline of the tallest column; a single row
    /// gives 0. Example: 4 rows at Height 250 and LineStep 1.2 give 3 * 300 = 900 mm.
    /// </summary>
    [JsonIgnore] public double BlockDepth => (TallestColumnLines() - 1) * LineStep * Height;
    // The baseline-left end of each column of a wrapped multiline text. One pile = one entry at
    // BaselineOrigin; each flowed column steps WrapWidthMm + ColumnGutterMm to its right.
    public readonly record struct ColumnBlock(Vec2 Position, string Content, int FirstLine = 0);
    // FirstLine is the index in DisplayContent's full line list of the first line this block owns.
    public IEnumerable<ColumnBlock> ColumnBlocks()
    {
        string content = DisplayContent;
        var goc = BaselineOrigin;
        var (perColumn, columns, lines) = ColumnPlan();
        // A single column yields the whole text at the baseline origin, with FirstLine 0.
        if (columns == 1) { yield return new ColumnBlock(goc, content); yield break; }

        double stride = WrapWidthMm + ColumnGutterMm;
        for (int col = 0; col < columns; col++)
        {
            int start = col * perColumn;
            // A fixed column count can exceed the lines available; columns that would start past
            // the end are not yielded.
            if (start >= lines.Length) yield break;
            // The last column takes every remaining line, so overflow past a fixed count is never
            // dropped.
            int count = col == columns - 1 ? lines.Length - start : Math.Min(perColumn, lines.Length - start);
            yield return new ColumnBlock(new Vec2(goc.X + col * stride, goc.Y),
                string.Join("\n", lines.Skip(start).Take(count)), start);
        }
    }

    /// <summary>The line spacing as a multiple of the default line height.</summary>
    public double LineSpacingFactor { get; set; } = 1.0;

    /// <summary><c>1.2</c> — the default line height — <c>* <see cref="LineSpacingFactor"/></c>.</summary>
    public double LineStep => 1.2 * (LineSpacingFactor > 0 ? LineSpacingFactor : 1.0);

    /// <summary>All lines actually shown on the sheet, joined with '\n' — for MTEXT, the plain text
    /// wrapped to <see cref="WrapWidthMm"/> with tabs expanded. For DTEXT, converts control codes.</summary>
    public string DisplayContent
    {
        get
        {
            if (!IsMultiline)
                return MaDieuKhienChu.GiaiChu(Content, true);
            string raw = ChuTronMTextChuaNgat();
            var doanThut = DoanThut();
            string wrapped = doanThut != null
                ? TextWrap.Wrap(raw, WrapWidthMm, Height, doanThut)
                : TextWrap.Wrap(raw, WrapWidthMm, Height);
            // Tab expansion runs after wrapping, so each tab is widened using the row's final lead
            // and not the paragraph's raw position.
            if (raw.IndexOf('\t') >= 0) wrapped = DanTab(raw, wrapped, doanThut);
            return wrapped;
        }
    }

    // Expands the tabs of each displayed row, using the row's measured lead within its paragraph.
    private string DanTab(string raw, string wrapped, List<MTextThutLe>? thut)
    {
        string[] dong = wrapped.Split('\n');
        var moi = new double[dong.Length];
        var caoDong = new double[dong.Length];
        if (thut != null)
        {
            string[] doan = raw.Split('\n');
            // d walks display rows while dong2 walks source paragraphs; each paragraph fills as
            // many rows as WrapCoLe yields for it. Rows left unmatched keep a lead and row height
            // of 0.
            for (int d = 0, dong2 = 0; dong2 < doan.Length && d < dong.Length; dong2++)
            {
                // Paragraphs beyond the indent list get no indent formatting.
                var Thut = dong2 < thut.Count ? thut[dong2] : null;
                double caoMau = MTextBoTri.LeDong(Thut, false, Height);
                foreach (var (_, le) in TextWrap.WrapCoLe(doan[dong2], WrapWidthMm, Height, Thut != null ? new[] { Thut } : null))
                {
                    if (d >= dong.Length) break;
                    moi[d] = le; caoDong[d] = caoMau; d++;
                }
            }
        }
        string kieu = StyleName; double cao = Height;
        for (int d = 0; d < dong.Length; d++)
            dong[d] = MTextTab.MoRongDong(dong[d], moi[d], caoDong[d], cao, s => TextMetrics.DoBeRong(s, kieu, cao));
        return string.Join("\n", dong);
    }

    // MTEXT content as plain text, before wrapping.
    private string ChuTronMTextChuaNgat() => MaDieuKhienChu.GiaiChu(MTextFormat.PlainText(Content), false);

    /// <summary>Paragraph indent formatting, one per paragraph — null when no paragraph formatting
    /// applies.</summary>
    private List<MTextThutLe>? DoanThut()
    {
        if (!IsMultiline || !MTextFormat.CoMaDoan(Content)) return null;
        var doan = MTextFormat.DocDoan(Content);
        // When no paragraph actually carries an indent, null is returned so callers take the plain
        // wrap path.
        return doan.Any(x => x.CoThut) ? doan : null;
    }

    /// <summary>Measured initial lead [mm] for each display row (<c>null</c> when no paragraph formatting
    /// applies).</summary>
    public double[]? LeDongMm()
    {
        var doanThut = DoanThut();
        // These leads line up with DisplayContent rows only when wrapping here gives the same rows
        // as DisplayContent.
        return doanThut == null ? null : TextWrap.WrapCoLe(ChuTronMTextChuaNgat(), WrapWidthMm, Height, doanThut)
            .Select(d => d.Item2).ToArray();
    }

    /// <summary>Number of rendered lines, for grip/height math.</summary>
    public int LineCount => !string.IsNullOrEmpty(DisplayContent) ? DisplayContent.Split('\n').Length : 1;

    /// <summary>Styled runs per displayed line — null when neither styling nor oblique applies.</summary>
    public List<List<MTextRun>>? StyledLines()
    {
        bool coNghieng = Math.Abs(ObliqueDeg) > 1e-9;
        if (!IsMultiline)
        {
            // DTEXT gets styled runs only when its content holds such codes; plain DTEXT returns
            // null and is drawn unstyled.
            if (!MaDieuKhienChu.CoGach(Content)) return null;
            return NhanNghieng(new List<List<MTextRun>> { MaDieuKhienChu.GiaiDoan(Content, true) });
        }
        if (!MTextFormat.HasFormatting(Content) && !coNghieng) return null;
        return NhanNghieng(MTextFormat.StyleWrappedLines(MTextFormat.Parse(Content, Height), DisplayContent));
    }

    // Visual oblique carried down to the rendered runs — added to each run's own oblique.
    private List<List<MTextRun>> NhanNghieng(List<List<MTextRun>> dong)
    {
        // With no visual oblique the runs are returned unchanged, with no copying.
        if (Math.Abs(ObliqueDeg) <= 1e-9) return dong;
        return dong.Select(d => d.Select(r => r with { Style = r.Style with { ObliqueDeg = r.Style.ObliqueDeg + ObliqueDeg } }).ToList()).ToList();
    }

    public static string NormalizeLineBreaks(string raw) => MTextFormat.NormalizeLineBreaks(raw);

    [JsonIgnore]
    public double NaturalWidth => NaturalWidthAt(Height);

    // Width the longest line needs when drawn at a different cap height than this entity's own [Height].
    public double NaturalWidthAt(double caoChu)
    {
        double width = 0;
        var leDong = LeDongMm(); // null when the paragraph has no indent formatting
        // Leads are measured at this entity's Height, so they are scaled by the ratio of heights:
        // a 10 mm lead at Height 250 becomes 5 mm at a draw height of 125. A zero Height drops the
        // leads.
        double tyLe = Height > 0 ? caoChu / Height : 0; // the leads are measured at this entity's own [Height]
        string[] lines = (DisplayContent ?? "").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // Each line's width includes its paragraph lead, so an indented short line can still
            // be the widest.
            double margin = leDong != null && i < leDong.Length ? leDong[i] * tyLe : 0;
            width = Math.Max(width, margin + TextMetrics.DoBeRong(lines[i], StyleName, caoChu));
        }
        return width;
    }

    [JsonIgnore]
    public double EstimatedWidth => NaturalWidth * WidthFactor;

    /// <param name="caoChu">Draw cap height — the width is measured at this height rather than this
    /// entity's own <see cref="Height"/>, then scaled by <see cref="WidthFactor"/>.</param>
    public double EstimatedWidthAt(double caoChu) => NaturalWidthAt(caoChu) * WidthFactor;

    /// <summary>
    /// Horizontal offset (along the baseline) from the text's start to the anchor, for a given justify:
    /// Center = half the width, Right = the full width, Left = 0.
    /// </summary>
    public static double HorizontalAnchorOffset(TextJustify justify, double width) => justify switch
    {
        TextJustify.Center => width / 2,
        TextJustify.Right => width,
        _ => 0,
    };

    // The text's local frame: x along the baseline, y perpendicular to it.
    private (Vec2 right, Vec2 up) Axes()
    {
        double rad = RotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        return (new Vec2(cos, sin), new Vec2(-sin, cos));
    }
    [JsonIgnore]
    public Vec2 BaselineStart => BaselineOrigin - Axes().right * HorizontalAnchorOffset(Justify, EstimatedWidth);

    /// <summary>
    /// Where the block's anchor point sits for a prospective choice of horizontal and vertical justify,
    /// keeping the text where it already is.
    /// </summary>
    public Vec2 AnchorFor(TextJustify justify, TextVerticalJustify vertical)
    {
        var (right, up) = Axes();
        // Both offsets are taken from the fixed baseline start, so switching justify moves the
        // anchor and not the text.
        return BaselineStart + right * HorizontalAnchorOffset(justify, EstimatedWidth)
             - up * vertical.BaselineOffset(Height, BlockDepth);
    }

    /// <summary>The wrap frame's top-left world corner. <paramref name="frameWidth"/> is the wrap column
    /// width; 0 keeps this entity's own <see cref="EstimatedWidth"/>.</summary>
    public Vec2 FrameTopLeft(double frameWidth = 0)
    {
        var (right, up) = Axes();
        double ew = frameWidth > 0 ? frameWidth : EstimatedWidth;
        // The top edge is one cap Height above the baseline.
        return BaselineOrigin - right * HorizontalAnchorOffset(Justify, ew) + up * Height;
    }

    // The local bounding rectangle in this text's own frame — the text's left end is local (0,0);
    // BlockDepth for a multi-row block plus the descender margin below.
    private (double minX, double maxX, double minY, double maxY) LocalBox()
    {
        int columns = ColumnPlan().columns;
        // The box is at least one Height wide, so an empty or very short text can still be hit.
        double width = Math.Max(Height, EstimatedWidth); // an empty string still has one Height-sized box to hit
        // Each flowed column adds one stride; the first column's width is EstimatedWidth, not
        // WrapWidthMm.
        if (columns > 1) width += (columns - 1) * (WrapWidthMm + ColumnGutterMm);
        // The bottom is the last baseline of the tallest column plus room for descenders; the top
        // is the cap height.
        return (0, width, -BlockDepth - Descender * Height, Height);
    }

    /// <summary>One drawn character with its world position and display line.</summary>
    public readonly record struct OKyTu(string Ky, Vec2 Tai, int Dong);

    /// <summary>Every displayed character with its world position, line by line, honouring justify,
    /// paragraph leads, mirroring and <see cref="WidthFactor"/>.</summary>
    public IEnumerable<OKyTu> DuongDanKyTu()
    {
        var (right, up) = Axes();
        var goc = BaselineOrigin;
        double heSoRong = WidthFactor > 0 ? WidthFactor : 1.0;
        var lat = PhepLat;
        string[] dongChu = (DisplayContent ?? "").Split('\n');
        double[]? leDong = LeDongMm();
        var (perCot, soCot, _) = ColumnPlan();
        double buocCot = WrapWidthMm + ColumnGutterMm;
        for (int i = 0; i < dongChu.Length; i++)
        {
            string dong = dongChu[i];
            // Empty rows yield no characters but still take up their own row, since y comes from
            // the row index.
            if (dong.Length == 0) continue;
            int cot = soCot == 1 ? 0 : Math.Min(i / perCot, soCot - 1);
            int hang = i - cot * perCot;
            // Each line is justified on its own measured width, not the block width, so shorter
            // lines centre or right-align inside the block.
            double mepTrai = -HorizontalAnchorOffset(Justify, TextMetrics.DoBeRong(dong, StyleName, Height));
            if (leDong != null && i < leDong.Length)
                mepTrai += MTextBoTri.DoiNgang(Justify, leDong[i]);
            // Rows step downward from the first baseline by LineStep * Height.
            double y = -hang * LineStep * Height;
            // Mirroring maps y through the flip's offset and scale, so upside-down text reverses
            // the row order around the block.
            double yLat = lat.OffsetY + lat.ScaleY * y;
            double truoc = 0;
            foreach (char ky in dong)
            {
                double rong = TextMetrics.DoBeRong(ky.ToString(), StyleName, Height);
                double x = mepTrai + truoc;
                truoc += rong;
                // When mirrored horizontally the glyph's far edge (x + rong) is mapped, so the
                // returned point is still the character's left edge after the flip.
                double xLat = lat.OffsetX + lat.ScaleX * (lat.ScaleX < 0 ? x + rong : x);
                // WidthFactor stretches only the along-baseline coordinate; a non-positive factor
                // is treated as 1 here.
                yield return new OKyTu(ky.ToString(), goc + right * (heSoRong * xLat + cot * buocCot) + up * yLat, i);
            }
        }
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
    }

    /// <summary>
    /// The smallest wrap width this text's layout supports — one cap height.
    /// </summary>
    public double BeRongKhungToiThieu => Math.Max(Height, 0.001);

    /// <summary>The wrap-column width actually used — <see cref="WrapWidthMm"/> when set, otherwise the
    /// text's own widest line (never less than <see cref="Height"/>).</summary>
    [JsonIgnore]
    public double BeRongKhungHieuLuc => WrapWidthMm > 0 ? WrapWidthMm : (EstimatedWidth is var ew && Height > ew ? Height : ew);

    /// <summary>Grip 0 = the position; grip 1 (MTEXT only) = the wrap-width grip at the frame's top-right
    /// corner, or top-left when <see cref="Justify"/> is Right; grip 2 = the column-height grip for a
    /// wrapped text.</summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        if (!IsMultiline) return base.GetGrips();
        var (right, up) = Axes();
        double width = BeRongKhungHieuLuc;
        Vec2 frameTopLeft = FrameTopLeft(width);
        var grips = new List<Grip> { new(Id, 0, Position, GripKind.Custom, null) };
        // For Right justify the frame grows leftward, so the grip sits at the left edge and drags
        // along -right.
        grips.Add(Justify == TextJustify.Right
            ? new Grip(Id, 1, frameTopLeft, GripKind.Parameter, right * -1)
            : new Grip(Id, 1, frameTopLeft + right * width, GripKind.Parameter, right));
        // Grip 2 — only for a wrapped (ColumnCount != 1) text: moving it adjusts ColumnHeightMm. Sits at
        // mid-width, one column height below the frame's top edge.
        if (ColumnCount != 1)
        {
            // Same height as the one MoveGrip reads back, so the grip does not jump on its first
            // drag.
            double colHeight = ChieuCaoCotHieuLuc();
            grips.Add(new Grip(Id, GripChieuCao, frameTopLeft + right * (width / 2) - up * colHeight, GripKind.Parameter, up * -1));
        }
        return grips;
    }

    // Column height actually drawn/grip'd for a wrapped text — shared by GetGrips and MoveGrip.
    private double ChieuCaoCotHieuLuc() => ColumnHeightMm > 0 ? ColumnHeightMm
        : Height + BlockDepth + Descender * Height; // unset: the block's own full drawn height

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Grip 0 and all DTEXT grips fall back to the base move of the position.
        if (!IsMultiline || index == 0) { base.MoveGrip(index, newWorld); return; }
        var (right, up) = Axes();

        if (index == 1)
        {
            // Signed distance along [right] from the baseline origin to the grip, doubled for Center and
            // negated for Right, is the new wrap width; floored at one cap height.
            double frameStart = Vec2.Dot(BaselineOrigin, right), grip = Vec2.Dot(newWorld, right);
            // Center justify puts the origin at mid-frame, so half the width lies on each side and
            // the distance is doubled; Right measures leftward.
            double raw = Justify switch
            {
                TextJustify.Center => 2 * (grip - frameStart),
                TextJustify.Right => frameStart - grip,
                _ => grip - frameStart,
            };
            // Non-finite input leaves the wrap width as it was.
            if (double.IsNaN(raw) || double.IsInfinity(raw)) return;
            WrapWidthMm = Math.Max(raw, BeRongKhungToiThieu);
        }
        else if (index == 2 && ColumnCount != 1)
        {
            // The grip's distance below the wrap frame's top edge is the column height.
            var frameTopLeft = FrameTopLeft(BeRongKhungHieuLuc);
            // Measured along up from the frame's top edge, so it holds under any rotation.
            double explicitHeight = Vec2.Dot(frameTopLeft, up) - Vec2.Dot(newWorld, up);
            if (double.IsNaN(explicitHeight) || double.IsInfinity(explicitHeight)) return;
            ColumnHeightMm = Math.Max(explicitHeight, Height); // one line is the column minimum
        }
    }

    /// <summary>
    /// Sets the wrap width through <see cref="KepBeRongKhung"/> and returns the stored value.
    /// </summary>
    public double DatBeRongKhung(double rong)
    {
        WrapWidthMm = KepBeRongKhung(rong);
        return WrapWidthMm;
    }

    /// <summary>A non-zero finite width lands at or above <see cref="BeRongKhungToiThieu"/>; 0 stays 0
    /// (no wrapping); a NaN or infinite <paramref name="rong"/> keeps the current
    /// <see cref="WrapWidthMm"/>.</summary>
    public double KepBeRongKhung(double rong)
    {
        if (double.IsNaN(rong) || double.IsInfinity(rong)) return WrapWidthMm;
        // An exact 0 means no wrapping and is kept; any other finite value, negative ones
        // included, is raised to at least the minimum width.
        return rong == 0 ? 0 : Math.Max(rong, BeRongKhungToiThieu);
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        var (right, up) = Axes();
        // The point is brought into the text's own frame, where the box is axis-aligned and starts
        // at the baseline start.
        var d = world - BaselineStart;
        double px = Vec2.Dot(d, right), py = Vec2.Dot(d, up);
        var (minX, maxX, minY, maxY) = LocalBox();
        return px >= minX - tol && px <= maxX + tol && py >= minY - tol && py <= maxY + tol;
    }

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        var (right, up) = Axes();
        var start = BaselineStart;
        var (minX, maxX, minY, maxY) = LocalBox();
        min = new Vec2(double.PositiveInfinity, double.PositiveInfinity);
        max = new Vec2(double.NegativeInfinity, double.NegativeInfinity);
        // All four corners of the rotated box are mapped, so the world bounds hold at any
        // rotation.
        foreach (var (x, y) in new[] { (minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY) })
        {
            var p = start + right * x + up * y;
            min = new Vec2(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y));
            max = new Vec2(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y));
        }
        // There is always a box, even for empty text, so this always returns true.
        return true;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Only the position is mapped; rotation, height and mirroring stay as they were under the
        // map.
        Position = map(Position);
    }

    protected override Entity CloneCore() => new CadText
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Position = Position,
        Content = Content,
        Height = Height,
        Justify = Justify,
        VerticalJustify = VerticalJustify,
        RotationDeg = RotationDeg,
        IsMultiline = IsMultiline,
        Mirror = Mirror,
        WidthFactor = WidthFactor,
        ObliqueDeg = ObliqueDeg,
        StyleName = StyleName,
        WrapWidthMm = WrapWidthMm,
        LineSpacingFactor = LineSpacingFactor,
        ColumnCount = ColumnCount,
        ColumnGutterMm = ColumnGutterMm,
        ColumnHeightMm = ColumnHeightMm,
    };

    public CadText()
    {
    }
}
