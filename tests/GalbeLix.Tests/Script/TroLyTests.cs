/*
 * Checks the assistant that turns natural-language drawing requests into command input.
 * AssistPipeline.Default() interprets a request into a reply carrying Kind, a Source naming the
 * rule that matched, and a Script of lines for the engine. Metres are converted to millimetres,
 * and sizes with no unit or no size at all are asked back. The last test runs a script through
 * AssistRunner on a real engine and expects a single undo to remove the result.
 */
using GalbeLix.Core.Assist;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;
using GalbeLix.Core.View;

namespace GalbeLix.Tests.Script;

public class TroLyTests
{
    [Fact]
    public void Cau_tieng_Viet_thanh_dong_lenh_theo_don_vi_va_vai_cua_so()
    {
        var troLy = AssistPipeline.Default();

        var thang = troLy.Interpret(AssistRequest.Of("vẽ đường thẳng dài 5m góc 90"));
        // 5m becomes 5000 in the relative polar point @5000<90, and (ENTER) ends the LINE command.
        Assert.Equal(new[] { "LINE", "0,0", "@5000<90", "(ENTER)" }, thang.Script!.Lines);

        var daGiac = troLy.Interpret(AssistRequest.Of("vẽ đa giác 6 cạnh bán kính 500"));
        Assert.Equal(new[] { "POLYGON", "6", "0,0", "I", "500" }, daGiac.Script!.Lines);

        // "4x3" không đơn vị: hỏi lại mét hay milimét; thiếu kích thước: hỏi cỡ.
        Assert.Equal(AssistReplyKind.Ambiguous, troLy.Interpret(AssistRequest.Of("vẽ chữ nhật 4x3")).Kind);
        // Both the 'm' unit and the × sign are accepted: 4m × 3m gives the relative corner
        // @4000,3000.
        Assert.Equal(new[] { "RECTANG", "0,0", "@4000,3000" },
            troLy.Interpret(AssistRequest.Of("vẽ chữ nhật 4m × 3m")).Script!.Lines);
        Assert.Equal("rule:nudge-circle", troLy.Interpret(AssistRequest.Of("vẽ đường tròn")).Source);
    }

    [Fact]
    public void Xoa_mot_buc_tuong_hoi_lai_chu_khong_xoa_het_tuong()
    {
        var troLy = AssistPipeline.Default();

        // A singular wall has no clear scope and is asked back, while "all walls" matches the
        // erase-all rule.
        Assert.Equal("rule:erase-needs-scope", troLy.Interpret(AssistRequest.Of("erase the wall")).Source);
        Assert.Equal("rule:erase-all", troLy.Interpret(AssistRequest.Of("erase all walls")).Source);
    }

    [Fact]
    public void Tro_ly_ve_duong_tron_theo_cau_trong_mot_nhom_hoan_tac()
    {
        var engine = new CommandEngine();
        CommandBootstrap.RegisterCore(engine);
        var ctx = new CommandContext
        {
            Document = ProjectDocument.CreateDefault("vi"),
            Settings = new DraftingSettings(),
            Snap = new SnapEngine(),
            Undo = new UndoStack(),
            Camera = new Camera2D(),
            Commands = engine,
        };
        var dap = AssistPipeline.Default()
            .Interpret(AssistRequest.Of("vẽ đường tròn tâm 100,200 bán kính 1.5m"));

        // Centre 100,200 has no unit and is kept as given, while 1.5m becomes radius 1500. The
        // whole script is expected to form one undo step.
        var kq = AssistRunner.Run(engine, ctx, dap.Script!);

        Assert.False(kq.Stopped);
        var tron = Assert.Single(ctx.Document.ActiveEntities.OfType<CadCircle>());
        Assert.Equal(1500, tron.Radius, 6);
        Assert.Equal(new GalbeLix.Core.Geometry.Vec2(100, 200), tron.Center);
        ctx.Undo.Undo();
        Assert.Empty(ctx.Document.ActiveEntities.OfType<CadCircle>());
    }
}
