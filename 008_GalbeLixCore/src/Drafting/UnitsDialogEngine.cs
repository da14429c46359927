namespace GalbeLix.Core.Drafting;

/// <summary>
/// Logic của hộp thoại <c>UNITS</c>: danh sách kiểu độ dài/góc/đơn vị chèn, nhãn độ chính xác
/// <c>LUPREC</c>/<c>AUPREC</c> và góc gốc <c>ANGBASE</c>.
/// </summary>
public static class UnitsDialogEngine
{
    public const int DefaultInsertUnits = 4;

    /// <summary>Thứ tự kiểu độ dài (<c>LUNITS</c>) trong combo.</summary>
    public static readonly IReadOnlyList<int> LengthTypes = [4, 2, 3, 5, 1];

    /// <summary>Thứ tự kiểu góc (<c>AUNITS</c>) trong combo.</summary>
    public static readonly IReadOnlyList<int> AngleTypes = [0, 1, 2, 3, 4];  // Độ/ Độ-phút-giây/ Grad/ Rad/ Surveyor

    /// <summary>Thứ tự đơn vị chèn trong combo.</summary>
    public static readonly IReadOnlyList<int> InsertUnits = [0, 1, 2, 21, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20];

    /// <summary>Các kiểu đơn vị chiếu sáng trong combo.</summary>
    public static readonly IReadOnlyList<int> LightingTypes = [2, 1];

    // Các giá trị AUPREC dùng cho Độ·Phút·Giây và Surveyor.
    private static readonly int[] DmsAuprec = { 0, 2, 4, 5, 6, 7, 8 };

    // 9 mức chính xác (0..8).
    public const int LengthPrecisionCount = 9;

    /// <summary>Số mức AUPREC trong combo theo kiểu góc.</summary>
    public static int AnglePrecisionCount(int angleType) => angleType is UnitFormatter.AngDegMinSec or UnitFormatter.AngSurveyor ? DmsAuprec.Length : LengthPrecisionCount;

    /// <summary>Giá trị AUPREC (0–8) của một chỉ số trong combo AUPREC theo kiểu góc.</summary>
    public static int AuprecFromIndex(int angleType, int index)
    {
        int count = AnglePrecisionCount(angleType);
        // Out-of-range indexes are clamped to the first or last entry.
        int i = Math.Clamp(index, 0, count - 1);
        // DMS and Surveyor go through DmsAuprec, which skips AUPREC 1 and 3 because they print the
        // same as 2 and 4.
        return count == DmsAuprec.Length ? DmsAuprec[i] : i;
    }

    /// <summary>Chỉ số trong combo AUPREC của một giá trị AUPREC.</summary>
    public static int IndexFromAuprec(int angleType, int auprec)
    {
        int p = Math.Clamp(auprec, 0, 8);
        if (AnglePrecisionCount(angleType) != DmsAuprec.Length)
            return p;
        (int kind, int extra) = UnitFormatter.BacDms(p);
        // This is the inverse of AuprecFromIndex; e.g. AUPREC 6 gives (2, 2) and index 4, and
        // AUPREC 1 shares index 1 with 2.
        return kind switch { 1 => 1, 0 => 0, _ => 2 + extra };
    }

    /// <summary>"0" hoặc "0." kèm n chữ số 0.</summary>
    private static string Zeros(int n) => n == 0 ? "0" : "0." + new string('0', n);

    /// <summary>Nhãn 9 mức <c>LUPREC</c> theo kiểu độ dài.</summary>
    public static IReadOnlyList<string> LengthPrecisionLabels(int lengthType)
    {
        var labels = new List<string>(LengthPrecisionCount);
        for (int precision = 0; precision < LengthPrecisionCount; precision++)
        {
            labels.Add(lengthType switch
            {
                UnitFormatter.LenScientific => precision == 0 ? "0E+01" : Zeros(precision) + "E+01",
                UnitFormatter.LenEngineering => precision == 0 ? "0'-0\"" : "0'-" + Zeros(precision) + "\"",
                UnitFormatter.LenArchitectural => precision == 0 ? "0'-0\"" : $"0'-0 1/{1 << precision}\"",
                UnitFormatter.LenFractional => precision == 0 ? "0" : $"0 1/{1 << precision}",
                _ => Zeros(precision),
            });
        }

        return labels;
    }

    /// <summary>Nhãn các mức <c>AUPREC</c> theo kiểu góc: dạng DMS cho Độ·Phút·Giây/Surveyor, còn lại số thập phân kèm "g"/"r".</summary>
    public static IReadOnlyList<string> AnglePrecisionLabels(int angleType)
    {
        var labels = new List<string>();
        if (angleType is UnitFormatter.AngDegMinSec or UnitFormatter.AngSurveyor)
        {
            string dir1 = angleType == UnitFormatter.AngSurveyor ? "N " : "", dir2 = angleType == UnitFormatter.AngSurveyor ? " E" : "";
            for (int i = 0; i < DmsAuprec.Length; i++)
            {
                // Labels follow DmsAuprec order, and each index from 3 on adds one decimal-second
                // digit.
                string dms = i switch { 0 => "0d", 1 => "0d00'", 2 => "0d00'00\"", _ => "0d00'00." + new string('0', i - 2) + "\"" };
                labels.Add(dir1 + dms + dir2);
            }
        }
        else
        {
            string unit = angleType switch { UnitFormatter.AngGrads => "g", UnitFormatter.AngRadians => "r", _ => "" };
            for (int precision = 0; precision < LengthPrecisionCount; precision++)
                labels.Add(Zeros(precision) + unit);
        }

        return labels;
    }

    /// <summary>Phân tích góc gốc (độ) theo văn hoá hiện tại, rồi theo văn hoá bất biến. Rỗng hoặc không hữu hạn trả false.</summary>
    public static bool TryParseBaseAngle(string? text, out double doGoc)
    {
        doGoc = 0;
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return false;
        // The current culture is tried first, so a local decimal comma works, and invariant is the
        // fallback.
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value)
            && !double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            return false;
        // Float style also accepts NaN and infinity symbols, so those are rejected here.
        if (!double.IsFinite(value))
            return false;
        doGoc = value;
        return true;
    }

    /// <summary>Góc gốc có phải một trong bốn hướng chuẩn (0/90/180/270).</summary>
    public static bool IsPresetBase(double doGoc) => doGoc == 0 || doGoc == 90 || doGoc == 180 || doGoc == 270;

    /// <summary>Định dạng góc gốc ("0.########").</summary>
    public static string FormatBaseAngle(double doGoc) =>
        doGoc.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
}
