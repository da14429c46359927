/*
 * Works out a block group name (dxf_*) from a block file name by matching keywords. NhomTheoTen
 * first has TachTu split the name into lowercase letter tokens and digit tokens, with BoDau
 * stripping Vietnamese diacritics beforehand. An exact match in TuNgan is tried next. Failing
 * that, GhepTuKe adds joined neighbouring letter tokens, and the keywords in TheoDoDai are tested
 * as prefixes of every candidate. The static tables are built once, and no method here changes
 * them.
 */
using System.Globalization;
using System.Text;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Suy nhóm khối từ TÊN tệp khối, theo từ khoá tiếng Việt (đã bỏ dấu) hoặc
/// tiếng Anh. Tên nhóm (dxf_*) là kết quả suy ra từ tên tệp.
/// </summary>
public static class PhanLoaiTenKyHieu
{
    /// <summary>Từ khoá TÊN (khớp đầu một token) → nhóm dxf_*.</summary>
    private static readonly Dictionary<string, string> TuKhoa = new(StringComparer.Ordinal)
    {
        ["cuaso"] = "dxf_windows",
        ["window"] = "dxf_windows",
        ["cuakinh"] = "dxf_windows",
        ["vachkinh"] = "dxf_windows",
        ["cualua"] = "dxf_windows",

        ["cua"] = "dxf_doors",
        ["door"] = "dxf_doors",
        ["cong"] = "dxf_doors",

        ["matdung"] = "dxf_elev",
        ["elevation"] = "dxf_elev",
        ["matcat"] = "dxf_elev",
        ["section"] = "dxf_elev",
        ["mdung"] = "dxf_elev",

        ["sofa"] = "dxf_furniture",
        ["salon"] = "dxf_furniture",
        ["divan"] = "dxf_furniture",
        ["ghe"] = "dxf_furniture",
        ["chair"] = "dxf_furniture",
        ["stool"] = "dxf_furniture",
        ["giuong"] = "dxf_furniture",
        ["bed"] = "dxf_furniture",
        ["nem"] = "dxf_furniture",
        ["banan"] = "dxf_furniture",
        ["bantra"] = "dxf_furniture",
        ["banhoc"] = "dxf_furniture",
        ["banlam"] = "dxf_furniture",
        ["banphong"] = "dxf_furniture",
        ["table"] = "dxf_furniture",
        ["desk"] = "dxf_furniture",
        ["kesach"] = "dxf_furniture",
        ["keti"] = "dxf_furniture",
        ["kegiay"] = "dxf_furniture",
        ["bookcase"] = "dxf_furniture",
        ["thamtrai"] = "dxf_furniture",
        ["guong"] = "dxf_furniture",
        ["mirror"] = "dxf_furniture",
        ["ketsat"] = "dxf_furniture",

        ["tubep"] = "dxf_cabinets",
        ["kebep"] = "dxf_cabinets",
        ["tuao"] = "dxf_cabinets",
        ["tuquan"] = "dxf_cabinets",
        ["cabinet"] = "dxf_cabinets",
        ["wardrobe"] = "dxf_cabinets",
        ["tudo"] = "dxf_cabinets",
        ["tugiay"] = "dxf_cabinets",

        ["tulanh"] = "dxf_appliances",
        ["fridge"] = "dxf_appliances",
        ["maygiat"] = "dxf_appliances",
        ["washer"] = "dxf_appliances",
        ["lovisong"] = "dxf_appliances",
        ["lonuong"] = "dxf_appliances",
        ["oven"] = "dxf_appliances",
        ["stove"] = "dxf_appliances",
        ["bepga"] = "dxf_appliances",
        ["bepdien"] = "dxf_appliances",
        ["bepkhu"] = "dxf_appliances",
        ["mayrua"] = "dxf_appliances",
        ["tivi"] = "dxf_appliances",
        ["television"] = "dxf_appliances",

        ["lavabo"] = "dxf_fixtures",
        ["bonrua"] = "dxf_fixtures",
        ["chaurua"] = "dxf_fixtures",
        ["bontam"] = "dxf_fixtures",
        ["bancau"] = "dxf_fixtures",
        ["toilet"] = "dxf_fixtures",
        ["basin"] = "dxf_fixtures",
        ["sink"] = "dxf_fixtures",
        ["shower"] = "dxf_fixtures",
        ["voisen"] = "dxf_fixtures",
        ["bidet"] = "dxf_fixtures",
        ["urinal"] = "dxf_fixtures",
        ["bathtub"] = "dxf_fixtures",
        ["xibet"] = "dxf_fixtures",
        ["bontieu"] = "dxf_fixtures",

        ["bonnuoc"] = "dxf_mep",
        ["ongnuoc"] = "dxf_mep",
        ["ongthoat"] = "dxf_mep",
        ["bomnuoc"] = "dxf_mep",
        ["valve"] = "dxf_mep",
        ["pipe"] = "dxf_mep",
        ["hogaz"] = "dxf_mep",
        ["hoga"] = "dxf_mep",
        ["bephot"] = "dxf_mep",

        ["congtac"] = "dxf_electrical",
        ["ocam"] = "dxf_electrical",
        ["tudien"] = "dxf_electrical",
        ["aptomat"] = "dxf_electrical",
        ["attomat"] = "dxf_electrical",
        ["bongden"] = "dxf_electrical",
        ["denchum"] = "dxf_electrical",
        ["dentuong"] = "dxf_electrical",
        ["denled"] = "dxf_electrical",
        ["denop"] = "dxf_electrical",
        ["denam"] = "dxf_electrical",
        ["dentha"] = "dxf_electrical",
        ["denban"] = "dxf_electrical",
        ["denngu"] = "dxf_electrical",
        ["quattran"] = "dxf_electrical",
        ["quat"] = "dxf_electrical",
        ["socket"] = "dxf_electrical",
        ["switch"] = "dxf_electrical",
        ["lamp"] = "dxf_electrical",
        ["light"] = "dxf_electrical",

        ["cay"] = "dxf_landscape",
        ["tree"] = "dxf_landscape",
        ["plant"] = "dxf_landscape",
        ["hoasat"] = "dxf_landscape",
        ["chaucay"] = "dxf_landscape",
        ["bonhoa"] = "dxf_landscape",
        ["thamco"] = "dxf_landscape",
        ["vuon"] = "dxf_landscape",
        ["garden"] = "dxf_landscape",
        ["hoca"] = "dxf_landscape",
        ["honuoc"] = "dxf_landscape",
        ["hoboi"] = "dxf_landscape",
        ["nguoi"] = "dxf_landscape",
        ["people"] = "dxf_landscape",
        ["person"] = "dxf_landscape",
        ["xehoi"] = "dxf_landscape",
        ["xemay"] = "dxf_landscape",
        ["xedap"] = "dxf_landscape",
        ["xetai"] = "dxf_landscape",
        ["oto"] = "dxf_landscape",
        ["moto"] = "dxf_landscape",
        ["hoadao"] = "dxf_landscape",
        ["palm"] = "dxf_landscape",
        ["bonsai"] = "dxf_landscape",

        ["khungten"] = "dxf_title",
        ["titleblock"] = "dxf_title",

        ["kyhieu"] = "dxf_symbols",
        ["symbol"] = "dxf_symbols",
        ["huongbac"] = "dxf_symbols",
        ["northarrow"] = "dxf_symbols",
        ["tilexich"] = "dxf_symbols",
        ["scalebar"] = "dxf_symbols",
        ["cotcao"] = "dxf_symbols",
        ["ghichu"] = "dxf_symbols",
    };

    /// <summary>Token ngắn: chỉ khớp khi trùng nguyên cả token.</summary>
    private static readonly Dictionary<string, string> TuNgan = new(StringComparer.Ordinal)
    {
        ["wc"] = "dxf_fixtures",
        ["xe"] = "dxf_landscape",
        ["tv"] = "dxf_appliances",
    };

    /// <summary>Ưu tiên khớp từ khoá DÀI trước: "cuaso" thắng "cua".</summary>
    private static readonly string[] TheoDoDai = TuKhoa.Keys
        .OrderByDescending(k => k.Length)
        .ThenBy(k => k, StringComparer.Ordinal)
        .ToArray();

    /// <summary>Nhóm dxf_* theo tên tệp; null nếu không nhận ra.</summary>
    public static string? NhomTheoTen(string tenTep)
    {
        // An empty, null or whitespace-only name yields no tokens, so it has no group.
        var tu = TachTu(tenTep);
        if (tu.Count == 0) return null;

        // Short keywords must equal a whole token and are tried in token order before any long
        // keyword, e.g. "WC-01" gives tokens "wc","01" and returns dxf_fixtures at once.
        foreach (var t in tu)
            if (TuNgan.TryGetValue(t, out var n)) return n;

        // Nối cặp/bộ ba TOKEN CHỮ liền kề để khớp cả từ khoá viết tách rời.
        // Chỉ ghép chữ-chữ.
        var kiem = GhepTuKe(tu);

        // Keywords form the outer loop, so the longest keyword that prefixes any candidate wins
        // regardless of token position: "Cua so" gives candidates "cua","so","cuaso", and "cuaso"
        // (length 5) is tested before "cua", giving dxf_windows; likewise "congtac" is tested
        // before "cong". A prefix is enough, so "cuaso2canh" also matches "cuaso".
        foreach (var tu2 in TheoDoDai)
            foreach (var t in kiem)
                if (t.StartsWith(tu2, StringComparison.Ordinal))
                    return TuKhoa[tu2];

        // Reached only when no short token and no keyword prefix matched.
        return null;
    }

    /// <summary>
    /// Returns the original tokens plus, for each run of consecutive letter tokens, every adjacent
    /// pair and triple. For example, "ban an 2" becomes "ban","an","2","banan", and "banan" then
    /// matches the dxf_furniture keyword.
    /// </summary>
    private static List<string> GhepTuKe(List<string> tu)
    {
        // Testing only the first character is enough because TachTu never mixes letters and digits
        // inside one token.
        static bool LaChu(string t) =>
            t.Length > 0 && t[0] >= 'a' && t[0] <= 'z';

        // Starts from a copy so that single tokens remain candidates; the order of candidates does
        // not change the result, since any hit for a keyword returns that keyword's group.
        var noiCapDoi = new List<string>(tu);
        for (var i = 0; i < tu.Count; i++)
        {
            // Skips a position unless it and the next token are both letter tokens, so no pair or
            // triple ever spans a digit token.
            if (!LaChu(tu[i]) || i + 1 >= tu.Count || !LaChu(tu[i + 1])) continue;
            noiCapDoi.Add(tu[i] + tu[i + 1]);
            // Triples are only formed when the pair at the same position was formed, e.g.
            // "tu","do","go" adds "tudo" and "tudogo".
            if (i + 2 < tu.Count && LaChu(tu[i + 2]))
                noiCapDoi.Add(tu[i] + tu[i + 1] + tu[i + 2]);
        }
        return noiCapDoi;
    }

    /// <summary>
    /// Tách tên (đã bỏ dấu, viết thường) thành token chữ và token số; mọi ký tự
    /// khác là dấu phân cách.
    /// </summary>
    internal static List<string> TachTu(string ten)
    {
        var ketQua = new List<string>();
        // Null or whitespace input returns an empty list rather than throwing.
        if (string.IsNullOrWhiteSpace(ten)) return ketQua;

        // Diacritics are removed before lowercasing, so "Tủ Lạnh" becomes "tu lanh"; any character
        // still outside a–z and 0–9 afterwards is treated as a separator.
        var phang = BoDau(ten).ToLowerInvariant();

        var hienTai = new StringBuilder();
        var laSoTruoc = false;
        foreach (var c in phang)
        {
            var laChu = c is >= 'a' and <= 'z';
            var laSo = c is >= '0' and <= '9';
            if (!laChu && !laSo)
            {
                // Flushes only a non-empty token, so runs of separators never produce empty
                // tokens.
                if (hienTai.Length > 0)
                {
                    ketQua.Add(hienTai.ToString());
                    hienTai.Clear();
                }
                continue;
            }
            // Nhóm chữ và nhóm số là HAI token riêng: "kesach9" → "kesach", "9".
            if (hienTai.Length > 0 && laSo != laSoTruoc)
            {
                ketQua.Add(hienTai.ToString());
                hienTai.Clear();
            }
            laSoTruoc = laSo;
            hienTai.Append(c);
        }
        // Flushes the final token, which has no separator after it.
        if (hienTai.Length > 0) ketQua.Add(hienTai.ToString());
        return ketQua;
    }

    private static string BoDau(string s)
    {
        // Form D splits accented letters into a base letter plus combining marks, e.g. "ế" becomes
        // 'e' followed by two marks, and the marks are dropped below.
        var phanTach = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(phanTach.Length);
        foreach (var c in phanTach)
        {
            var uc = CharUnicodeInfo.GetUnicodeCategory(c);
            if (uc == UnicodeCategory.NonSpacingMark) continue;
            // 'đ' and 'Đ' have no decomposition, so they are mapped to 'd' explicitly; lowercasing
            // happens later in TachTu.
            sb.Append(c is 'đ' or 'Đ' ? 'd' : c);
        }
        // Recomposes whatever remains so the caller gets a normalized string.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
