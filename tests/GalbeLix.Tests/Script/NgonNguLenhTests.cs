using GalbeLix.Core.NgonNgu;

namespace GalbeLix.Tests.Script;

public class NgonNguLenhTests
{
    [Fact]
    public void Dich_thong_bao_giua_cac_ngon_ngu_ho_tro()
    {
        // Tiền tố lệnh giữ nguyên, mẫu có tham số được điền, ngôn ngữ nguồn không đổi.
        Assert.Equal("CHPROP: no objects selected.", NgonNguLenh.Dich("CHPROP: không có đối tượng được chọn.", "en"));
        Assert.Equal("Level 2", NgonNguLenh.Dich("Tầng 2", "en-US"));
        Assert.Equal("Tầng 2", NgonNguLenh.Dich("Tầng 2", "vi"));
        Assert.Equal("Construct tầng 1", NgonNguLenh.Dich("Construct_Tang1", "vi"));
        Assert.Equal("vi", GoiYNgonNgu.Doan(["https://example.invalid/ZalleTia-x64.zip?lang=vi_VN"], "fr-FR"));
        Assert.Equal("en", GoiYNgonNgu.Doan([], "de-DE"));
    }
}
