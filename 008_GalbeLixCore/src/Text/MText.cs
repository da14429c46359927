namespace GalbeLix.Core.Text;

/// <summary>
/// Mã điều khiển chữ của AutoCAD (%%…, \U+xxxx, \M+Nxxxx) — dữ liệu thuần không phụ thuộc layer khác.
/// </summary>
/// <remarks>
/// %%c→Ø %%d→° %%p→± %%u/%%o → gạch chân/gạch trên (gạch trên = nét trên đỉnh chữ, không đóng khung).
/// </remarks>
public static class MaDieuKhienChu
{
    /// <summary>
    /// Decodes %% codes and, when giaiMaUnicode is set, \U+ and \M+ escapes into plain text,
    /// dropping underline and overline state. Null gives "", empty gives itself.
    /// </summary>
    public static string GiaiChu(string raw, bool giaiMaUnicode = true)
    {
        if (string.IsNullOrEmpty(raw)) return raw ?? "";
        // Fast path: with no escape that could apply, the input is returned unchanged and no runs
        // are built.
        if ((!giaiMaUnicode || !MaUnicodeChu.CoTheCoMa(raw)) && !raw.Contains("%%", StringComparison.Ordinal)) return raw;

        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var run in GiaiDoan(raw, giaiMaUnicode)) sb.Append(run.Text);
        return sb.ToString();
    }

    /// <summary>Chữ có gạch chân hoặc gạch trên (%%u/%%o).</summary>
    public static bool CoGach(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return false;
        for (var i = 0; i + 2 < raw.Length; i++)
        {
            if (raw[i] != '%' || raw[i + 1] != '%') continue;
            if (char.ToLowerInvariant(raw[i + 2]) is 'o' or 'u') return true;
            // Skipping past %%% keeps its trailing '%' from pairing with the next '%', so "%%%%u"
            // is a literal percent followed by "%u" and has no underline.
            if (raw[i + 2] == '%') i += 2;    // %%% — ba ký tự là một chữ '%'
        }
        return false;
    }

    /// <summary>
    /// Tách chữ thành các đoạn theo kiểu gạch chân/gạch trên, đồng thời giải các mã ký tự.
    /// </summary>
    public static List<MTextRun> GiaiDoan(string raw, bool giaiMaUnicode = true)
    {
        var ra = new List<MTextRun>();
        // Callers always get at least one run, even for empty input.
        if (string.IsNullOrEmpty(raw)) { ra.Add(new MTextRun("", MTextRunStyle.Default)); return ra; }

        var sb = new System.Text.StringBuilder();
        var gachChan = false;
        var gachTren = false;

        // Flushes the buffered text as one run with the current underline and overline flags. It
        // must run before a flag toggles, so text before a %%u keeps the old style.
        void ChotDoan()
        {
            if (sb.Length == 0) return;
            var style = (gachChan || gachTren)
                ? MTextRunStyle.Default with { Underline = gachChan, Overline = gachTren }
                : MTextRunStyle.Default;
            ra.Add(new MTextRun(sb.ToString(), style));
            sb.Clear();
        }

        for (var i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            // Mã ký tự dạng \U+xxxx hoặc \M+Nxxxx.
            if (c == '\\' && giaiMaUnicode && MaUnicodeChu.ThuDoc(raw, i, out var unicode, out var mUnicode))
            {
                sb.Append(unicode);
                // The loop adds one itself, so the index moves by the escape length minus one, for
                // example 6 extra for a 7-character \U+ escape.
                i += mUnicode - 1; continue;
            }
            // A lone '%', or "%%" at the very end, is kept as literal text.
            if (c != '%' || i + 2 >= raw.Length || raw[i + 1] != '%') { sb.Append(c); continue; }

            switch (char.ToLowerInvariant(raw[i + 2]))
            {
                // %%u and %%o toggle, so a second %%u turns the underline off again.
                case 'u': ChotDoan(); gachChan = !gachChan; i += 2; continue;
                case 'o': ChotDoan(); gachTren = !gachTren; i += 2; continue;
                case 'd': sb.Append('°'); i += 2; continue;
                case 'p': sb.Append('±'); i += 2; continue;
                case 'c': sb.Append('Ø'); i += 2; continue;
                case '%': sb.Append('%'); i += 2; continue;                       // %%% — một chữ '%'
            }
            // %%nnn (ba chữ số thập phân) — dựng ký tự theo mã số đó.
            if (i + 4 < raw.Length && char.IsAsciiDigit(raw[i + 2]) && char.IsAsciiDigit(raw[i + 3]) && char.IsAsciiDigit(raw[i + 4]))
            {
                // For "%%065" the code is 0*100+6*10+5 = 65. Values can reach 999, and the cast
                // takes that number as a UTF-16 code unit.
                var code = (raw[i + 2] - '0') * 100 + (raw[i + 3] - '0') * 10 + (raw[i + 4] - '0');
                sb.Append((char)code);
                i += 4; continue;
            }
            // Only the first '%' is appended, and the next pass sees the second '%' again as a
            // possible code start.
            sb.Append(c);   // %%… không nhận ra → giữ nguyên
        }
        ChotDoan();
        // Text made only of style markers, such as "%%u%%u", still yields one empty run.
        if (ra.Count == 0) ra.Add(new MTextRun("", MTextRunStyle.Default));
        return ra;
    }

}

/// <summary>
/// Mã ký tự MText dạng <c>\U+xxxx</c> (mã Unicode) và <c>\M+Nxxxx</c> (mã MBCS theo code page N).
/// </summary>
/// <remarks>
/// <c>\M+</c> chỉ được nhận khi giải mã được bằng code page tương ứng và kết quả không chứa ký tự thay thế ('�' hoặc '?').
/// </remarks>
public static class MaUnicodeChu
{
    /// <summary>
    /// A cheap substring test; a true result does not mean a valid escape follows.
    /// </summary>
    public static bool CoTheCoMa(string s) =>
        !string.IsNullOrEmpty(s) && (s.Contains(@"\U+", StringComparison.Ordinal)
                                  || s.Contains(@"\M+", StringComparison.Ordinal));

    public static string GiaiChu(string s)
    {
        if (!CoTheCoMa(s)) return s ?? "";
        var out_ = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && ThuDoc(s, i, out var cc, out var dAi)) { out_.Append(cc); i += dAi - 1; continue; }
            out_.Append(s[i]);
        }
        return out_.ToString();
    }

    /// <summary>Giải mã ký tự nhưng giữ dạng MText: ký tự đặc biệt của định dạng trong chữ đã giải được thoát.</summary>
    public static string GiaiMText(string s)
    {
        if (!CoTheCoMa(s)) return s ?? "";
        var out_ = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c != '\\' || i + 1 >= s.Length) { out_.Append(c); continue; }
            // An escaped backslash is copied as a pair, so its second backslash cannot begin a \U+
            // or \M+ match.
            if (s[i + 1] == '\\') { out_.Append(@"\\"); i++; continue; }
            if (ThuDoc(s, i, out var cc, out var dAi))
            {
                foreach (var x in cc)
                {
                    // Decoded characters that MText treats as format syntax get a backslash, so
                    // the output still parses to the same text.
                    if (x is '\\' or '{' or '}') out_.Append('\\');
                    out_.Append(x);
                }
                i += dAi - 1;
                continue;
            }
            out_.Append(c);
        }
        return out_.ToString();
    }

    /// <summary>
    /// On success, dai is the number of input characters taken: 7 for \U+xxxx and 8 for \M+Nxxxx.
    /// On failure, chu is "" and dai is 0.
    /// </summary>
    internal static bool ThuDoc(string s, int i, out string chu, out int dai)
    {
        chu = ""; dai = 0;
        // Both the U and M forms need a '+' in the third position. The check also ensures s[i+1]
        // is in range.
        if (i + 2 >= s.Length || s[i] != '\\' || s[i + 2] != '+') return false;
        if (s[i + 1] == 'U')
        {
            if (i + 7 > s.Length || !Hex4(s, i + 3, out var ma)) return false;
            // Four hex digits fit one UTF-16 code unit, so characters above U+FFFF can't be
            // written this way.
            chu = ((char)ma).ToString(); dai = 7; return true;
        }
        if (s[i + 1] != 'M' || i + 8 > s.Length || !char.IsAsciiDigit(s[i + 3]) || !Hex4(s, i + 4, out var m))
            return false;

        // N là mã font MBCS của MText: 1 Shift-JIS, 2 Big5, 3 Korean Wansung, 4 Korean Johab, 5 GB2312.
        var codePage = (s[i + 3] - '0') switch { 1 => 932, 2 => 950, 3 => 949, 4 => 1361, 5 => 936, _ => 0 };
        if (codePage == 0) return false;
        try
        {
            var encoding = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? throw new NotSupportedException();
            // The four hex digits are a big-endian double-byte code: the high byte comes first.
            Span<byte> bytes = [(byte)(m >> 8), (byte)m];
            var v = encoding.GetString(bytes);
            // Any replacement or '?' output is taken as an undecodable byte pair, so the escape
            // stays literal text.
            if (v.Length == 0 || v.Contains('�') || v.Contains('?')) return false;
            chu = v; dai = 8; return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }

        static bool Hex4(string s, int tu, out int ma) =>
            int.TryParse(s.AsSpan(tu, 4), System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out ma);
    }
}
