using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Tiện ích dùng chung cho khối động: đọc/ghi số, tra tham số và trạng thái hiển thị, bảng tra,
/// ghi giá trị có hoàn tác và liệt kê ruột khối.
/// </summary>
public static class KhoiDongKho
{
    // ── Đọc/ghi số ────────────────────────────────────────────────────────────────────────────────

    /// <summary>Dạng hiển thị cho người đọc trong bảng Tham số: 0.####, InvariantCulture.</summary>
    public static string DinhSo(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Dạng ghi đầy đủ: InvariantCulture, "R" giữ đủ Double.</summary>
    public static string GhiSoDay(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>Ghi điểm dạng "ngang;dọc"; dấu thập phân luôn là "." (InvariantCulture).</summary>
    public static string GhiDiem(Vec2 p) => GhiSoDay(p.X) + ";" + GhiSoDay(p.Y);

    /// <summary>Đọc số theo InvariantCulture ("20", "1.5"), không được thì theo CurrentCulture.</summary>
    public static bool DocSo(string text, out double giaTri)
    {
        var s = (text ?? "").Trim();
        giaTri = 0;
        // An empty or blank input is rejected here, with giaTri left at 0.
        if (s.Length == 0) return false;
        // InvariantCulture is tried first so "1.5" always reads as one and a half; the current
        // culture is only a fallback for text like "1,5".
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out giaTri)
            || double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out giaTri);
    }

    /// <summary>So hai tên không phân biệt hoa thường và bất kể dạng chuẩn hoá Unicode (NFC/NFD).
    /// Nhánh nhanh không cấp phát: hai chuỗi đều đã ở dạng NFC thì so thẳng là đủ.</summary>
    public static bool TenGiong(string a, string b)
    {
        // OrdinalIgnoreCase also treats two nulls as equal, so this returns true for a null pair
        // before the null check below.
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;
        if (a is null || b is null) return false;
        // Normalization is needed only when at least one side is not NFC; if both are NFC and
        // differed above, they are truly different.
        if (a.IsNormalized(System.Text.NormalizationForm.FormC)
            && b.IsNormalized(System.Text.NormalizationForm.FormC)) return false; // hai chuỗi dựng sẵn mà khác nhau thì đúng là khác
        return string.Equals(a.Normalize(System.Text.NormalizationForm.FormC),
                             b.Normalize(System.Text.NormalizationForm.FormC),
                             StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Đọc trạng thái lật: "có/co/true/1/c" ⇒ bật, "không/khong/false/0/k" ⇒ tắt.</summary>
    public static bool DocLat(string text, out bool bat)
    {
        bat = false;
        // Uppercasing lets "có", "Có" and "CÓ" all hit the same case label.
        switch ((text ?? "").Trim().ToUpperInvariant())
        {
            case "CO": case "CÓ": case "TRUE": case "1": case "C":
                bat = true;
                return true;
            case "KHONG": case "KHÔNG": case "FALSE": case "0": case "K":
                bat = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Chữ hiển thị của trạng thái lật.</summary>
    public static string ChuLat(bool bat) => bat ? "có" : "không";

    /// <summary>Dạng ghi của trạng thái lật: 1/0.</summary>
    public static string GhiLat(bool bat) => bat ? "1" : "0";

    /// <summary>Định nghĩa khối theo tên; null nếu tên rỗng hoặc không có.</summary>
    public static BlockDefinition? TimDinhNghia(ProjectDocument doc, string tenKhoi)
        => !string.IsNullOrWhiteSpace(tenKhoi) && doc.Blocks.TryGetValue(tenKhoi, out var d) ? d : null;

    /// <summary>
    /// Parameter names match through TenGiong, so NFC and NFD spellings of the same name are
    /// treated as one.
    /// </summary>
    public static BlockParameter? TimThamSo(BlockDefinition def, string ten)
        => string.IsNullOrWhiteSpace(ten) ? null : def.Parameters.FirstOrDefault(p => TenGiong(p.Name, ten));

    /// <summary>
    /// Visibility state names use plain case-insensitive comparison, unlike parameter names, which
    /// also ignore Unicode normalization form.
    /// </summary>
    public static BlockVisibilityState? TimTrangThai(BlockDefinition def, string ten)
        => string.IsNullOrWhiteSpace(ten) ? null : def.VisibilityStates.FirstOrDefault(s => string.Equals(s.Name, ten, StringComparison.OrdinalIgnoreCase));

    public static string TenLoai(BlockParamKind kind) => kind switch
    {
        BlockParamKind.Distance  => "khoảng cách",
        BlockParamKind.Flip      => "lật",
        BlockParamKind.Rotation  => "xoay",
        BlockParamKind.Polar     => "cực (khoảng cách + góc)",
        BlockParamKind.Lookup    => "bảng tra",
        BlockParamKind.Point     => "điểm",
        BlockParamKind.Xy        => "XY (ngang + dọc)",
        BlockParamKind.Alignment => "căn chỉnh",
        _                        => "hiển thị"
    };

    public static string TenLoai(BlockActionKind kind) => kind switch
    {
        BlockActionKind.Stretch       => "kéo giãn",
        BlockActionKind.Move          => "dời",
        BlockActionKind.Scale         => "co giãn",
        BlockActionKind.Rotate        => "xoay vật",
        BlockActionKind.Array         => "mảng",
        BlockActionKind.PolarStretch  => "kéo cực",
        _                             => "lật vật"
    };

    /// <summary>Loại tham số mà một loại hành động dùng; còn lại dùng khoảng cách.</summary>
    public static BlockParamKind LoaiThamSoCho(BlockActionKind kind) => kind switch
    {
        BlockActionKind.Flip     => BlockParamKind.Flip,
        BlockActionKind.Rotate   => BlockParamKind.Rotation,
        BlockActionKind.PolarStretch => BlockParamKind.Polar,
        _                        => BlockParamKind.Distance
    };

    /// <summary>Đọc hệ số khuếch khoảng cách: phải là số hữu hạn (NaN/∞ bị từ chối).</summary>
    public static bool DocHeSo(string text, out double heSo)
        => DocSo(text, out heSo) && double.IsFinite(heSo);

    /// <summary>Danh sách tên tham số có sẵn (gợi ý khi gọi sai tên).</summary>
    public static string LietKeTenThamSo(BlockDefinition def)
        => def.Parameters.Count == 0 ? "khối này chưa khai tham số nào" : string.Join(", ", def.Parameters.Select(p => p.Name));

    public static string LietKeTenTrangThai(BlockDefinition def)
        => def.VisibilityStates.Count == 0 ? "khối này chưa khai trạng thái nào" : string.Join(", ", def.VisibilityStates.Select(s => s.Name));

    /// <summary>Mô tả chặn độ dài để in trong danh sách: " [4..9]" / " [tới 2]" / " [từ 1]" / "" nếu không chặn.</summary>
    public static string MoTaChan(BlockParameter p)
    {
        // A limit of zero or less means no limit, so a zero minimum cannot be expressed.
        var co = p.MinValue > 0;
        var mo = p.MaxValue > 0;
        if (!co && !mo) return "";
        if (co && mo) return $" [{DinhSo(p.MinValue)}..{DinhSo(p.MaxValue)}]";
        return !co ? " [tới " + DinhSo(p.MaxValue) + "]" : " [từ " + DinhSo(p.MinValue) + "]";
    }

    /// <summary>Kiểm giá trị khoảng cách: hữu hạn, không âm và nằm trong chặn của tham số.</summary>
    public static bool TrongChan(BlockParameter p, double v, out string loi)
    {
        loi = "";
        if (!double.IsFinite(v)) { loi = "giá trị phải là một số hữu hạn."; return false; }
        // Negative values are refused even when the parameter declares no limits.
        if (v < 0) { loi = "khoảng cách không nhận số âm (" + DinhSo(v) + ")."; return false; }
        if (p.MinValue > 0 && v < p.MinValue)
        {
            loi = $"giá trị {DinhSo(v)} nhỏ hơn chặn dưới {DinhSo(p.MinValue)} của tham số '{p.Name}'.";
            return false;
        }
        if (p.MaxValue > 0 && v > p.MaxValue)
        {
            loi = $"giá trị {DinhSo(v)} lớn hơn chặn trên {DinhSo(p.MaxValue)} của tham số '{p.Name}'.";
            return false;
        }
        return true;
    }

    /// <summary>Ghi giá trị điều khiển cực dạng "khoảng;góc".</summary>
    public static string GhiCuc(double khoangCach, double gocDo) => DinhSo(khoangCach) + ";" + DinhSo(gocDo);

    /// <summary>Đọc giá trị điều khiển cực "khoảng;góc" (hoặc "khoảng&lt;góc"); cả hai phải là số hữu hạn.</summary>
    public static bool DocCuc(string text, out double khoangCach, out double gocDo)
    {
        khoangCach = gocDo = 0;
        var s = (text ?? "").Trim();
        // The first ';' or '<' splits the text; it must have at least one character on each side.
        var i = s.IndexOfAny(new[] { ';', '<' });
        if (i <= 0 || i >= s.Length - 1) return false;
        if (!DocSo(s[..i], out khoangCach) || !DocSo(s[(i + 1)..], out gocDo)) return false;
        // NumberStyles.Float accepts "NaN" and "Infinity", so finiteness is checked after parsing.
        return double.IsFinite(khoangCach) && double.IsFinite(gocDo);
    }

    /// <summary>Kiểm giá trị điều khiển cực: khoảng cách như <see cref="TrongChan"/> và lớn hơn 0; góc nằm trong
    /// khoảng góc của tham số (tính theo vòng 360°) nếu tham số có khai khoảng góc.</summary>
    public static bool TrongChanCuc(BlockParameter p, double khoangCach, double gocDo, out string loi)
    {
        if (!TrongChan(p, khoangCach, out loi)) return false;
        // The negated comparison also rejects NaN; zero and lengths within 1e-9 of zero fail here
        // even though TrongChan accepts zero.
        if (!(khoangCach > 1e-9)) { loi = "chiều dài phải lớn hơn 0."; return false; }
        var a = Math.Min(p.MinAngle, p.MaxAngle);
        var b = Math.Max(p.MinAngle, p.MaxAngle);
        // The remainder keeps the dividend's sign, so a negative difference is lifted back into
        // 0..360; e.g. range 350..370 and angle 5 gives (5-350)%360 = -345, then 15, and 350+15 =
        // 365 passes.
        var rong = (gocDo - a) % 360;
        if (rong < 0) rong += 360;
        // MinAngle and MaxAngle both zero means no angle range was declared, so any angle is
        // accepted.
        if (p.MinAngle != 0 || p.MaxAngle != 0)
        {
            // Chỉ chặn góc khi tham số có khai khoảng góc.
            if (a + rong > b + 1e-9) { loi = $"góc {DinhSo(gocDo)}° ngoài khoảng {DinhSo(Math.Min(p.MinAngle, p.MaxAngle))}°..{DinhSo(Math.Max(p.MinAngle, p.MaxAngle))}° của tham số '{p.Name}'."; return false; }
        }
        loi = "";
        return true;
    }

    /// <summary>Tìm hàng bảng tra theo nhãn (không phân biệt hoa thường); null nếu không có/không hàng.</summary>
    public static BlockLookupRow? TimHang(BlockParameter p, string nhan)
        => string.IsNullOrWhiteSpace(nhan) ? null
            : p.LookupRows?.FirstOrDefault(h => string.Equals(h.Label, nhan.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Liệt kê nhãn hàng của bảng tra để người dùng gõ đúng: "(4/6), (5/10), (8/12), (12/18)".</summary>
    public static string LietKeNhanHang(BlockParameter p)
        => p.LookupRows is { Count: > 0 } ? string.Join(", ", p.LookupRows.Select(h => h.Label)) : "bảng tra này chưa có hàng nào";

    /// <summary>Các tham số bảng tra có hàng mang cột trùng tên tham số đã cho.</summary>
    public static IReadOnlyList<BlockParameter> BangTraDieuKhien(BlockDefinition def, string ten)
        => def.Parameters.Where(p => p.Kind == BlockParamKind.Lookup && p.LookupRows is not null
            && p.LookupRows.Any(h => h.Values is not null && h.Values.Keys.Any(k => string.Equals(k, ten, StringComparison.OrdinalIgnoreCase)))).ToList();

    /// <summary>Ghi giá trị tham số và cập nhật nhãn các bảng tra phụ thuộc nó; trả danh sách thay đổi để hoàn tác.</summary>
    public static List<(string Khoa, bool Da, string Cu)> DatGiaTri(BlockDefinition def, CadBlockReference chen, BlockParameter p, string giaTri)
    {
        var doi = new List<(string, bool, string)>();
        void Ghi(string khoa, string v)
        {
            // The prior state is recorded before overwriting, so undo can tell a key that existed
            // (restore the old text) from one that did not (remove it).
            doi.Add((khoa, chen.ParameterValues.TryGetValue(khoa, out var cu), cu ?? ""));
            chen.ParameterValues[khoa] = v;
        }
        // The parameter itself is written first; the lookup labels recomputed below read this new
        // value through GiaTriDangDung.
        Ghi(p.Name, giaTri);
        // A lookup parameter does not update other lookups' labels, so setting a row label
        // triggers no cascade.
        if (p.Kind != BlockParamKind.Lookup)
        foreach (var cot in BangTraDieuKhien(def, p.Name))
            Ghi(cot.Name, NhanSauChinhTay(def, chen, cot));
        return doi;
    }

    /// <summary>Nhãn của hàng bảng tra đầu tiên khớp mọi giá trị đang dùng; "(tuỳ chỉnh)" nếu bảng không tra
    /// ngược, không có hàng hoặc không hàng nào khớp.</summary>
    public static string NhanSauChinhTay(BlockDefinition def, CadBlockReference chen, BlockParameter bangTra)
    {
        // Only lookups marked for reverse lookup can resolve back to a row label; all others
        // always become "(tuỳ chỉnh)".
        if (!bangTra.ReverseLookup || bangTra.LookupRows is not { Count: > 0 }) return "(tuỳ chỉnh)";
        // A row matches only when every column it names equals the in-use value of the parameter
        // with that name; a column naming no parameter, or a row with no values, never matches.
        var khop = bangTra.LookupRows!.FirstOrDefault(h => { if (h?.Values is not { Count: > 0 } v) return false; foreach (var (k, val) in v) { var p = TimThamSo(def, k); if (!GiaTriTrung(p is null ? null : GiaTriDangDung(chen, p), val)) return false; } return true; });
        return khop is null ? "(tuỳ chỉnh)" : khop.Label;
    }

    private static bool GiaTriTrung(string? a, string? b)
    {
        // A null on either side never matches, including when the parameter has no default value.
        if (a is null || b is null) return false;
        // Numbers compare with a relative tolerance of 1e-6 scaled by at least 1, so "10" and
        // "10.0000001" match; anything not readable as a finite number falls back to a trimmed,
        // case-insensitive text compare.
        return DocSo(a, out var x) && DocSo(b, out var y) && double.IsFinite(x) && double.IsFinite(y)
            ? Math.Abs(x - y) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)))
            : string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cập nhật nhãn các bảng tra phụ thuộc tham số đã cho theo giá trị đang dùng.</summary>
    public static void ChuyenBangTraSangTuyChinh(BlockDefinition def, CadBlockReference chen, string ten)
    {
        foreach (var cot in BangTraDieuKhien(def, ten)) chen.ParameterValues[cot.Name] = NhanSauChinhTay(def, chen, cot);
    }

    /// <summary>Hoàn các thay đổi của <see cref="DatGiaTri"/> theo thứ tự ngược.</summary>
    public static void HoanDatGiaTri(CadBlockReference chen, IEnumerable<(string Khoa, bool Da, string Cu)> doi)
    {
        // Changes are undone newest first, so a key written twice ends at the value it had before
        // the first write.
        foreach (var (khoa, da, cu) in doi.Reverse())
        {
            if (da) chen.ParameterValues[khoa] = cu;
            else chen.ParameterValues.Remove(khoa);
        }
    }

    /// <summary>Giá trị hiện dụng của tham số trên vật cụ thể. Giá trị trong vật thắng giá trị mặc định; giá trị vắng/rỗng dùng default.</summary>
    public static string? GiaTriDangDung(CadBlockReference chen, BlockParameter p)
        => chen.ParameterValues.TryGetValue(p.Name, out var v) && !string.IsNullOrWhiteSpace(v) ? v : p.DefaultValue;

    /// <summary>Mô tả ruột khối thành từng dòng: tham số, hành động, trạng thái hiển thị.</summary>
    public static IReadOnlyList<string> LietKe(BlockDefinition def)
    {
        var dong = new List<string>();
        for (var i = 0; i < def.Parameters.Count; i++)
        {
            var p = def.Parameters[i];
            // Only distance and polar parameters carry length limits in the listing.
            var mota = p.Kind is BlockParamKind.Distance or BlockParamKind.Polar ? MoTaChan(p) : "";   // flip/rotation không chặn
            if (p.Kind == BlockParamKind.Polar && (p.MinAngle != 0 || p.MaxAngle != 0)) mota += $", góc {DinhSo(p.MinAngle)}°..{DinhSo(p.MaxAngle)}°";
            // For lookups this replaces the description entirely instead of appending to it.
            if (p.Kind == BlockParamKind.Lookup) mota = $", {p.LookupRows?.Count ?? 0} hàng ({LietKeNhanHang(p)})";
            if (p.Kind == BlockParamKind.Distance && p.DoTuGiua) mota += ", đo từ giữa";
            dong.Add($"tham số {i + 1}: {p.Name} — {TenLoai(p.Kind)}, mặc định {p.DefaultValue}{mota}");
        }
        for (var i = 0; i < def.Actions.Count; i++)
        {
            var a = def.Actions[i];
            var ids = a.TargetIds.Count == 0 ? "cả khối" : $"{a.TargetIds.Count} vật";
            var extra = a.Kind == BlockActionKind.Stretch ? $", khung ({DinhSo(a.FrameMin.X)},{DinhSo(a.FrameMin.Y)})–({DinhSo(a.FrameMax.X)},{DinhSo(a.FrameMax.Y)})" : "";
            if (a.Kind == BlockActionKind.Scale) extra = $", gốc co ({DinhSo(a.ScaleBase.X)},{DinhSo(a.ScaleBase.Y)})";
            if (a.Kind == BlockActionKind.PolarStretch) extra = $", khung ({DinhSo(a.FrameMin.X)},{DinhSo(a.FrameMin.Y)})–({DinhSo(a.FrameMax.X)},{DinhSo(a.FrameMax.Y)}), {a.RotateIds.Count} vật xoay";
            if (a.Kind == BlockActionKind.Array)
            {
                extra = ", cách nhau " + DinhSo(a.ColumnSize);
                if (!string.IsNullOrWhiteSpace(a.RowParameterName)) extra += ", hàng theo '" + a.RowParameterName + "' cách " + DinhSo(a.RowSize);
            }
            if ((a.Kind is BlockActionKind.Stretch or BlockActionKind.Move) && Math.Abs(a.DistanceMultiplier - 1) > 1e-9)
                extra += ", hệ số " + DinhSo(a.DistanceMultiplier);
            if (a.MovesFlipAxisOf is not null) extra += ", dời trục lật của '" + a.MovesFlipAxisOf + "'";
            dong.Add($"hành động {i + 1}: {TenLoai(a.Kind)} theo '{a.ParameterName}' — {ids}{extra}");
        }
        for (var i = 0; i < def.VisibilityStates.Count; i++)
        {
            var s = def.VisibilityStates[i];
            dong.Add($"trạng thái {i + 1}: {s.Name} — {s.VisibleIds.Count} vật hiện");
        }
        // A single placeholder line is returned when there are no parameters, actions or states,
        // so callers never get an empty list.
        if (dong.Count == 0) dong.Add("chưa khai gì — khối này còn là khối tĩnh.");
        return dong;
    }

    /// <summary>
    /// A missing layer shows as "?" rather than failing.
    /// </summary>
    public static string TenLop(ProjectDocument doc, Entity e)
        => doc.Layers.FirstOrDefault(l => l.Id == e.LayerId)?.Name ?? "?";

    /// <summary>Vật cuối cùng trong ruột khối trúng điểm (tức vật vẽ trên cùng); null nếu không có.</summary>
    public static Entity? ChiVatTrongKhoi(BlockDefinition def, Vec2 diem, double dungSai)
    {
        Entity? truong = null;
        foreach (var e in def.Entities)
            if (e.HitTest(diem, dungSai)) truong = e;
        return truong;
    }
}
