/*
 * Builds CSV schedules of doors, windows and slabs from the document's model entities. Text cells
 * go through CsvGhi.O, numbers use the invariant culture, and files are written as UTF-8 with a
 * BOM. BuildSlabCsv returns the text on its own, and ExportSlabs writes that same text to disk.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.IO;

/// <summary>Xuất bảng thống kê ra CSV đúng nghĩa (UTF-8 BOM để mở thẳng trên Excel tiếng Việt).</summary>
public static class ScheduleExporter
{
    /// <summary>Doors & Windows — tag có sẵn hoặc đánh số tự động (D**/W**).</summary>
    public static void ExportDoorsWindows(ProjectDocument doc, string csvPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Type,Tag,Style,WidthMm,HeightMm,SillMm,HostWallId,Level,Parameter");
        // Every row gets the active level's name, not the entity's own level, and an empty cell
        // when no level is active.
        var level = doc.ActiveLevel?.Name ?? "";
        // The counter only advances for untagged openings, so tags "", "A", "" become D1, A, D2.
        int i = 1;
        foreach (var d in doc.ModelEntities.OfType<AecDoor>())
            sb.AppendLine(Row("Door", Tag(d.Tag, "D", ref i), d, level));
        // Reset so windows are numbered from W1, independently of the doors.
        i = 1;
        foreach (var w in doc.ModelEntities.OfType<AecWindow>())
            sb.AppendLine(Row("Window", Tag(w.Tag, "W", ref i), w, level));
        File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>Bảng sàn — số liệu + khối lượng bê tông cho chốt khối lượng.</summary>
    public static void ExportSlabs(ProjectDocument doc, string csvPath) =>
        File.WriteAllText(csvPath, BuildSlabCsv(doc), Encoding.UTF8);

    public static string BuildSlabCsv(ProjectDocument doc)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Type,Tag,Style,AreaM2,GrossAreaM2,OpeningAreaM2,OpeningCount,ThicknessMm,TopOffsetMm,ConcreteM3,Level");
        var level = doc.ActiveLevel?.Name ?? "";
        int i = 1;
        // Totals are summed in mm² and converted only when written, so rounding happens once.
        double thuan = 0, gross = 0, lo = 0, khoi = 0;
        int slLo = 0;
        foreach (var s in doc.ModelEntities.OfType<AecSlab>())
        {
            thuan += s.AreaMm2;
            gross += s.GrossAreaMm2;
            lo += s.OpeningAreaMm2;
            khoi += s.ConcreteVolumeM3;
            slLo += s.Openings.Count;
            sb.AppendLine(string.Join(',',
                Field("Slab"), Field($"S{i++}"), Field(s.StyleName),
                Num(s.AreaMm2 / 1_000_000, "0.###"), Num(s.GrossAreaMm2 / 1_000_000, "0.###"),
                Num(s.OpeningAreaMm2 / 1_000_000, "0.###"), Num(s.Openings.Count),
                Num(s.ThicknessMm, "0.###"), Num(s.TopOffsetMm, "0.###"),
                Num(s.ConcreteVolumeM3, "0.###"), Field(level)));
        }
        // A single TOTAL row follows the slabs, with its thickness and offset cells left blank.
        sb.AppendLine(string.Join(',',
            Field("TOTAL"), Field(""), Field(""),
            Num(thuan / 1_000_000, "0.###"), Num(gross / 1_000_000, "0.###"), Num(lo / 1_000_000, "0.###"), Num(slLo),
            Field(""), Field(""), Num(khoi, "0.###"), Field(level)));
        return sb.ToString();
    }

    /// <summary>Tag nếu đã có (door/window do Architect gõ tay), không thì auto-numbering.</summary>
    private static string Tag(string tag, string prefix, ref int counter)
        => string.IsNullOrWhiteSpace(tag) ? $"{prefix}{counter++}" : tag;

    /// <summary>
    /// Width, height and sill have no format, so they are written at full precision; only Parameter
    /// is rounded to three decimals.
    /// </summary>
    private static string Row(string type, string tag, AecHostedOpening o, string level) =>
        string.Join(',',
            Field(type), Field(tag), Field(o.StyleName),
            Num(o.Width), Num(o.HeightMm), Num(o.SillMm), Field(o.HostWallId.ToString()),
            Field(level), Num(o.Parameter, "0.###"));

    /// <summary>
    /// The invariant culture always uses '.' as the decimal mark, so numbers never add an extra
    /// comma that would split a CSV cell.
    /// </summary>
    private static string Num(double value, string? format = null) =>
        format is null ? value.ToString(CultureInfo.InvariantCulture) : value.ToString(format, CultureInfo.InvariantCulture);

    private static string Field(string value) => CsvGhi.O(value);
}
