/*
 * Declares attached properties and a routed command for ribbon XAML, each property with static
 * accessors over GetValue and SetValue. On every measure pass, RibbonNhomPanel writes GonChu and
 * GonLon onto each child as its collapse steps. Both properties inherit down the element tree and
 * affect measure, so a group's inner controls pick up the values and re-measure. RibbonNhomThuGon
 * reads Icon from groups and their content, and writes it onto the collapse toggle button.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Thuộc tính đính kèm và lệnh dùng trong XAML của ribbon.
/// </summary>
public static class RibbonAtt
{
    /// <summary>
    /// Routed UI command owned by RibbonAtt. The first argument is its display text and the second
    /// is its name.
    /// </summary>
    public static readonly RoutedUICommand RunCommand =
        new("Chạy lệnh", nameof(RunCommand), typeof(RibbonAtt));

    /// <summary>
    /// Null by default, so a group without an Icon falls through to RibbonNhomThuGon's search of
    /// its content and then to the "IconPalette" resource.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.RegisterAttached(
            "Icon", typeof(ImageSource), typeof(RibbonAtt),
            new FrameworkPropertyMetadata(
                null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Has a non-null default, so GetCaption returns a string even on elements that never set
    /// Caption.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.RegisterAttached(
            "Caption", typeof(string), typeof(RibbonAtt),
            new FrameworkPropertyMetadata(
                "", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Unlike Caption, Launcher defaults to null, which is why its accessors use string?.
    /// </summary>
    public static readonly DependencyProperty LauncherProperty =
        DependencyProperty.RegisterAttached(
            "Launcher", typeof(string), typeof(RibbonAtt),
            new FrameworkPropertyMetadata(
                null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Bước thu gọn thứ nhất của một nút, do RibbonNhomPanel đặt
    /// khi bề rộng nhóm không đủ.</summary>
    public static readonly DependencyProperty GonChuProperty =
        DependencyProperty.RegisterAttached(
            "GonChu", typeof(bool), typeof(RibbonAtt),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.Inherits
                | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Bước thu gọn thứ hai, sâu hơn bước thứ nhất.</summary>
    public static readonly DependencyProperty GonLonProperty =
        DependencyProperty.RegisterAttached(
            "GonLon", typeof(bool), typeof(RibbonAtt),
            new FrameworkPropertyMetadata(
                false, FrameworkPropertyMetadataOptions.Inherits
                | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static ImageSource GetIcon(DependencyObject d) =>
        (ImageSource)d.GetValue(IconProperty);

    public static void SetIcon(DependencyObject d, ImageSource value) =>
        d.SetValue(IconProperty, value);

    public static string GetCaption(DependencyObject d) =>
        (string)d.GetValue(CaptionProperty);

    public static void SetCaption(DependencyObject d, string value) =>
        d.SetValue(CaptionProperty, value);

    public static string? GetLauncher(DependencyObject d) =>
        (string?)d.GetValue(LauncherProperty);

    public static void SetLauncher(DependencyObject d, string? value) =>
        d.SetValue(LauncherProperty, value);

    /// <summary>
    /// Returns the inherited value when the element has none of its own. For example, a button
    /// inside a group the panel marked GonChu=true reads true.
    /// </summary>
    public static bool GetGonChu(DependencyObject d) =>
        (bool)d.GetValue(GonChuProperty);

    public static void SetGonChu(DependencyObject d, bool value) =>
        d.SetValue(GonChuProperty, value);

    public static bool GetGonLon(DependencyObject d) =>
        (bool)d.GetValue(GonLonProperty);

    public static void SetGonLon(DependencyObject d, bool value) =>
        d.SetValue(GonLonProperty, value);
}
