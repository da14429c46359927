using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Định dạng tệp MẪU TÔ TỰ VIẾT: người dùng bỏ mẫu mới vào là dùng được ngay, không vá mã.
///
/// Hàm đọc KHÔNG BAO GIỜ ném: mỗi chỗ sai là một dòng &lt;see cref="HatchPatternFileWarning"/&gt; kèm
/// SỐ DÒNG, rồi bỏ dòng đó (hoặc bỏ cả mẫu) và đọc tiếp. Bước nét và bước chấm phải dương và
/// không nhỏ hơn sàn 0,25 mm.
///
/// Cú pháp một dòng là một khai báo:
/// &lt;c&gt;MAU&lt;/c&gt; … &lt;c&gt;VATLIEU&lt;/c&gt; … &lt;c&gt;NET&lt;/c&gt;/&lt;c&gt;CHAM&lt;/c&gt; … &lt;c&gt;HETMAU&lt;/c&gt;. Khoá dùng
/// không dấu (&lt;c&gt;lechngang&lt;/c&gt;), còn giá trị dùng
/// &lt;b&gt;dấu chấm&lt;/b&gt; tuyệt đối — dấu phẩy là dấu ngăn trong &lt;c&gt;net=&lt;/c&gt;.
/// </summary>
public static class HatchPatternFile
{
    /// <summary>Đuôi mặc định.</summary>
    public const string Extension = ".mauto";

    /// <summary>
    /// Phiên bản định dạng MÀ BỘ ĐỌC NÀY HIỂU.
    /// Tệp ghi phiên bản lớn hơn chỉ cảnh báo, KHÔNG chặn.
    /// </summary>
    public const int SupportedVersion = 1;

    /// <summary>Khoá từ khoá.</summary>
    private const string KwVersion = "PHIENBAN";
    private const string KwPattern = "MAU";
    private const string KwEndPattern = "HETMAU";
    private const string KwMaterial = "VATLIEU";
    private const string KwLine = "NET";
    private const string KwDot = "CHAM";

    /// <summary>Tên khoá trong tệp.</summary>
    private const string AttrAngle = "goc";
    private const string AttrSpacing = "buoc";
    private const string AttrStep = "nhip";
    private const string AttrAcross = "lechngang";
    private const string AttrAlong = "lechdoc";
    private const string AttrShift = "truot";
    private const string AttrDashes = "net";

    /// <summary>
    /// Đầu tệp mẫu: giải thích cú pháp cho người viết tệp, rồi dòng phiên bản.
    /// </summary>
    internal static string Header => $"""
        # =============================================================
        # Danh mục mẫu tô ZalleTia — tệp {Extension}
        #
        # Cú pháp:
        #   MAU <TÊN>                      tên viết hoa, không dấu, chỉ A-Z 0-9 - _
        #     VATLIEU <tên vật liệu>       tiếng Việt có dấu, hiện cho người vẽ
        #     NET  goc=<độ> buoc=<mm> [lechngang=<mm>] [lechdoc=<mm>] [truot=<mm>] [net=<d1,d2,...>]
        #     CHAM goc=<độ> buoc=<mm> nhip=<mm> [lechngang=<mm>] [lechdoc=<mm>] [truot=<mm>]
        #   HETMAU
        #
        #   lechngang đo VUÔNG GÓC với nét, lechdoc đo DỌC nét, truot là độ so le mỗi hàng.
        #   net: số dương = hạ bút vẽ, số âm = nhấc bút, tính bằng mm.
        #   Số dùng dấu chấm thập phân. Dấu # bắt đầu chú thích.
        #   Bước nhỏ nhất nhận được là {0.25.ToString("0.##", CultureInfo.InvariantCulture)} mm.
        # =============================================================
        {KwVersion} {SupportedVersion}

        """;

    /// <summary>
    /// Đọc văn bản tệp. HÀM THUẦN: không động vào trạng thái nào, không ghi gì.
    /// </summary>
    public static HatchPatternFileParse Parse(string? text)
    {
        var phieu = new List<HatchPatternFileWarning>();
        var mau = new List<HatchPatternDef>();
        int phienBan = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            phieu.Add(new HatchPatternFileWarning(0, "tệp rỗng — không có mẫu nào."));
            return new HatchPatternFileParse(mau, phieu, phienBan);
        }

        string? tenMau = null;
        string? vatLieu = null;
        int moTaiDong = 0;
        var lines = new List<HatchPatternLineDef>();
        var dots = new List<HatchPatternDotDef>();

        int soDong = 0;
        foreach (string raw in TachDong(text))
        {
            soDong++;
            // Hard cap on lines read, so a huge or runaway file ends with a warning instead of an
            // endless loop; patterns read before the cap are still returned.
            if (soDong > 200000)
            {
                phieu.Add(new HatchPatternFileWarning(soDong,
                    $"tệp dài quá {200000} dòng — dừng đọc từ đây."));
                break;
            }
            // The comment is cut before trimming, so a value can never contain '#'; a material
            // name with '#' loses everything from it on.
            string line = BoChuThich(raw).Trim();
            if (line.Length == 0) continue;

            var (word, rest) = TachTuDau(line);
            switch (word.ToUpperInvariant())
            {
                case KwVersion:
                    if (!int.TryParse(rest.Trim(), NumberStyles.Integer,
                                      CultureInfo.InvariantCulture, out phienBan)
                        || phienBan <= 0)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong, $"{KwVersion} phải là số nguyên dương — bỏ dòng này."));
                        // Reset so a bad PHIENBAN line leaves the reported version at 0 rather
                        // than a partly parsed value. A later valid PHIENBAN line overwrites an
                        // earlier one.
                        phienBan = 0;
                        continue;
                    }
                    // A newer version only warns; the file is still read with the current rules,
                    // so unknown keywords in it become per-line warnings.
                    if (phienBan > SupportedVersion)
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"tệp ghi {KwVersion} {phienBan} còn bộ đọc hiểu tới {SupportedVersion} — "
                          + $"đọc theo luật hiện có, có thể bỏ sót thứ mới."));
                    continue;

                case KwPattern:
                    if (tenMau != null)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"gặp {KwPattern} mới khi mẫu {tenMau} chưa có {KwEndPattern} — coi như đóng ở đây."));
                        // An unclosed block is committed before the new name is read, so its
                        // families are kept even if the new MAU line turns out bad.
                        Dong(soDong);
                    }
                    // On a bad name tenMau stays null, so every NET/CHAM/VATLIEU up to the next
                    // MAU is skipped, each with its own "outside block" warning.
                    if (!TryDocTen(rest, soDong, phieu, out string ten)) continue;
                    tenMau = ten;
                    moTaiDong = soDong;
                    continue;

                case KwEndPattern:
                    if (tenMau == null)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"{KwEndPattern} nhưng chưa có {KwPattern} nào đang mở — bỏ dòng này."));
                        continue;
                    }
                    Dong(soDong);
                    continue;

                case KwMaterial:
                    if (tenMau == null)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"{KwMaterial} nằm ngoài khối {KwPattern} — bỏ dòng này."));
                        continue;
                    }
                    string vl = rest.Trim();
                    if (vl.Length == 0)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"{KwMaterial} để trống — bỏ dòng này, dùng tên mẫu thay."));
                        continue;
                    }
                    if (vl.Length > 120)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"{KwMaterial} dài quá {120} ký tự — đã cắt bớt."));
                        vl = vl[..120];
                    }
                    vatLieu = vl;
                    continue;

                case KwLine:
                case KwDot:
                    // The switch matches on the upper-cased word, so the comparison here must also
                    // ignore case; "net" and "NET" both mean a line family.
                    bool laNet = string.Equals(word, KwLine, StringComparison.OrdinalIgnoreCase);
                    if (tenMau == null)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"{word.ToUpperInvariant()} nằm ngoài khối {KwPattern} — bỏ dòng này."));
                        continue;
                    }
                    // Lines and dots share one limit of 64 families per pattern; a family past the
                    // limit is dropped even if it is valid.
                    if (lines.Count + dots.Count >= 64)
                    {
                        phieu.Add(new HatchPatternFileWarning(soDong,
                            $"mẫu {tenMau} đã đủ {64} họ — bỏ dòng này."));
                        continue;
                    }
                    if (laNet)
                    {
                        // A bad family drops only its own line; the pattern stays open and keeps
                        // the families already read.
                        if (!TryDocNet(rest, soDong, phieu, out HatchPatternLineDef net)) continue;
                        lines.Add(net);
                    }
                    else
                    {
                        if (!TryDocCham(rest, soDong, phieu, out HatchPatternDotDef cham)) continue;
                        dots.Add(cham);
                    }
                    continue;

                default:
                    phieu.Add(new HatchPatternFileWarning(soDong,
                        $"không hiểu từ khoá \"{word}\" — bỏ dòng này."));
                    continue;
            }
        }

        // Cuối tệp mà mẫu chưa đóng: vẫn nhận, nhưng nói rõ là thiếu.
        if (tenMau != null)
        {
            // The warning points at the MAU line that opened the block, not at the end of the
            // file, so the user can find which block lacks HETMAU.
            phieu.Add(new HatchPatternFileWarning(moTaiDong,
                $"mẫu {tenMau} thiếu {KwEndPattern} ở cuối tệp — vẫn nhận, nhưng nên thêm cho rõ."));
            Dong(soDong);
        }

        return new HatchPatternFileParse(mau, phieu, phienBan);

        // Chốt mẫu đang mở. Không còn họ nào thì bỏ CẢ MẪU + cảnh báo.
        void Dong(int dongKetThuc)
        {
            // Reached with no open pattern only through the paths guarded above; the check keeps a
            // second close from adding anything.
            if (tenMau == null) return;
            // A pattern with no valid family is dropped entirely, because a pattern that draws
            // nothing is useless to the drawing.
            if (lines.Count == 0 && dots.Count == 0)
            {
                phieu.Add(new HatchPatternFileWarning(moTaiDong,
                    $"mẫu {tenMau} không còn họ NET/CHAM nào hợp lệ — bỏ cả mẫu."));
            }
            else
            {
                var dinhNghia = new HatchPatternDef(
                    tenMau,
                    vatLieu ?? tenMau,
                    lines.ToArray(),
                    dots.ToArray());

                // Hai mẫu cùng tên trong một tệp: lỗi COPY-PASTE, không phải mẫu SONG SONG.
                // Lấy bản sau và nói rõ.
                int cu = mau.FindIndex(p => p.Name == tenMau);
                if (cu >= 0)
                {
                    phieu.Add(new HatchPatternFileWarning(moTaiDong,
                        $"mẫu {tenMau} khai hai lần trong cùng tệp — lấy bản sau, bỏ bản trước."));
                    // The earlier copy is removed before adding, so the list keeps one entry per
                    // name, and the later copy moves to the end of the order.
                    mau.RemoveAt(cu);
                }
                mau.Add(dinhNghia);
            }
            tenMau = null;
            vatLieu = null;
            // moTaiDong is moved to the closing line, so the end-of-file warning never points at a
            // pattern that was already closed.
            moTaiDong = dongKetThuc;
            // Cleared in place rather than reallocated; this is safe only because the definition
            // above took ToArray copies.
            lines.Clear();
            dots.Clear();
        }
    }

    // ---------- Viết ngược ra tệp ----------

    /// <summary>
    /// Một mẫu thành dòng &lt;c&gt;MAU &lt;TÊN&gt;&lt;/c&gt; / dòng &lt;c&gt;VATLIEU&lt;/c&gt; /
    /// các dòng &lt;c&gt;NET&lt;/c&gt;-&lt;c&gt;CHAM&lt;/c&gt; / &lt;c&gt;HETMAU&lt;/c&gt;. Giá trị ghi bằng
    /// &lt;see cref="CultureInfo.InvariantCulture"/&gt; + format round-trip. Mẫu dựng sẵn có thêm
    /// dòng chú thích nhắc đổi tên trước khi nạp lại.
    /// </summary>
    internal static void WritePattern(StringBuilder sb, HatchPatternDef def, bool builtIn)
    {
        if (builtIn)
        {
            // Built-in names are reserved elsewhere, so a file written with this flag must be
            // edited before it can be loaded back.
            sb.AppendLine("# --- Mẫu dựng sẵn. Nạp lại nguyên văn sẽ BỊ TỪ CHỐI vì trùng tên.");
            sb.AppendLine($"# --- Muốn dùng làm bản mẫu thì đổi tên trước, ví dụ {def.Name} -> {def.Name}-CTY.");
        }
        sb.AppendLine($"{KwPattern} {def.Name}");
        // The material is written as is. A material holding '#' would be cut on reading, so it
        // does not round-trip unchanged.
        sb.AppendLine($"  {KwMaterial} {def.Material}");
        foreach (var l in def.Lines)
        {
            sb.Append($"  {KwLine} {AttrAngle}={So(l.AngleDeg)} {AttrSpacing}={So(l.SpacingMm)}");
            // Zero offsets are left out; the reader treats a missing optional key as 0, so the
            // written line reads back to the same values.
            if (l.AcrossOffsetMm != 0) sb.Append($" {AttrAcross}={So(l.AcrossOffsetMm)}");
            if (l.AlongOffsetMm != 0) sb.Append($" {AttrAlong}={So(l.AlongOffsetMm)}");
            if (l.RowShiftMm != 0) sb.Append($" {AttrShift}={So(l.RowShiftMm)}");
            // Null and empty dash lists are both written as no net= key, which reads back as null.
            if (l.Dashes is { Count: > 0 })
                sb.Append($" {AttrDashes}={string.Join(",", l.Dashes.Select(So))}");
            sb.AppendLine();
        }
        foreach (var d in def.Dots)
        {
            sb.Append($"  {KwDot} {AttrAngle}={So(d.AngleDeg)} {AttrSpacing}={So(d.SpacingMm)} {AttrStep}={So(d.StepMm)}");
            if (d.AcrossOffsetMm != 0) sb.Append($" {AttrAcross}={So(d.AcrossOffsetMm)}");
            if (d.AlongOffsetMm != 0) sb.Append($" {AttrAlong}={So(d.AlongOffsetMm)}");
            if (d.RowShiftMm != 0) sb.Append($" {AttrShift}={So(d.RowShiftMm)}");
            sb.AppendLine();
        }
        sb.AppendLine(KwEndPattern);
        sb.AppendLine();
    }

    /// <summary>Số theo &lt;see cref="CultureInfo.InvariantCulture"/&gt; — máy đặt vùng kiểu Đức vẫn ghi dấu chấm.</summary>
    private static string So(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    // ---------- Đọc từng dòng ----------

    private static IEnumerable<string> TachDong(string text)
    {
        int bat = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\n' || c == '\r')
            {
                // \r, \n and \r\n each end one line, so warnings report the same line numbers
                // whatever line ending the file uses.
                yield return text[bat..i];
                // A \r followed by \n is one break, not two; without the skip, Windows files would
                // count double and report wrong line numbers.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                bat = i + 1;
            }
        }
        // The final line needs no break after it; a trailing break yields no extra empty line.
        if (bat < text.Length) yield return text[bat..];
    }

    /// <summary>Chú thích: cắt từ &lt;c&gt;#&lt;/c&gt; tới hết dòng. Không có chú thích khối.</summary>
    private static string BoChuThich(string line)
    {
        int i = line.IndexOf('#');
        return i < 0 ? line : line[..i];
    }

    /// <summary>Tách từ đầu dòng: &lt;c&gt;("MAU", "TÔN-3")&lt;/c&gt;. Không có khoảng trắng thì phần sau rỗng.</summary>
    private static (string, string) TachTuDau(string s)
    {
        for (int i = 0; i < s.Length; i++)
            if (char.IsWhiteSpace(s[i])) return (s[..i], s[(i + 1)..]);
        return (s, "");
    }

    /// <summary>
    /// Tên viết HOA + kiểm từng ký tự: chỉ A-Z, 0-9, - và _.
    /// Không &lt;b&gt;tự sửa ngầm&lt;/b&gt; tên nạp từ tệp: ký tự lạ thì bỏ cả mẫu và nói rõ.
    /// </summary>
    private static bool TryDocTen(string rest, int dong, List<HatchPatternFileWarning> phieu, out string ten)
    {
        ten = "";
        string[] t = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0)
        {
            phieu.Add(new HatchPatternFileWarning(dong, $"{KwPattern} thiếu tên mẫu — bỏ dòng này."));
            return false;
        }
        if (t.Length > 1)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{KwPattern} chỉ nhận MỘT tên, phần thừa \"{string.Join(' ', t[1..])}\" bị bỏ — "
              + $"tên vật liệu viết ở dòng {KwMaterial}."));
        }
        // Upper-casing happens before the check, so lower-case input is accepted while accented
        // letters still fail the A-Z test.
        string norm = t[0].ToUpperInvariant();
        // Length is measured after upper-casing, the form that is stored.
        if (norm.Length > 64)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"tên mẫu dài quá {64} ký tự — bỏ cả mẫu."));
            return false;
        }
        foreach (char c in norm)
        {
            bool ok = c is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_';
            if (!ok)
            {
                phieu.Add(new HatchPatternFileWarning(dong,
                    $"tên mẫu \"{t[0]}\" có ký tự \"{c}\" không dùng được — chỉ nhận A-Z, 0-9, - và _ "
                  + $"(tên tiếng Việt có dấu thì viết ở dòng {KwMaterial}). Bỏ cả mẫu."));
                return false;
            }
        }
        ten = norm;
        return true;
    }

    /// <summary>
    /// Một dòng &lt;c&gt;NET&lt;/c&gt; thành một họ nét. Mọi giá trị số đi qua &lt;c&gt;TrySo&lt;/c&gt;
    /// (hữu hạn, trong trần), bước đi qua &lt;c&gt;TryBuoc&lt;/c&gt; (dương, không dưới sàn).
    /// </summary>
    private static bool TryDocNet(string rest, int dong, List<HatchPatternFileWarning> phieu,
                                  out HatchPatternLineDef net)
    {
        net = default;
        // Unknown, duplicate or malformed keys reject the whole line before any value is read.
        if (!TryDocKhoa(rest, dong, KwLine, LineAttrs, phieu, out var map)) return false;

        if (!TryBatBuoc(map, AttrAngle, dong, KwLine, phieu, out string goc)) return false;
        if (!TryBatBuoc(map, AttrSpacing, dong, KwLine, phieu, out string buoc)) return false;
        if (!TrySo(goc, AttrAngle, dong, KwLine, phieu, out double angle)) return false;
        if (!TryBuoc(buoc, AttrSpacing, dong, KwLine, phieu, out double spacing)) return false;
        if (!TryTuyChon(map, AttrAcross, dong, KwLine, phieu, out double across)) return false;
        if (!TryTuyChon(map, AttrAlong, dong, KwLine, phieu, out double along)) return false;
        if (!TryTuyChon(map, AttrShift, dong, KwLine, phieu, out double shift)) return false;

        double[]? dashes = null;
        // Dashes are optional; without net= the dash array stays null, meaning a solid line.
        if (map.TryGetValue(AttrDashes, out string? nhip)
            && !TryDocNhipNet(nhip, dong, phieu, out dashes))
            return false;

        net = new HatchPatternLineDef(angle, spacing, across, along, shift, dashes);
        return true;
    }

    /// <summary>Một dòng &lt;c&gt;CHAM&lt;/c&gt;: cùng các kiểm tra với đường nét, thêm chu kỳ &lt;c&gt;nhip&lt;/c&gt;.</summary>
    private static bool TryDocCham(string rest, int dong, List<HatchPatternFileWarning> phieu,
                                   out HatchPatternDotDef cham)
    {
        cham = default;
        if (!TryDocKhoa(rest, dong, KwDot, DotAttrs, phieu, out var map)) return false;

        if (!TryBatBuoc(map, AttrAngle, dong, KwDot, phieu, out string goc)) return false;
        if (!TryBatBuoc(map, AttrSpacing, dong, KwDot, phieu, out string buoc)) return false;
        if (!TryBatBuoc(map, AttrStep, dong, KwDot, phieu, out string nhip)) return false;
        if (!TrySo(goc, AttrAngle, dong, KwDot, phieu, out double angle)) return false;
        if (!TryBuoc(buoc, AttrSpacing, dong, KwDot, phieu, out double spacing)) return false;
        // nhip goes through the same floor as spacing, because a tiny step between dots gives the
        // same flood of marks as tight spacing.
        if (!TryBuoc(nhip, AttrStep, dong, KwDot, phieu, out double step)) return false;
        if (!TryTuyChon(map, AttrAcross, dong, KwDot, phieu, out double across)) return false;
        if (!TryTuyChon(map, AttrAlong, dong, KwDot, phieu, out double along)) return false;
        if (!TryTuyChon(map, AttrShift, dong, KwDot, phieu, out double shift)) return false;

        cham = new HatchPatternDotDef(angle, spacing, step, across, along, shift);
        return true;
    }

    private static readonly string[] LineAttrs =
    [AttrAngle, AttrSpacing, AttrAcross, AttrAlong, AttrShift, AttrDashes];
    private static readonly string[] DotAttrs =
    [AttrAngle, AttrSpacing, AttrStep, AttrAcross, AttrAlong, AttrShift];

    /// <summary>
    /// Tách &lt;c&gt;khoá=giá_trị&lt;/c&gt; và &lt;b&gt;kiểm KHOÁ CÓ TRONG DANH SÁCH CHẤP NHẬN KHÔNG&lt;/b&gt;.
    /// Khoá gõ nhầm (ví dụ "lechagang" thay "lechngang") thì bỏ cả dòng chứ không lặng lẽ bỏ qua khoá.
    /// </summary>
    private static bool TryDocKhoa(string rest, int dong, string tuKhoa, string[] chapNhan,
                                   List<HatchPatternFileWarning> phieu,
                                   out Dictionary<string, string> map)
    {
        map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] doi = rest.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (doi.Length == 0)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{tuKhoa} không có tham số nào — bỏ dòng này."));
            return false;
        }
        foreach (string d in doi)
        {
            int bang = d.IndexOf('=');
            // Rejects "=5" with an empty key and "goc=" with an empty value; a value may itself
            // contain '=', since only the first one splits.
            if (bang <= 0 || bang == d.Length - 1)
            {
                phieu.Add(new HatchPatternFileWarning(dong,
                    $"{tuKhoa}: \"{d}\" không có dạng khoá=giá_trị — bỏ dòng này."));
                return false;
            }
            string khoa = d[..bang];
            if (!chapNhan.Contains(khoa, StringComparer.OrdinalIgnoreCase))
            {
                phieu.Add(new HatchPatternFileWarning(dong,
                    $"{tuKhoa} không có khoá \"{khoa}\" (chỉ nhận {string.Join(", ", chapNhan)}) — "
                  + $"bỏ dòng này."));
                return false;
            }
            // The map ignores case, so "goc=1 GOC=2" counts as a duplicate key.
            if (!map.TryAdd(khoa, d[(bang + 1)..]))
            {
                phieu.Add(new HatchPatternFileWarning(dong,
                    $"{tuKhoa}: khoá \"{khoa}\" khai hai lần — bỏ dòng này."));
                return false;
            }
        }
        return true;
    }

    private static bool TryBatBuoc(Dictionary<string, string> map, string khoa, int dong,
                                   string tuKhoa, List<HatchPatternFileWarning> phieu,
                                   out string giaTri)
    {
        if (map.TryGetValue(khoa, out giaTri!)) return true;
        phieu.Add(new HatchPatternFileWarning(dong,
            $"{tuKhoa} thiếu khoá bắt buộc \"{khoa}\" — bỏ dòng này."));
        return false;
    }

    private static bool TryTuyChon(Dictionary<string, string> map, string khoa, int dong,
                                   string tuKhoa, List<HatchPatternFileWarning> phieu, out double v)
    {
        v = 0;
        if (!map.TryGetValue(khoa, out string? giaTri)) return true;
        // The original key spelling from the file is not kept; the warning names the canonical
        // key.
        return TrySo(giaTri, khoa, dong, tuKhoa, phieu, out v);
    }

    /// <summary>Một số phải hữu hạn VÀ có trị tuyệt đối không quá 1e6.</summary>
    private static bool TrySo(string raw, string khoa, int dong, string tuKhoa,
                              List<HatchPatternFileWarning> phieu, out double v)
    {
        // Invariant culture with Float style rejects "1,5"; the hint below points this out when a
        // comma is present.
        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            || !double.IsFinite(v))
        {
            string huysach = raw.Contains(',') ? " (số thập phân dùng dấu CHẤM, dấu phẩy là dấu ngăn trong net=)" : "";
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{tuKhoa}: {khoa}=\"{raw}\" không phải số hợp lệ{huysach} — bỏ dòng này."));
            v = 0;
            return false;
        }
        // The 1e6 limit keeps later geometry maths away from huge values; it applies to every
        // number, angles and offsets included.
        if (Math.Abs(v) > 1e6)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{tuKhoa}: {khoa}={So(v)} vượt trần {So(1e6)} — bỏ dòng này."));
            v = 0;
            return false;
        }
        return true;
    }

    /// <summary>Bước phải là số dương và không nhỏ hơn sàn 0,25 mm, với lỗi GIẢI THÍCH.</summary>
    private static bool TryBuoc(string raw, string khoa, int dong, string tuKhoa,
                                List<HatchPatternFileWarning> phieu, out double v)
    {
        if (!TrySo(raw, khoa, dong, tuKhoa, phieu, out v)) return false;
        // Zero and negative spacing are caught before the floor check, so each gets its own
        // clearer message.
        if (v <= 0)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{tuKhoa}: {khoa}={So(v)} phải là số dương — bỏ dòng này."));
            v = 0;
            return false;
        }
        // The minimum spacing of 0.25 mm must match the header text, which also prints 0.25.
        if (v < 0.25)
        {
            string san = 0.25
                .ToString("0.##", CultureInfo.InvariantCulture);
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{tuKhoa}: {khoa}={So(v)} nhỏ hơn ngưỡng an toàn {san} mm — bỏ dòng này. "
              + "Nét dày hơn mức này in ra dính thành mảng xám, và một vùng tô cỡ thật sẽ sinh ra "
              + "hàng triệu nét."));
            v = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// &lt;c&gt;net=&lt;/c&gt;: dấu ngăn là DẤU PHẨY, số thập phân là DẤU CHẤM, số dương = hạ bút, âm = nhấc
    /// bút. Nhận 1..64 đoạn, không đoạn nào bằng 0. Sàn theo TỔNG chu kỳ: tổng độ dài các đoạn
    /// không được dưới 0,25 mm.
    /// Số dương phải tồn tại: chu kỳ không mực nào là họ không sinh hình.
    /// </summary>
    private static bool TryDocNhipNet(string raw, int dong,
                                      List<HatchPatternFileWarning> phieu,
                                      out double[]? dashes)
    {
        dashes = null;
        // Split always returns at least one entry, so a doi.Length of 0 cannot happen; an empty
        // "net=" never gets here because TryDocKhoa rejects an empty value.
        string[] doi = raw.Split(',', StringSplitOptions.TrimEntries);
        if (doi.Length == 0 || doi.Length > 64)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{KwLine}: {AttrDashes} phải có 1..{64} đoạn — bỏ dòng này."));
            return false;
        }
        var doan = new double[doi.Length];
        double tong = 0;
        bool coHaBut = false;
        for (int i = 0; i < doi.Length; i++)
        {
            // A blank entry such as "net=1,,2" fails here as not a number, rejecting the whole
            // line.
            if (!TrySo(doi[i], AttrDashes, dong, KwLine, phieu, out double s)) return false;
            if (s == 0)
            {
                phieu.Add(new HatchPatternFileWarning(dong,
                    $"{KwLine}: {AttrDashes} có đoạn dài 0 — không vẽ ra gì mà cũng không nhấc bút được. "
                  + "Bỏ dòng này."));
                return false;
            }
            doan[i] = s;
            // The floor uses absolute lengths, since pen-up gaps count toward the cycle too: for
            // example 0.1 and -0.1 total 0.2 and are rejected, while 0.2 and -0.1 total 0.3 and
            // pass.
            tong += Math.Abs(s);
            if (s > 0) coHaBut = true;
        }
        if (!coHaBut)
        {
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{KwLine}: {AttrDashes} toàn số âm nên họ nét này không vẽ ra nét nào — bỏ dòng này."));
            return false;
        }
        if (tong < 0.25)
        {
            string san = 0.25
                .ToString("0.##", CultureInfo.InvariantCulture);
            phieu.Add(new HatchPatternFileWarning(dong,
                $"{KwLine}: {AttrDashes} có tổng chu kỳ {So(tong)} mm, nhỏ hơn ngưỡng an toàn {san} mm — "
              + "bỏ dòng này."));
            return false;
        }
        dashes = doan;
        return true;
    }
}
