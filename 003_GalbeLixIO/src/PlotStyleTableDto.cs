using System.Globalization;
using System.Text.Json.Serialization;
using GalbeLix.Core.Document;

namespace GalbeLix.IO;

/// <summary>
/// Bản DTO thư viện kiểu nét in (<see cref="PlotStyleTable"/>) cho JSON. "Chạy xẻ" — xem
/// <see cref="PlotStyleRunDto"/> — gộp liên tiếp các chỉ số màu in ra cùng kiểu thay vì liệt kê cả 256 ô.
/// </summary>
public sealed class PlotStyleTableDto
{
    /// <summary>Tên bảng kiểu nét.</summary>
    public string Name { get; set; } = "";

    /// <summary>Các đoạn chỉ số màu in, đã gộp "chạy xẻ". Rỗng = toàn ô mặc định.</summary>
    public List<PlotStyleRunDto> Rows { get; set; } = new();

    /// <summary>Đóng gói bảng <paramref name="table"/>.</summary>
    public static PlotStyleTableDto From(PlotStyleTable table)
    {
        var dto = new PlotStyleTableDto { Name = table.Name };
        PlotStyleRunDto? current = null;
        // Keys are filtered to valid colour indices and sorted so that runs can only grow upward;
        // without the ordering, adjacent indices would not be met in sequence and would never
        // merge.
        foreach (int index in table.Entries.Keys.Where(PlotStyleTable.IsValidColorIndex).OrderBy(i => i))
        {
            var entry = table.Entries[index];
            // A run is extended only when the next index follows directly after its end and has
            // the same colour, lineweight and linetype. For example, indices 1–7 with the same
            // style become one run From 1, To 7, while a gap at 8 starts a new run at 9.
            if (current is not null && current.End + 1 == index && current.CungCachIn(entry))
            {
                // Setting To also moves End, so the next iteration compares against the new end of
                // the run.
                current.To = index;    // chỉ số liền kề, cùng kiểu in → kéo dài đoạn đó (chạy xẻ)
                continue;
            }

            // A new run starts with To left null, so a single-index run writes only From.
            current = PlotStyleRunDto.Tao(index, entry);
            dto.Rows.Add(current);
        }
        return dto;
    }

    /// <summary>Dựng lại đối tượng runtime; chỉ số màu ngoài 1–255 bị bỏ qua.</summary>
    public PlotStyleTable ToTable()
    {
        var table = new PlotStyleTable { Name = Name };
        foreach (var row in Rows)
        {
            // Ranges read from the file are clamped to 1–255, so a run such as From 0, To 300
            // fills only indices 1 through 255.
            int from = Math.Max(row.From, 1);
            // When To is missing, the run covers just From. If From is greater than To after
            // clamping, the loop never runs and the row adds nothing.
            int to = Math.Min(row.To ?? row.From, 255);
            for (int index = from; index <= to; index++)
                table.Entries[index] = row.ToEntry(index);
        }
        return table;
    }
}

/// <summary>
/// Một đoạn "chạy xẻ" của thư viện kiểu nét in (<see cref="PlotStyleTableDto"/>) — những chỉ số màu in liên
/// tiếp, cùng màu in/độ dày nét/kiểu nét. Một đoạn chỉ ghi các trường <i>khác</i> mặc định (<c>PlotColor</c>
/// null = không đổi màu in, <c>LineweightMm</c> 0, <c>Linetype</c> mặc định), nên một dải màu cùng kiểu chỉ
/// chiếm vài chục byte thay vì lặp lại cho từng ô 1–255.
/// </summary>
public sealed class PlotStyleRunDto
{
    /// <summary>Chỉ số màu in đầu đoạn (AutoCAD Color Index có hiệu lực, 1–255).</summary>
    public int From { get; set; }

    /// <summary>Chỉ số màu in cuối đoạn; null = cùng <see cref="From"/>. Các chỉ số liên tiếp cùng kiểu in
    /// (<see cref="PlotColor"/>/<see cref="LineweightMm"/>/<see cref="Linetype"/>) gộp lại một đoạn.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? To { get; set; }

    /// <summary>Màu in mã hoá "#RRGGBB" (null = không đổi màu in — giữ màu gốc của nét).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlotColor { get; set; }

    /// <summary>Độ dày nét in theo mm (0 = mặc định, không ghi ra).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double LineweightMm { get; set; }

    /// <summary>Kiểu nét in (giá trị mặc định không ghi ra).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public PlotLinetype Linetype { get; set; }

    /// <summary>Chỉ số cuối đoạn — <see cref="To"/> hoặc, khi null, chính <see cref="From"/>.</summary>
    internal int End => To ?? From;

    /// <summary>Tạo đoạn đứng riêng cho một chỉ số màu.</summary>
    public static PlotStyleRunDto Tao(int index, PlotStyleEntry entry)
        => new()
        {
            From = index,
            PlotColor = ToHex(entry.PlotColor),
            LineweightMm = entry.LineweightMm,
            Linetype = entry.Linetype,
        };

    /// <summary>Đoạn này có cùng màu in/độ dày nét/kiểu nét với <paramref name="entry"/> — dùng lúc gộp chỉ
    /// số màu liền kề.</summary>
    internal bool CungCachIn(PlotStyleEntry entry)
        => PlotColor == ToHex(entry.PlotColor)
           && LineweightMm == entry.LineweightMm
           && Linetype == entry.Linetype;

    /// <summary>Gói lại thành kiểu in runtime cho chính chỉ số màu <paramref name="colorIndex"/>.</summary>
    internal PlotStyleEntry ToEntry(int colorIndex)
        => new()
        {
            ColorIndex = colorIndex,
            PlotColor = ParseHex(PlotColor),
            LineweightMm = LineweightMm,
            Linetype = Linetype,
        };

    /// <summary>
    /// A null colour stays null, which keeps the PlotColor field out of the JSON and means the
    /// original stroke colour is kept.
    /// </summary>
    private static string? ToHex(PlotRgb? rgb) => rgb?.ToHex();

    /// <summary>
    /// Text that is blank, is not exactly six hex digits after trimming and removing the leading
    /// '#', or contains a pair that does not parse, all give null. So a malformed colour becomes
    /// "no plot colour" instead of an error.
    /// </summary>
    private static PlotRgb? ParseHex(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string hex = text.Trim().TrimStart('#');
        if (hex.Length != 6)
            return null;
        return byte.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte r)
               && byte.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte g)
               && byte.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b)
            ? new PlotRgb(r, g, b)
            : null;
    }
}
