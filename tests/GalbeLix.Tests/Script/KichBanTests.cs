/*
 * Runs the script language through the command engine. BanVe wires a CommandEngine with the core
 * commands into a CommandContext whose WriteMessage appends to a list, so printed output and
 * errors can be asserted. ChayTep writes the source to a temporary .mps file, starts command KB
 * and submits the file path as its input. The tests cover a user-defined function in a loop, a
 * syntax error reported with its line and no drawing change, a runtime error that undoes what was
 * already drawn, and NoiKichBan.Chay with layer, selection and measurement functions.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.ScriptBind;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Tests.Script;

public class KichBanTests
{
    private static (CommandEngine, CommandContext, List<string>) BanVe()
    {
        var engine = new CommandEngine();
        CommandBootstrap.RegisterCore(engine);
        var dong = new List<string>();
        var ctx = new CommandContext
        {
            Document = ProjectDocument.CreateDefault("vi"),
            Settings = new DraftingSettings(),
            Snap = new SnapEngine(),
            Undo = new UndoStack(),
            Camera = new Camera2D(),
            WriteMessage = dong.Add,
            Commands = engine,
        };
        return (engine, ctx, dong);
    }

    private static void ChayTep(CommandEngine engine, CommandContext ctx, string nguon)
    {
        // The file is deleted as soon as SubmitText returns, even on failure, so the script must
        // be read within that call.
        var tep = Path.Combine(Path.GetTempPath(), $"kichban-{Guid.NewGuid():N}.mps");
        File.WriteAllText(tep, nguon);
        try
        {
            Assert.True(engine.TryStart("KB", ctx));
            engine.SubmitText(tep, ctx);
        }
        finally { File.Delete(tep); }
    }

    [Fact]
    public void KICHBAN_dinh_nghia_ham_lap_ve_qua_lenh_va_in_gia_tri()
    {
        var (engine, ctx, dong) = BanVe();
        // For i from 1 to 3, đoạn gets y = 100·i and dài = 1000·i. It draws a LINE from (0,y) to
        // (dài,y), so the lengths are 1000, 2000 and 3000. tổng ends at 6000 and the longest line
        // is 3000.
        ChayTep(engine, ctx, """
            (định-nghĩa (đoạn y dài) (lenh "LINE" (chuỗi-nối "0," y) (chuỗi-nối dài "," y) ""))
            (gán tổng 0)
            (lặp-đếm (i 1 3)
              (đoạn (* i 100) (* i 1000))
              (gán tổng (+ tổng (* i 1000))))
            (in "tổng chiều dài:" tổng)
            """);

        Assert.Contains("tổng chiều dài: 6000", dong);
        var doan = ctx.Document.ActiveEntities.OfType<CadLine>().ToList();
        Assert.Equal(3, doan.Count);
        Assert.Equal(3000, doan.Max(d => Vec2Dai(d)), 6);
        // Cả lần chạy là một bước hoàn tác.
        ctx.Undo.Undo();
        Assert.Empty(ctx.Document.ActiveEntities.OfType<CadLine>());
    }

    private static double Vec2Dai(CadLine d) => GalbeLix.Core.Geometry.Vec2.Distance(d.Start, d.End);

    [Fact]
    public void KICHBAN_loi_cu_phap_bao_dong_cot_va_khong_doi_ban_ve()
    {
        var (engine, ctx, dong) = BanVe();
        ChayTep(engine, ctx, "(lenh \"LINE\" \"0,0\" \"100,0\" \"\")\n(in (+ 1 2)");

        Assert.Contains(dong, d => d.Contains("Lỗi cú pháp") && d.Contains("dòng 2"));
        Assert.Contains(dong, d => d.Contains("chưa đổi gì"));
        Assert.Empty(ctx.Document.ActiveEntities.OfType<CadLine>());
    }

    [Fact]
    public void KICHBAN_loi_luc_chay_hoan_tac_nhung_gi_da_ve()
    {
        var (engine, ctx, dong) = BanVe();
        ChayTep(engine, ctx, "(lenh \"LINE\" \"0,0\" \"100,0\" \"\")\n(/ 1 0)");

        Assert.Contains(dong, d => d.Contains("Lỗi phép tính") && d.Contains("dòng 2"));
        Assert.Contains(dong, d => d.Contains("đã hoàn tác sạch"));
        Assert.Empty(ctx.Document.ActiveEntities.OfType<CadLine>());
    }

    [Fact]
    public void Ham_kich_ban_tao_lop_chon_vat_va_tinh_khoi_luong()
    {
        var (_, ctx, _) = BanVe();
        // RECTANG 0,0 to 4000,3000 makes one polyline, which is moved to TUONG. Selecting by that
        // layer gives 1 object with area 4000 × 3000 = 12000000 and perimeter 2 × (4000 + 3000) =
        // 14000.
        var kq = NoiKichBan.Chay(ctx, "thu", """
            (lop-tao "TUONG" :mau 1)
            (lenh "RECTANG" "0,0" "4000,3000")
            (sua (chon :loai "CadPolyline") :lop "TUONG")
            (gán v (chon :lop "TUONG"))
            (in (độ-dài v) (dien-tich (đầu v)) (chieu-dai (đầu v)))
            """);

        Assert.True(kq.ThanhCong, kq.Loi);
        Assert.Contains("1 12000000.0 14000.0", kq.DongRa);
        Assert.Contains(ctx.Document.Layers, l => l.Name == "TUONG" && l.ColorIndex == 1);
    }
}
