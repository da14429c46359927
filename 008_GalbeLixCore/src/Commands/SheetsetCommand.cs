/*
 * Runs the SHEETSET command. Typed text whose first token is not an option is stored as the sheet
 * set path in the drafting settings. An option token instead works on the current drawing's sheet
 * set: it edits numbers, titles, scale, names, dates and prefix, lists the sheets, inserts an
 * index table, prints the whole set to one PDF, or saves and loads the set. The set comes from
 * SheetsSession for the current document and is synced with the document's layouts each time Start
 * runs. Text goes from OnText into ChayTuyChon or SetSheetsetPath. Syntax errors return Continue
 * so the prompt stays open for a retry.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Sheets;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>SHEETSET</c> — quản lý TẬP tờ bản vẽ: danh sách tờ, mã tờ, bảng kê, in cả tập.
/// Bộ hồ sơ lấy theo bản vẽ đang mở (<see cref="Sheets.SheetsSession"/>); mỗi lần mở
/// lệnh thì dãy tờ được đồng bộ với các bố cục của bản vẽ.
/// Gõ đường dẫn để ghi nhận path bộ hồ sơ; gõ một tuỳ chọn (<see cref="OptionBrief"/>)
/// để thao tác trên tập tờ.
/// </summary>
public sealed class SheetsetCommand : CadCommandBase
{
    /// <summary>
    /// Its codes match the 14 entries of the Options set. Adding an option means changing this
    /// text, Options and the switch in ChayTuyChon together.
    /// </summary>
    public const string OptionBrief =
        "[DB=đồng bộ/LK=liệt kê/SX=sắp thứ tự/MA=mã tờ/TT=tên tờ/TL=tỉ lệ/NV=người vẽ/NK=người kiểm/NG=ngày/TP=tiền tố/BK=bảng kê/IN=in cả tập/GT=ghi tệp/MT=mở tệp]";

    /// <summary>
    /// The second state is entered only by the BK option. While it holds, OnPoint and OnText treat
    /// input as the table's insertion point instead of a path or option.
    /// </summary>
    private enum Buoc { Chinh, ChoDiemBangKe }

    /// <summary>
    /// Starts at the first enum value, so points are ignored until BK runs.
    /// </summary>
    private Buoc _buoc;

    public override string Name => "SHEETSET";

    public override void Start(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Đồng bộ dãy tờ mỗi lần mở lệnh.
        SheetSetLayouts.SyncFromDocument(ctx.Document, SheetSetOf(ctx));
        // Trimmed stored path, shown as the default in angle brackets. An empty path is displayed
        // as the placeholder text.
        string current = ResolvePath(ctx.Settings);
        Prompt = $"SHEETSET path/filename hoặc {OptionBrief} <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
        // Printed after the sync above, so the sheet count and manual-number count match the
        // current layouts.
        ctx.Msg(FormatSetStatus(ctx));
    }

    /// <summary>
    /// Enter only reports the stored path and last-run flag, then ends the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Điểm chuột chỉ dùng khi đang chờ điểm đặt bảng kê.
        if (_buoc != Buoc.ChoDiemBangKe) return CommandResult.Continue;
        // The state is reset before inserting, so a second click after the table is placed does
        // nothing.
        _buoc = Buoc.Chinh;
        return ChenBangKe(point, ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated like empty input.
        string input = (text ?? "").Trim();

        // In this state only "x,y" text is accepted. Option names and paths are not recognised
        // until a point is given, for example "100,250" inserts at (100, 250).
        if (_buoc == Buoc.ChoDiemBangKe)
        {
            // Tọa độ x,y — điểm đặt BK.
            if (!TryParsePoint(input, out Vec2 diem))
            {
                ctx.Msg("SHEETSET: cần một điểm đặt bảng kê (chỉ trên màn hình hoặc gõ x,y).");
                return CommandResult.Continue;
            }
            _buoc = Buoc.Chinh;
            return ChenBangKe(diem, ctx);
        }

        // Empty input behaves exactly like pressing Enter.
        if (string.IsNullOrEmpty(input)) return OnEnter(ctx);

        // Từ đầu là tên tuỳ chọn → chạy tuỳ chọn; mọi chuỗi khác là đường dẫn.
        List<string> parts = SheetArgs.Split(input);
        // Only the first token is tested, case-insensitively, so "ma A-01 K1" runs MA. Any other
        // input, spaces included, is passed whole to SetSheetsetPath.
        if (parts.Count > 0 && IsOption(parts[0]))
            return ChayTuyChon(parts, ctx);
        return SetSheetsetPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SHEETSET: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Từ có phải tên tuỳ chọn ([DB=…MT=mở tệp]) không.</summary>
    public static bool IsOption(string token) =>
        Options.Contains((token ?? "").Trim());

    /// <summary>
    /// Case-insensitive lookup. ChayTuyChon upper-cases the token before its switch, so "db" and
    /// "DB" reach the same case.
    /// </summary>
    private static readonly HashSet<string> Options = new(StringComparer.OrdinalIgnoreCase)
    { "DB", "LK", "SX", "MA", "TT", "TL", "NV", "NK", "NG", "TP", "BK", "IN", "GT", "MT" };

    /// <summary>
    /// Dispatches on the upper-cased option. Successful actions return Completed and end the
    /// command. Missing arguments or lookup failures return Continue after a message. BK returns
    /// Continue deliberately, to wait for a point.
    /// </summary>
    private CommandResult ChayTuyChon(List<string> parts, CommandContext ctx)
    {
        SheetSet set = SheetSetOf(ctx);
        switch (parts[0].ToUpperInvariant())
        {
            case "DB":
            {
                // The returned number is the change count reported by the sync, shown alongside
                // the resulting sheet count.
                int changed = SheetSetLayouts.SyncFromDocument(ctx.Document, set);
                ctx.Msg($"SHEETSET: đồng bộ dãy tờ — {changed} thay đổi, {set.Count} tờ.");
                return CommandResult.Completed;
            }
            case "LK":
                foreach (string line in DescribeSheets(set)) ctx.Msg(line);
                return CommandResult.Completed;
            case "SX":
                // Needs a layout name and an integer offset parsed with invariant culture. A
                // leading minus is allowed, so "SX A-02 -1" moves that sheet one place up.
                if (parts.Count < 3 || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int viTri))
                {
                    ctx.Msg("SHEETSET: cú pháp SX <bố cục> <số chỗ dời, âm là lên trên>.");
                    return CommandResult.Continue;
                }
                // A false result leaves the command open with the offset echoed, so the user can
                // retype.
                if (!SheetSetLayouts.Move(ctx.Document, set, parts[1], viTri))
                {
                    ctx.Msg($"SHEETSET: không dời được tờ \"{parts[1]}\" {viTri} chỗ.");
                    return CommandResult.Continue;
                }
                ctx.Msg($"SHEETSET: đã dời \"{parts[1]}\" {viTri} chỗ — mã tờ đã chạy lại.");
                // Thứ tự tờ đổi → vẽ lại ngay.
                ctx.Redraw();
                return CommandResult.Completed;
            case "MA":
                // Mã số trên tờ: gõ tay mã cụ thể hoặc bỏ trống để trả về đánh số
                // tự động.
                if (parts.Count < 2)
                {
                    ctx.Msg("SHEETSET: cú pháp MA <bố cục> <mã tờ>; bỏ trống mã = trả về đánh số tự động.");
                    return CommandResult.Continue;
                }
                // The code is whatever SheetArgs.Rest builds from index 2 on. Only the layout name
                // is required, so "MA A-01" with nothing after it still reaches SetNumber.
                string maTo = SheetArgs.Rest(parts, 2);
                if (!set.SetNumber(parts[1], maTo))
                {
                    ctx.Msg("SHEETSET: không có tờ \"" + parts[1] + "\" trong bộ hồ sơ.");
                    return CommandResult.Continue;
                }
                // The null-forgiving operator relies on a successful SetNumber having found the
                // same layout name. The record is read back to tell whether the result is a manual
                // or an automatic number.
                SheetRecord tMa = set.Find(parts[1])!;
                ctx.Msg(tMa.NumberIsManual
                    ? $"SHEETSET: tờ \"{tMa.LayoutName}\" mang mã gõ tay {tMa.Number} — đánh số lại sẽ không đè lên."
                    : $"SHEETSET: tờ \"{tMa.LayoutName}\" trả về đánh số tự động, mã {tMa.Number}.");
                return CommandResult.Completed;
            case "TT":
                // TT, TL, NV and NK share DatTruong and differ only in the label and the setter
                // lambda that writes the field.
                return DatTruong(parts, ctx, set, "tên tờ", (r, v) => r.Title = v);
            case "TL":
                return DatTruong(parts, ctx, set, "tỉ lệ", (r, v) => r.Scale = v);
            case "NV":
                return DatTruong(parts, ctx, set, "người vẽ", (r, v) => r.DrawnBy = v);
            case "NK":
                return DatTruong(parts, ctx, set, "người kiểm", (r, v) => r.CheckedBy = v);
            case "NG":
            {
                if (parts.Count < 2)
                {
                    ctx.Msg("SHEETSET: cú pháp NG <bố cục> <yyyy-MM-dd>; bỏ trống = xoá ngày.");
                    return CommandResult.Continue;
                }
                SheetRecord? rNg = set.Find(parts[1]);
                if (rNg is null)
                {
                    ctx.Msg("SHEETSET: không có tờ \"" + parts[1] + "\" trong bộ hồ sơ.");
                    return CommandResult.Continue;
                }
                // An empty tail clears the date. Otherwise the text must parse as yyyy-MM-dd, and
                // a failed parse leaves the stored date unchanged.
                string giaTriNg = SheetArgs.Rest(parts, 2);
                if (giaTriNg.Length == 0)
                {
                    rNg.Date = null;
                    ctx.Msg("SHEETSET: đã xoá ngày của tờ \"" + rNg.LayoutName + "\".");
                    return CommandResult.Completed;
                }
                DateOnly? d = SheetRecordDto.ParseDate(giaTriNg);
                if (d is null)
                {
                    ctx.Msg("SHEETSET: ngày \"" + giaTriNg + "\" không đọc được — cần dạng yyyy-MM-dd.");
                    return CommandResult.Continue;
                }
                rNg.Date = d;
                // The typed text is echoed as given, not reformatted from the parsed date.
                ctx.Msg($"SHEETSET: tờ \"{rNg.LayoutName}\" ngày {giaTriNg}.");
                return CommandResult.Completed;
            }
            case "TP":
            {
                // Tiền tố số tờ — gõ rỗng = không tiền tố; đặt xong là đánh mã lại ngay.
                string tienTo = SheetArgs.Rest(parts, 1);
                // The prefix is assigned even when empty, and Renumber runs at once. The reported
                // number is the count Renumber returns.
                set.Prefix = tienTo;
                int tp = set.Renumber();
                ctx.Msg($"SHEETSET: tiền tố mã tờ = \"{(tienTo.Length == 0 ? "(trống)" : tienTo)}\", {tp} tờ đổi mã.");
                return CommandResult.Completed;
            }
            case "BK":
                // Only the state and prompt change here; the table is built later by ChenBangKe,
                // from OnPoint or from "x,y" text in OnText.
                _buoc = Buoc.ChoDiemBangKe;
                Prompt = "Chỉ điểm đặt góc trên trái bảng kê tờ:";
                ctx.Msg($"SHEETSET: bảng kê {set.Count} tờ — chỉ điểm đặt.");
                return CommandResult.Continue;
            case "IN":
                // IN, GT and MT take the whole tail after the option as a raw path.
                return InCaTap(SheetArgs.Rest(parts, 1), ctx, set);
            case "GT":
                return GhiTep(SheetArgs.Rest(parts, 1), ctx, set);
            case "MT":
                return MoTep(SheetArgs.Rest(parts, 1), ctx);
            default:
                ctx.Msg("SHEETSET: chưa hiểu tuỳ chọn \"" + parts[0] + "\".");
                return CommandResult.Continue;
        }
    }

    /// <summary>Các tuỳ chọn đặt một trường của tờ (TT/TL/NV/NK).</summary>
    private static CommandResult DatTruong(List<string> parts, CommandContext ctx, SheetSet set,
                                           string tenTruong, Action<SheetRecord, string> dat)
    {
        // Only the layout name is checked. The value from SheetArgs.Rest is not validated, so an
        // empty tail is stored as given.
        if (parts.Count < 2)
        {
            ctx.Msg($"SHEETSET: cú pháp {parts[0].ToUpperInvariant()} <bố cục> <{tenTruong}>.");
            return CommandResult.Continue;
        }
        SheetRecord? rec = set.Find(parts[1]);
        if (rec is null)
        {
            ctx.Msg("SHEETSET: không có tờ \"" + parts[1] + "\" trong bộ hồ sơ.");
            return CommandResult.Continue;
        }
        string giaTri = SheetArgs.Rest(parts, 2);
        // The setter lambda chosen in ChayTuyChon writes into the record found above.
        dat(rec, giaTri);
        ctx.Msg($"SHEETSET: tờ \"{rec.LayoutName}\" {tenTruong} = \"{giaTri}\".");
        return CommandResult.Completed;
    }

    private CommandResult ChenBangKe(Vec2 diem, CommandContext ctx)
    {
        SheetSet set = SheetSetOf(ctx);
        // The table is built from the set's current contents, so the row count follows the number
        // of sheets at insertion time.
        CadTable table = SheetIndexTable.Build(set, diem, 1600.0, 400.0);
        // Added through the undo path under the label shown, so one undo removes the table.
        ctx.AddWithUndo(table, "Bảng kê tờ");
        // Clears the point prompt that BK set.
        Prompt = "";
        ctx.Msg($"SHEETSET: đã chèn bảng kê {set.Count} tờ ({table.Rows} hàng × {table.Cols} cột).");
        return CommandResult.Completed;
    }

    /// <summary>IN cả tập: <c>IN &lt;path.pdf&gt;</c> — cả tập ra MỘT tệp nhiều trang
    /// (xem <see cref="SheetSetPlot"/>); thiếu đường dẫn thì báo cú pháp.</summary>
    private static CommandResult InCaTap(string rawPath, CommandContext ctx, SheetSet set)
    {
        // Unlike GT and MT, there is no fallback to the stored path: an empty argument only prints
        // the syntax. The PDF path is not saved to settings either.
        string path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SHEETSET: cú pháp IN <đường dẫn .pdf> — cả tập ra một tệp nhiều trang.");
            return CommandResult.Continue;
        }
        SheetSetPlotResult plot = SheetSetPlot.PrintSet(ctx.Document, set, path);
        // On failure the plot result supplies the message, and the command stays open.
        if (!plot.Ok)
        {
            ctx.Msg("SHEETSET: " + plot.Error);
            return CommandResult.Continue;
        }
        ctx.Msg($"SHEETSET: đã in {plot.Pages} tờ vào {path}.");
        return CommandResult.Completed;
    }

    /// <summary>GT/MT — ghi/mở bộ hồ sơ ra tệp.</summary>
    private static CommandResult GhiTep(string rawPath, CommandContext ctx, SheetSet set)
    {
        // Follows the chain in ResolveSetPath, so "GT" with no argument writes to the stored path
        // or, if that is blank, to the default beside the drawing file.
        string path = ResolveSetPath(rawPath, ctx);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SHEETSET: cần đường dẫn tệp bộ hồ sơ để ghi.");
            return CommandResult.Continue;
        }
        // Only IO and access errors are turned into a message; any other exception from Save
        // propagates.
        try { SheetSetStore.Save(set, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ctx.Msg($"SHEETSET: không ghi được {path} — {ex.Message}");
            return CommandResult.Continue;
        }
        // The stored path changes only after a successful save.
        ctx.Settings.SheetsetPath = path;
        ctx.Msg($"SHEETSET: đã ghi bộ hồ sơ {set.Count} tờ vào {path}.");
        return CommandResult.Completed;
    }

    private static CommandResult MoTep(string rawPath, CommandContext ctx)
    {
        string path = ResolveSetPath(rawPath, ctx);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SHEETSET: cần đường dẫn tệp bộ hồ sơ để mở.");
            return CommandResult.Continue;
        }
        // A failed load, or a success flag with a null set, prints the loader's message and leaves
        // the current set in place.
        if (!SheetSetStore.TryLoad(path, out SheetSet? mo, out string ly) || mo is null)
        { ctx.Msg("SHEETSET: " + ly); return CommandResult.Continue; }
        // Bản vẽ nhận bộ mới, rồi thứ tự bố cục theo thứ tự của TẬP.
        SheetsSession.SetSheetSet(ctx.Document, mo);
        // The set is attached to the document first, so the layout reordering that follows works
        // from the loaded set's order.
        SheetSetLayouts.ApplyOrderToDocument(ctx.Document, mo);
        ctx.Settings.SheetsetPath = path;
        ctx.Msg($"SHEETSET: đã mở bộ hồ sơ {mo.Count} tờ từ {path}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đường của bộ hồ sơ khi dùng: tham số → đường SHEETSET đã thiết
    /// lập (<see cref="ResolvePath"/>) → đường mặc định theo tệp bản vẽ
    /// đang mở.</summary>
    private static string ResolveSetPath(string rawPath, CommandContext ctx)
    {
        // Fallback order: an explicit argument, then the trimmed stored path, then SheetSetStore's
        // default for the drawing's file path. A drawing with no file path passes an empty string.
        string path = NormalizePath(rawPath);
        if (!string.IsNullOrWhiteSpace(path)) return path;
        string da = ResolvePath(ctx.Settings);
        if (!string.IsNullOrWhiteSpace(da)) return da;
        return SheetSetStore.DefaultPathFor(ctx.Document.FilePath ?? "");
    }

    /// <summary>Bộ hồ sơ của bản vẽ đang mở (<see cref="SheetsSession"/>).</summary>
    public static SheetSet SheetSetOf(CommandContext ctx) => SheetsSession.SheetSet(ctx.Document);

    /// <summary>Danh sách các tờ, mỗi tờ một dòng.</summary>
    public static List<string> DescribeSheets(SheetSet set)
    {
        // An empty set gives a single explanatory line instead of a header with no entries.
        if (set.Count == 0) return new List<string> { "SHEETSET: bộ hồ sơ chưa có tờ nào." };
        List<string> lines = new() { $"SHEETSET: {set.Count} tờ —" };
        for (int i = 0; i < set.Sheets.Count; i++)
        {
            SheetRecord s = set.Sheets[i];
            string tag = s.NumberIsManual ? " (mã gõ tay)" : "";
            // Numbering follows list position from 1. For example, the first sheet with a manual
            // number gives "1. <number> (mã gõ tay)  <title>  [<layout>]".
            lines.Add($"{i + 1}. {s.Number}{tag}  {s.Title}  [{s.LayoutName}]");
        }
        return lines;
    }

    /// <summary>Dòng tóm tắt trạng thái bộ hồ sơ — in khi mở lệnh.</summary>
    public static string FormatSetStatus(CommandContext ctx)
    {
        SheetSet set = SheetSetOf(ctx);
        // Counts the sheets whose number was typed by hand, which automatic renumbering does not
        // overwrite according to MA's message.
        int gotay = set.Sheets.Count(s => s.NumberIsManual);
        return $"SHEETSET: bộ hồ sơ có {set.Count} tờ, tiền tố \"{(string.IsNullOrEmpty(set.Prefix) ? "(trống)" : set.Prefix)}\", {gotay} mã gõ tay.";
    }

    /// <summary>Điểm "x,y" → toạ độ bản vẽ.</summary>
    public static bool TryParsePoint(string? raw, out Vec2 point)
    {
        // Resets the point first, so a failed parse leaves it at the origin.
        point = Vec2.Zero;
        string[] part = (raw ?? "").Split(',');
        // Exactly one comma is required, so "1,5,2" fails. Under invariant culture the decimal
        // separator is a dot, so "1.5, 2" gives (1.5, 2).
        if (part.Length != 2) return false;
        bool okX = double.TryParse(part[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x);
        bool okY = double.TryParse(part[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y);
        if (!okX || !okY) return false;
        point = new Vec2(x, y);
        return true;
    }

    /// <summary>Hiển thị path hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Replaces a null stored path with an empty string before the status is formatted.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận SHEETSET.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Marks that a path has been recorded; FormatStatus reports this flag as lastRun.
        ctx.Settings.SheetsetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>SHEETSET path — thiết lập path/filename.</summary>
    public static CommandResult SetSheetsetPath(string? rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // Whitespace-only input after normalising keeps the command open. The path is stored
        // without checking that the file exists.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SHEETSET: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }
        ctx.Settings.SheetsetPath = path;
        return Finish(ctx);
    }

    /// <summary>Hiển thị trạng thái SHEETSET hiện tại.</summary>
    public static CommandResult RunSheetset(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Alias: SHEETSET path.</summary>
    public static CommandResult RunSheetset(string? rawPath, CommandContext ctx) => SetSheetsetPath(rawPath, ctx);

    /// <summary>
    /// Path cleanup is shared with SaveAsCommand. Null becomes an empty string before the call.
    /// </summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null or whitespace-only stored paths both resolve to an empty string.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.SheetsetPath ?? "").Trim();

    /// <summary>
    /// Only replaces null; an existing value, even whitespace, is kept as is.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings) => settings.SheetsetPath ??= "";

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SHEETSET hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun=" + (settings.SheetsetLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SHEETSET: đã ghi nhận bộ hồ sơ tờ (path={FormatPathDisplay(ResolvePath(settings))}) — gõ SHEETSET rồi Enter để xem danh sách tuỳ chọn";
}
