using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Thu gọn một nhóm ribbon khi thiếu bề rộng: chuyển phần thân nhóm giữa chỗ
/// gốc, chỗ cất và một Popup mở bằng nút thu gọn của ControlTemplate.
/// </summary>
public static class RibbonNhomThuGon
{
    private sealed record Phan(
        FrameworkElement Than,
        Border ChoThan,
        Panel ChoCat,
        Border ChoXo,
        Popup KhungXo,
        ToggleButton Nut);

    private static readonly DependencyProperty ThuGonProperty =
        DependencyProperty.RegisterAttached(
            "ThuGon", typeof(bool), typeof(RibbonNhomThuGon), new PropertyMetadata(false));

    private static readonly DependencyProperty DaNoiProperty =
        DependencyProperty.RegisterAttached(
            "DaNoi", typeof(bool), typeof(RibbonNhomThuGon), new PropertyMetadata(false));

    /// <summary>
    /// Only one popup is open across the whole application at a time; Mo closes the previous one
    /// first.
    /// </summary>
    private static HeaderedContentControl? _dangMo;
    /// <summary>
    /// Set by preview handlers on the button and popup, then read and cleared by the window-level
    /// mouse-down handler, so tunnelling order decides whether a click counts as inside.
    /// </summary>
    private static bool _bamBenTrong;
    /// <summary>
    /// Only the last window hooked is remembered, so switching windows and back hooks the first one
    /// again.
    /// </summary>
    private static Window? _cuaSoDaNghe;

    static RibbonNhomThuGon()
    {
        // Esc: đóng danh sách combo-box đang xổ, nếu không có thì đóng popup
        EventManager.RegisterClassHandler(
            typeof(Window), Keyboard.PreviewKeyDownEvent,
            new KeyEventHandler(CuaSo_PreviewKeyDown));
        // Nghe cả sự kiện đã được control bên trong xử lý: bấm ra ngoài popup thì đóng
        EventManager.RegisterClassHandler(
            typeof(Window), Mouse.MouseDownEvent,
            new MouseButtonEventHandler(CuaSo_MouseDown), handledEventsToo: true);
    }

    public static bool DangThuGon(DependencyObject d) =>
        (bool)d.GetValue(ThuGonProperty);

    /// <summary>Tra bộ phần của ControlTemplate đang áp
    /// (gọi ApplyTemplate trước).</summary>
    private static Phan? LayPhan(HeaderedContentControl g)
    {
        // ApplyTemplate first, otherwise FindName finds no parts before the first layout.
        g.ApplyTemplate();
        if (g.Template is not { } mau)
        {
            return null;
        }
        return mau.FindName("PART_Than", g) is FrameworkElement than
            && mau.FindName("PART_ChoThan", g) is Border choThan
            && mau.FindName("PART_ChoCat", g) is Panel choCat
            && mau.FindName("PART_ChoXo", g) is Border choXo
            && mau.FindName("PART_KhungXo", g) is Popup khungXo
            && mau.FindName("PART_NutThuGon", g) is ToggleButton nut
                ? new Phan(than, choThan, choCat, choXo, khungXo, nut)
                : null;
    }

    /// <summary>Đổi nhóm giữa dạng đầy đủ và dạng thu gọn. Thiếu phần
    /// Template thì bỏ qua.</summary>
    public static void DatThuGon(HeaderedContentControl g, bool thuGon)
    {
        // Returns early when the state is unchanged; the panel calls this on every measure pass.
        if (DangThuGon(g) == thuGon)
        {
            return;
        }
        var p = LayPhan(g);
        if (p is null)
        {
            return;
        }
        // Handlers are hooked only when a state change first reaches a group whose template has
        // every part.
        NoiSuKien(g, p);

        // Close first so the body is not left inside a popup that is being reshaped.
        if (ReferenceEquals(_dangMo, g))
        {
            Dong();
        }
        g.SetValue(ThuGonProperty, thuGon);
        if (thuGon)
        {
            RibbonAtt.SetIcon(p.Nut, BieuTuongCuaNhom(g));
            DoiCho(g, p.Than, p.ChoCat);
            p.Nut.Visibility = Visibility.Visible;
        }
        else
        {
            DoiCho(g, p.Than, p.ChoThan);
            p.Nut.Visibility = Visibility.Collapsed;
        }
        // Báo đo lại từ chỗ thân gốc lên tới nhóm
        DependencyObject? cha = p.ChoThan;
        // Walks up from the original body slot to the group, invalidating each ancestor, so the
        // panel sees the new width.
        while (cha is not null)
        {
            (cha as UIElement)?.InvalidateMeasure();
            if (ReferenceEquals(cha, g))
            {
                break;
            }
            cha = VisualTreeHelper.GetParent(cha);
        }
    }

    /// <summary>Chuyển phần thân sang chỗ mới: gỡ khỏi cha cũ (Border thì bỏ
    /// Child, Panel thì Remove) rồi gắn vào chỗ mới.</summary>
    private static void DoiCho(HeaderedContentControl g, FrameworkElement than, FrameworkElement choMoi)
    {
        // Đóng mọi combo-box đang xổ trong nhóm
        foreach (var o in Con<ComboBox>(g.Content as DependencyObject))
        {
            // Combo lists are closed before the body moves, so an open list is not left anchored
            // to a detached element.
            o.IsDropDownOpen = false;
        }

        // Falls back to the logical parent when the body has no visual parent yet.
        switch (VisualTreeHelper.GetParent(than) ?? than.Parent)
        {
            // Detached only if it is really that Border's child, so another element is never
            // cleared by mistake.
            case Border bchaCu when ReferenceEquals(bchaCu.Child, than):
                bchaCu.Child = null;
                break;
            case Panel pchaCu:
                pchaCu.Children.Remove(than);
                break;
        }
        switch (choMoi)
        {
            case Border mb:
                mb.Child = than;
                break;
            case Panel mp:
                mp.Children.Add(than);
                break;
        }
    }

    /// <summary>Gắn sự kiện đúng một lần mỗi nhóm (đánh dấu bằng DaNoiProperty).</summary>
    private static void NoiSuKien(HeaderedContentControl g, Phan p)
    {
        if ((bool)g.GetValue(DaNoiProperty))
        {
            return;
        }
        g.SetValue(DaNoiProperty, true);

        // The button toggles: clicking the open group's button closes it, otherwise it opens this
        // one.
        p.Nut.Click += (_, _) =>
        {
            if (ReferenceEquals(_dangMo, g))
            {
                Dong();
            }
            else
            {
                Mo(g);
            }
        };
        // Bấm vào nút thu gọn hay bên trong popup không tính là bấm ra ngoài
        var danhDauBamBenTrong = new MouseButtonEventHandler((_, _) => _bamBenTrong = true);
        p.Nut.PreviewMouseDown += danhDauBamBenTrong;
        p.KhungXo.PreviewMouseDown += danhDauBamBenTrong;
        // Bấm một nút lệnh không có menu trong popup thì đóng popup
        p.ChoXo.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Buttons with a ContextMenu open a menu, so only plain command buttons close the
            // popup.
            if (e.OriginalSource is Button nutLenh
                && nutLenh.ContextMenu is null
                && ReferenceEquals(_dangMo, g))
            {
                Dong();
            }
        }));
        // Chọn một mục trong menu của control bên trong nhóm cũng đóng popup
        foreach (var o in Con<FrameworkElement>(g.Content as DependencyObject))
        {
            o.ContextMenu?.AddHandler(MenuItem.ClickEvent, new RoutedEventHandler((_, _) =>
            {
                if (ReferenceEquals(_dangMo, g))
                {
                    Dong();
                }
            }));
        }
        // Runs however the popup closes, including light dismiss, so the body returns to storage
        // and the button unchecks.
        p.KhungXo.Closed += (_, _) =>
        {
            p.Nut.IsChecked = false;
            if (DangThuGon(g))
            {
                DoiCho(g, p.Than, p.ChoCat);
            }
            if (ReferenceEquals(_dangMo, g))
            {
                _dangMo = null;
            }
        };
        // Closes the popup if its group leaves the tree while open.
        g.Unloaded += (_, _) =>
        {
            if (ReferenceEquals(_dangMo, g))
            {
                Dong();
            }
        };
    }

    /// <summary>Mở popup của nhóm đang thu gọn, chuyển phần thân vào popup.</summary>
    private static void Mo(HeaderedContentControl g)
    {
        var p = LayPhan(g);
        if (p is null || !DangThuGon(g))
        {
            return;
        }

        // Closes any other open group, so its body goes back to storage before this one moves.
        Dong();
        NgheCuaSo(Window.GetWindow(g));
        // Cao của chỗ xổ: lớn hơn giữa cao nhóm và cao mong muốn của thân
        p.ChoXo.Height = Math.Max(g.ActualHeight, p.Than.DesiredSize.Height);

        DoiCho(g, p.Than, p.ChoXo);
        _dangMo = g;
        p.Nut.IsChecked = true;
        p.KhungXo.IsOpen = true;
    }

    public static void Dong()
    {
        var g = _dangMo;
        if (g is null)
        {
            return;
        }
        // Cleared before closing the popup, so the Closed handler finds nothing left to reset.
        _dangMo = null;
        if (LayPhan(g) is not { } p)
        {
            return;
        }

        // Đóng mọi ComboBox đang xổ bên trong
        foreach (var o in Con<ComboBox>(g.Content as DependencyObject))
        {
            o.IsDropDownOpen = false;
        }

        p.KhungXo.IsOpen = false;
        p.Nut.IsChecked = false;
        // Trả phần thân về chỗ cất nếu nó chưa ở đó
        if (DangThuGon(g) && !ReferenceEquals(p.Than.Parent, p.ChoCat))
        {
            DoiCho(g, p.Than, p.ChoCat);
        }
    }

    /// <summary>Đóng popup khi cửa sổ di chuyển, đổi cỡ, mất kích hoạt hoặc
    /// đổi trạng thái; mỗi cửa sổ chỉ gắn một lần.</summary>
    private static void NgheCuaSo(Window? w)
    {
        if (w is null || ReferenceEquals(w, _cuaSoDaNghe))
        {
            return;
        }
        _cuaSoDaNghe = w;
        w.LocationChanged += (_, _) => Dong();
        w.SizeChanged += (_, _) => Dong();
        w.Deactivated += (_, _) => Dong();
        w.StateChanged += (_, _) => Dong();
    }

    private static void CuaSo_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _dangMo is null)
        {
            return;
        }
        // Có combo-box đang xổ thì chỉ đóng danh sách, không đóng popup
        if (LayPhan(_dangMo) is not null
            && Con<ComboBox>(_dangMo.Content as DependencyObject).FirstOrDefault(o => o.IsDropDownOpen)
                is { } hop)
        {
            hop.IsDropDownOpen = false;
        }
        else
        {
            Dong();
        }
        e.Handled = true;
    }

    private static void CuaSo_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The flag is read and reset on every window mouse-down, so a stale inside mark never
        // outlives one click.
        bool benTrong = _bamBenTrong;
        _bamBenTrong = false;
        if (!benTrong && _dangMo is not null)
        {
            Dong();
        }
    }

    /// <summary>Tìm ImageSource đại diện cho nhóm (vẽ lên nút thu gọn):
    /// Icon của nhóm trước, rồi Icon đính kèm hay Image đầu tiên trong cây
    /// logic của nội dung, cuối cùng là tài nguyên "IconPalette".</summary>
    private static ImageSource? BieuTuongCuaNhom(HeaderedContentControl g)
    {
        if (RibbonAtt.GetIcon(g) is { } tuong)
        {
            return tuong;
        }
        if (g.Content is DependencyObject goc)
        {
            // Breadth-first search, so an icon nearer the root wins over a deeper one.
            var hang = new Queue<object>();
            hang.Enqueue(goc);
            while (hang.Count > 0)
            {
                object d = hang.Dequeue();
                if (d is DependencyObject dep)
                {
                    if (RibbonAtt.GetIcon(dep) is { } iconDt)
                    {
                        return iconDt;
                    }
                    if (d is Image img && img.Source is { } anh)
                    {
                        return anh;
                    }
                    foreach (object con in LogicalTreeHelper.GetChildren(dep))
                    {
                        hang.Enqueue(con);
                    }
                }
            }
        }
        // Không có thì dùng tài nguyên dự phòng, thiếu thì trả null.
        return g.TryFindResource("IconPalette") as ImageSource;
    }

    /// <summary>Duyệt cây logic theo chiều rộng, tìm mọi phần tử kiểu T.</summary>
    private static IEnumerable<T> Con<T>(DependencyObject? goc) where T : DependencyObject
    {
        if (goc is null)
        {
            yield break;
        }
        var hang = new Queue<DependencyObject>();
        hang.Enqueue(goc);
        while (hang.Count > 0)
        {
            var d = hang.Dequeue();
            if (d is T khop)
            {
                yield return khop;
            }
            // LogicalTreeHelper can yield strings and other non-dependency objects; those are
            // skipped.
            foreach (object con in LogicalTreeHelper.GetChildren(d))
            {
                if (con is DependencyObject dcon)
                {
                    hang.Enqueue(dcon);
                }
            }
        }
    }
}
