using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Text;

public static class QuickTextFrame
{
    public const double BeRongMoiKyTu = 0.55;
    public const double TiLeRongToiThieu = 0.6;
    public const double PhanTrenChanChu = 0.85;
    public const double CanhToiThieuManHinh = 8;

    public static bool DangBat(DraftingSettings settings) => settings != null && settings.QtextmodeEnabled != 0;

    /// <summary>
    /// Height is lines × text height × line step, never under the minimum edge. Width is 0.55 text
    /// height per character of the longest line, never under 0.6 of the height. For 2 lines of 10
    /// characters, height 2 and step 1.5, this gives a frame 11 wide and 6 high. Empty text still
    /// counts as one character.
    /// </summary>
    public static (double rong, double cao) KichThuoc(string noiDung, double caoChu, double buocDong, double canhToiThieu = 0)
    {
        string[] dong = (noiDung ?? "").Split('\n');
        int soDong = Math.Max(1, dong.Length);
        int dai = 1;
        foreach (string d in dong) dai = Math.Max(dai, d.Length);
        double cao = Math.Max(canhToiThieu, caoChu * soDong * buocDong);
        double rong = Math.Max(cao * TiLeRongToiThieu, dai * caoChu * BeRongMoiKyTu);
        return (rong, cao);
    }

    /// <summary>Kéo khung sang trái theo canh lề: giữa rộng ½, phải rộng 1.</summary>
    public static double DoiTrai(TextJustify canhLe, double rong) => canhLe switch
    {
        TextJustify.Center => rong * 0.5,
        TextJustify.Right => rong,
        _ => 0,
    };

    /// <summary>
    /// Mép trên của khung phải cao hơn điểm neo bao nhiêu — số ÂM (đi lên trục Y). Đây là
    /// <c>frame.Min.Y</c> so với <c>pos.Y</c>.
    /// </summary>
    public static double MepTrenSoVoiChanChu(double cao) => -cao * PhanTrenChanChu;
}
