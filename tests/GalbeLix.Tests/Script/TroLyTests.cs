using GalbeLix.Core.Assist;

namespace GalbeLix.Tests.Script;

public class TroLyTests
{
    [Fact]
    public void Cau_tieng_Viet_thanh_dong_lenh_ve()
    {
        var troLy = AssistPipeline.Default();

        var tron = troLy.Interpret(AssistRequest.Of("Vẽ đường tròn tâm 100,200 bán kính 1.5m"));
        Assert.Equal(AssistReplyKind.Script, tron.Kind);
        Assert.Equal(new[] { "CIRCLE", "100,200", "1500" }, tron.Script!.Lines);

        var thang = troLy.Interpret(AssistRequest.Of("vẽ đường thẳng dài 5m góc 90"));
        Assert.Equal(new[] { "LINE", "0,0", "@5000<90", "(ENTER)" }, thang.Script!.Lines);

        var daGiac = troLy.Interpret(AssistRequest.Of("vẽ đa giác 6 cạnh bán kính 500"));
        Assert.Equal(new[] { "POLYGON", "6", "0,0", "I", "500" }, daGiac.Script!.Lines);

        // "4x3" không đơn vị: hỏi lại mét hay milimét; thiếu kích thước: hỏi cỡ.
        Assert.Equal(AssistReplyKind.Ambiguous, troLy.Interpret(AssistRequest.Of("vẽ chữ nhật 4x3")).Kind);
        Assert.Equal(new[] { "RECTANG", "0,0", "@4000,3000" },
            troLy.Interpret(AssistRequest.Of("vẽ chữ nhật 4m × 3m")).Script!.Lines);
        Assert.Equal("rule:nudge-circle", troLy.Interpret(AssistRequest.Of("vẽ đường tròn")).Source);
    }
}
