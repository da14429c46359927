/*
 * Backs a quick-select dialog. It offers the operators each property allows, lists the entity
 * kinds and property values present, checks a typed value, and counts or selects the entities a
 * request matches. Every query starts from UngVien, which takes either the current selection
 * (locked entities included) or the active entities and keeps only those
 * SelectionFilterEngine.IsSelectable accepts. KetQua is shared by Dem and ApDung: it rejects a
 * request GiaTriHopLe refuses, then tests each candidate's kind and property and flips the outcome
 * when Exclude is set. Numbers are compared within a 1e-9 tolerance and text without regard to
 * case.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using CoreLayer = GalbeLix.Core.Document.Layer;

namespace GalbeLix.Core.Commands;

/// <summary>v3.6.10: đối thoại lọc nhanh (QSELECT).</summary>
public static class QuickSelectDialogEngine
{
    /// <summary>Toán tử khả dụng cho một thuộc tính.</summary>
    public static IReadOnlyList<QSelectOperator> ToanTuCho(QSelectProperty p) => p switch
    {
        QSelectProperty.Color
            or QSelectProperty.LinetypeScale
            or QSelectProperty.Transparency =>
        [
            QSelectOperator.Equals, QSelectOperator.NotEqual,
            QSelectOperator.Greater, QSelectOperator.Less,
            QSelectOperator.SelectAll
        ],
        QSelectProperty.Hyperlink =>
        [
            QSelectOperator.Equals, QSelectOperator.NotEqual,
            QSelectOperator.Wildcard, QSelectOperator.SelectAll
        ],
        _ => [QSelectOperator.Equals, QSelectOperator.NotEqual, QSelectOperator.SelectAll]
    };

    /// <summary>Các loại đối tượng có mặt trong bản vẽ hoặc trong tập chọn.</summary>
    public static IReadOnlyList<QSelectEntityKind> LoaiCoMat(
        ProjectDocument doc, bool trongTapChon)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Materialized once because Any below rescans the candidates for every enum kind.
        var ungVien = UngVien(doc, trongTapChon).ToList();
        // All is left out, so only concrete kinds are returned, in enum declaration order, and an
        // empty candidate set gives an empty list.
        return Enum.GetValues<QSelectEntityKind>()
            .Where(k => k != QSelectEntityKind.All
                        && ungVien.Any(e => QSelectCommand.MatchesEntityType(e, k)))
            .ToList();
    }

    /// <summary>
    /// Giá trị có sẵn của một thuộc tính trong bản vẽ (tên lớp theo bảng lớp; giá trị thực tế của
    /// đối tượng cho các thuộc tính còn lại), đã khử trùng và sắp xếp.
    /// </summary>
    public static IReadOnlyList<string> GiaTriCoSan(
        ProjectDocument doc, QSelectEntityKind kind, QSelectProperty p, bool trongTapChon)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // Layer names come from the layer table rather than from entities, so unused layers are
        // listed too and kind and trongTapChon play no part; names differing only in case collapse
        // to the first one seen.
        if (p == QSelectProperty.Layer)
            return doc.Layers.Select(l => l.Name).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

        // Entities whose value renders as empty, such as a missing linetype or hyperlink, add
        // nothing, and case-insensitive Distinct keeps the first spelling met.
        var ds = UngVien(doc, trongTapChon)
            .Where(e => QSelectCommand.MatchesEntityType(e, kind))
            .Select(e => ChuGiaTri(e, p))
            .Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Numeric properties sort by the key So returns, e.g. Color texts ByBlock, 7, ByLayer, 1
        // get keys 0, 7, 256, 1 and list as ByBlock, 1, 7, ByLayer; other properties sort
        // alphabetically ignoring case.
        return p is QSelectProperty.Color or QSelectProperty.LinetypeScale
               or QSelectProperty.Lineweight or QSelectProperty.Transparency
            ? ds.OrderBy(t => So(t, p)).ToList()
            : ds.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Giá trị nhập tay của một vế có hợp lệ về kiểu hay không.</summary>
    public static bool GiaTriHopLe(QSelectRequest r)
    {
        ArgumentNullException.ThrowIfNull(r);
        // SelectAll ignores the value, so any text, even blank, passes.
        if (r.Operator == QSelectOperator.SelectAll) return true;
        // For Layer, Linetype and Hyperlink a blank value passes with Equals or NotEqual, so it
        // can match entities whose text is empty, while Wildcard needs a non-blank pattern;
        // Transparency with Greater or Less refuses ByLayer and ByBlock.
        return r.Property switch
        {
            QSelectProperty.Color => TryColor(r.Value, out _),
            QSelectProperty.LinetypeScale => TrySo(r.Value, out _),
            QSelectProperty.Transparency => TryTrongSuot(r.Value, r.Operator, out _, out _),
            QSelectProperty.Lineweight => TryDoDay(r.Value, out _),
            _ => !string.IsNullOrWhiteSpace(r.Value) || r.Operator is QSelectOperator.Equals
                                                                  or QSelectOperator.NotEqual
        };
    }

    /// <summary>Đếm số đối tượng khớp (xem trước Apply To).</summary>
    public static int Dem(ProjectDocument doc, QSelectRequest r)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(r);
        // Runs the same match as ApDung but leaves selection flags untouched.
        return KetQua(doc, r).Count;
    }

    /// <summary>
    /// Áp dụng tập chọn (Apply To = đối tượng hoặc bản vẽ). Append = thêm vào tập chọn hiện có,
    /// ngược lại thay tập chọn.
    /// </summary>
    public static int ApDung(ProjectDocument doc, QSelectRequest r)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(r);
        // The result list is built before the selection is cleared; with ApplyToSelection the
        // candidates are the selected entities, so clearing first would leave nothing to match.
        var ketQua = KetQua(doc, r);
        // Without Append the selection is cleared even when nothing matches, including when the
        // value fails validation.
        if (!r.Append) doc.ClearSelection();
        foreach (var e in ketQua) e.IsSelected = true;
        return ketQua.Count;
    }

    private static List<Entity> KetQua(ProjectDocument doc, QSelectRequest r)
    {
        var rong = new List<Entity>();
        // An invalid value yields no entities even with Exclude set, so a bad value never inverts
        // to the whole candidate set.
        if (!GiaTriHopLe(r)) return rong;
        // Grouping by Id keeps the first name for a repeated Id, where ToDictionary alone would
        // throw on the duplicate key.
        var tenLop = doc.Layers.GroupBy(l => l.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);
        var khop = new List<Entity>();
        foreach (var e in UngVien(doc, r.ApplyToSelection))
        {
            var thuocTinh = QSelectCommand.MatchesEntityType(e, r.Kind)
                            && ThuocTinhKhop(e, r, tenLop);
            // Acts as an XOR: with Exclude false the matches are kept; with Exclude true
            // everything else is kept, entities of other kinds included.
            if (thuocTinh != r.Exclude) khop.Add(e);
        }
        return khop;
    }

    /// <summary>
    /// trongTapChon picks the current selection, locked entities included, otherwise the active
    /// entities; either is copied to a list and the selectable test runs lazily when enumerated.
    /// </summary>
    private static IEnumerable<Entity> UngVien(ProjectDocument doc, bool trongTapChon)
    {
        // Quy ước chọn của CAD: bộ lọc chỉ nhận các đối tượng qua được vị từ "chọn được"
        // mà mọi thao tác chọn khác cùng dùng.
        var nguon = trongTapChon
            ? doc.SelectedEntitiesIncludingLocked().ToList()
            : doc.ActiveEntities.ToList();
        return nguon.Where(e => SelectionFilterEngine.IsSelectable(doc, e));
    }

    private static bool ThuocTinhKhop(Entity e, QSelectRequest r,
                                      Dictionary<Guid, string> tenLop)
    {
        if (r.Operator == QSelectOperator.SelectAll) return true;
        // Each property reads its entity field and goes to SoSanh for numbers or ChuKhop for text;
        // an entity whose LayerId is absent from the table compares as an empty layer name, and an
        // unlisted property never matches.
        return r.Property switch
        {
            QSelectProperty.Color => TryColor(r.Value, out var aci)
                                     && SoSanh(e.ColorIndex, aci, r.Operator),
            QSelectProperty.LinetypeScale => TrySo(r.Value, out var tl)
                                             && SoSanh(e.LinetypeScale, tl, r.Operator),
            QSelectProperty.Transparency => TrongSuotKhop(e, r),
            QSelectProperty.Lineweight => TryDoDay(r.Value, out var dg)
                                          && SoSanh(e.LineweightMm, dg, r.Operator),
            QSelectProperty.Layer => ChuKhop(tenLop.TryGetValue(e.LayerId, out var t) ? t : "",
                                             r.Value, r.Operator),
            QSelectProperty.Linetype => ChuKhop(e.LinetypeName ?? "", r.Value, r.Operator),
            QSelectProperty.Hyperlink => ChuKhop(e.Hyperlink ?? "", r.Value, r.Operator),
            _ => false
        };
    }

    /// <summary>
    /// The tolerance keeps the outcomes disjoint: with filter 1.0 an entity value of 1.0000000005
    /// is Equals, not Greater, and Greater needs more than 1.000000001.
    /// </summary>
    private static bool SoSanh(double giaTriVat, double giaTriLoc, QSelectOperator tu) => tu switch
    {
        QSelectOperator.Equals => Math.Abs(giaTriVat - giaTriLoc) < 1e-9,
        QSelectOperator.NotEqual => Math.Abs(giaTriVat - giaTriLoc) >= 1e-9,
        QSelectOperator.Greater => giaTriVat > giaTriLoc + 1e-9,
        QSelectOperator.Less => giaTriVat < giaTriLoc - 1e-9,
        _ => false
    };

    /// <summary>
    /// Only the filter value is trimmed; the entity text is compared as stored, and Greater or Less
    /// on text return false.
    /// </summary>
    private static bool ChuKhop(string giaTriVat, string giaTriLoc, QSelectOperator tu)
    {
        return tu switch
        {
            QSelectOperator.Equals => string.Equals(giaTriVat, giaTriLoc.Trim(),
                                                    StringComparison.OrdinalIgnoreCase),
            QSelectOperator.NotEqual => !string.Equals(giaTriVat, giaTriLoc.Trim(),
                                                       StringComparison.OrdinalIgnoreCase),
            QSelectOperator.Wildcard => KhopDauSao(giaTriVat, giaTriLoc.Trim()),
            _ => false
        };
    }

    /// <summary>Ký tự đại diện * và ?; không phân biệt hoa thường (giống AutoCAD).</summary>
    private static bool KhopDauSao(string chuoi, string mau)
    {
        // Turns the pattern into an anchored regex and escapes every other character, e.g. *.dwg
        // becomes ^.*\.dwg$, which matches Plan.DWG as a whole string but not Plan.dwg.bak.
        var bieuThuc = new System.Text.StringBuilder("^");
        foreach (var c in mau)
        {
            bieuThuc.Append(c switch
            {
                '*' => ".*",
                '?' => ".",
                _ => Regex.Escape(c.ToString())
            });
        }
        bieuThuc.Append('$');
        // Singleline lets * span line breaks; a match running past two seconds throws
        // RegexMatchTimeoutException, which is not caught here.
        return Regex.IsMatch(chuoi, bieuThuc.ToString(),
                             RegexOptions.IgnoreCase | RegexOptions.Singleline
                             | RegexOptions.CultureInvariant,
                             TimeSpan.FromSeconds(2));
    }

    private static bool TryColor(string text, out int aci)
    {
        // 256 is what remains when the text is blank; otherwise AciColor.TryParse sets aci.
        aci = 256;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return AciColor.TryParse(text, out aci, out _);
    }

    private static bool TrySo(string text, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // A comma is read as the decimal point, so 1,5 gives 1.5; exponent forms like 1e2 are
        // accepted, while NaN and infinities are rejected.
        return double.TryParse(text.Trim().Replace(',', '.'),
                               NumberStyles.Float, CultureInfo.InvariantCulture, out v)
               && double.IsFinite(v);
    }

    private static bool TryDoDay(string text, out double mm)
    {
        mm = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // ByLayer succeeds with mm left at 0, so it matches entities whose LineweightMm is 0
        // within tolerance; other text goes to SelectionFilterEngine.TryParseLineweight.
        if (text.Trim().Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return true;
        return SelectionFilterEngine.TryParseLineweight(text, out mm) && double.IsFinite(mm);
    }

    /// <summary>
    /// Renders a property as shown in the value list: Color 256 and 0 become ByLayer and ByBlock,
    /// LinetypeScale keeps up to six decimals (1.0 gives 1), and Lineweight at or below 0 shows as
    /// ByLayer.
    /// </summary>
    private static string ChuGiaTri(Entity e, QSelectProperty p) => p switch
    {
        QSelectProperty.Color =>
            e.ColorIndex == 256 ? "ByLayer"
            : e.ColorIndex == 0 ? "ByBlock"
            : e.ColorIndex.ToString(CultureInfo.InvariantCulture),
        QSelectProperty.Linetype => e.LinetypeName ?? "",
        QSelectProperty.LinetypeScale => e.LinetypeScale.ToString("0.######",
                                                                    CultureInfo.InvariantCulture),
        QSelectProperty.Lineweight => e.LineweightMm <= 0 ? "ByLayer"
            : e.LineweightMm.ToString("0.###", CultureInfo.InvariantCulture),
        QSelectProperty.Transparency => EntityTransparency.TextBang(e),
        QSelectProperty.Hyperlink => e.Hyperlink ?? "",
        _ => ""
    };

    /// <summary>
    /// Sets kieu for ByLayer or ByBlock and leaves it null for a number, which TrySo parses into so
    /// with no range check; a null kieu means compare numerically.
    /// </summary>
    private static bool TryTrongSuot(string text, QSelectOperator tu,
                                     out TransparencyMode? kieu, out double so)
    {
        kieu = null;
        so = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Greater and Less only make sense for numbers, so ByLayer and ByBlock fail under either.
        var theoKieu = tu is QSelectOperator.Greater or QSelectOperator.Less;
        if (t.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
        {
            kieu = TransparencyMode.ByLayer;
            return !theoKieu;
        }
        if (t.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
        {
            kieu = TransparencyMode.ByBlock;
            return !theoKieu;
        }
        return TrySo(t, out so);
    }

    private static bool TrongSuotKhop(Entity e, QSelectRequest r)
    {
        if (!TryTrongSuot(r.Value, r.Operator, out var kieu, out var so)) return false;
        var bang = EntityTransparency.TextBang(e);
        var laGiaTriSo = bang is not ("ByLayer" or "ByBlock");
        // A ByLayer or ByBlock filter matches by exact text; a numeric filter matches only
        // entities whose text is numeric, so an entity showing ByLayer never equals 0, whatever
        // its Transparency field holds.
        var khop = kieu is { } k
            ? bang.Equals(k == TransparencyMode.ByLayer ? "ByLayer" : "ByBlock",
                          StringComparison.Ordinal)
            : laGiaTriSo && SoSanh(e.Transparency, so, QSelectOperator.Equals);
        // NotEqual negates khop, so ByLayer and ByBlock entities count as unequal to any number.
        return r.Operator switch
        {
            QSelectOperator.Equals => khop,
            QSelectOperator.NotEqual => !khop,
            // So sánh lớn hơn/nhỏ hơn không có nghĩa ở ByLayer/ByBlock (vốn không phải một giá trị số).
            QSelectOperator.Greater or QSelectOperator.Less =>
                laGiaTriSo && SoSanh(e.Transparency, so, r.Operator),
            _ => false
        };
    }

    /// <summary>Khoá số để sắp xếp danh sách giá trị có sẵn (ByLayer/ByBlock quy về
    /// mã số tương ứng của thuộc tính).</summary>
    private static double So(string text, QSelectProperty p)
    {
        // Transparency keys ByLayer at -2 and ByBlock at -1 so they sort before numbers; Color
        // keys them at 256 and 0, and Lineweight keys both at 0.
        if (text.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
            return p == QSelectProperty.Transparency ? -2
                 : p == QSelectProperty.Color ? 256 : 0;
        if (text.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            return p == QSelectProperty.Transparency ? -1 : 0;
        return TrySo(text, out var v) ? v : 0;
    }
}
