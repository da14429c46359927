using GalbeLix.Core.Drafting;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Khung của ảnh, tham chiếu ngoài và wipeout có hiện trên màn hình không: FRAME = 3 thì theo biến riêng
/// (IMAGEFRAME, PDFFRAME ...), không thì FRAME áp cho tất cả; 0 = ẩn, 1 và 2 = hiện.
/// </summary>
public static class FrameDisplay
{
    private static bool Hien(DraftingSettings s, int rieng) => (s.Frame == 3 ? rieng : s.Frame) != 0;

    public static bool ShowImageFrame(DraftingSettings s) => Hien(s, s.ImageFrame);
    public static bool ShowPdfFrame(DraftingSettings s) => Hien(s, s.PdfFrame);
    public static bool ShowDwfFrame(DraftingSettings s) => Hien(s, s.DwfFrame);
    public static bool ShowDgnFrame(DraftingSettings s) => Hien(s, s.DgnFrame);
    public static bool ShowWipeoutFrame(DraftingSettings s) => Hien(s, s.WipeoutFrame);
    public static bool ShowXrefClipFrame(DraftingSettings s) => Hien(s, s.XClipFrame);
}
