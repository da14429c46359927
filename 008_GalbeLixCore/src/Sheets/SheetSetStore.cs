using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalbeLix.Core.Sheets;

/// <summary>
/// Reads and writes a document's sheet set as a JSON <c>.mpset</c> file saved next to the drawing
/// (storage form: <see cref="SheetSetDto"/>; object model: <see cref="SheetSet"/>).
/// </summary>
public static class SheetSetStore
{
    /// <summary>Extension of sheet set files.</summary>
    public const string FileExtension = ".mpset";

    /// <summary>Format version written to «PhienBan».</summary>
    public const int FormatVersion = 1;

    /// <summary>
    /// No naming policy is set, so the DTO property names are the JSON keys exactly as written and
    /// must match case on read. Renaming a property changes the file format, and older files then
    /// lose that value on load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Write every property, including those holding default values.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    // --------------------------------------------------------------------------------
    // Conversion between object and JSON
    // --------------------------------------------------------------------------------

    /// <summary>Converts a <see cref="SheetSet"/> to <c>.mpset</c> JSON.</summary>
    public static string Serialize(SheetSet set) =>
        JsonSerializer.Serialize(SheetSetDto.From(set), Options);

    /// <summary>Builds a <see cref="SheetSet"/> from <c>.mpset</c> JSON. Throws <see cref="JsonException"/> on invalid
    /// JSON and <see cref="InvalidDataException"/> when the content is null; <see cref="TryLoad"/> reports these
    /// as an error text instead.</summary>
    public static SheetSet Deserialize(string json) =>
        (JsonSerializer.Deserialize<SheetSetDto>(json, Options)
         ?? throw new InvalidDataException("Tệp bộ hồ sơ tờ không hợp lệ.")).ToSheetSet();

    // --------------------------------------------------------------------------------
    // Disk read and write
    // --------------------------------------------------------------------------------

    /// <summary>Writes the sheet set to <paramref name="path"/>, creating the folder if needed.</summary>
    public static void Save(SheetSet set, string path)
    {
        // A bare file name such as "B.mpset" gives an empty directory. Directory.CreateDirectory
        // throws on an empty string, so that case is skipped and the file lands in the current
        // folder.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(path, Serialize(set));
    }

    /// <summary>Reads a sheet set from <paramref name="path"/>; throws on failure (see <see cref="TryLoad"/>).</summary>
    public static SheetSet Load(string path) =>
        Deserialize(File.ReadAllText(path));

    /// <summary>Reads a sheet set without throwing for a missing file, invalid JSON, invalid content
    /// (<see cref="InvalidDataException"/>) or I/O and access errors (<see cref="IOException"/> /
    /// <see cref="UnauthorizedAccessException"/>); <paramref name="error"/> then holds the reason.</summary>
    public static bool TryLoad(string path, out SheetSet? set, out string? error)
    {
        // Both outputs are assigned up front so every return path leaves them set.
        set = null;
        error = null;
        try
        {
            // File.Exists also returns false for an invalid path or one the caller may not read,
            // so those cases are reported as a missing file too.
            if (!File.Exists(path))
            {
                error = "Không thấy tệp bộ hồ sơ: " + path;
                return false;
            }
            // If the file is removed after the Exists check, the FileNotFoundException is an
            // IOException and goes through the catch. Exception types outside the filter still
            // propagate.
            set = Load(path);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            error = "Đọc bộ hồ sơ tờ hỏng: " + ex.Message;
            return false;
        }
    }

    /// <summary>Default sheet set path for a drawing: "C:\X\B.dwg" → "C:\X\B.mpset"; empty for a blank path.</summary>
    public static string DefaultPathFor(string drawingPath) =>
        string.IsNullOrWhiteSpace(drawingPath) ? "" : Path.ChangeExtension(drawingPath, FileExtension);
}

/// <summary>
/// Stored form of <see cref="SheetSet"/> and <see cref="SheetRecord"/> in <c>.mpset</c> files;
/// the property names are the file's JSON keys.
/// </summary>
public sealed class SheetSetDto
{
    /// <summary>Format version, <see cref="SheetSetStore.FormatVersion"/>.</summary>
    public int PhienBan { get; set; } = SheetSetStore.FormatVersion;
    /// <summary>Set name.</summary>
    public string Ten { get; set; } = "";
    /// <summary>Sheet number prefix.</summary>
    public string TienTo { get; set; } = "A";
    /// <summary>First sheet number.</summary>
    public int BatDauTu { get; set; } = 1;
    /// <summary>Number of digits of a sheet number.</summary>
    public int SoChuSo { get; set; } = 3;
    /// <summary>Sheets.</summary>
    public List<SheetRecordDto> ToGiay { get; set; } = new();

    /// <summary>Converts a <see cref="SheetSet"/> to its stored form.</summary>
    public static SheetSetDto From(SheetSet set) => new()
    {
        PhienBan = SheetSetStore.FormatVersion,
        Ten = set.Name ?? "",
        TienTo = set.Prefix ?? "",
        BatDauTu = set.StartNumber,
        SoChuSo = set.Digits,
        ToGiay = set.Sheets.Select(SheetRecordDto.From).ToList(),
    };

    /// <summary>Builds a <see cref="SheetSet"/> from the stored form; null sheet entries are skipped.</summary>
    public SheetSet ToSheetSet()
    {
        // A key missing from the file keeps the DTO initializer (TienTo "A", BatDauTu 1, SoChuSo
        // 3), but an explicit JSON null arrives here. That gives an empty prefix, not "A".
        var set = new SheetSet { Name = Ten ?? "", Prefix = TienTo ?? "", StartNumber = BatDauTu, Digits = SoChuSo };
        // A null or missing ToGiay loads as a set with no sheets.
        foreach (var entry in ToGiay ?? new List<SheetRecordDto>())
            if (entry is not null) set.Sheets.Add(entry.ToRecord());
        return set;
    }
}

/// <summary>Stored form of a <see cref="SheetRecord"/> in <c>.mpset</c> files.</summary>
public sealed class SheetRecordDto
{
    /// <summary>Layout name.</summary>
    public string BoCuc { get; set; } = "";
    /// <summary>Sheet number.</summary>
    public string MaTo { get; set; } = "";
    /// <summary>Whether the sheet number was entered by hand.</summary>
    public bool MaToGoTay { get; set; }
    /// <summary>Sheet title.</summary>
    public string TenTo { get; set; } = "";
    /// <summary>Scale.</summary>
    public string TiLe { get; set; } = "";
    /// <summary>Drawn by.</summary>
    public string NguoiVe { get; set; } = "";
    /// <summary>Checked by.</summary>
    public string NguoiKiem { get; set; } = "";
    /// <summary>Date as <c>yyyy-MM-dd</c>; null when unset.</summary>
    public string? Ngay { get; set; }

    /// <summary>
    /// The date is written with the invariant culture and a fixed pattern, so the file reads back
    /// the same whatever the machine's culture. A null date stays null.
    /// </summary>
    public static SheetRecordDto From(SheetRecord s) => new()
    {
        BoCuc = s.LayoutName ?? "",
        MaTo = s.Number ?? "",
        MaToGoTay = s.NumberIsManual,
        TenTo = s.Title ?? "",
        TiLe = s.Scale ?? "",
        NguoiVe = s.DrawnBy ?? "",
        NguoiKiem = s.CheckedBy ?? "",
        Ngay = s.Date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// A Ngay that does not parse as yyyy-MM-dd becomes a null Date instead of failing the load.
    /// </summary>
    public SheetRecord ToRecord() => new()
    {
        LayoutName = BoCuc ?? "",
        Number = MaTo ?? "",
        NumberIsManual = MaToGoTay,
        Title = TenTo ?? "",
        Scale = TiLe ?? "",
        DrawnBy = NguoiVe ?? "",
        CheckedBy = NguoiKiem ?? "",
        Date = ParseDate(Ngay),
    };

    /// <summary>Parses a "yyyy-MM-dd" date to <see cref="DateOnly"/>; null when invalid.</summary>
    public static DateOnly? ParseDate(string? raw) =>
        DateOnly.TryParseExact(raw ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
}
