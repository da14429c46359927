using System.Windows;
using System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Tất cả màu giao diện: một bảng màu (tối hoặc sáng) ghi thẳng vào các khoá brush
/// trong từ điển tài nguyên, không đổi một dòng XAML nào.
/// </summary>
public static class ColorTheme
{
    /// <summary>Đang dùng bảng màu tối hay không (mặc định tối).</summary>
    public static bool IsDark { get; private set; } = true;

    /// <summary>Ghi bảng màu đã chọn vào từ điển tài nguyên.</summary>
    public static void Apply(bool dark, ResourceDictionary resources)
    {
        // IsDark is set before the brushes are written, so it already holds the new value while
        // they change.
        IsDark = dark;
        if (dark)
        {
            // Each Set replaces the resource entry with a new brush. Elements bound with
            // DynamicResource pick up the change; StaticResource references keep the old brush.
            Set("BrushBgDeep",       30, 30, 30);
            Set("BrushBgPanel",      45, 45, 48);
            Set("BrushBgRaised",     62, 62, 66);
            Set("BrushBgHover",      80, 80, 80);
            Set("BrushBgRibbon",     45, 45, 48);
            Set("BrushStroke",       63, 63, 70);
            Set("BrushText",        241, 241, 241);
            Set("BrushMuted",       160, 160, 160);
            // The accent colour is the same in both palettes, so only the hover accent differs.
            Set("BrushAccent",        0, 122, 204);
            Set("BrushAccentHot",    27, 161, 226);
            Set("BrushStatus",       37,  37,  38);
            Set("BrushFileTabActive",30, 30, 30);
            Set("BrushCmdBorder",    58,  58,  62);
            // The app-menu red is the same in both themes.
            Set("BrushAppMenu",     218,  41,  28);
        }
        else
        {
            Set("BrushBgDeep",      240, 240, 240);
            Set("BrushBgPanel",     232, 232, 232);
            Set("BrushBgRaised",    250, 250, 250);
            Set("BrushBgHover",     216, 216, 216);
            Set("BrushBgRibbon",    228, 228, 228);
            Set("BrushStroke",      176, 176, 176);
            Set("BrushText",         26, 26, 26);
            Set("BrushMuted",       102, 102, 102);
            Set("BrushAccent",        0, 122, 204);
            Set("BrushAccentHot",     0,  90, 158);
            // In the light theme, the status bar and command border use the accent blue instead of
            // a grey.
            Set("BrushStatus",        0, 122, 204);
            Set("BrushFileTabActive",255,255,255);
            Set("BrushCmdBorder",    0, 122, 204);
            Set("BrushAppMenu",     218,  41,  28);
        }

        void Set(string key, byte r, byte g, byte b)
            => resources[key] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
    }
}
