/*
 * Saves and reloads drafting options as a text file of Name=value lines in
 * CaiDatBatDiemDaLuu.ThuMucGoc. It finds the options by reflection over the public read-write
 * instance properties of OptionsForm. Luu writes only the values that differ from a form built
 * from fresh DraftingSettings. ApDung reads the file into a form, restores any property that
 * KiemTra names, and hands the result to GhiVao. Both methods swallow every exception, so a failed
 * save or load leaves the built-in values in place.
 */
using System.Globalization;
using System.Reflection;

namespace GalbeLix.Core.Drafting;

public static class CaiDatTuyChonDaLuu
{
    public const string TenTep = "tuy-chon.txt";

    private static string DuongDanTep
        => Path.Combine(CaiDatBatDiemDaLuu.ThuMucGoc, TenTep);

    /// <summary>
    /// Both directions use this one property set: only properties with a getter and a setter, so
    /// every name written can be assigned on load and every name loaded can be read back.
    /// </summary>
    private static IEnumerable<PropertyInfo> CacO()
        => typeof(OptionsForm)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite);

    public static void Luu(DraftingSettings s, double caoChuGhiChuMm, string chuotPhai, bool giaoDienToi)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            var f = OptionsForm.Doc(s, caoChuGhiChuMm, chuotPhai);
            // mau is the baseline: a form built from fresh DraftingSettings, 250 and ContextMenu.
            // A value equal to it is omitted, so on load that property keeps whatever s already
            // holds.
            var mau = OptionsForm.Doc(new DraftingSettings(), 250d, "ContextMenu");

            var dong = new List<string>();
            foreach (var p in CacO())
            {
                // Chuoi yields null for any type other than bool, int or string, so such
                // properties are never written; a bool becomes 1 or 0.
                var giaTri = Chuoi(p.GetValue(f));
                if (giaTri is null || giaTri == Chuoi(p.GetValue(mau)))
                {
                    continue;
                }
                // Values that are over-long or span several lines would break the
                // one-entry-per-line format, so they are dropped instead of written.
                if (giaTri.Length > DoDaiChuoiToiDa || giaTri.Contains('\r') || giaTri.Contains('\n'))
                {
                    continue;
                }
                dong.Add($"{p.Name}={giaTri}");
            }
            // Only the light choice is stored, as GiaoDienToi=0; dark mode writes nothing.
            if (!giaoDienToi)
            {
                dong.Add(KhoaGiaoDienToi + "=0");
            }

            // When nothing differs from the baseline, the file is removed, so the next ApDung
            // returns all nulls instead of reading stale entries. For example, baseline values
            // with giaoDienToi true give an empty list and delete the file.
            if (dong.Count == 0)
            {
                if (File.Exists(DuongDanTep))
                {
                    File.Delete(DuongDanTep);
                }
                return;
            }
            Directory.CreateDirectory(CaiDatBatDiemDaLuu.ThuMucGoc);
            File.WriteAllLines(DuongDanTep, dong);
        }
        catch (Exception)
        {
            // Hệ thống tệp lỗi: lần sau mở lại sẽ lại thiếu tuỳ chọn này,
            // không phải biến bản vẽ thành hỏng. Lỗi được nuốt có chủ ý.
        }
    }

    private const string KhoaGiaoDienToi = "GiaoDienToi";
    // Đủ rộng cho một đường dẫn viết tay, không đủ để bơm phình.
    private const int DoDaiChuoiToiDa = 1024;

    /// <summary>
    /// A null field means the file supplied nothing for that value and the caller keeps its own.
    /// </summary>
    public sealed record KetQua(
        double? CaoChuGhiChuMm,
        string? ChuotPhai,
        bool? GiaoDienToi);

    public static KetQua ApDung(DraftingSettings s, double caoChuGhiChuMm, string chuotPhai)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            if (!File.Exists(DuongDanTep))
            {
                return new KetQua(null, null, null);
            }
            var f = OptionsForm.Doc(s, caoChuGhiChuMm, chuotPhai);
            // A second form built from the same inputs keeps the current values, so any property
            // that KiemTra rejects below can be restored from it.
            var mau = OptionsForm.Doc(s, caoChuGhiChuMm, chuotPhai);
            // The lookup is ordinal, so names in the file must match property names exactly,
            // including case.
            var theoTen = CacO().ToDictionary(p => p.Name, StringComparer.Ordinal);

            bool? toi = null;
            bool coGanTruong = false;

            foreach (var doDong in File.ReadAllLines(DuongDanTep))
            {
                var viTri = doDong.IndexOf('=');
                // Lines with no '=' or with an empty name are skipped. The split is at the first
                // '=', so a value may itself contain '='.
                if (viTri <= 0)
                {
                    continue;
                }
                var ten = doDong[..viTri].Trim();
                var giaTri = doDong[(viTri + 1)..].Trim();

                if (ten == KhoaGiaoDienToi)
                {
                    // Values other than exactly 0 or 1 are ignored; if the key appears more than
                    // once, the last valid line wins.
                    if (giaTri == "0")
                    {
                        toi = false;
                    }
                    else if (giaTri == "1")
                    {
                        toi = true;
                    }
                    continue;
                }
                // Unknown names and values longer than DoDaiChuoiToiDa are skipped silently.
                if (giaTri.Length > DoDaiChuoiToiDa || !theoTen.TryGetValue(ten, out var pro))
                {
                    continue;
                }
                if (TryGan(pro, f, giaTri))
                {
                    coGanTruong = true;
                }
            }

            if (!coGanTruong)
            {
                // Không dòng nào gán được: chỉ trả lại lựa chọn giao diện tối.
                return new KetQua(null, null, toi);
            }

            // Tệp tuỳ chọn sửa tay được. Ô nào KiemTra báo sai thì trở về
            // giá đang có; các ô còn lại vẫn có hiệu lực.
            foreach (var ten in f.KiemTra())
            {
                if (theoTen.TryGetValue(ten, out var pro))
                {
                    pro.SetValue(f, pro.GetValue(mau));
                }
            }

            // GhiVao receives s and a fresh AppGhi. The returned height and right-click values are
            // read from that AppGhi, while the dark-mode flag comes from the file alone.
            var g = new OptionsForm.AppGhi();
            f.GhiVao(s, g);
            return new KetQua(g.CaoChuGhiChuMm, g.ChuotPhai, toi);
        }
        catch (Exception)
        {
            // Tệp hỏng hoặc không đọc được: nuốt, mặc định dựng sẵn giữ nguyên.
            return new KetQua(null, null, null);
        }
    }

    /// <summary>
    /// This is the same encoding that TryGan accepts: bool as 1 or 0, int in invariant culture,
    /// string unchanged.
    /// </summary>
    private static string? Chuoi(object? v) => v is bool b ? b ? "1" : "0"
        : v is int n ? n.ToString(CultureInfo.InvariantCulture) : v as string;

    private static bool TryGan(PropertyInfo p, OptionsForm f, string giaTri)
    {
        // Nullable properties are handled as their underlying type.
        var kieu = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        if (kieu == typeof(bool))
        {
            if (giaTri is not ("0" or "1"))
            {
                return false;
            }
            p.SetValue(f, giaTri == "1");
            return true;
        }
        if (kieu == typeof(int))
        {
            // Only an optional leading sign is allowed, so 1,000 or 2.5 fails; surrounding spaces
            // were already trimmed.
            if (!int.TryParse(giaTri, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
            {
                return false;
            }
            // For example, KhauDo=0 fails the range check, so KhauDo keeps its current value.
            if (!TrongMien(p.Name, n))
            {
                return false;
            }
            p.SetValue(f, n);
            return true;
        }
        if (kieu == typeof(string))
        {
            // ChuotPhai accepts exactly Enter or ContextMenu, case-sensitive.
            if (p.Name == "ChuotPhai" && giaTri is not ("Enter" or "ContextMenu"))
            {
                return false;
            }
            p.SetValue(f, giaTri);
            return true;
        }
        // Properties of any other type cannot be loaded from the file.
        return false;
    }

    // Miền hợp lệ của từng ô số; giá ngoài miền bị bỏ ngay khi đọc tệp.
    private static bool TrongMien(string ten, int n) => ten switch
    {
        "KhauDo" => n is >= 1 and <= 50,
        "CoDauBat" => n is >= 1 and <= 32,
        "OBatVat" => n is >= 1 and <= 50,
        "CoGrip" => n is >= 1 and <= 32,
        "MauLuoi" or "MauDauBat" or "MauChuThap" or "MauDuongDo" => n is >= 0 and <= 0xFFFFFF,
        "MauGripNen" or "MauGripVien" => n is >= 0 and <= 255,
        _ => true,
    };
}
