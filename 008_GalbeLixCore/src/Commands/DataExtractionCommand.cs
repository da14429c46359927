/*
 * Counts entities grouped by entity type and layer name. It takes the current selection, or all
 * active entities when nothing is selected. The table is then printed to the command line or
 * written as CSV. Extract feeds both paths: Enter prints the rows through OnEnter, while a typed
 * path in OnText writes a header row plus one row per group.
 */
using GalbeLix.Core.Standards;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DATAEXTRACTION (DATAEXTRACT): bảng thống kê đối tượng theo loại và lớp (đối tượng chọn sẵn, không thì cả tầng) —
/// Enter in ra dòng lệnh, đường dẫn .csv thì ghi tệp.
/// </summary>
public sealed class DataExtractionCommand : CadCommandBase
{
    public override string Name => "DATAEXTRACTION";

    public override void Start(CommandContext ctx)
    {
        ExpectsFreeText = true;
        Prompt = "Tệp CSV để ghi (Enter = in ra dòng lệnh):";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var rows = Extract(ctx);
        ctx.Msg($"DATAEXTRACTION: {rows.Sum(r => r.Count)} đối tượng.");
        foreach (var r in rows) ctx.Msg($"  {r.Type,-20} {r.Layer,-20} {r.Count}");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var path = SaveAsCommand.NormalizePath(text);
        // A path that normalises to empty falls back to printing, the same as Enter. A name
        // without an extension gets .csv, so 'report' becomes 'report.csv'.
        if (path.Length == 0) return OnEnter(ctx);
        if (Path.GetExtension(path).Length == 0) path += ".csv";
        var rows = Extract(ctx);
        var csv = string.Join(Environment.NewLine,
            new[] { CsvGhi.Dong(["Loai", "Lop", "SoLuong"]) }
                .Concat(rows.Select(r => CsvGhi.Dong([r.Type, r.Layer, r.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)]))));
        try { CsvGhi.GhiTep(path, csv + Environment.NewLine); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Msg("DATAEXTRACTION: không ghi được tệp — " + ex.Message);
            // A failed write keeps the command active so another path can be typed. Only IO and
            // permission errors are caught here.
            return CommandResult.Continue;
        }
        ctx.Msg($"DATAEXTRACTION: đã ghi {rows.Count} dòng ra {path}.");
        return CommandResult.Completed;
    }

    /// <summary>Số đối tượng theo (loại, lớp), sắp theo loại rồi lớp.</summary>
    public static List<(string Type, string Layer, int Count)> Extract(CommandContext ctx)
    {
        var doc = ctx.Document;
        var chon = doc.SelectedEntities().ToList();
        // The selection takes priority. An empty selection means the whole active entity set, so
        // no rows result only when both are empty. Rows are sorted by type and then by layer,
        // ignoring case.
        var vat = chon.Count > 0 ? chon : doc.ActiveEntities.ToList();
        return vat.GroupBy(e => (Type: e.EntityType, Layer: EntityFingerprint.LayerNameOf(doc, e.LayerId)))
            .Select(g => (g.Key.Type, g.Key.Layer, g.Count()))
            .OrderBy(r => r.Type, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Layer, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
