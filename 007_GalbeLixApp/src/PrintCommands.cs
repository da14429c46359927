using System.Printing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalbeLix.Core.Commands;

namespace GalbeLix.App;

/// <summary>
/// Lệnh INBANVE: gọi máy in Windows in bản vẽ. Hỏi phạm vi trong dòng lệnh
/// (H/T/L) rồi mở ngay hộp thoại in, không có bước xem trước.
///
/// Lệnh chỉ lo lời thoại dòng lệnh và báo kết quả; dựng các tờ và gói tài liệu
/// là việc của <see cref="PrintSheetBuilder"/>, hộp thoại in và gửi máy in là
/// việc của <see cref="ICuaRaMayIn"/>.
/// </summary>
public sealed class PrintCommand : CadCommandBase
{
    private readonly ICuaRaMayIn _cuaRa;

    /// <summary>Đưa cửa máy in qua <paramref name="cuaRa"/> chứ không gọi thẳng
    /// <see cref="CuaRaMayInWindows"/> — kiểm thử vòng in được bơm cửa khác.
    /// Mặc định là cửa Windows thật.</summary>
    public PrintCommand(ICuaRaMayIn cuaRa = null)
    {
        _cuaRa = cuaRa ?? new CuaRaMayInWindows();
    }

    public override string Name => "INBANVE";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("INBANVE");
        // Tra máy in ngay lúc gọi lệnh, trước khi bắt người dùng chọn phạm vi.
        string lyDoKhongIn = _cuaRa.LyDoKhongInDuoc();
        // With no printer, Prompt stays unset, so the scope question is never asked.
        if (lyDoKhongIn is not null)
        {
            ctx.Msg("INBANVE: " + lyDoKhongIn);
            return;
        }

        Prompt = "Phạm vi in [H=tầng hiện hành/T=tất cả tầng/L=theo tờ] <H>:";
    }

    /// <summary>
    /// Plain Enter takes H, the default shown as &lt;H&gt; in the prompt.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
        => Chay(ctx, PhamViIn.TangHienHanh);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null counts as empty. Only the first character matters, so "tat" selects T. Anything
        // else keeps the command waiting through CommandResult.Continue.
        string value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            return Chay(ctx, PhamViIn.TangHienHanh);
        }

        switch (char.ToUpperInvariant(value[0]))
        {
            case 'H':
                return Chay(ctx, PhamViIn.TangHienHanh);
            case 'T':
                return Chay(ctx, PhamViIn.MoiTang);
            case 'L':
                return Chay(ctx, PhamViIn.TheoTo);
            default:
                ctx.Msg("INBANVE: chỉ nhận H, T hoặc L.");
                return CommandResult.Continue;
        }
    }

    private CommandResult Chay(CommandContext ctx, PhamViIn phamVi)
    {
        // Cleared first so the prompt is not shown again, whether the run succeeds or throws.
        Prompt = "";
        try
        {
            // Done before DungCacTo so the sheets are built from the refreshed document.
            FieldAutoUpdate.RefreshIfEnabled(ctx, 4);
            // Tỉ lệ phụ chú khi in lấy theo ANNOSCALE, mặc định 1.
            ctx.Document.PlotAnnotationScale =
                ctx.Settings.AnnotationScale > 0 ? ctx.Settings.AnnotationScale : 1;

            IReadOnlyList<ToInRa> cacTo = PrintSheetBuilder.DungCacTo(ctx.Document, phamVi, ctx.Settings);
            if (cacTo.Count == 0)
            {
                ctx.Msg(phamVi == PhamViIn.TheoTo
                    ? "INBANVE: bản vẽ chưa có tờ layout nào đã đặt tên — không có gì để in."
                    : "INBANVE: không dựng được tờ nào để in.");
                return CommandResult.Completed;
            }

            FixedDocument tai = PrintSheetBuilder.GoiThanhTaiLieu(cacTo);
            // This name appears in the print queue and carries the document name and sheet count.
            string tenViec = $"ZalleTia — {ctx.Document.Name} — {cacTo.Count} tờ";

            KetQuaIn ketQua = _cuaRa.HienHopThoaiVaIn(tai, tenViec);
            switch (ketQua)
            {
                case KetQuaIn.DaGui:
                    ctx.Msg($"INBANVE: đã gửi {cacTo.Count} tờ sang máy in ({string.Join(", ", cacTo.Select(t => t.Ten))}).");
                    // Export warnings are reported only after a successful send.
                    foreach (string canhBao in ctx.Document.ExportWarnings)
                    {
                        ctx.Msg("INBANVE: " + canhBao);
                    }
                    break;
                case KetQuaIn.NguoiDungHuy:
                    ctx.Msg("INBANVE: đã huỷ, chưa in gì.");
                    break;
                default:
                    // Máy in biến mất giữa lúc gọi lệnh và lúc mở hộp thoại in.
                    ctx.Msg("INBANVE: máy này chưa cài máy in nào.");
                    break;
            }
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            // Any failure is reported on the command line and ends the command. Nothing is
            // rethrown.
            ctx.Msg("INBANVE: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }
}

/// <summary>
/// Chọn phạm vi in khi gọi INBANVE:
/// <list type="bullet">
///   <item><c>H</c> — chỉ in tầng đang hiện hành (mặc định);</item>
///   <item><c>T</c> — in lần lượt mọi tầng;</item>
///   <item><c>L</c> — in theo các tờ layout đã đặt tên.</item>
/// </list>
/// Giá trị nhận dạng qua ký tự đầu, không phân biệt hoa thường.
/// </summary>
public enum PhamViIn
{
    TangHienHanh,
    MoiTang,
    TheoTo,
}

/// <summary>
/// Cửa ra máy in Windows: hỏi danh sách máy in qua <see cref="LocalPrintServer"/>
/// của <c>System.Printing</c> và in bằng <see cref="PrintDialog"/> của WPF.
/// </summary>
public sealed class CuaRaMayInWindows : ICuaRaMayIn
{
    /// <summary>
    /// Null means at least one local or connected queue exists. Otherwise the result is the message
    /// to show. Errors from the queue query become a message instead of escaping.
    /// </summary>
    public string LyDoKhongInDuoc()
    {
        try
        {
            using var may = new LocalPrintServer();
            // Tính cả máy in cục bộ lẫn máy in mạng đã kết nối.
            bool coMay = may
                .GetPrintQueues(new[]
                {
                    EnumeratedPrintQueueTypes.Local,
                    EnumeratedPrintQueueTypes.Connections,
                })
                .Any();
            return coMay
                ? null
                : "máy này chưa cài máy in nào. Cài máy in (hoặc thêm một máy in "
                  + "ảo ghi ra tệp) rồi gọi lại lệnh.";
        }
        catch (Exception ex)
        {
            return "không hỏi được danh sách máy in (" + ex.Message + "). "
                 + "Kiểm tra dịch vụ hàng đợi in của Windows.";
        }
    }

    public KetQuaIn HienHopThoaiVaIn(FixedDocument taiLieu, string tenViec)
    {
        // Checked again because a printer can disappear after Start checked. PrintCommand reports
        // this through its default branch.
        if (LyDoKhongInDuoc() is not null)
        {
            return KetQuaIn.KhongCoMayIn;
        }

        var hopThoai = new PrintDialog
        {
            UserPageRangeEnabled = true,
            MinPage = 1,
            MaxPage = (uint)Math.Max(taiLieu.DocumentPaginator.PageCount, 1),
        };
        if (hopThoai.ShowDialog() != true)
        {
            return KetQuaIn.NguoiDungHuy;
        }

        DocumentPaginator phanTrang = taiLieu.DocumentPaginator;
        if (hopThoai.PageRangeSelection == PageRangeSelection.UserPages)
        {
            PageRange khoang = hopThoai.PageRange;
            phanTrang = new PhanTrangChon(phanTrang, khoang.PageFrom - 1, khoang.PageTo - khoang.PageFrom + 1);
        }

        hopThoai.PrintDocument(phanTrang, tenViec);
        return KetQuaIn.DaGui;
    }

    /// <summary>Chỉ đưa ra các trang trong khoảng người dùng chọn của tài liệu gốc.</summary>
    private sealed class PhanTrangChon : DocumentPaginator
    {
        private readonly DocumentPaginator _goc;
        private readonly int _dau;
        private readonly int _dem;

        public PhanTrangChon(DocumentPaginator goc, int dau, int dem)
        {
            _goc = goc;
            _dau = dau;
            _dem = dem;
        }

        public override DocumentPage GetPage(int pageNumber) => _goc.GetPage(_dau + pageNumber);

        public override bool IsPageCountValid => true;

        public override int PageCount => _dem;

        public override System.Windows.Size PageSize
        {
            get => _goc.PageSize;
            set => _goc.PageSize = value;
        }

        public override IDocumentPaginatorSource Source => _goc.Source;
    }
}

/// <summary>
/// PrintCommand treats any value other than DaGui and NguoiDungHuy as having no printer.
/// </summary>
public enum KetQuaIn
{
    DaGui,
    NguoiDungHuy,
    KhongCoMayIn,
}

public sealed record ToInRa(string Ten, DrawingVisual Hinh, double RongPt, double CaoPt);
