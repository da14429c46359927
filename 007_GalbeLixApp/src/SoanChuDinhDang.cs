/*
 * Converts between MText markup and the contents of a WPF RichTextBox, and provides the editing
 * commands that work on that box. NapNoiDung sets the document defaults, then turns parsed MText
 * runs into paragraphs and Runs. LayNoiDung walks the paragraphs and inlines back into MTextRun
 * lists and serializes them. Heights move between millimetres and pixels through pxMoiMm, so both
 * directions must use the same scale. Oblique, tracking, width and stacking have no native WPF
 * property, so they travel inside each Run's Language tag, written by MaHoaThem and read by
 * GiaiMaThem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using GalbeLix.Core.Text;

namespace GalbeLix.App;

/// <summary>
/// Cầu giữa ô soạn RichTextBox và cú pháp MText: nạp nội dung vào ô và lấy lại
/// thành chuỗi MText. Nhớ gọi cả hai chiều (NapNoiDung / LayNoiDung) với pxMoiMm giống nhau.
/// </summary>
internal static class SoanChuDinhDang
{
    public const string PhongMacDinh = "Arial";

    /// <summary>
    /// Every language tag that carries extra run styling starts with this prefix; GiaiMaThem
    /// ignores any tag without it.
    /// </summary>
    private const string TienToMang = "x-rennobex";

    /// <summary>
    /// Fixed-point scale for numbers inside tags: values are kept to four decimals as integers, so
    /// 0.5 is written as "5000".
    /// </summary>
    private const double BoiSo = 10000d;

    /// <summary>
    /// Runs whose colour equals this default are read back by KieuCua as having no colour.
    /// </summary>
    public static readonly Color MauMacDinh = Color.FromRgb(232, 232, 232);

    /// <summary>
    /// Font size is the base height in mm times pixels per mm, with a floor of 1px; for example,
    /// 2.5 mm at 4 px/mm gives 10px. Zero page padding makes paragraph margins equal to the indent
    /// offsets.
    /// </summary>
    public static void DatMacDinh(RichTextBox o, double caoGocMm, double pxMoiMm)
    {
        FlowDocument doc = o.Document;
        doc.FontFamily = new FontFamily(PhongMacDinh);
        doc.FontSize = Math.Max(1, caoGocMm * pxMoiMm);
        doc.FontWeight = FontWeights.Normal;
        doc.FontStyle = FontStyles.Normal;
        doc.Foreground = new SolidColorBrush(MauMacDinh);
        doc.PagePadding = new Thickness(0);
    }

    /// <summary>
    /// The defaults must be set first, because TaoDoan scales indents by doc.FontSize. Indents from
    /// DocDoan are matched to paragraphs by position, so the n-th paragraph takes the n-th entry.
    /// </summary>
    public static void NapNoiDung(RichTextBox o, string noiDung, double caoGocMm, double pxMoiMm, TextAlignment canh)
    {
        DatMacDinh(o, caoGocMm, pxMoiMm);
        FlowDocument doc = o.Document;
        doc.Blocks.Clear();
        List<MTextThutLe> thut = MTextFormat.DocDoan(noiDung);
        int chiSo = 0;
        Paragraph p = TaoDoan(canh, thut, chiSo, doc.FontSize);
        doc.Blocks.Add(p);
        foreach (MTextRun run in MTextFormat.Parse(noiDung, caoGocMm))
        {
            // Each '\n' inside a run starts a new paragraph, so "a\nb" puts "a" in the current
            // paragraph and "b" in a new one. Empty segments add no Run, but their paragraph is
            // still created, so blank lines survive.
            string[] dong = run.Text.Split('\n');
            for (int i = 0; i < dong.Length; i++)
            {
                if (i > 0)
                {
                    p = TaoDoan(canh, thut, ++chiSo, doc.FontSize);
                    doc.Blocks.Add(p);
                }
                if (dong[i].Length > 0)
                {
                    p.Inlines.Add(TaoRun(dong[i], run.Style, pxMoiMm, doc.FontSize));
                }
            }
        }
    }

    /// <summary>
    /// Paragraphs past the end of the indent list get no Tag and keep a zero margin.
    /// </summary>
    private static Paragraph TaoDoan(TextAlignment canh, IReadOnlyList<MTextThutLe> thut, int chiSo, double coKhoi)
    {
        var p = new Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = canh,
        };
        if (chiSo < thut.Count)
        {
            // The Tag keeps the original indent object, so ThutCua can return it unchanged when
            // the margins were not edited. This avoids rounding drift on round trips.
            p.Tag = thut[chiSo];
            DatThutLe(p, thut[chiSo], coKhoi);
        }
        return p;
    }

    /// <summary>
    /// LeDong without the first-line flag gives the left margin and with it gives the first-line
    /// start. WPF's TextIndent is measured from the margin, so it is their difference.
    /// </summary>
    private static (double trai, double dauDong) HienThi(MTextThutLe t, double coKhoi)
    {
        double trai = MTextBoTri.LeDong(t, false, coKhoi);
        return (trai, MTextBoTri.LeDong(t, true, coKhoi) - trai);
    }

    private static void DatThutLe(Paragraph p, MTextThutLe t, double coKhoi)
    {
        var (trai, dauDong) = HienThi(t, coKhoi);
        p.Margin = new Thickness(trai, p.Margin.Top, p.Margin.Right, p.Margin.Bottom);
        p.TextIndent = dauDong;
    }

    /// <summary>
    /// Reverses DatThutLe. If the document size is not positive, nothing can be divided, so the
    /// stored tag (or Khong) is returned. If both margins still match the tag within 0.01px, the
    /// tag is returned as is. Otherwise the indent is rebuilt in font-size units, rounded to four
    /// decimals, keeping the tag's Ma. For example, margin 20 and TextIndent -10 at size 10 give
    /// (-1, 2).
    /// </summary>
    private static MTextThutLe ThutCua(Paragraph p, double coKhoi)
    {
        MTextThutLe? cu = p.Tag as MTextThutLe;
        if (!(coKhoi > 0))
        {
            return cu ?? MTextThutLe.Khong;
        }
        if (cu != null)
        {
            var (trai, dauDong) = HienThi(cu, coKhoi);
            if (Math.Abs(trai - p.Margin.Left) < 0.01 && Math.Abs(dauDong - p.TextIndent) < 0.01)
            {
                return cu;
            }
        }
        double le = Math.Round(p.Margin.Left / coKhoi, 4);
        return new MTextThutLe(Math.Round(p.TextIndent / coKhoi, 4), le, cu?.Ma);
    }

    /// <summary>
    /// Indents are held in pixels but defined relative to the font size, so they are rescaled by
    /// the size ratio. Going from 10 to 20, a margin of 15 becomes 30. Changes of 0.01px or less do
    /// nothing. A non-positive old size only sets the new size.
    /// </summary>
    public static void DoiCoMacDinh(RichTextBox o, double coMoi)
    {
        FlowDocument doc = o.Document;
        double coCu = doc.FontSize;
        if (Math.Abs(coCu - coMoi) <= 0.01)
        {
            return;
        }
        doc.FontSize = coMoi;
        if (!(coCu > 0))
        {
            return;
        }
        double tiLe = coMoi / coCu;
        foreach (Paragraph p in doc.Blocks.OfType<Paragraph>())
        {
            if (p.Margin.Left != 0 || p.TextIndent != 0)
            {
                p.Margin = new Thickness(p.Margin.Left * tiLe, p.Margin.Top, p.Margin.Right, p.Margin.Bottom);
                p.TextIndent *= tiLe;
            }
        }
    }

    /// <summary>
    /// Phông cũ của người Việt được lót Arial phía trước để WPF có phông dự phòng.
    /// </summary>
    public static FontFamily PhongCho(string ten)
        => new(LegacyVietnameseFont.IsLegacyFont(ten)
            ? $"Arial, {ten}" : ten);

    /// <summary>
    /// Tên thật của nhãn PhongCho đã tạo (trước nó có thể mang "Arial, ").
    /// </summary>
    public static string? TenPhong(FontFamily? ff)
    {
        string? nguon = ff?.Source;
        if (nguon == null || !nguon.Contains(','))
        {
            return nguon;
        }
        // Only the text after the last comma is checked. It is returned only when it is a legacy
        // font, which undoes the "Arial, name" list built by PhongCho; any other comma list comes
        // back whole.
        string phan = nguon[(nguon.LastIndexOf(',') + 1)..].Trim();
        return LegacyVietnameseFont.IsLegacyFont(phan) ? phan : nguon;
    }

    /// <summary>
    /// Only non-default properties are set on the Run, so the rest inherit from the document.
    /// KieuCua relies on this when it compares values against the document defaults.
    /// </summary>
    private static Run TaoRun(string chu, MTextRunStyle k, double pxMoiMm, double coMacDinh)
    {
        var r = new Run(chu);
        if (k.Font != null)
        {
            r.FontFamily = PhongCho(k.Font);
        }
        if (k.Bold)
        {
            r.FontWeight = FontWeights.Bold;
        }
        if (k.Italic)
        {
            r.FontStyle = FontStyles.Italic;
        }
        if (k.HeightMm is double cao)
        {
            r.FontSize = Math.Max(1, cao * pxMoiMm);
        }
        // Superscript and subscript shrink the base size (the run's own height or the document
        // size) by TiLeCo. KieuCua divides by the same ratio to recover the stored height.
        if (k.Baseline != MTextBaseline.Normal)
        {
            double coGoc = k.HeightMm is double h ? Math.Max(1, h * pxMoiMm) : coMacDinh;
            r.FontSize = Math.Max(1, coGoc * MTextBaselineGeometry.TiLeCo(k.Baseline));
            r.BaselineAlignment = k.Baseline == MTextBaseline.Super
                ? BaselineAlignment.Superscript
                : BaselineAlignment.Subscript;
        }
        TextDecorationCollection? gach = GhepGach(k.Underline, k.Overline, k.Strike);
        if (gach != null)
        {
            r.TextDecorations = gach;
        }
        if (MauCuaKieu(k) is Color mau)
        {
            r.Foreground = new SolidColorBrush(mau);
        }
        string? tag = MaHoaThem(k);
        if (tag != null)
        {
            r.Language = System.Windows.Markup.XmlLanguage.GetLanguage(tag);
        }
        return r;
    }

    /// <summary>
    /// Writes the absolute value in fixed point, with 'm' standing for minus because '-' separates
    /// tag subtags. For example, -12.5 becomes "m125000", and a tiny negative value that rounds to
    /// 0 becomes "0" with no sign.
    /// </summary>
    private static string So(double v)
    {
        long n = (long)Math.Round(Math.Abs(v) * BoiSo);
        return (v < 0 && n != 0 ? "m" : "") + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// NumberStyles.None accepts plain digits only, so after an optional leading 'm' any sign,
    /// space or decimal point fails. For example, "m125000" reads back as -12.5.
    /// </summary>
    private static bool DocSoThe(string s, out double v)
    {
        v = 0;
        bool am = s.StartsWith('m');
        if (!long.TryParse(am ? s[1..] : s, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out long n))
        {
            return false;
        }
        v = (am ? -n : n) / BoiSo;
        return true;
    }

    /// <summary>
    /// Mã hóa nghiêng/giãn/rộng/xếp chồng vào thẻ ngôn ngữ của Run; null khi tất cả là mặc định.
    /// </summary>
    internal static string? MaHoaThem(MTextRunStyle k) => MaHoaThem(new Them(
        k.ObliqueDeg, k.Tracking, k.Width, k.Stack));

    /// <summary>
    /// Returns null when every field is at its default, so plain runs keep the document language.
    /// Only non-default fields are appended; for example, oblique 15 with width 0.8 gives the
    /// prefix followed by "-q150000-w8000".
    /// </summary>
    internal static string? MaHoaThem(Them t)
    {
        if (t.LaMac)
        {
            return null;
        }
        string tag = TienToMang;
        if (Math.Abs(t.Nghieng) > 1e-9) tag += "-q" + So(t.Nghieng);
        if (Math.Abs(t.Gian - 1) > 1e-9) tag += "-t" + So(t.Gian);
        if (Math.Abs(t.Rong - 1) > 1e-9) tag += "-w" + So(t.Rong);
        if (t.Xep != MTextStack.None) tag += "-s" + ((int)t.Xep).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return tag;
    }

    internal static Them GiaiMaThem(string? tag)
    {
        if (string.IsNullOrEmpty(tag) || !tag.StartsWith(TienToMang, StringComparison.Ordinal))
        {
            return Them.Mac;
        }
        double nghieng = 0, gian = 1, rong = 1;
        MTextStack xep = MTextStack.None;
        // Tags have the form "x-rennobex-q…-t…"; splitting on '-' yields "x" and "rennobex" first, so
        // Skip(2) leaves only the field segments. Unknown or malformed fields are ignored and keep
        // their defaults.
        foreach (string mien in tag.Split('-').Skip(2))
        {
            // Segments shorter than two characters carry no value. Tracking and width must be
            // positive and stack must be 0 to 3; otherwise the default stays.
            if (mien.Length < 2) continue;
            string so = mien[1..];
            switch (mien[0])
            {
                case 'q' when DocSoThe(so, out double q): nghieng = q; break;
                case 't' when DocSoThe(so, out double t) && t > 0: gian = t; break;
                case 'w' when DocSoThe(so, out double w) && w > 0: rong = w; break;
                case 's' when int.TryParse(so, System.Globalization.NumberStyles.None,
                              System.Globalization.CultureInfo.InvariantCulture, out int s)
                              && s is >= 0 and <= 3:
                    xep = (MTextStack)s;
                    break;
            }
        }
        return new Them(nghieng, gian, rong, xep);
    }

    /// <summary>
    /// A set of all-default extras maps back to the document's own language instead of to a tag.
    /// </summary>
    private static System.Windows.Markup.XmlLanguage NgonNguCua(RichTextBox o, Them t)
    {
        string? tag = MaHoaThem(t);
        return tag == null
            ? o.Document.Language                            // chữ thường về đúng ngôn ngữ của tờ
            : System.Windows.Markup.XmlLanguage.GetLanguage(tag);
    }

    private static Them ThemCua(TextRange d)
        => GiaiMaThem((d.GetPropertyValue(FrameworkContentElement.LanguageProperty)
            as System.Windows.Markup.XmlLanguage)?.IetfLanguageTag);

    /// <summary>
    /// Each per-Run range is decoded separately and only the field changed by doi is replaced, so
    /// each range keeps its other extras. With no text ranges (for example, a caret), the change
    /// goes on the selection itself so that newly typed text picks it up.
    /// </summary>
    private static void SuaThem(RichTextBox o, Func<Them, Them> doi)
    {
        List<TextRange> doans = DoanTrongVungChon(o);
        if (doans.Count == 0)
        {
            Them t0 = GiaiMaThem((o.Selection.GetPropertyValue(FrameworkContentElement.LanguageProperty)
                as System.Windows.Markup.XmlLanguage)?.IetfLanguageTag);
            o.Selection.ApplyPropertyValue(FrameworkContentElement.LanguageProperty,
                NgonNguCua(o, doi(t0)));
            return;
        }
        foreach (TextRange d in doans)
        {
            d.ApplyPropertyValue(FrameworkContentElement.LanguageProperty,
                NgonNguCua(o, doi(ThemCua(d))));
        }
    }

    public static void DatNghieng(RichTextBox o, double doGoc)
    {
        // Angles are clamped to ±85 degrees; NaN or infinity resets to 0.
        double g = double.IsFinite(doGoc) ? Math.Clamp(doGoc, -85, 85) : 0;
        SuaThem(o, t => t with { Nghieng = g });
    }

    public static void DatGian(RichTextBox o, double heSo)
    {
        // Factors are capped at 10; zero, negative or non-finite input resets to 1.
        double g = double.IsFinite(heSo) && heSo > 0 ? Math.Min(heSo, 10) : 1;
        SuaThem(o, t => t with { Gian = g });
    }

    public static void DatRong(RichTextBox o, double heSo)
    {
        // Uses the same limits as tracking: capped at 10, and 1 for invalid input.
        double g = double.IsFinite(heSo) && heSo > 0 ? Math.Min(heSo, 10) : 1;
        SuaThem(o, t => t with { Rong = g });
    }

    /// <summary>
    /// Xếp chồng vùng chọn có '/', '#' hoặc '^'; vùng đã xếp hết thì bỏ xếp.
    /// </summary>
    public static bool XepChong(RichTextBox o)
    {
        // If every range is already stacked, the command unstacks them all. Otherwise the
        // selection must be one line of at least two characters containing '/', '#' or '^'. The
        // first separator found chooses the kind, and a '#' or '^' is rewritten as '/', so "1#2"
        // becomes "1/2" with Diagonal kept in the tag.
        List<TextRange> doans = DoanTrongVungChon(o);
        if (doans.Count == 0) return false;
        if (doans.All(d => ThemCua(d).Xep != MTextStack.None))
        {
            SuaThem(o, t => t with { Xep = MTextStack.None });
            return true;
        }
        string s = o.Selection.Text;
        int k = s.IndexOfAny(['/', '#', '^']);
        if (k < 0 || s.Contains('\n') || s.Contains('\r') || s.Length < 2) return false;
        if (k == 0 && s.Length == 1) return false;
        MTextStack kieu = s[k] == '#' ? MTextStack.Diagonal : s[k] == '^' ? MTextStack.Tolerance : MTextStack.Fraction;
        if (s[k] != '/')
        {
            o.Selection.Text = s[..k] + "/" + s[(k + 1)..];
        }
        SuaThem(o, t => t with { Xep = kieu });
        return true;
    }

    /// <summary>Áp kiểu danh sách cho các đoạn đụng vùng chọn, chỉnh tiền tố và thụt lề.</summary>
    public static void DatDanhSach(RichTextBox o, MTextDanhSachKieu kieu)
    {
        // Works on every paragraph touching the selection. MTextDanhSach.Ap returns the new text
        // for each line, and the new prefix is what remains after removing the unprefixed body.
        var sel = o.Selection;
        var doans = o.Document.Blocks.OfType<Paragraph>()
            .Where(p => p.ContentEnd.CompareTo(sel.Start) >= 0 && p.ContentStart.CompareTo(sel.End) <= 0)
            .ToList();
        if (doans.Count == 0) return;

        var treo = doans.Select(p =>
            new TextRange(p.ContentStart, p.ContentEnd).Text).ToList();
        var moi = MTextDanhSach.Ap(treo, kieu);

        double coKhoi = o.Document.FontSize;

        MTextThutLe? nen = null;
        for (int dong = 0; dong < doans.Count; dong++)
        {
            Paragraph p = doans[dong];
            int ttGo = MTextDanhSach.DoDaiTienTo(treo[dong]);
            // For example, old text "- abc" has body "abc"; if Ap returns "1. abc", the prefix is
            // "1. ".
            string tien = moi[dong][..^MTextDanhSach.Bo(treo[dong]).Length];

            // Blank lines get no prefix but take the indent of the previous list line, so the list
            // alignment continues.
            if (string.IsNullOrWhiteSpace(MTextDanhSach.Bo(treo[dong])))
            {
                if (nen != null) DatThutLe(p, nen, coKhoi);
                continue;
            }
            if (ttGo == 0 && tien.Length == 0)
            {
                continue;
            }
            if (ttGo > 0)
            {
                // The old prefix is removed before the new one is inserted, so character offsets
                // count from the paragraph start each time.
                new TextRange(p.ContentStart, ViTriKyTu(p, ttGo)).Text = "";
            }
            if (tien.Length > 0)
            {
                // The inserted prefix is reset to the document language so it does not inherit
                // stacking or other extras from the text that follows.
                new TextRange(p.ContentStart, p.ContentStart).Text = tien;
                new TextRange(p.ContentStart, ViTriKyTu(p, tien.Length))
                    .ApplyPropertyValue(FrameworkContentElement.LanguageProperty,
                        o.Document.Language);
            }
            // Passing a scale of 1 makes run heights come back in pixels, the same unit as coKhoi,
            // when computing the hanging indent.
            MTextThutLe thut = tien.Length > 0
                ? MTextDanhSach.ThutTreo(DuyetInline(p.Inlines, coKhoi, o.Document.FontFamily.Source, 1)
                    .Select(x => new MTextRun(x.nd, x.k)).ToList(), coKhoi, "")
                : MTextThutLe.Khong;
            DatThutLe(p, thut, coKhoi);
            nen = thut;
        }
    }

    /// <summary>
    /// Returns null when no line is wanted, so the Run inherits decorations instead of getting an
    /// empty set.
    /// </summary>
    private static TextDecorationCollection? GhepGach(bool duoi, bool tren, bool ngang)
    {
        if (!duoi && !tren && !ngang)
        {
            return null;
        }
        var gach = new TextDecorationCollection();
        if (duoi) gach.Add(TextDecorations.Underline[0]);
        if (tren) gach.Add(TextDecorations.OverLine[0]);
        if (ngang) gach.Add(TextDecorations.Strikethrough[0]);
        return gach;
    }

    /// <summary>
    /// An ACI index wins over RGB. RGB is packed as 0xRRGGBB, so 0xFF8000 gives (255, 128, 0).
    /// </summary>
    public static Color? MauCuaKieu(MTextRunStyle k)
    {
        if (k.Aci is int aci)
        {
            var (r, g, b) = GalbeLix.Core.Document.AciPalette.Rgb(aci);
            return Color.FromRgb(r, g, b);
        }
        if (k.Rgb is int rgb)
        {
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        return null;
    }

    /// <summary>
    /// A "\n" run is added between paragraphs but not after the last one, and exactly one indent is
    /// recorded per paragraph, so NapNoiDung can rebuild the same split. Blocks that are not
    /// paragraphs are skipped. Run fonts are compared with the document font, while the serializer
    /// receives PhongMacDinh.
    /// </summary>
    public static string LayNoiDung(RichTextBox o, double pxMoiMm)
    {
        FlowDocument doc = o.Document;
        double coKhoi = doc.FontSize;
        string phong = doc.FontFamily.Source;
        var runs = new List<MTextRun>();
        var thut = new List<MTextThutLe>();
        bool dau = true;
        foreach (Block b in doc.Blocks)
        {
            if (b is not Paragraph p) continue;
            if (!dau)
            {
                runs.Add(new MTextRun("\n", MTextRunStyle.Default));
            }
            dau = false;
            thut.Add(ThutCua(p, coKhoi));
            foreach (var (nd, k) in DuyetInline(p.Inlines, coKhoi, phong, pxMoiMm))
            {
                runs.Add(new MTextRun(nd, k));
            }
        }
        return MTextFormat.Serialize(GopNuaXepChong(runs), PhongMacDinh, thut);
    }

    /// <summary>
    /// Stacked text can be split across Runs of equal style, so the pieces are rejoined while the
    /// previous piece has no '/' or ends with its only '/'. For example, "1" + "/" + "2" becomes
    /// "1/2", but a following "3" stays separate.
    /// </summary>
    private static List<MTextRun> GopNuaXepChong(List<MTextRun> ds)
    {
        var kq = new List<MTextRun>(ds.Count);
        foreach (MTextRun r in ds)
        {
            if (kq.Count > 0 && r.Style.Stack != MTextStack.None && kq[^1].Style == r.Style)
            {
                string truoc = kq[^1].Text;
                if (!truoc.Contains('/') || (truoc.EndsWith('/') && truoc.Count(c => c == '/') == 1))
                {
                    kq[^1] = new MTextRun(truoc + r.Text, r.Style);
                    continue;
                }
            }
            kq.Add(r);
        }
        return kq;
    }

    /// <summary>
    /// Spans are flattened recursively and LineBreaks become "\n" with the default style. Empty
    /// Runs and any other inline kinds produce nothing.
    /// </summary>
    private static IEnumerable<(string nd, MTextRunStyle k)> DuyetInline(InlineCollection inlines, double coMacDinh, string phongMacDinh, double pxMoiMm)
    {
        foreach (Inline i in inlines)
        {
            if (i is Run r)
            {
                if (string.IsNullOrEmpty(r.Text)) continue;
                yield return (r.Text, KieuCua(r, coMacDinh, phongMacDinh, pxMoiMm));
            }
            else if (i is LineBreak)
            {
                yield return ("\n", MTextRunStyle.Default);
            }
            else if (i is Span s)
            {
                foreach (var x in DuyetInline(s.Inlines, coMacDinh, phongMacDinh, pxMoiMm))
                {
                    yield return x;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the style TaoRun would have written. A font counts only if it differs from the
    /// document font, ignoring case, and bold means a weight of 600 or more. Height is stored only
    /// when it differs from the default by more than 0.01px; for example, 12px against a 10px
    /// default at 4 px/mm gives 3 mm. A colour that exactly matches an ACI entry is stored as Aci,
    /// otherwise as Rgb.
    /// </summary>
    private static MTextRunStyle KieuCua(Run r, double coMacDinh, string phongMacDinh, double pxMoiMm)
    {
        string? phong = TenPhong(r.FontFamily);
        var (duoi, tren, ngang) = GachHieuLuc(r);
        Color? mau = (r.Foreground as SolidColorBrush)?.Color;
        MTextBaseline neo = NeoHieuLuc(r);
        double co = neo == MTextBaseline.Normal ? r.FontSize : r.FontSize / MTextBaselineGeometry.TiLeCo(neo);
        Them t = GiaiMaThem(r.Language?.IetfLanguageTag);
        return new MTextRunStyle
        {
            Baseline = neo,
            ObliqueDeg = t.Nghieng,
            Tracking = t.Gian,
            Width = t.Rong,
            Stack = t.Xep,
            Font = phong != null && !string.Equals(phong, phongMacDinh, StringComparison.OrdinalIgnoreCase) ? phong : null,
            Bold = r.FontWeight.ToOpenTypeWeight() >= 600,
            Italic = r.FontStyle != FontStyles.Normal,
            HeightMm = Math.Abs(co - coMacDinh) > 0.01 && pxMoiMm > 0 ? Math.Round(co / pxMoiMm, 3) : (double?)null,
            Underline = duoi,
            Overline = tren,
            Strike = ngang,
            Aci = mau.HasValue && mau.Value != MauMacDinh ? AciGanNhat(mau.Value) : null,
            Rgb = mau.HasValue && mau.Value != MauMacDinh && AciGanNhat(mau.Value) == null
                ? (int?)(mau.Value.R << 16 | mau.Value.G << 8 | mau.Value.B)
                : null,
        };
    }

    /// <summary>
    /// Walks from the Run up through its ancestors, because the alignment may be set on an
    /// enclosing Span. Inlines that are neither superscript nor subscript are passed over, so the
    /// first such setting found upward decides.
    /// </summary>
    private static MTextBaseline NeoHieuLuc(Run r)
    {
        DependencyObject? nut = r;
        while (nut is TextElement te)
        {
            if (te is Inline i)
            {
                if (i.BaselineAlignment == BaselineAlignment.Superscript) return MTextBaseline.Super;
                if (i.BaselineAlignment == BaselineAlignment.Subscript) return MTextBaseline.Sub;
            }
            nut = te.Parent;
        }
        return MTextBaseline.Normal;
    }

    /// <summary>
    /// Combines the decorations of the Run and of every enclosing Inline or Paragraph, since lines
    /// set higher up are not stored on the Run itself.
    /// </summary>
    private static (bool duoi, bool tren, bool ngang) GachHieuLuc(Run r)
    {
        bool duoi = false, tren = false, ngang = false;
        DependencyObject? nut = r;
        while (nut is TextElement te)
        {
            TextDecorationCollection? gach = te is Inline i ? i.TextDecorations
                : te is Paragraph p ? p.TextDecorations
                : null;
            if (gach != null)
            {
                foreach (TextDecoration g in gach)
                {
                    switch (g.Location)
                    {
                        case TextDecorationLocation.Underline: duoi = true; break;
                        case TextDecorationLocation.OverLine: tren = true; break;
                        case TextDecorationLocation.Strikethrough: ngang = true; break;
                    }
                }
            }
            nut = te.Parent;
        }
        return (duoi, tren, ngang);
    }

    /// <summary>
    /// Only an exact RGB match counts. Indexes 1 to 255 are tried in order, and the first match
    /// wins; no match returns null.
    /// </summary>
    private static int? AciGanNhat(Color m)
    {
        for (int aci = 1; aci < 256; aci++)
        {
            var (r, g, b) = GalbeLix.Core.Document.AciPalette.Rgb(aci);
            if (r == m.R && g == m.G && b == m.B)
            {
                return aci;
            }
        }
        return null;
    }

    /// <summary>
    /// A selection with mixed decorations does not return a collection, so every flag starts as
    /// false. Only the requested line is toggled; any location other than underline or overline is
    /// treated as strikethrough. An empty collection clears the lines when none remain.
    /// </summary>
    public static void DaoGach(RichTextBox o, TextDecorationLocation viTri)
    {
        TextSelection sel = o.Selection;
        bool duoi = false, tren = false, ngang = false;
        if (sel.GetPropertyValue(Inline.TextDecorationsProperty) is TextDecorationCollection cu)
        {
            foreach (TextDecoration g in cu)
            {
                if (g.Location == TextDecorationLocation.Underline) duoi = true;
                if (g.Location == TextDecorationLocation.OverLine) tren = true;
                if (g.Location == TextDecorationLocation.Strikethrough) ngang = true;
            }
        }
        bool dangCo = viTri switch
        {
            TextDecorationLocation.Underline => duoi,
            TextDecorationLocation.OverLine => tren,
            _ => ngang,
        };
        switch (viTri)
        {
            case TextDecorationLocation.Underline: duoi = !dangCo; break;
            case TextDecorationLocation.OverLine: tren = !dangCo; break;
            default: ngang = !dangCo; break;
        }
        sel.ApplyPropertyValue(Inline.TextDecorationsProperty,
            GhepGach(duoi, tren, ngang) ?? new TextDecorationCollection());
    }

    /// <summary>
    /// Splits the selection into ranges that each lie inside a single Run, ending at the Run's end
    /// or the selection end. Per-Run properties can then be read and changed consistently. An empty
    /// selection gives an empty list.
    /// </summary>
    private static List<TextRange> DoanTrongVungChon(RichTextBox o)
    {
        var kq = new List<TextRange>();
        TextSelection sel = o.Selection;
        if (sel.IsEmpty)
        {
            return kq;
        }
        TextPointer? ptr = sel.Start;
        while (ptr != null && ptr.CompareTo(sel.End) < 0)
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text
                && ptr.Parent is Run r)
            {
                TextPointer cuoi = r.ContentEnd.CompareTo(sel.End) < 0 ? r.ContentEnd : sel.End;
                if (ptr.CompareTo(cuoi) < 0)
                {
                    kq.Add(new TextRange(ptr, cuoi));
                    ptr = cuoi;
                    continue;
                }
            }
            ptr = ptr.GetNextContextPosition(LogicalDirection.Forward);
        }
        return kq;
    }

    /// <summary>
    /// Normal is not a toggle target and is ignored. If every range already has the target
    /// alignment, all go back to baseline; otherwise all get the target. The base size is recovered
    /// by dividing out the ratio, so with a ratio of 0.5, 20px becomes 10px and returns to 20px.
    /// </summary>
    public static void DaoChiSo(RichTextBox o, MTextBaseline kieu)
    {
        if (kieu == MTextBaseline.Normal)
        {
            return;
        }
        BaselineAlignment dich = kieu == MTextBaseline.Super
            ? BaselineAlignment.Superscript
            : BaselineAlignment.Subscript;
        double tiLe = MTextBaselineGeometry.TiLeCo(kieu);
        List<TextRange> doans = DoanTrongVungChon(o);
        if (doans.Count == 0)
        {
            BaselineAlignment neoCu = o.Selection.GetPropertyValue(Inline.BaselineAlignmentProperty) is BaselineAlignment bc
                ? bc : BaselineAlignment.Baseline;
            bool tat = neoCu == dich;
            double coCu = o.Selection.GetPropertyValue(TextElement.FontSizeProperty) is double cc
                ? cc : o.Document.FontSize;
            // At a caret, the size is divided when toggling off, multiplied when coming from
            // baseline, and kept when switching from the other script.
            double coMoi = tat ? coCu / tiLe : neoCu == BaselineAlignment.Baseline ? coCu * tiLe : coCu;
            o.Selection.ApplyPropertyValue(Inline.BaselineAlignmentProperty, tat ? BaselineAlignment.Baseline : dich);
            o.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, Math.Max(1, coMoi));
            return;
        }
        bool tatCa = doans.All(d => d.GetPropertyValue(Inline.BaselineAlignmentProperty) is BaselineAlignment bd && bd == dich);
        foreach (TextRange d in doans)
        {
            BaselineAlignment neo = d.GetPropertyValue(Inline.BaselineAlignmentProperty) is BaselineAlignment bn
                ? bn : BaselineAlignment.Baseline;
            double co = d.GetPropertyValue(TextElement.FontSizeProperty) is double cn
                ? cn : o.Document.FontSize;
            double coGoc = neo == BaselineAlignment.Baseline ? co : co / tiLe;
            BaselineAlignment moi = tatCa ? BaselineAlignment.Baseline : dich;
            d.ApplyPropertyValue(Inline.BaselineAlignmentProperty, moi);
            d.ApplyPropertyValue(TextElement.FontSizeProperty,
                Math.Max(1, moi == BaselineAlignment.Baseline ? coGoc : coGoc * tiLe));
        }
    }

    /// <summary>
    /// Works per Run so formatting survives, using invariant casing. Returns the number of
    /// characters in ranges whose text actually changed.
    /// </summary>
    public static int DoiHoaThuong(RichTextBox o, bool hoa)
    {
        int n = 0;
        foreach (TextRange d in DoanTrongVungChon(o))
        {
            string treo = d.Text;
            string moi = hoa ? treo.ToUpperInvariant() : treo.ToLowerInvariant();
            if (moi != treo) { d.Text = moi; n += treo.Length; }
        }
        return n;
    }

    /// <summary>
    /// Resets the selection to the document defaults, including the language, which drops all
    /// tag-held extras. BeginChange and EndChange group the changes into one undo step.
    /// </summary>
    public static void XoaDinhDang(RichTextBox o)
    {
        var doc = o.Document;
        if (o.Selection.IsEmpty) return;
        o.BeginChange();
        try
        {
            var r = (TextRange)o.Selection;
            r.ApplyPropertyValue(TextElement.FontFamilyProperty, doc.FontFamily);
            r.ApplyPropertyValue(TextElement.FontSizeProperty, doc.FontSize);
            r.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
            r.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
            r.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(MauMacDinh));
            r.ApplyPropertyValue(Inline.TextDecorationsProperty, new TextDecorationCollection());
            r.ApplyPropertyValue(Inline.BaselineAlignmentProperty, BaselineAlignment.Baseline);
            r.ApplyPropertyValue(FrameworkContentElement.LanguageProperty, doc.Language);
        }
        finally { o.EndChange(); }
    }

    /// <summary>Các đoạn đụng vùng chọn.</summary>
    public static List<Paragraph> DoanChamVungBoi(RichTextBox o)
    {
        // The comparisons include boundaries, so a paragraph whose end exactly meets the selection
        // start still counts.
        var sel = o.Selection;
        return o.Document.Blocks.OfType<Paragraph>()
            .Where(p => p.ContentEnd.CompareTo(sel.Start) >= 0 && p.ContentStart.CompareTo(sel.End) <= 0)
            .ToList();
    }

    /// <summary>
    /// Gộp các đoạn đụng vùng chọn thành một, nối bằng dấu cách.
    /// </summary>
    public static int GopDoan(RichTextBox o)
    {
        // Each gap between consecutive paragraphs is replaced by one space. Working backwards
        // matters: merging i+1 into i keeps doans[i] valid for the next step, whereas going
        // forward would use a paragraph already merged away. Returns the number of joins.
        var doans = DoanChamVungBoi(o);
        if (doans.Count < 2) return 0;
        o.BeginChange();
        try
        {
            for (int i = doans.Count - 2; i >= 0; i--)
            {
                new TextRange(doans[i].ContentEnd, doans[i + 1].ContentStart).Text = " ";
            }
        }
        finally { o.EndChange(); }
        return doans.Count - 1;
    }

    /// <summary>
    /// Collects non-overlapping ordinal matches per paragraph; for example, "aa" in "aaa" matches
    /// once at 0. Replacing from the last match keeps earlier offsets valid. The block list is
    /// copied because replacements can change the blocks. An empty search string returns 0.
    /// </summary>
    public static int ThayHet(RichTextBox o, string tim, string thay)
    {
        if (string.IsNullOrEmpty(tim)) return 0;
        int n = 0;
        foreach (var p in o.Document.Blocks.OfType<Paragraph>().ToList())
        {
            string treo = new TextRange(p.ContentStart, p.ContentEnd).Text;
            var viTri = new List<int>();
            for (int k = treo.IndexOf(tim, StringComparison.Ordinal); k >= 0;
                 k = treo.IndexOf(tim, k + tim.Length, StringComparison.Ordinal))
            {
                viTri.Add(k);
            }
            for (int j = viTri.Count - 1; j >= 0; j--)
            {
                var dau = ViTriKyTu(p, viTri[j]);
                var cuoi = ViTriKyTu(p, viTri[j] + tim.Length);
                new TextRange(dau, cuoi).Text = thay;
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Counts only text characters and skips element boundaries, so offsets match TextRange text
    /// within one paragraph. An offset at the end of a text segment returns its end, and one past
    /// all text returns ContentEnd.
    /// </summary>
    private static TextPointer ViTriKyTu(Paragraph p, int kyTu)
    {
        var ptr = p.ContentStart;
        int kt = 0;
        while (ptr != null && ptr.CompareTo(p.ContentEnd) < 0)
        {
            if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
            {
                string c = ptr.GetTextInRun(LogicalDirection.Forward);
                if (kt + c.Length >= kyTu) return ptr.GetPositionAtOffset(kyTu - kt);
                kt += c.Length; ptr = ptr.GetPositionAtOffset(c.Length);
            }
            else ptr = ptr.GetNextContextPosition(LogicalDirection.Forward);
        }
        return p.ContentEnd;
    }

    /// <summary>
    /// Line endings are normalized to '\n', and one trailing newline is dropped.
    /// </summary>
    public static string ChuTron(RichTextBox o)
    {
        string t = new TextRange(o.Document.ContentStart, o.Document.ContentEnd).Text;
        t = t.Replace("\r\n", "\n").Replace('\r', '\n');
        return t.EndsWith('\n') ? t[..^1] : t;
    }

    /// <summary>
    /// Holds the four tag-encoded extras; Mac is the all-default value (0, 1, 1, None), and LaMac
    /// compares against it with exact value equality.
    /// </summary>
    internal readonly record struct Them(double Nghieng, double Gian, double Rong, MTextStack Xep)
    {
        public static readonly Them Mac = new(0, 1, 1, MTextStack.None);

        public bool LaMac => this == Mac;
    }
}
