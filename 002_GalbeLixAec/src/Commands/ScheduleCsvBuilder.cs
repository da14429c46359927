/*
 * Produces a schedule of the active level's doors, windows and spaces as delimited text, with
 * comma and semicolon entry points both feeding BuildCore. BuildCore writes a fixed ten-column
 * header, then one row per door, window and space, then the grouped totals from AppendTotals.
 * Numbers are written with the invariant culture, and text cells go through CsvGhi.O.
 * BuildUtf8Bytes wraps the same text as UTF-8 bytes, optionally with a byte-order mark.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

public static class ScheduleCsvBuilder
{
  public const string ExcelImportHint =
    "Excel: mở bằng Data > From Text/CSV, encoding UTF-8, chọn dấu phân cách là dấu phẩy. " +
    "File luôn dùng dấu phẩy và số thập phân dùng dấu chấm, kể cả khi máy đặt locale Việt Nam.";

  public static string Build(ProjectDocument doc) => BuildCore(doc, ',');

  public static string BuildSemicolon(ProjectDocument doc) => BuildCore(doc, ';');

  public static byte[] BuildUtf8Bytes(ProjectDocument doc, bool excelBom = true, char delimiter = ',')
  {
    var text = BuildCore(doc, delimiter);
    // GetBytes never emits the preamble, so when excelBom is true the mark is copied in front of
    // the body by hand below.
    var encoding = new UTF8Encoding(excelBom);
    var body = encoding.GetBytes(text);
    if (!excelBom)
      return body;

    var bom = encoding.GetPreamble();
    var bytes = new byte[bom.Length + body.Length];
    System.Buffer.BlockCopy(bom, 0, bytes, 0, bom.Length);
    System.Buffer.BlockCopy(body, 0, bytes, bom.Length, body.Length);
    return bytes;
  }

  private static string BuildCore(ProjectDocument doc, char delimiter)
  {
    var sb = new StringBuilder();
    sb.AppendLine(string.Join(delimiter, "Type", "Tag", "StyleName", "Width", "Height", "Sill", "Count", "SpaceName", "AreaM2", "Level"));

    // Every row carries this same level name, which is empty when there is no active level.
    var level = doc.ActiveLevel?.Name ?? "";
    var doorIndex = 1;
    foreach (var door in doc.ActiveEntities.OfType<AecDoor>())
    {
      // The counter advances only for blank tags, so doors tagged "", "A", "" come out as D1, A,
      // D2.
      var tag = string.IsNullOrWhiteSpace(door.Tag) ? $"D{doorIndex++}" : door.Tag;
      sb.AppendLine(string.Join(delimiter, "Door", Csv(tag, delimiter), Csv(door.StyleName, delimiter),
        Num(door.Width), Num(door.HeightMm), Num(door.SillMm), "1", "", "", Csv(level, delimiter)));
    }

    var windowIndex = 1;
    foreach (var window in doc.ActiveEntities.OfType<AecWindow>())
    {
      var tag = string.IsNullOrWhiteSpace(window.Tag) ? $"W{windowIndex++}" : window.Tag;
      sb.AppendLine(string.Join(delimiter, "Window", Csv(tag, delimiter), Csv(window.StyleName, delimiter),
        Num(window.Width), Num(window.HeightMm), Num(window.SillMm), "1", "", "", Csv(level, delimiter)));
    }

    foreach (var space in doc.ActiveEntities.OfType<AecSpace>())
    {
      // Converts mm² to m² and rounds to at most two decimals, so 12345678 gives "12.35".
      var areaM2 = (space.AreaMm2 / 1_000_000d).ToString("0.##", CultureInfo.InvariantCulture);
      sb.AppendLine(string.Join(delimiter, "Space", "", "", "", "", "", "", Csv(space.SpaceName, delimiter), areaM2, Csv(level, delimiter)));
    }

    AppendTotals(sb, doc, delimiter, level);
    return sb.ToString();
  }

  private static void AppendTotals(StringBuilder sb, ProjectDocument doc, char delimiter, string level)
  {
    // With no doors or windows, no total rows are written at all.
    var openings = doc.ActiveEntities.OfType<AecHostedOpening>().Where(o => o is AecDoor or AecWindow).ToList();
    if (openings.Count == 0) return;
    // Openings with the same kind, style, width, height and sill collapse into one row whose Count
    // column holds the group size. DoorTotal rows sort before WindowTotal rows.
    foreach (var g in openings
      .GroupBy(o => (Type: o is AecDoor ? "DoorTotal" : "WindowTotal", Style: o.StyleName, o.Width, o.HeightMm, o.SillMm))
      .OrderBy(g => g.Key.Type)
      .ThenBy(g => g.Key.Style, StringComparer.Ordinal)
      .ThenBy(g => g.Key.Width))
    {
      sb.AppendLine(string.Join(delimiter, g.Key.Type, "", Csv(g.Key.Style, delimiter), Num(g.Key.Width), Num(g.Key.HeightMm), Num(g.Key.SillMm),
        g.Count().ToString(CultureInfo.InvariantCulture), "", "", Csv(level, delimiter)));
    }
  }

  /// <summary>
  /// Using the invariant culture keeps a dot as the decimal separator, so the separator never
  /// clashes with a comma delimiter.
  /// </summary>
  private static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);

  private static string Csv(string value, char delimiter) => CsvGhi.O(value, delimiter);
}
