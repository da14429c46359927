using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using System.Text;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Engine cho lệnh Tìm và Tìm và thay thế (<see cref="FindDialog"/>): duyệt ứng viên, trường văn
/// bản theo kiểu đối tượng, lõi mẫu/cờ, và thay thế có trả bản sao trước/sau để ghi lịch sử.
/// Đối tượng trên lớp bị khoá (ngoài định nghĩa khối) không bị thay.
/// </summary>
public static class FindDialogEngine
{
    private static readonly TimeSpan HanKhop = TimeSpan.FromSeconds(2);

    /// <summary>Tìm đối tượng chứa <paramref name="needle"/> theo <paramref name="o"/>.</summary>
    public static IReadOnlyList<FindHit> Tim(ProjectDocument doc, string needle, FindOptions o, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(o);
        var ds = new List<FindHit>();
        var mau = TaoMau(needle, o);
        if (mau == null) return ds;
        foreach (var e in UngVien(doc, o))
        {
            foreach (var tr in CacTruong(e, doc, now))
            {
                if ((tr.Loai & o.Types) == 0) continue;
                // Break after the first matching field so each entity appears only once, tagged
                // with the type of that first field.
                if (Khop(mau, tr.Gia, o)) { ds.Add(new FindHit(e, tr.Loai, tr.Gia)); break; }
            }
        }
        return ds;
    }

    /// <summary>Thay trong một chuỗi (hàm thuần kiểm thử được), tôn trọng các cờ này.</summary>
    public static string ThayTrongChuoi(string source, string needle, string replacement, FindOptions o)
    {
        if (string.IsNullOrEmpty(source)) return source ?? "";
        var mau = TaoMau(needle, o);
        if (mau == null) return source;
        var hay = Chuan(source, o);
        MatchCollection ms;
        try { ms = mau.Matches(hay); _ = ms.Count; }
        catch (RegexMatchTimeoutException) { return source; }
        var sb = new StringBuilder();
        int at = 0;
        foreach (Match m in ms)
        {
            // Empty matches are skipped so a pattern like "*" cannot insert the replacement
            // between every character, and a match that fails the whole-word test leaves its text
            // untouched.
            if (m.Length == 0 || !DungTuTron(hay, m, o)) continue;
            // Match indexes come from the folded text but are used to cut the original; this only
            // lines up because BoDau keeps length and positions, one char per char.
            sb.Append(source, at, m.Index - at);
            sb.Append(replacement);
            at = m.Index + m.Length;
        }
        sb.Append(source, at, source.Length - at);
        return sb.ToString();
    }

    /// <summary>
    /// Thay tất cả trong toàn bộ đối tượng ứng viên; với mỗi đối tượng thay đổi, <paramref name="anh"/>
    /// nhận (đối tượng, bản sao trước khi thay, bản sao sau khi thay). Trả số đối tượng đổi.
    /// </summary>
    public static int ThayTatCa(ProjectDocument doc, string needle, string replacement, FindOptions o, DateTime now,
        out IReadOnlyList<(Entity Truoc, Entity? Thay, Entity? SauThay)> anh)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(o);
        var ds = new List<(Entity, Entity?, Entity?)>();
        anh = ds;
        if (TaoMau(needle, o) == null) return 0;
        // Copied to a list because this runs lazily and each replacement changes entity fields
        // while the loop is still going.
        foreach (var e in UngVien(doc, o).ToList())      // chụp trước vì việc thay có thể chạm vào tập đang duyệt
        {
            if (ThayMotDoiTuong(doc, e, needle, replacement, o, now, out var truoc, out var sauThay)) ds.Add((e, truoc, sauThay));
        }
        return ds.Count;
    }

    /// <summary>
    /// Thay trong MỘT đối tượng: <paramref name="truoc"/> là bản sao trước khi thay, <paramref name="sau"/>
    /// là bản sao sau khi thay. Trả <c>false</c> nếu không có gì khớp, không có gì đổi, hoặc đối tượng
    /// nằm trên lớp bị khoá (trừ đối tượng trong định nghĩa khối).
    /// </summary>
    public static bool ThayMotDoiTuong(ProjectDocument doc, Entity e, string needle, string replacement,
        FindOptions o, DateTime now,
        out Entity? truoc, out Entity? sau)
    {
        truoc = sau = null;
        var mau = TaoMau(needle, o);
        if (mau == null) return false;
        var cac = CacTruong(e, doc, now).Where(f => f.Ghi != null && (f.Loai & o.Types) != 0 && Khop(mau, f.Gia, o)).ToList();
        if (cac.Count == 0) return false;
        // The locked-layer check comes after the field scan, so an entity with no match returns
        // false without asking about its layer; entities stored inside a block definition are
        // edited even if that layer is locked.
        if (!TrongDinhNghiaKhoi(doc, e) && doc.IsOnLockedLayer(e)) return false;   // lớp bị khoá giữ nguyên
        // The before copy is taken ahead of any setter call, so the undo record holds the
        // untouched text even when several fields change.
        var giu = e.CloneEntity();
        bool doi = false;
        foreach (var f in cac)
        {
            var moi = ThayTrongChuoi(f.Gia, needle, replacement, o);
            // A field that matched can still come out unchanged, for example when the replacement
            // equals the found text; it then counts as no change and records no undo copies.
            if (string.Equals(moi, f.Gia, StringComparison.Ordinal)) continue;
            f.Ghi!(moi);
            doi = true;
        }
        if (!doi) return false;
        truoc = giu;
        sau = e.CloneEntity();
        return true;
    }

    /// <summary>Chép lại các chuỗi của <paramref name="nguon"/> vào các trường ghi được của <paramref name="dich"/> nơi chúng khác nhau.</summary>
    public static void KhoiPhucChu(Entity nguon, Entity dich, ProjectDocument doc, DateTime now)
    {
        var nguons = CacTruong(nguon, doc, now).Where(f => f.Ghi != null && f.Loai != FindTextTypes.Hyperlink).ToList();
        var dichs = CacTruong(dich, doc, now).Where(f => f.Ghi != null && f.Loai != FindTextTypes.Hyperlink).ToList();
        // Fields are paired by position, so source and target must produce them in the same order;
        // with a table or attribute set of different size only the shared prefix is restored.
        for (int i = 0; i < Math.Min(nguons.Count, dichs.Count); i++)
            if (dichs[i].Ghi != null && !string.Equals(dichs[i].Gia, nguons[i].Gia, StringComparison.Ordinal))
                dichs[i].Ghi!(nguons[i].Gia);
        if (!string.Equals(dich.Hyperlink, nguon.Hyperlink, StringComparison.Ordinal)) dich.Hyperlink = nguon.Hyperlink;
    }

    private static IEnumerable<Entity> UngVien(ProjectDocument doc, FindOptions o)
    {
        var nguon = o.InSelection ? doc.SelectedEntitiesIncludingLocked().ToList() : doc.ActiveEntities.ToList();
        // Grouping by Id keeps the first layer when ids repeat, where a plain ToDictionary would
        // throw on the duplicate key.
        var layers = doc.Layers.GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var e in nguon)
        {
            if (o.IgnoreHidden && (e.IsHidden || (layers.TryGetValue(e.LayerId, out var l) && !l.IsVisible))) continue;
            yield return e;
        }
        // Block definition contents are added only for a whole-drawing search and skip the hidden
        // filter above.
        if (o.SearchBlocks && !o.InSelection)
            foreach (var bd in doc.Blocks.Values.ToList())
                foreach (var bon in bd.Entities.ToList()) yield return bon;
    }

    /// <summary>Phần tử này có là phần tử đã nằm trong một khối (bản ghi trong định nghĩa khối)?</summary>
    private static bool TrongDinhNghiaKhoi(ProjectDocument doc, Entity e)
        => doc.Blocks.Values.Any(d => d.Entities.Contains(e));

    // ---------- trường văn bản theo kiểu đối tượng (đổi được = có setter) ----------

    private sealed record Truong(FindTextTypes Loai, string Gia, Action<string>? Ghi);

    private static IEnumerable<Truong> CacTruong(Entity e, ProjectDocument doc, DateTime now)
    {
        if (e is CadText t)
        {
            yield return new Truong(FindTextTypes.SingleOrMultiline, t.Content ?? "", v => t.Content = v);
            // For multiline text the display form is also searched when it differs, but it has no
            // setter, so it can produce a hit yet is never rewritten.
            if (t.IsMultiline && !string.Equals(t.DisplayContent, t.Content, StringComparison.Ordinal))
                yield return new Truong(FindTextTypes.SingleOrMultiline, t.DisplayContent ?? "", null);     // chỉ tham khảo
        }
        else if (e is CadLeader ld) yield return new Truong(FindTextTypes.DimensionOrLeader, ld.Text ?? "", v => ld.Text = v);
        else if (e is CadMLeader td) yield return new Truong(FindTextTypes.DimensionOrLeader, td.Text ?? "", v => td.Text = v);
        else if (e is CadDimension d && d.TextOverride != null)
            yield return new Truong(FindTextTypes.DimensionOrLeader, d.TextOverride, v => d.TextOverride = v);
        else if (e is CadTable bang)
            for (int i = 0; i < bang.Cells.Count; i++) { int chiSo = i;
                // The index is copied into a local so each setter writes its own cell, not the
                // final loop value.
                yield return new Truong(FindTextTypes.TableText, bang.Cells[chiSo] ?? "", v => bang.Cells[chiSo] = v); }
        else if (e is CadBlockReference blk)
            foreach (var k in blk.AttributeValues.Keys.ToList()) { var canhc = k;
                yield return new Truong(FindTextTypes.AttributeValue, blk.AttributeValues[canhc] ?? "", v => blk.AttributeValues[canhc] = v); }
        else if (e is CadAttributeDef ad) yield return new Truong(FindTextTypes.AttributeValue, ad.DefaultValue ?? "", v => ad.DefaultValue = v);
        else if (e is CadField fl) yield return new Truong(FindTextTypes.AttributeValue, fl.DisplayText(doc, now) ?? "", null);  // trường chỉ tham khảo, không ghi đè bản ghi trường
        if (!string.IsNullOrEmpty(e.Hyperlink))
            yield return new Truong(FindTextTypes.Hyperlink, e.Hyperlink!, v => e.Hyperlink = v);
    }

    // ---------- lõi mẫu / cờ (có trần thời gian) ----------

    private static Regex? TaoMau(string needle, FindOptions o)
    {
        if (string.IsNullOrEmpty(needle)) return null;
        string m = o.MatchDiacritics ? needle : BoDau(needle);
        var sb = new StringBuilder();
        bool lastStar = false;
        foreach (char ch in m)
        {
            // A run of stars becomes a single lazy ".*?", so "a**b" builds the same pattern as
            // "a*b"; with wildcards off, * and ? are escaped as literals.
            if (o.UseWildcards && ch == '*') { if (!lastStar) sb.Append(".*?"); lastStar = true; continue; }
            lastStar = false;
            sb.Append(o.UseWildcards && ch == '?' ? "." : Regex.Escape(ch.ToString()));
        }
        // Singleline lets ".*?" span line breaks in multiline text; CultureInvariant keeps the
        // ignore-case matching independent of the current culture.
        RegexOptions ro = RegexOptions.Singleline | RegexOptions.CultureInvariant;
        if (!o.MatchCase) ro |= RegexOptions.IgnoreCase;
        // The two-second timeout caps each match run; callers treat a timeout as no match or leave
        // the text as it was.
        return new Regex(sb.ToString(), ro, HanKhop);
    }

    private static bool Khop(Regex mau, string chu, FindOptions o)
    {
        if (string.IsNullOrEmpty(chu)) return false;
        string hay = Chuan(chu, o);
        try
        {
            for (var m = mau.Match(hay); m.Success; m = m.NextMatch())
                if (m.Length > 0 && DungTuTron(hay, m, o)) return true;
            return false;
        }
        catch (RegexMatchTimeoutException) { return false; }   // quá trần thời gian: coi như không khớp
    }

    private static string Chuan(string s, FindOptions o) => o.MatchDiacritics ? s : BoDau(s);

    private static bool DungTuTron(string hay, Match m, FindOptions o)
    {
        if (!o.WholeWords) return true;
        static bool LaChuTu(char c) => char.IsLetterOrDigit(c) || c == '_';
        bool trai = m.Index == 0 || !LaChuTu(hay[m.Index - 1]);
        // Word characters are letters, digits and underscore; a match touching either end of the
        // text counts as bounded on that side.
        bool phai = m.Index + m.Length >= hay.Length || !LaChuTu(hay[m.Index + m.Length]);
        return trai && phai;
    }

    /// <summary>Bỏ dấu tiếng Việt (giữ Đ/đ → D/d). Mỗi ký tự thay đúng một ký tự nên vị trí không đổi.</summary>
    internal static string BoDau(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (c == 'đ') { sb.Append('d'); continue; }
            if (c == 'Đ') { sb.Append('D'); continue; }
            // ASCII and surrogate halves pass through unchanged, since decomposing half of a pair
            // would not give one base letter.
            if (c < 128 || char.IsSurrogate(c)) { sb.Append(c); continue; }
            string dang = c.ToString().Normalize(NormalizationForm.FormD);
            // Only a letter followed by nothing but non-spacing marks is cut down to that letter,
            // so "ế" becomes "e"; anything else keeps its original char.
            char lb = dang.Length > 1 && char.IsLetter(dang[0]) && dang.Skip(1).All(x => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(x) == System.Globalization.UnicodeCategory.NonSpacingMark)
                ? dang[0] : c;
            sb.Append(lb);
        }
        // Every branch above appends exactly one char per input char, so this length check never
        // fails and the folded string is what gets returned; a failed check would fall back to the
        // unfolded input.
        return sb.Length != s.Length ? s : sb.ToString();      // phòng trường biểu diễn rộng (mỗi unit chỉ phát 1)
    }
}
