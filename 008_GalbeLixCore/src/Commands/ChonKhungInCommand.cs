namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// <c>CHONKHUNGIN</c> — lấy khung in từ chính bản vẽ của người dùng, thay vì tự đặt trong hồ sơ.
///
/// Có ba cách. Cách <b>chọn khối</b> là mặc định: chỉ vào khung tên, lệnh ghi lại tên khối của
/// bản chèn đó. Cách <b>chọn lớp</b> ghi lại lớp của đối tượng vừa chỉ (báo thêm khi đó không
/// phải hình chữ nhật kín). Cách <b>vùng quét</b> nhận hai góc đối diện.
///
/// Lệnh này chỉ <b>xác định khung</b>.
/// </summary>
public sealed class ChonKhungInCommand : CadCommandBase
{
    public enum CheDo { ChuaChon, Khoi, Lop, Vung }

    public override string Name => "CHONKHUNGIN";

    public CheDo DangChon { get; private set; }

    /// <summary>Tên khối của khung tên khi chọn theo khối; <c>null</c> nếu chọn cách khác.</summary>
    public string? TenKhoi { get; private set; }

    /// <summary>Tên lớp khi chọn theo lớp; <c>null</c> nếu chọn cách khác.</summary>
    public string? TenLop { get; private set; }

    /// <summary>Vùng quét khi chọn theo vùng, dựng từ hai góc điểm vào.</summary>
    public PlotRect? Vung { get; private set; }

    private Vec2? _goc1;

    /// <summary>
    /// Every result is cleared, so a restarted command never reports a frame from an earlier run.
    /// On completion exactly one of TenKhoi, TenLop or Vung is set, matching DangChon.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        DangChon = CheDo.ChuaChon;
        TenKhoi = null;
        TenLop = null;
        Vung = null;
        _goc1 = null;
        RubberBandFrom = null;
        // Mặc định chờ Enter là chọn theo khối.
        Prompt = "Lấy khung in theo [K=khối khung tên/L=lớp khung chữ nhật/V=vùng quét] <K>:";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Once a mode is chosen, Enter is ignored and the command keeps waiting for a point. Only
        // before that does Enter mean the default K.
        if (DangChon != CheDo.ChuaChon) return CommandResult.Continue;
        return OnText("K", ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // After a mode is chosen, typed text cannot switch to another mode. The user has to pick
        // on the drawing or press Esc.
        if (DangChon != CheDo.ChuaChon)
        {
            ctx.Msg("CHONKHUNGIN: hãy chỉ trên bản vẽ (Esc để thôi).");
            return CommandResult.Continue;
        }
        var chu = (text ?? "").Trim().ToUpperInvariant();
        // Empty or blank input falls back to K, matching the Enter default. Only the first letter
        // is read, so "khoi", "lop" or "vung" also select their mode.
        var ma = chu.Length == 0 ? 'K' : chu[0];
        switch (ma)
        {
            case 'K':
                DangChon = CheDo.Khoi;
                Prompt = "Chỉ vào một khung tên (bản chèn khối):";
                return CommandResult.Continue;
            case 'L':
                DangChon = CheDo.Lop;
                Prompt = "Chỉ vào một khung chữ nhật để lấy lớp của nó:";
                return CommandResult.Continue;
            case 'V':
                DangChon = CheDo.Vung;
                Prompt = "Góc thứ nhất của vùng quét:";
                return CommandResult.Continue;
            default:
                ctx.Msg("CHONKHUNGIN: chỉ nhận K, L hoặc V.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (DangChon)
        {
            case CheDo.Khoi:
                return ChonTheoKhoi(point, ctx);
            case CheDo.Lop:
                return ChonTheoLop(point, ctx);
            case CheDo.Vung:
                return ChonTheoVung(point, ctx);
            default:
                DangChon = CheDo.Khoi;
                // A click before any K/L/V answer is handled as block mode, the same as the Enter
                // default. The recursive call runs only once, because the mode is no longer
                // ChuaChon.
                return OnPoint(point, ctx);
        }
    }

    private CommandResult ChonTheoKhoi(Vec2 point, CommandContext ctx)
    {
        // The pick radius is multiplied by the camera scale, so it stays about 8 screen units wide
        // at any zoom level.
        var thamSo = ctx.Camera.Scale * 8.0;   // ~cổng bắt của AutoCAD
        var trung = SelectionService.PickEntity(ctx.Document, point, thamSo,
            ctx.Settings, false, false, false);
        if (trung is not CadBlockReference ref2)
        {
            ctx.Msg(trung == null
                ? "CHONKHUNGIN: chưa trúng đối tượng nào — chỉ vào nét của khung tên."
                : "CHONKHUNGIN: đối tượng này không phải bản chèn khối — chỉ vào khung tên.");
            return CommandResult.Continue;
        }
        TenKhoi = ref2.BlockName;
        ctx.Msg($"CHONKHUNGIN: khối khung tên \"{ref2.BlockName}\".");
        return CommandResult.Completed;
    }

    private CommandResult ChonTheoLop(Vec2 point, CommandContext ctx)
    {
        var thamSo = ctx.Camera.Scale * 8.0;
        var trung = SelectionService.PickEntity(ctx.Document, point, thamSo,
            ctx.Settings, false, false, false);
        if (trung == null)
        {
            ctx.Msg("CHONKHUNGIN: chưa trúng đối tượng nào — chỉ vào cạnh khung chữ nhật.");
            return CommandResult.Continue;
        }
        var lop = ctx.Document.Layers.FirstOrDefault(l => l.Id == trung.LayerId);
        if (lop == null)
        {
            ctx.Msg("CHONKHUNGIN: đối tượng này không thuộc lớp nào.");
            return CommandResult.Continue;
        }
        TenLop = lop.Name;
        // The rectangle test only changes the message. The layer name is kept either way, and any
        // object that is not a polyline is reported as not a closed rectangle.
        var chuNhat = trung is CadPolyline pl
                      && TimKhungIn.KhungCuaHinhChuNhat(pl, lop.Name, 0) != null;
        ctx.Msg(chuNhat
            ? $"CHONKHUNGIN: lớp khung \"{lop.Name}\"."
            : $"CHONKHUNGIN: lớp \"{lop.Name}\" (đối tượng vừa chỉ không phải hình chữ nhật kín).");
        return CommandResult.Completed;
    }

    private CommandResult ChonTheoVung(Vec2 point, CommandContext ctx)
    {
        // The first click in area mode only stores the corner and starts the rubber band. The
        // region is built from the second click.
        if (_goc1 == null)
        {
            _goc1 = point;
            RubberBandFrom = point;
            Prompt = "Góc đối diện của vùng quét:";
            return CommandResult.Continue;
        }
        var vung = PlotRect.FromCorners(_goc1.Value, point);
        // On a degenerate region the first corner and the rubber band stay in place, so only the
        // opposite corner has to be entered again.
        if (!vung.IsUsable)
        {
            ctx.Msg("CHONKHUNGIN: hai góc trùng hàng hoặc trùng cột — chỉ lại góc đối diện.");
            return CommandResult.Continue;
        }
        Vung = vung;
        RubberBandFrom = null;
        ctx.Msg($"CHONKHUNGIN: vùng quét {vung.Describe()}.");
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        // The rubber band and pending corner are cleared before the base cancel, so no band is
        // left drawn after Esc.
        RubberBandFrom = null;
        _goc1 = null;
        base.OnCancel(ctx);
    }
}
