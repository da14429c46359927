/*
 * Runs a four-step prompt sequence (selection mode, name, paper size, output path) in which each
 * OnText call handles only the current step and moves to the next. Invalid input leaves the step
 * unchanged, so the same prompt is asked again. The last step calls In. In searches for frames by
 * block names or by layer, reports the search notes, lays out pages, and writes one PDF or one
 * file per page. Any exception while printing is reported as a message, and the command still
 * completes.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.IO.Pdf;

namespace GalbeLix.App;

/// <summary>
/// <c>-INNHIEUKHUNG</c> — tìm các khung in trong bản vẽ (theo khối khung tên
/// hoặc theo lớp chứa khung chữ nhật) rồi in ra PDF: một tệp nhiều trang, hoặc
/// mỗi trang một tệp trong một thư mục.
///
/// Hỏi lần lượt: cách chọn khung, tên, khổ giấy, nơi ghi. Không tìm ra khung
/// nào thì báo và không in gì.
/// </summary>
public sealed class InNhieuKhungCommand : CadCommandBase
{
    /// <summary>Nhớ cho cả phiên: đa số người in lại cùng một khối/lớp.</summary>
    private static string _tenKhoiTruoc = "";
    private static string _lopTruoc = "";

    private bool _theoKhoi = true;

    /// <summary>Tên khối hoặc tên lớp, theo <see cref="_theoKhoi"/>.</summary>
    private string _ten = "";

    private string _kho = "A3";

    private enum Buoc { CachChon, Ten, KhoGiay, NoiGhi }

    private Buoc _buoc;

    public override string Name => "-INNHIEUKHUNG";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.CachChon;
        ExpectsFreeText = false;
        Prompt = "Chọn khung theo [K=khối khung tên/L=lớp khung chữ nhật] <K>:";
    }

    /// <summary>
    /// Enter counts as empty text, so each step takes its default: K first, then the remembered
    /// name, then the current paper size. At the path step, empty input is rejected.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => OnText("", ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = (text ?? "").Trim();
        switch (_buoc)
        {
            case Buoc.CachChon:
            {
                // Only the first character counts, so "Lop" selects L and "x" is rejected.
                char cach = s.Length == 0 ? 'K' : char.ToUpperInvariant(s[0]);
                if (cach is 'K' or 'L')
                {
                    _theoKhoi = cach == 'K';
                    _buoc = Buoc.Ten;
                    // Free text is on only for the name and path steps, which may contain spaces
                    // or commas.
                    ExpectsFreeText = true;
                    string truoc = _theoKhoi ? _tenKhoiTruoc : _lopTruoc;
                    Prompt = (_theoKhoi
                        ? "Tên khối khung tên (nhiều tên cách nhau bằng dấu phẩy, nhận * ?)"
                        : "Tên lớp chứa khung chữ nhật")
                        + (truoc.Length > 0 ? $" <{truoc}>:" : ":");
                    break;
                }
                ctx.Msg("-INNHIEUKHUNG: chỉ nhận K hoặc L.");
                break;
            }

            case Buoc.Ten:
            {
                // Empty input falls back to the name remembered for the chosen mode. If nothing is
                // remembered yet, the step asks again.
                string ten = s.Length > 0 ? s : _theoKhoi ? _tenKhoiTruoc : _lopTruoc;
                if (ten.Length == 0)
                {
                    ctx.Msg("-INNHIEUKHUNG: cần một tên.");
                    break;
                }
                _ten = ten;
                _buoc = Buoc.KhoGiay;
                ExpectsFreeText = false;
                Prompt = $"Khổ giấy [{string.Join("/", PlotPageGeometry.PaperNames)}] <{_kho}>:";
                break;
            }

            case Buoc.KhoGiay:
            {
                if (s.Length > 0)
                {
                    if (!PlotPageGeometry.TryGetPaper(s, out var khoGiay))
                    {
                        ctx.Msg($"-INNHIEUKHUNG: không có khổ \"{s}\" — chọn một trong "
                                + $"{string.Join(", ", PlotPageGeometry.PaperNames)}.");
                        break;
                    }
                    // Stores the paper's own Name from the lookup, not the text the user typed.
                    _kho = khoGiay.Name;
                }
                _buoc = Buoc.NoiGhi;
                ExpectsFreeText = true;
                Prompt = "Tệp PDF ra (.pdf = một tệp nhiều trang; thư mục = mỗi trang một tệp):";
                break;
            }

            default:
                if (s.Length == 0)
                {
                    ctx.Msg("-INNHIEUKHUNG: cần đường dẫn tệp hoặc thư mục.");
                    break;
                }
                // Surrounding double quotes are stripped, so a path pasted in quotes still works.
                return In(s.Trim('"'), ctx);
        }
        return CommandResult.Continue;
    }

    private CommandResult In(string noiGhi, CommandContext ctx)
    {
        Prompt = "";
        ExpectsFreeText = false;
        ProjectDocument dh = ctx.Document;
        var ketQua = _theoKhoi
            ? TimKhungIn.TheoKhoi(dh, TimKhungIn.TachTenKhoi(_ten))
            : TimKhungIn.TheoLop(dh, _ten);
        foreach (string canh in ketQua.GhiChu)
            ctx.Msg("-INNHIEUKHUNG: " + canh);
        if (ketQua.Khung.Count == 0)
        {
            ctx.Msg("-INNHIEUKHUNG: không có khung nào — chưa in gì.");
            return CommandResult.Completed;
        }

        // The name is remembered only after a search finds frames, so a name that matched nothing
        // never becomes the next default.
        if (_theoKhoi)
            _tenKhoiTruoc = _ten;
        else
            _lopTruoc = _ten;

        try
        {
            var tuyChon = new TuyChonInNhieuKhung { KhoGiay = _kho };
            var trangs = InNhieuKhungService.LapCacTrang(ketQua.Khung, tuyChon);

            // The check is case-insensitive, so "out.PDF" gives one multi-page file. Any other
            // text is treated as a folder.
            if (noiGhi.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                int soTrang = InNhieuKhungService.XuatPdfMotTep(dh, trangs, noiGhi, tuyChon, ctx.Settings);
                ctx.Msg($"-INNHIEUKHUNG: đã in {soTrang} trang ra {noiGhi}");
            }
            else
            {
                var ds = InNhieuKhungService.XuatPdfMoiTrangMotTep(dh, trangs, noiGhi, tuyChon, null, ctx.Settings);
                ctx.Msg($"-INNHIEUKHUNG: đã in {ds.Count} trang ra {ds.Count} tệp trong {noiGhi}");
            }

            // Warnings are read only after the export, so they cover the pages just written.
            foreach (string canhBao in dh.ExportWarnings)
                ctx.Msg("-INNHIEUKHUNG: " + canhBao);
        }
        catch (Exception ex)
        {
            // The name was already remembered before this point, so a failed export still changes
            // the next default.
            ctx.Msg("-INNHIEUKHUNG: không in được — " + ex.Message);
        }
        return CommandResult.Completed;
    }
}
