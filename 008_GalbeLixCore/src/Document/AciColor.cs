using System.Globalization;

namespace GalbeLix.Core.Document;

/// <summary>
/// Tra cứu, xác thực và diễn giải mã màu theo bảng màu AutoCAD (ACI): tên màu tiêu chuẩn,
/// màu hiển thị theo lớp, nhãn màu và chuỗi cho biến hệ thống $CECOLOR.
/// </summary>
public static class AciColor
{
    /// <summary>Mã ACI đặc biệt = ByBlock (màu kế thừa từ khối chèn).</summary>
    public const int ByBlock = 0;

    /// <summary>Mã ACI đặc biệt = ByLayer (màu lấy theo lớp, ACI 256).</summary>
    public const int ByLayer = 256;

    /// <summary>
    /// Keep these names in step with Describe and CommonColors. Lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, int> NamedColors =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["BYLAYER"] = ByLayer,
            ["BYBLOCK"] = ByBlock,
            ["RED"] = 1,
            ["YELLOW"] = 2,
            ["GREEN"] = 3,
            ["CYAN"] = 4,
            ["BLUE"] = 5,
            ["MAGENTA"] = 6,
            ["WHITE"] = 7,
        };

    /// <summary>
    /// Diễn giải một chuỗi: tên tiêu chuẩn (RED, BYLAYER, BYBLOCK…) hoặc số ACI 0–256.
    /// </summary>
    public static bool TryParse(string input, out int colorIndex, out string? error)
    {
        colorIndex = ByLayer;
        error = null;
        var trimmed = input.Trim();
        // An empty or whitespace-only input is an error, not BYLAYER.
        if (string.IsNullOrEmpty(trimmed))
        {
            error = "COLOR: cần chỉ số ACI hoặc tên màu.";
            return false;
        }

        // Names are checked before numbers. A miss sets colorIndex to 0, which the number parse
        // below then overwrites.
        if (NamedColors.TryGetValue(trimmed, out colorIndex))
            return true;

        // If the text is neither a name nor an integer, colorIndex is left at 0 (BYBLOCK) even
        // though false is returned. Callers must check the return value.
        if (int.TryParse(trimmed, out colorIndex))
        {
            // 0 and 256 are accepted as numbers, as well as by name.
            if ((colorIndex >= 1 && colorIndex <= 255) || colorIndex == ByBlock || colorIndex == ByLayer)
                return true;

            error = $"COLOR: chỉ số ACI phải 0, 1–255, hoặc 256 (BYLAYER).";
            return false;
        }

        error = $"COLOR: không nhận diện màu '{trimmed}'. Gõ L để xem danh sách.";
        return false;
    }

    /// <summary>
    /// Giải ra màu hiển thị thực tế của thực thể:
    /// <br/>— Nếu mã là 0 (ByBlock) hoặc 256 (ByLayer) → trả màu theo lớp.
    /// <br/>— Ngược lại → trả thẳng màu gốc đã lưu.
    /// </summary>
    public static int ResolveDisplayIndex(int entityColorIndex, int layerColorIndex)
    {
        // ByBlock is shown with the layer color here, not a block color.
        if (entityColorIndex == ByBlock || entityColorIndex == ByLayer)
            return layerColorIndex;
        return entityColorIndex;
    }

    /// <summary>Mô tả tên tiếng Anh của mã màu để hiển thị lên giao diện.</summary>
    public static string Describe(int index)
    {
        // Negative or out-of-range indices are not rejected; they are described as "ACI n".
        return index switch
        {
            ByBlock => "BYBLOCK (0)",
            ByLayer => "BYLAYER (256)",
            1 => "RED (1)",
            2 => "YELLOW (2)",
            3 => "GREEN (3)",
            4 => "CYAN (4)",
            5 => "BLUE (5)",
            6 => "MAGENTA (6)",
            7 => "WHITE (7)",
            _ => $"ACI {index}"
        };
    }

    /// <summary>Danh sách các bộ màu phổ biến dùng cho giao diện chọn nhanh.</summary>
    public static IEnumerable<(string Name, int Index)> CommonColors()
    {
        yield return ("BYLAYER", ByLayer);
        yield return ("BYBLOCK", ByBlock);
        yield return ("RED", 1);
        yield return ("YELLOW", 2);
        yield return ("GREEN", 3);
        yield return ("CYAN", 4);
        yield return ("BLUE", 5);
        yield return ("MAGENTA", 6);
        yield return ("WHITE", 7);
    }

    /// <summary>
    /// Chuyển đổi mã ACI sang chuỗi hợp lệ cho biến hệ thống $CECOLOR (yêu cầu ghi là "BYLAYER"/"BYBLOCK" cho 2 màu đặc biệt 256/0).
    /// </summary>
    public static string ToCeColorString(int index)
    {
        return index switch
        {
            ByLayer => "BYLAYER",
            ByBlock => "BYBLOCK",
            _ => index.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Như TryParse nhưng kiểm tra giới hạn ACI phù hợp với biến hệ thống $CECOLOR (0, 1–255, hay 256).
    /// </summary>
    public static bool TryParseCeColor(string input, out int colorIndex, out string? error)
    {
        if (!TryParse(input, out colorIndex, out error))
        {
            // TryParse messages start with "COLOR:", so the same text is reused under the CECOLOR
            // prefix.
            error = error?.Replace("COLOR:", "CECOLOR:", StringComparison.Ordinal) ?? "CECOLOR: không hợp lệ.";
            return false;
        }

        if ((colorIndex >= 1 && colorIndex <= 255) || colorIndex == ByBlock || colorIndex == ByLayer)
            return true;

        error = "CECOLOR: chỉ số ACI phải 0 (BYBLOCK), 1–255, hoặc 256 (BYLAYER).";
        return false;
    }
}
