using System.Globalization;
using System.IO;

namespace GalbeLix.Core.Document;

// 15 kiểu chuẩn ACAD; nhịp trong bảng đổi sang mm = nhịp × 25.4 / 24.
public static class LinetypeCatalog
{
    /// <summary>
    /// Converts table units to mm; example 12 becomes 12 × 25.4 / 24 = 12.7, and a negative gap
    /// stays negative.
    /// </summary>
    private static List<double> Nhip(double[] mau)
    {
        // Tính bằng decimal để tránh sai số nhị phân.
        var ds = new List<double>();
        // Decimal arithmetic keeps values like 12.7 exact before the final cast to double.
        ds.AddRange(mau.Select(v => (double)((decimal)v * 25.4m / 24.0m)));
        return ds;
    }

    /// <summary>
    /// Zero entries are dots and negative entries are gaps; CONTINUOUS has an empty pattern, so its
    /// cycle is 0.
    /// </summary>
    private static readonly (string Name, string Desc, double[] Pat)[] DungSan = new[]
    {
        ("CONTINUOUS", "Nét liền ______________________", Array.Empty<double>()),
        ("DASHED", "Nét đứt __ __ __ __ __ __ __", new[] { 12.0, -6.0 }),
        ("HIDDEN", "Nét khuất _ _ _ _ _ _ _ _ _ _", new[] { 6.0, -3.0 }),
        ("CENTER", "Nét tim ____ _ ____ _ ____ _", new[] { 30.0, -6.0, 6.0, -6.0 }),
        ("DASHDOT", "Nét gạch chấm __ . __ . __ .", new[] { 12.0, -6.0, 0.0, -6.0 }),
        ("DOT", "Nét chấm . . . . . . . . . .", new[] { 0.0, -6.0 }),
        ("DIVIDE", "Nét chia __ . . __ . . __ . .", new[] { 12.0, -6.0, 0.0, -6.0, 0.0, -6.0 }),
        ("PHANTOM", "Nét bóng ____ _ _ ____ _ _", new[] { 30.0, -6.0, 6.0, -6.0, 6.0, -6.0 }),
        ("BORDER", "Nét biên __ __ . __ __ . __ __", new[] { 12.0, -6.0, 12.0, -6.0, 0.0, -6.0 }),
        ("DASHED2", "Nét đứt mảnh _ _ _ _ _ _ _ _", new[] { 6.0, -3.0 }),
        ("DASHEDX2", "Nét đứt thưa ____ ____ ____", new[] { 24.0, -12.0 }),
        ("CENTER2", "Nét tim mảnh __ _ __ _ __ _", new[] { 15.0, -3.0, 3.0, -3.0 }),
        ("CENTERX2", "Nét tim thưa ________ __ ________", new[] { 60.0, -12.0, 12.0, -12.0 }),
        ("HIDDEN2", "Nét khuất mảnh _ _ _ _ _ _ _", new[] { 3.0, -1.5 }),
        ("HIDDENX2", "Nét khuất thưa __ __ __ __", new[] { 12.0, -6.0 }),
    };

    public static bool TryGet(string name, out LinetypeDefinition definition)
    {
        // Null or padded names are trimmed and matched ignoring case, but the returned Name keeps
        // the catalogue spelling.
        var key = (name ?? "").Trim();
        foreach (var record in DungSan)
        {
            if (!record.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            // A fresh definition and list are built on each call, so callers may change the result
            // without altering the table.
            definition = new LinetypeDefinition
            {
                Name = record.Name,
                Description = record.Desc,
                Pattern = Nhip(record.Pat),
            };
            return true;
        }
        // On a miss the out value is an empty definition, never null.
        definition = new LinetypeDefinition();
        return false;
    }

    public static IEnumerable<string> Names => DungSan.Select(d => d.Name);

    public static IReadOnlyList<LinetypeDefinition> All()
        => DungSan.Select(d => new LinetypeDefinition
        {
            Name = d.Name,
            Description = d.Desc,
            Pattern = Nhip(d.Pat),
        }).ToList();

    // ========================================================================
    // Đọc file .lin: mỗi mục "*tên,mô tả", nhịp ở dòng "A,..." kế tiếp.
    // Tên trùng (không phân biệt hoa thường) chỉ lấy mục đầu tiên.
    // ========================================================================

    public static IReadOnlyList<LinetypeDefinition> ReadAll(string path)
    {
        var list = new List<LinetypeDefinition>();
        // A missing or unreadable file gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return list;
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (IOException) { return list; }
        catch (UnauthorizedAccessException) { return list; }

        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            // Only lines starting with '*' begin an entry; pattern lines are read through the
            // lookahead below.
            if (!t.StartsWith('*')) continue;
            int comma = t.IndexOf(',');
            // A header without a comma takes the whole rest of the line as the name and leaves the
            // description empty.
            var name = (comma >= 0 ? t.Substring(1, comma - 1) : t.Substring(1)).Trim();
            // HashSet.Add returns false for a repeat, so the first entry with a given name wins.
            if (name.Length == 0 || !taken.Add(name)) continue;  // *tên,mô tả
            string desc = comma >= 0 ? t.Substring(comma + 1).Trim() : "";

            // Nhịp: dòng KẾ TIẾP "A,..." — không có thì nét liền.
            var pattern = new List<double>();
            // Only the very next line is tried; if it is missing or invalid the entry is kept with
            // an empty, continuous pattern.
            if (i + 1 < lines.Length && TryParsePattern(lines[i + 1], out var p)) pattern = p;

            list.Add(new LinetypeDefinition { Name = name, Description = desc, Pattern = pattern });
        }
        return list;
    }

    // "A" + number list. Shape definitions are explicitly not read.
    public static bool TryParsePattern(string text, out List<double> pattern)
    {
        pattern = new List<double>();
        var t = (text ?? "").Trim();
        // The alignment prefix must be exactly "A," with A in either case; anything else is
        // rejected.
        if (t.Length < 2 || (t[0] != 'A' && t[0] != 'a') || t[1] != ',') return false;
        bool inBracket = false;
        foreach (var raw in t[2..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Bracketed text or shape segments are skipped, together with the pieces split on
            // their inner commas up to the closing bracket.
            if (inBracket || raw.StartsWith('['))
            {
                inBracket = !raw.EndsWith(']');
                continue;
            }
            // One unreadable or infinite value rejects the whole line; invariant culture keeps '.'
            // as the decimal mark.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) return false;
            pattern.Add(value);
        }
        // A line with no numeric values counts as a failure, not as an empty pattern.
        return pattern.Count > 0;
    }

    /// <summary>
    /// Đọc ĐÚNG 1 kiểu từ file .lin theo TÊN (không phân biệt hoa thường). Nhịp lấy từ dòng
    /// 'A,...' kế tiếp; phần chữ/hình trong ngoặc vuông bị bỏ qua.
    /// </summary>
    public static bool TryReadFile(string path, string name, out LinetypeDefinition definition)
    {
        definition = new LinetypeDefinition();
        var key = (name ?? "").Trim();
        if (key.Length == 0 || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }

        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            if (!t.StartsWith('*')) continue;
            int comma = t.IndexOf(',');
            // Uses the same header rules as ReadAll, so both readers agree on entry names.
            var entryName = (comma >= 0 ? t[1..comma] : t[1..]).Trim();   // *tên,mô tả
            if (!entryName.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            string desc = comma >= 0 ? t[(comma + 1)..].Trim() : "";   // mô tả SAU dấu phẩy
            var pattern = new List<double>();
            if (i + 1 < lines.Length && TryParsePattern(lines[i + 1], out var p)) pattern = p;
            // Returns the first matching entry; the name keeps the file's spelling, not the
            // requested case.
            definition = new LinetypeDefinition { Name = entryName, Description = desc, Pattern = pattern };
            return true;
        }
        return false;
    }
}
