using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MARKUP — <em>ghi chú duyệt</em> trên bản vẽ: người duyệt ghi/xem/cập nhật/xoá các chú
/// thích nằm trên lớp riêng <c>GHICHU-DUYET</c>, chọn lớp đó có ra giấy khi in hay không,
/// hoặc ghi nhận đường dẫn/tên file.
/// </summary>
/// <remarks>
/// <para>Cú pháp ở chế độ sẵn sàng (gõ <c>MARKUP</c>):</para>
/// <list type="bullet">
///   <item><c>TH [nội dung]</c> — Tạo một ghi chú mới, trạng thái <b>mới</b>: chỉ điểm đặt
///     (trên màn hình hoặc gõ x,y), nhập nội dung nếu chưa cho, rồi tên người ghi (mặc định là
///     người duyệt trong phiên). Ngày = hôm nay.</item>
///   <item><c>LK</c> — Liệt kê các ghi chú duyệt của bản vẽ.</item>
///   <item><c>TT &lt;số&gt; &lt;M|S|B&gt;</c> — Đổi trạng thái ghi chú <c>&lt;số&gt;</c> (1-based,
///     theo <c>LK</c>) thành M (mới) / S (đã sửa) / B (bỏ qua) — Ctrl+Z lấy lại.</item>
///   <item><c>DI &lt;số&gt;</c> — Đưa camera tới ghi chú <c>&lt;số&gt;</c> (1-based).</item>
///   <item><c>XO &lt;số&gt;</c> — Xoá ghi chú <c>&lt;số&gt;</c> (1-based, theo <c>LK</c>) — Ctrl+Z lấy lại.</item>
///   <item><c>NG [tên]</c> — Đặt (hoặc xoá, khi để trống) tên người duyệt trong phiên.</item>
///   <item><c>IN B|T</c> — Lớp ghi chú duyệt có ra giấy khi in hay không; lớp được tạo
///     trước nếu bản vẽ chưa có.</item>
///   <item>Gõ đường dẫn/tên file — ghi nhận đường dẫn.</item>
///   <item>Enter — báo trạng thái hiện tại.</item>
/// </list>
/// </remarks>
public sealed class MarkupCommand : CadCommandBase
{
    /// <summary>Tuỳ chọn nhận ở chế độ sẵn sàng (không gồm đường dẫn).</summary>
    public const string OptionBrief = "[TH=thêm ghi chú/LK=liệt kê/TT=trạng thái/DI=tới ghi chú/XO=xoá/NG=người duyệt/IN=in lớp ghi chú]";

    /// <summary>
    /// Case-insensitive, so "th" and "Th" are taken as options; any other first word is treated as
    /// a file path.
    /// </summary>
    private static readonly HashSet<string> Options = new(StringComparer.OrdinalIgnoreCase)
    {
        "TH", "LK", "TT", "DI", "XO", "NG", "IN"
    };

    // Trạng thái của luồng tạo: sẵn sàng → (điểm) → (nội dung) → (người) → sẵn sàng.
    private enum Buoc { Chinh, ChoDiem, ChoNoiDung, ChoNguoi }
    /// <summary>
    /// The creation flow keeps its state in these fields; each is reset to Chinh/empty once
    /// TaoGhiChu runs.
    /// </summary>
    private Buoc _buoc = Buoc.Chinh;
    private string _noiDung = "";
    private Vec2 _diem;

    public override string Name => "MARKUP";

    public override void Start(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        string current = ResolvePath(ctx.Settings);
        Prompt = $"MARKUP path/filename hoặc {OptionBrief} <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
        ctx.Msg(FormatNotesStatus(ctx));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.ChoNguoi:
                // Enter at the author step accepts the session reviewer as author, which may be
                // empty.
                return TaoGhiChu(SheetsSession.Reviewer(ctx.Document), ctx);
            case Buoc.ChoNoiDung:
                ctx.Msg("MARKUP: ghi chú phải có nội dung.");
                return CommandResult.Continue;
            case Buoc.ChoDiem:
                ctx.Msg("MARKUP: cần chỉ điểm đặt ghi chú.");
                return CommandResult.Continue;
            default:
                return ReportCurrent(ctx);
        }
    }

    /// <summary>
    /// Points are ignored at every step except while waiting for the placement point.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => _buoc == Buoc.ChoDiem ? NhanDiem(point, ctx) : CommandResult.Continue;

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.ChoDiem:
                if (TryParsePoint(t, out var p))
                    return NhanDiem(p, ctx);
                ctx.Msg("MARKUP: cần một điểm (chỉ trên màn hình hoặc gõ x,y).");
                return CommandResult.Continue;
            case Buoc.ChoNoiDung:
            {
                if (t.Length == 0)
                {
                    ctx.Msg("MARKUP: ghi chú phải có nội dung.");
                    return CommandResult.Continue;
                }
                _noiDung = t;
                _buoc = Buoc.ChoNguoi;
                var mac = SheetsSession.Reviewer(ctx.Document);
                // The shown default is the session reviewer; an empty name prints as a placeholder
                // but is still what Enter uses.
                Prompt = "Người ghi <" + (mac.Length == 0 ? "chưa khai" : mac) + ">:";
                return CommandResult.Continue;
            }
            case Buoc.ChoNguoi:
                // Blank input falls back to the session reviewer; any typed name becomes the
                // author.
                return TaoGhiChu(t.Length == 0 ? SheetsSession.Reviewer(ctx.Document) : t, ctx);
            default:
            {
                if (t.Length == 0) return ReportCurrent(ctx);
                var parts = Sheets.SheetArgs.Split(t);
                // A first word that is not an option sends the whole trimmed text, spaces
                // included, to path recording.
                return parts.Count > 0 && IsOption(parts[0])
                    ? ChayTuyChon(parts, ctx)
                    : SetMarkupPath(t, ctx);
            }
        }
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MARKUP: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Từ có phải một tuỳ chọn ở chế độ sẵn sàng của MARKUP không.</summary>
    public static bool IsOption(string token) => Options.Contains((token ?? "").Trim());

    private CommandResult ChayTuyChon(List<string> parts, CommandContext ctx)
    {
        switch (parts[0].ToUpperInvariant())
        {
            case "TH":
            {
                // Text after TH may be empty; then NhanDiem asks for content after the point is
                // given.
                var noidung = Sheets.SheetArgs.Rest(parts, 1);
                _noiDung = noidung;
                _buoc = Buoc.ChoDiem;
                Prompt = "Chỉ điểm đặt ghi chú duyệt:";
                return CommandResult.Continue;
            }
            case "LK":
            {
                var dong = MarkupNotes.Describe(ctx.Document);
                if (dong.Count == 0)
                {
                    ctx.Msg("MARKUP: bản vẽ chưa có ghi chú duyệt nào.");
                    return CommandResult.Completed;
                }
                ctx.Msg($"MARKUP: {dong.Count} ghi chú duyệt —");
                foreach (var d in dong) ctx.Msg(d);
                return CommandResult.Completed;
            }
            case "TT":
            {
                if (parts.Count < 3 || !TryIndex(parts[1], out var index))
                {
                    ctx.Msg("MARKUP: cú pháp TT <số thứ tự> <M=mới|S=đã sửa|B=bỏ qua>.");
                    return CommandResult.Continue;
                }
                if (!MarkupNote.TryParseStatus(parts[2], out var trangThai))
                {
                    ctx.Msg("MARKUP: chưa hiểu trạng thái \"" + parts[2] + "\" — dùng M, S hoặc B.");
                    return CommandResult.Continue;
                }
                // Indices are 1-based on input and shifted by TryIndex; "TT 3 S" addresses list[2]
                // from the same order as LK.
                var list = MarkupNotes.All(ctx.Document);
                if (index < 0 || index >= list.Count)
                {
                    ctx.Msg($"MARKUP: không có ghi chú số {index + 1}.");
                    return CommandResult.Continue;
                }
                // Checks that the note still exists and that its layer is unlocked and on before
                // changing anything; a refusal pushes no undo entry.
                if (SuaDuoc(ctx, list[index].Id, index, "đổi trạng thái") is null)
                    return CommandResult.Continue;
                // The note is captured by Id, not by index, so undo and redo still find it after
                // the list order changes.
                var maGhiChu = list[index].Id;
                // Old status is read before SetStatus so undo can restore it.
                var cu = list[index].Status;
                MarkupNotes.SetStatus(ctx.Document, maGhiChu, trangThai);
                ctx.Undo.Push(new LambdaUndo("MARKUP",
                    undo: () => { MarkupNotes.SetStatus(ctx.Document, maGhiChu, cu); ctx.Redraw(); },
                    redo: () => { MarkupNotes.SetStatus(ctx.Document, maGhiChu, trangThai); ctx.Redraw(); }));
                ctx.Msg($"MARKUP: ghi chú {index + 1} → {MarkupNote.StatusLabel(trangThai)}.");
                ctx.Redraw();
                return CommandResult.Completed;
            }
            case "DI":
            {
                if (parts.Count < 2 || !TryIndex(parts[1], out var index))
                {
                    ctx.Msg("MARKUP: cú pháp DI <số thứ tự ghi chú>.");
                    return CommandResult.Continue;
                }
                // LocateByIndex decides the range itself; a null result covers both an
                // out-of-range index and a missing note.
                var d = MarkupNotes.LocateByIndex(ctx.Document, index);
                if (d is null)
                {
                    ctx.Msg($"MARKUP: không có ghi chú số {index + 1}.");
                    return CommandResult.Continue;
                }
                ctx.Camera.Target = d.Value;
                ctx.Msg($"MARKUP: tới ghi chú {index + 1} @({d.Value.X:0.###},{d.Value.Y:0.###}).");
                ctx.Redraw();
                return CommandResult.Completed;
            }
            case "XO":
            {
                if (parts.Count < 2 || !TryIndex(parts[1], out var index))
                {
                    ctx.Msg("MARKUP: cú pháp XO <số thứ tự ghi chú>.");
                    return CommandResult.Continue;
                }
                var list = MarkupNotes.All(ctx.Document);
                if (index < 0 || index >= list.Count)
                {
                    ctx.Msg($"MARKUP: không có ghi chú số {index + 1}.");
                    return CommandResult.Continue;
                }
                var txt = SuaDuoc(ctx, list[index].Id, index, "xoá");
                if (txt is null) return CommandResult.Continue;
                // Removal goes through RemoveWithUndo so Ctrl+Z restores the text entity.
                ctx.RemoveWithUndo(new[] { (Entity)txt }, "MARKUP");
                ctx.Msg($"MARKUP: đã xoá ghi chú {index + 1} (Ctrl+Z để lấy lại).");
                ctx.Redraw();
                return CommandResult.Completed;
            }
            case "NG":
            {
                // An empty name clears the session reviewer rather than being rejected.
                var nguoi = Sheets.SheetArgs.Rest(parts, 1);
                SheetsSession.SetReviewer(ctx.Document, nguoi);
                ctx.Msg("MARKUP: người duyệt = \"" + (nguoi.Length == 0 ? "(chưa khai)" : nguoi) + "\".");
                return CommandResult.Completed;
            }
            case "IN":
            {
                if (parts.Count < 2)
                {
                    ctx.Msg("MARKUP: cú pháp IN <B=bật|T=tắt> — lớp ghi chú duyệt có ra giấy hay không.");
                    return CommandResult.Continue;
                }
                // Accepts B/BAT/1 for on and T/TAT/0 for off, case-insensitive; anything else is
                // rejected without changes.
                bool? co = parts[1].Trim().ToUpperInvariant() switch
                {
                    "B" or "BAT" or "1" => true,
                    "T" or "TAT" or "0" => false,
                    _ => null,
                };
                if (co is null)
                {
                    ctx.Msg("MARKUP: chưa hiểu \"" + parts[1] + "\" — dùng B (bật) hoặc T (tắt).");
                    return CommandResult.Continue;
                }
                // The layer is created first so plot state can be set even on a drawing with no
                // notes yet.
                MarkupNotes.EnsureLayer(ctx.Document);
                MarkupNotes.SetPlottable(ctx.Document, co.Value);
                ctx.Msg(co.Value ? "MARKUP: lớp ghi chú duyệt SẼ ra giấy khi in." : "MARKUP: lớp ghi chú duyệt KHÔNG ra giấy khi in.");
                ctx.Redraw();
                return CommandResult.Completed;
            }
            default:
                ctx.Msg("MARKUP: chưa hiểu tuỳ chọn \"" + parts[0] + "\".");
                return CommandResult.Continue;
        }
    }

    // Biết điểm đặt → nội dung đã có thì hỏi người ghi; chưa có thì hỏi nội dung.
    private CommandResult NhanDiem(Vec2 point, CommandContext ctx)
    {
        _diem = point;
        // If TH supplied text, the content step is skipped and the flow goes straight to the
        // author.
        if (_noiDung.Length > 0)
        {
            _buoc = Buoc.ChoNguoi;
            var mac = SheetsSession.Reviewer(ctx.Document);
            Prompt = "Người ghi <" + (mac.Length == 0 ? "chưa khai" : mac) + ">:";
            return CommandResult.Continue;
        }
        _buoc = Buoc.ChoNoiDung;
        // Free-text mode lets the content contain spaces and other characters; TaoGhiChu turns it
        // off again.
        ExpectsFreeText = true;
        Prompt = "Nội dung ghi chú:";
        return CommandResult.Continue;
    }

    // Tạo ghi chú trạng thái mới — thêm CadText vào bản vẽ có undo qua ctx.AddWithUndo.
    private CommandResult TaoGhiChu(string nguoi, CommandContext ctx)
    {
        // Date uses local time, so the date depends on the machine's clock and time zone.
        var ghiChu = new MarkupNote
        {
            Position = _diem,
            Text = _noiDung,
            Author = (nguoi ?? "").Trim(),
            Date = System.DateOnly.FromDateTime(System.DateTime.Now),
            Status = MarkupStatus.Moi,
        };
        // The 200 passed here is handed straight to Build; a null result is reported as missing
        // content.
        var cadText = MarkupNotes.Build(ctx.Document, ghiChu, 200d);
        // State is reset before the null check, so a failed build still ends the creation flow.
        _buoc = Buoc.Chinh;
        ExpectsFreeText = false;
        Prompt = "";
        _noiDung = "";
        if (cadText is null)
        {
            ctx.Msg("MARKUP: ghi chú phải có nội dung.");
            return CommandResult.Continue;
        }
        // A non-empty author becomes the new session reviewer and the default for the next note.
        if (ghiChu.Author.Length > 0) SheetsSession.SetReviewer(ctx.Document, ghiChu.Author);
        ctx.AddWithUndo(cadText, "Ghi chú duyệt");
        ctx.Msg($"MARKUP: đã thêm ghi chú [{MarkupNote.StatusLabel(ghiChu.Status)}] " +
                $"@({ghiChu.Position.X:0.###},{ghiChu.Position.Y:0.###}) — lớp GHICHU-DUYET {(MarkupNotes.IsPlottable(ctx.Document) ? "CÓ" : "KHÔNG")} ra giấy.");
        return CommandResult.Completed;
    }

    // Ghi chú #index còn trên bản vẽ và sửa được (lớp không khoá, không tắt).
    // Không thì nói đúng lý do và trả null: không sửa, không xoá.
    private static CadText? SuaDuoc(CommandContext ctx, System.Guid maGhiChu, int index, string viec)
    {
        var vanBan = MarkupNotes.TextOf(ctx.Document, maGhiChu);
        if (vanBan is null)
        {
            ctx.Msg($"MARKUP: không còn ghi chú số {index + 1} trong bản vẽ.");
            return null;
        }
        if (!ExpressToolSupport.IsEditable(ctx.Document, vanBan))
        {
            ctx.Msg($"MARKUP: không {viec} được ghi chú {index + 1} — lớp GHICHU-DUYET đang khoá hoặc đang tắt.");
            return null;
        }
        return vanBan;
    }

    private static bool TryIndex(string raw, out int index)
    {
        index = -1;
        if (!int.TryParse((raw ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var so)) return false;
        // Turns a 1-based entry into a 0-based index; "0" becomes -1, and callers range-check it.
        index = so - 1;
        return true;
    }

    // Dùng chung cách đọc điểm với SHEETSET.
    public static bool TryParsePoint(string raw, out Vec2 point)
        => SheetsetCommand.TryParsePoint(raw, out point);

    public static string FormatNotesStatus(CommandContext ctx)
    {
        int moi = MarkupNotes.CountByStatus(ctx.Document, MarkupStatus.Moi);
        // Counts all notes whatever their status, so "moi" is always at most "tong".
        int tong = MarkupNotes.All(ctx.Document).Count;
        return $"MARKUP: bản vẽ có {tong} ghi chú duyệt ({moi} chưa xử lý), lớp GHICHU-DUYET {(MarkupNotes.IsPlottable(ctx.Document) ? "CÓ" : "KHÔNG")} ra giấy.";
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MarkupLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMarkupPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A path that normalizes to blank is refused and the command keeps waiting.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("MARKUP: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }
        ctx.Settings.MarkupPath = normalized;
        // Finish marks LastRun and redraws; the note list itself is not changed by path entry.
        return Finish(ctx);
    }

    public static CommandResult RunMarkup(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunMarkup(string rawPath, CommandContext ctx) => SetMarkupPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null is read as empty and surrounding whitespace is ignored when displaying or comparing.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.MarkupPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // MarkupPath mặc định là chuỗi rỗng.
        settings.MarkupPath ??= "";
    }

    /// <summary>
    /// Empty is shown as a placeholder so the prompt never displays empty angle brackets.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "MARKUP hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
         + ", lastRun=" + (settings.MarkupLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "MARKUP: đã ghi nhận ghi chú duyệt (path=" + FormatPathDisplay(ResolvePath(settings)) +
           ") — gõ MARKUP rồi Enter để xem danh sách tuỳ chọn";
}
