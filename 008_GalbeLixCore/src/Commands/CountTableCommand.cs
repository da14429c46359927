/*
 * Builds a table or a CSV file of block insert counts in model space, through prompts tracked by
 * _buoc. First the user chooses names (Ten), then gives a table insertion point or picks an option
 * (Diem), then, after X, gives a CSV path (Tep). The chosen rows are kept in _bang. The LA option
 * toggles _theoLop, and HangCuaBang applies that toggle when the table or CSV is finally produced,
 * taking per-layer counts from the document at that moment. Rows are counted by DemKhoi, the table
 * is created by TableCommand.NewTable, and the file is written by CsvGhi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>COUNTTABLE: đếm bản chèn khối trong không gian mô hình rồi dựng bảng
/// CadTable (Tên khối/Số lượng/Lớp) hoặc xuất CSV. Tên khối gõ cách nhau bằng
/// dấu phẩy.</summary>
public sealed class CountTableCommand : CadCommandBase
{
    public const string CauHoiTen =
        "Nhập tên khối cần đưa vào bảng (cách nhau bằng dấu phẩy) hoặc [?] <mọi khối>:";

    public const string CauHoiDiem =
        "Chỉ điểm chèn bảng hoặc [X=Xuất CSV/LA=Tách theo lớp]:";

    public const string CauHoiTep = "Đường dẫn tệp CSV để ghi:";

    /// <summary>
    /// Row 0 of the drawn table; the CSV uses TieuDeCsv instead, with the same three-column order.
    /// </summary>
    public static readonly string[] TieuDeBang = { "Tên khối", "Số lượng", "Lớp" };

    public static readonly string[] TieuDeCsv = { "BLOCK", "COUNT", "LAYER" };

    private enum Buoc { Ten, Diem, Tep }

    private Buoc _buoc;
    /// <summary>
    /// Rows chosen at the name step, one per block name; the list starts empty and is filled before
    /// the Diem step.
    /// </summary>
    private List<DongDemKhoi> _bang = new();
    /// <summary>
    /// Flipped by each LA at the point prompt; false means one row per block name, with all its
    /// layers joined in one cell.
    /// </summary>
    private bool _theoLop;

    public override string Name => "COUNTTABLE";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("COUNTTABLE");
        // With no inserts there is nothing to tabulate, so the command is released before any
        // prompt is set.
        if (DemKhoi.ThayDuocTrongMoHinh(ctx.Document).Bang.Count == 0)
        {
            ctx.Msg("Không gian mô hình chưa có bản chèn khối nào.");
            ctx.Commands?.ReleaseActive();
            return;
        }

        HoiTen();
    }

    private void HoiTen()
    {
        _buoc = Buoc.Ten;
        ExpectsFreeText = true;
        Prompt = CauHoiTen;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.Ten:
                // Enter or blank text accepts the <all blocks> default.
                if (t.Length == 0) return OnEnter(ctx);
                if (t == "?")
                {
                    // '?' only prints the available names; the name prompt stays open.
                    DemKhoi.InBang(ctx, DemKhoi.ThayDuocTrongMoHinh(ctx.Document).Bang);
                    return CommandResult.Continue;
                }

                return ChonTen(ctx, t);

            case Buoc.Diem:
                if (t.Equals("X", System.StringComparison.OrdinalIgnoreCase))
                {
                    _buoc = Buoc.Tep;
                    ExpectsFreeText = true;
                    Prompt = CauHoiTep;
                    return CommandResult.Continue;
                }

                if (t.Equals("LA", System.StringComparison.OrdinalIgnoreCase))
                {
                    // LA is a toggle, so typing it twice returns to one row per block.
                    _theoLop = !_theoLop;
                    ctx.Msg(_theoLop ? "Bảng tách mỗi lớp một hàng." : "Bảng gộp mọi lớp vào một hàng mỗi khối.");
                    return CommandResult.Continue;
                }

                // Any other text at the point prompt is ignored and the prompt stays.
                return CommandResult.Continue;

            case Buoc.Tep:
                return GhiCsv(ctx, t);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.Ten:
                _bang = DemKhoi.ThayDuocTrongMoHinh(ctx.Document).Bang.ToList();
                HoiDiem();
                return CommandResult.Continue;
            // Enter at the file step keeps asking; the command does not end without a path.
            case Buoc.Tep:
                ctx.Msg("COUNTTABLE: cần đường dẫn tệp CSV để ghi.");
                return CommandResult.Continue;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points arriving outside the point step are ignored.
        if (_buoc != Buoc.Diem) return CommandResult.Continue;

        // Rows come from HangCuaBang, so the LA setting chosen at this prompt applies.
        var ban = DungBang(HangCuaBang(ctx), point, ctx);
        LweightCommand.ApplyCurrentLineweight(ban, ctx);
        ctx.AddWithUndo(ban, Name);
        // The summary figures come from _bang, the chosen names, whether or not the rows were
        // split by layer.
        ctx.Msg($"COUNTTABLE — bảng {_bang.Count} khối, {_bang.Sum(d => d.So)} bản chèn.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Mặc định mỗi tên khối một hàng dù vài lớp; bấm LA ở điểm chèn
    /// mới tách mỗi cặp (tên, lớp) thành một hàng.</summary>
    private List<DongDemKhoi> HangCuaBang(CommandContext ctx)
    {
        // Returns the same _bang list, not a copy.
        if (!_theoLop) return _bang;

        var ten = new HashSet<string>(_bang.Select(d => d.Ten), System.StringComparer.OrdinalIgnoreCase);
        // Per-layer counts are read again from the document and kept only for the chosen names.
        // Each row gets a one-layer list, or an empty list when its layer name is empty.
        return DemKhoi.ThayDuocTheoLop(ctx.Document, ctx.Document.ModelEntities).Bang
            .Where(d => ten.Contains(d.Ten))
            .Select(d => new DongDemKhoi(d.Ten, d.So,
                d.Lop.Length > 0 ? new[] { d.Lop } : System.Array.Empty<string>()))
            .ToList();
    }

    private void HoiDiem()
    {
        _buoc = Buoc.Diem;
        ExpectsFreeText = false;
        Prompt = CauHoiDiem;
    }

    private CommandResult ChonTen(CommandContext ctx, string chu)
    {
        var tat = DemKhoi.ThayDuocTrongMoHinh(ctx.Document).Bang.ToDictionary(d => d.Ten,
            System.StringComparer.OrdinalIgnoreCase);
        var chon = new List<DongDemKhoi>();
        foreach (var manh in chu.Split(',', StringSplitOptions.RemoveEmptyEntries
                                             | StringSplitOptions.TrimEntries))
        {
            // One unknown name rejects the whole answer, and the name prompt stays.
            if (!tat.TryGetValue(manh, out var dong))
            {
                ctx.Msg($"Không có bản chèn khối \"{manh}\" trong không gian mô hình.");
                return CommandResult.Continue;
            }

            // Names that differ only in case hit the same dictionary entry, so 'Door, DOOR' yields
            // one row.
            if (!chon.Contains(dong)) chon.Add(dong);
        }

        // Only commas or spaces were typed: nothing is chosen and the prompt stays.
        if (chon.Count == 0) return CommandResult.Continue;
        _bang = chon.OrderBy(d => d.Ten, DemKhoi.SapTen).ToList();
        HoiDiem();
        return CommandResult.Continue;
    }

    public static CadTable DungBang(IReadOnlyList<DongDemKhoi> bang, Vec2 diem, CommandContext ctx)
    {
        // The header row comes first; each data row's layers are joined with ', ' into one cell.
        var hang = new List<string[]> { TieuDeBang };
        hang.AddRange(bang.Select(d => new[]
        {
            d.Ten,
            d.So.ToString(System.Globalization.CultureInfo.InvariantCulture),
            string.Join(", ", d.Lop),
        }));

        var ban = TableCommand.NewTable(diem, hang.Count, TieuDeBang.Length, 1000, 500, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        TableStyleCommand.ApplyCurrentStyle(ban, ctx);
        for (int r = 0; r < hang.Count; r++)
            for (int c = 0; c < hang[r].Length; c++)
                ban.SetCell(r, c, hang[r][c]);

        double cao = ban.EffectiveTextHeightMm(ctx.Document.TableStyles, 250);
        // Finds the longest text in any cell, header included, so the sequence is never empty.
        int ky = hang.SelectMany(h => h).Max(s => s.Length);
        // One width is used for every column, at least 1000. Example: a height of 250 and a
        // 10-character longest cell give 10*250*0.8+250*2=2500.
        ban.CellWidth = Math.Max(1000, ky * cao * 0.8 + cao * 2);
        return ban;
    }

    public static string DungCsv(System.Collections.Generic.IEnumerable<DongDemKhoi> bang)
    {
        var sb = new StringBuilder();
        sb.AppendLine(CsvGhi.Dong(TieuDeCsv));
        foreach (var d in bang)
            sb.AppendLine(CsvGhi.Dong(new[] { d.Ten,
                d.So.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Join(", ", d.Lop) }));
        return sb.ToString();
    }

    private CommandResult GhiCsv(CommandContext ctx, string chu)
    {
        // The path is normalized with the same routine as SaveAs; a blank result keeps the file
        // prompt open.
        var path = SaveAsCommand.NormalizePath(chu);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("COUNTTABLE: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }

        try
        {
            // The CSV follows the LA toggle too, since its rows come from HangCuaBang.
            CsvGhi.GhiTep(path, DungCsv(HangCuaBang(ctx)));
        }
        catch (Exception ex)
        {
            // A write failure is reported and ends the command rather than asking again.
            ctx.Msg("COUNTTABLE: không ghi được tệp — " + ex.Message);
            return CommandResult.Completed;
        }

        ctx.Msg($"COUNTTABLE: đã ghi {_bang.Count} dòng vào {path}");
        return CommandResult.Completed;
    }
}
