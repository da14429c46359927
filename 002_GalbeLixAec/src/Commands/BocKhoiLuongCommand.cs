using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// <c>KHOILUONG</c> — bóc khối lượng cả công trình ra CSV.
///
/// Phạm vi CẢ bản vẽ, không riêng tầng đang mở: đổ bê tông là công việc một
/// đợt cho cả công trình, muốn biết mác gì đổ bao nhiêu thì số phải gom cả
/// nhà.
///
/// Số là m³/kg/m², xuất ra CSV mở bằng Excel.
/// </summary>
public sealed class BocKhoiLuongCommand : CadCommandBase
{
    private enum Buoc { ChonTieuChi, ChoDuongDan }

    private Buoc _buoc;
    private KieuGopKhoiLuong _gop;

    public override string Name => "KHOILUONG";

    /// <summary>
    /// Each run starts again from the criterion step with floor grouping as the default, so a
    /// grouping chosen in an earlier run is never carried into the next one.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.ChonTieuChi;
        _gop = KieuGopKhoiLuong.Tang;
        ExpectsFreeText = false;
        HoiTieuChi();
        ctx.Msg("KHOILUONG — bóc khối lượng CẢ công trình, không riêng tầng đang mở.");
    }

    private void HoiTieuChi()
    {
        _buoc = Buoc.ChonTieuChi;
        ExpectsFreeText = false;
        Prompt = "Gộp bảng khối lượng theo [T=tầng/M=mác bê tông/TD=tiết diện/DK=đường kính thép] <T>:";
    }

    private void ChotTieuChi(CommandContext ctx)
    {
        // From here on, the typed input is a file path, so free text is switched on; this lets a
        // path with spaces or digits through as plain text.
        _buoc = Buoc.ChoDuongDan;
        ExpectsFreeText = true;
        ctx.Msg($"Gộp theo {BocKhoiLuong.TenGop(_gop)}.");
        Prompt = "Đường dẫn tệp CSV khối lượng:";
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter ở bước tiêu chí chỉ mặc định gộp theo tầng — hiện trên lời
        // nhắc, thế là không im lặng. Tên tệp thì không có mặc định: dựng
        // sẵn một tên tệp sẽ viết đè lần xuất trước mà không nói gì.
        if (_buoc != Buoc.ChonTieuChi) return CommandResult.Cancelled;
        ChotTieuChi(ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var chu = (text ?? "").Trim();

        if (_buoc == Buoc.ChonTieuChi)
        {
            // An empty entry keeps the current grouping, which is the floor grouping shown in the
            // prompt. This matches pressing Enter at this step.
            if (chu.Length == 0) { ChotTieuChi(ctx); return CommandResult.Continue; }
            if (!BocKhoiLuong.TryDocKieuGop(chu, out var khaDung))
            {
                // An unrecognised code leaves the command at the criterion step so the user can
                // type again. Nothing is exported.
                ctx.Msg($"{Name}: chưa hiểu \"{chu}\" — gõ T, M, TD hoặc DK.");
                return CommandResult.Continue;
            }

            _gop = khaDung;
            ChotTieuChi(ctx);
            return CommandResult.Continue;
        }

        if (chu.Length == 0)
        {
            ctx.Msg($"{Name}: chưa có đường dẫn nào để ghi — gõ đường dẫn tệp CSV, hoặc Esc để huỷ.");
            return CommandResult.Continue;
        }
        // Quotes are stripped so that a path pasted with surrounding quotes can still be written.
        var path = chu.Trim('"');

        // The file is written before any totals are reported, so the summary only appears after a
        // successful write.
        try
        {
            File.WriteAllBytes(path, BocKhoiLuong.CsvUtf8Bom(ctx.Document, _gop, ctx.Settings.Display.DefaultWallHeightMm));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // On a write failure the command stays at the path step, so the user can type another
            // path without choosing the grouping again.
            ctx.Msg($"{Name}: không ghi được {path} — {ex.Message}");
            return CommandResult.Continue;
        }

        // The table is built a second time here for the on-screen summary. Its last row is read as
        // the grand total, so Bang must return at least that row.
        var bang = BocKhoiLuong.Bang(ctx.Document, _gop, ctx.Settings.Display.DefaultWallHeightMm);
        var tong = bang[bang.Count - 1];
        ctx.Msg($"{Name}: đã xuất {path} (UTF-8 BOM), gộp theo {BocKhoiLuong.TenGop(_gop)}.");
        ctx.Msg($"  Bê tông {tong[CotKhoiLuong.BeTongM3]:0.000} m³"
              + $" · khối xây {tong[CotKhoiLuong.KhoiXayM3]:0.000} m³"
              + $" · thép {tong[CotKhoiLuong.ThepKg]:0.00} kg"
              + $" · diện tích {tong[CotKhoiLuong.DienTichM2]:0.000} m²"
              + $" · mét dài kết cấu {tong[CotKhoiLuong.ChieuDaiM]:0.00} m"
              + $" · dây {tong[CotKhoiLuong.DayM]:0.00} m"
              + $" · ống {tong[CotKhoiLuong.OngM]:0.00} m"
              + $" · thiết bị {tong[CotKhoiLuong.ThietBiCai]:0} cái"
              + $" · mạch {tong[CotKhoiLuong.MachLo]:0} lộ.");
        // The plumbing line is printed only when some construct holds pipe runs or fixtures.
        // Otherwise a row of zeros would be printed for every project.
        if (ctx.Document.Constructs.Any(c =>
            c.Entities.Any(e => e is AecPipeRun or AecPlumbingFixture)))
            ctx.Msg($"  Cấp thoát nước: ống nước {tong[CotKhoiLuong.OngNuocM]:0.00} m"
                  + $" · thiết bị vệ sinh {tong[CotKhoiLuong.ThietBiVeSinhCai]:0} cái.");
        // Likewise, the cable-tray totals are shown only when a cable tray exists somewhere in the
        // building.
        if (ctx.Document.Constructs.Any(c =>
            c.Entities.Any(e => e is AecCableTray)))
            ctx.Msg($"  Máng/thang cáp: {tong[CotKhoiLuong.MangCapM]:0.00} m"
                  + $" · phụ kiện {tong[CotKhoiLuong.PhuKienMangCapCai]:0} cái.");

        if (BocKhoiLuong.SoThangCoBeTong(ctx.Document) > 0)
            ctx.Msg("  Lưu ý: m³ thang là khối HÌNH HỌC (bản nghiêng + bậc +"
                  + " chiếu nghỉ) — chưa trừ phần ngàm vào dầm chiếu tới,"
                  + " chưa cộng bản chiếu tới, và bản nghiêng đo trên trọn"
                  + " chiều cao leo nên dôi khoảng 1–2%. Sai về phía dư,"
                  + " không phải phía thiếu.");
        // Stairs with no slab thickness get no concrete row, so the user is told how many there
        // are instead of reading the zero as a real quantity.
        var thangChuaDay = BocKhoiLuong.SoThangChuaKhaiBanThang(ctx.Document);
        if (thangChuaDay > 0)
            ctx.Msg($"  Lưu ý: {thangChuaDay} cái thang chưa khai chiều dày bản thang."
                  + " Bảng bóc được m² đá lát nhưng KHÔNG có dòng bê tông cho chúng"
                  + " — ghi 0 m³ là nói rằng thang không tốn bê tông. Khai bề dày"
                  + " bản rồi bóc lại.");
        var daiMoCoi = BocKhoiLuong.SoDaiMoCoi(ctx.Document);
        if (daiMoCoi > 0)
            ctx.Msg($"  Lưu ý: {daiMoCoi} nhóm thép đai chưa neo vào cột hay dầm nào."
                  + " Bảng ghi 0 kg cho chúng — không có tiết diện thì không đo được"
                  + " vòng đai, và bịa ra một con số ở đây còn tệ hơn để trống.");

        // Người dùng dùng Excel: việc mở file đúng cách là của lệnh này, đừng
        // để họ tự đoán dấu phẩy và chọn nhầm cột ngay lần đầu.
        ctx.Msg("Excel: mở bằng Data > From Text/CSV, encoding UTF-8, chọn dấu"
              + " phân cách là dấu phẩy. File luôn dùng dấu phẩy và số thập phân"
              + " dùng dấu chấm, kể cả khi máy đặt locale Việt Nam.");
        return CommandResult.Completed;
    }
}
