/*
 * Handles the main window's side panels, ribbon command routing and viewport controls. The project
 * navigator and tool dock keep their state in dock objects, and each change is followed by an
 * Apply call that maps that state onto grid columns, visibility and the pin button. Idle timers
 * unpin a pinned dock a set delay after the pointer leaves it. Typed and ribbon commands first
 * pass through a name switch that opens a dialog when one exists. Dialog answers are fed to the
 * command manager as text and point inputs; otherwise the command starts directly. Gizmo and
 * viewport buttons share one view-switching handler, and the project tree is rebuilt from the
 * document's levels, with item tags used on selection to change the active level.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Assist.Embed;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.Entities;
using GalbeLix.Core.View;
using GalbeLix.IO;
using GalbeLix.Ui.Wpf;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalbeLix.Assist.Embed;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Sheets;
using GalbeLix.Core.View;
using GalbeLix.IO;
using GalbeLix.Ui.Wpf;

namespace GalbeLix.App;

/// <summary>
/// ZalleTia — cửa sổ chính (Ribbon + bảng lệnh của riêng dự án).
/// </summary>
public partial class MainWindow : Window
{
    private void ToggleProjectNavigator()
    {
        // The null-conditional means a missing combo also counts as a different workspace. In that
        // case a message is written and no state changes.
        if (WorkspaceCombo?.SelectedIndex != 0)
        {
            WriteMsg("Cây dự án chỉ có ở workspace Architecture Drafting.");
            return;
        }
        _navVisible = !_navVisible;
        // Bật lại → ghim; khi rời khỏi bảng thì được phép tự ẩn đi.
        if (_navVisible)
        {
            _navDock.SetPinned(true);
            _navAutoHideArmed = true;
        }
        // The dock is applied first so the timer check below sees the new visible and pinned
        // state. Turning the panel off makes RestartNavIdleTimer stop any pending tick.
        ApplyProjectNavigator();
        RestartNavIdleTimer();
        WriteMsg(_navVisible ? "Cây dự án: bật (Ctrl+2)" : "Cây dự án: tắt (Ctrl+2 để bật lại)");
    }

    /// <summary>Áp state bảng Cây dự án (hiện/ẩn/pin/flyout) vào cột Grid.</summary>
    private void ApplyProjectNavigator()
    {
        // Returns without changes while any of the three elements is null.
        if (NavHost == null || NavCol == null || NavPanel == null) return;
        // The dock object is updated only when it differs, so repeated calls do not call
        // SetVisible again.
        if (_navDock.IsVisible != _navVisible) _navDock.SetVisible(_navVisible);

        // The width is remembered only when it is above 22, the collapsed-tab width, so closing
        // from tab-only or already-closed state keeps the last real width. For example, 260 is
        // saved and reopening restores 260 rather than 22.
        if (!_navVisible)
        {
            // Đóng hẳn (Ctrl+2): cột thu về 0 để canvas chiếm full.
            if (CotCua(_navDock).Width.Value > 22)
                _navWidth = CotCua(_navDock).Width;
            NavHost.Visibility = Visibility.Collapsed;
            CotCua(_navDock).Width = new GridLength(0);
            return;
        }

        NavHost.Visibility = Visibility.Visible;
        // Content and tab visibility both come from the dock's own flags, so pinned, flyout and
        // collapsed states all render from this one place.
        NavPanel.Visibility = _navDock.ShowsContent ? Visibility.Visible : Visibility.Collapsed;
        if (NavAutoHideTab != null)
            NavAutoHideTab.Visibility = _navDock.ShowsCollapsedTab ? Visibility.Visible : Visibility.Collapsed;
        // When content shows, the saved width is used, or 220 if none has been saved (value 0);
        // otherwise the column shrinks to the 22-unit tab strip. The column is chosen by the
        // dock's side, so after a side swap the width lands on the other column.
        CotCua(_navDock).Width = _navDock.ShowsContent
            ? (_navWidth.Value > 0 ? _navWidth : new GridLength(220))
            : new GridLength(22);
        if (NavPinBtn != null)
        {
            NavPinBtn.Content = _navDock.IsPinned ? "📌" : "▭";
            NavPinBtn.ToolTip = _navDock.IsPinned ? "Đang ghim — bấm để chuyển sang tự ẩn" : "Đang tự ẩn — bấm để ghim lại";
        }
    }

    // -------- Đổi bên panel (kéo tiêu đề sang DockLeft/DockRight) --------

    private void DoiBenPanel_Click(object sender, RoutedEventArgs e) => DoiBenPanel();

    /// <summary>
    /// Records the press point in window coordinates and captures the mouse so that MouseMove keeps
    /// arriving even after the pointer leaves the narrow header.
    /// </summary>
    private void TieuDePanel_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (TrenMotCaiNut(e.OriginalSource as DependencyObject)) return; // để nút Ghim tự bấm
        _keoTieuDeTu = e.GetPosition(this);
        fe.CaptureMouse();
    }

    /// <summary>
    /// Walks up at most eight visual ancestors from the clicked element, stopping early when
    /// GetParent returns null. Any ButtonBase among them means the press started on a button inside
    /// the header.
    /// </summary>
    private static bool TrenMotCaiNut(DependencyObject? o)
    {
        for (int i = 0; o != null && i < 8; o = VisualTreeHelper.GetParent(o), i++)
            if (o is ButtonBase) return true;
        return false;
    }

    private void TieuDePanel_MouseMove(object sender, MouseEventArgs e)
    {
        // Ignores moves when no press point is recorded or when the left button is no longer down.
        if (_keoTieuDeTu is not { } d || e.LeftButton != MouseButtonState.Pressed) return;
        if (sender is not FrameworkElement fe) return;
        // The sender picks the dock: NavHeader maps to the navigator and any other header to the
        // properties dock. Only the horizontal offset from the press point, together with the
        // dock's side, decides whether the drag went far enough.
        var dock = ReferenceEquals(fe, NavHeader) ? _navDock : _propDock;
        var dichChuyenNgang = e.GetPosition(this).X - d.X;
        if (!GalbeLix.Core.Ui.PaletteDockState.KeoDuXaDeDoiBen(dock.Side, dichChuyenNgang)) return;
        _keoTieuDeTu = null; // chỉ đổi bên một lần mỗi lần giữ chuột
        fe.ReleaseMouseCapture();
        DoiBenPanel();
    }

    private void TieuDePanel_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Clearing the press point ends the drag whether or not a swap happened.
        _keoTieuDeTu = null;
        if (sender is FrameworkElement fe) fe.ReleaseMouseCapture();
    }

    /// <summary>Đổi bên (trái↔phải) cho CẢ HAI bảng và vẽ lại host của từng bảng.</summary>
    private void DoiBenPanel()
    {
        // Both docks flip together, which keeps their placement relative to each other. Columns
        // are reassigned before the Apply calls because those calls choose their grid column
        // through CotCua from the new side.
        _navDock.DoiBen();
        _propDock.DoiBen();
        ApDungBenPanel();
        ApplyProjectNavigator();
        ApplyPropDock();
    }

    /// <summary>Đặt cột/viền của mỗi bảng theo bên hiện tại (cột 0 = trái, cột 2 = phải).</summary>
    private void ApDungBenPanel()
    {
        DatBen(NavHost, _navDock.Side);
        DatBen(PropHost, _propDock.Side);
    }

    private static void DatBen(Border? host, GalbeLix.Core.Ui.PaletteSide ben)
    {
        if (host == null) return;
        Grid.SetColumn(host, ben == GalbeLix.Core.Ui.PaletteSide.Trai ? 0 : 2);
        host.BorderThickness = ben == GalbeLix.Core.Ui.PaletteSide.Trai
            ? new Thickness(0, 0, 1, 0)   // trái: viền ở phía phải (giáp canvas)
            : new Thickness(1, 0, 0, 0);  // phải: viền ở phía trái (giáp canvas)
    }

    /// <summary>
    /// Picks the column by side, not by panel: whichever dock sits on the left uses NavCol and
    /// whichever sits on the right uses PropCol.
    /// </summary>
    private ColumnDefinition CotCua(GalbeLix.Core.Ui.PaletteDockState dock) =>
        dock.Side == GalbeLix.Core.Ui.PaletteSide.Trai ? NavCol : PropCol;

    private void ToggleProjectNavigator_Click(object sender, RoutedEventArgs e) => ToggleProjectNavigator();

    // -------- Cây dự án: bấm ghim / chuột rời bảng --------

    private void NavPin_Click(object sender, RoutedEventArgs e)
    {
        // Reapplying and restarting the timer after the toggle means an unpinned dock stops the
        // idle timer, because RestartNavIdleTimer only keeps it running for a pinned dock.
        _navDock.TogglePinned();
        if (_navDock.IsPinned) _navAutoHideArmed = false; // bấm ghim là chốt, bỏ kiểm tự ẩn
        ApplyProjectNavigator();
        RestartNavIdleTimer();
    }

    /// <summary>
    /// Entering the panel cancels a pending auto-hide; leaving it restarts the countdown.
    /// </summary>
    private void NavHost_MouseEnter(object sender, MouseEventArgs e) => _navIdleTimer?.Stop();

    private void NavHost_MouseLeave(object sender, MouseEventArgs e)
    {
        // The dock decides how leaving changes its state. The grid is then reapplied and the idle
        // countdown restarted from zero.
        _navDock.OnPointerLeave();
        ApplyProjectNavigator();
        RestartNavIdleTimer();
    }

    /// <summary>
    /// Clicking the collapsed tab expands the dock. Handled stops the click from reaching elements
    /// beneath the tab.
    /// </summary>
    private void NavAutoHideTab_Click(object sender, MouseButtonEventArgs e)
    {
        _navDock.BungRa();
        ApplyProjectNavigator();
        e.Handled = true;
    }

    private void RestartNavIdleTimer()
    {
        // The timer runs only for a visible, pinned and armed navigator; any other state stops a
        // pending tick.
        if (!_navAutoHideArmed || !_navVisible || !_navDock.IsPinned)
        {
            _navIdleTimer?.Stop();
            return;              // chỉ kiểm khi vừa rời khỏi bảng đang ghim
        }
        // The timer is created once and then reused. The callback rechecks the same conditions and
        // the mouse position because they can change during the delay. When it fires, it unpins
        // the dock and reports a pointer leave, so the panel falls back to its auto-hide form.
        _navIdleTimer ??= CreateIdleTimer(() =>
        {
            if (!_navAutoHideArmed || !_navVisible || !_navDock.IsPinned) return;
            if (NavHost?.IsMouseOver == true) return;
            _navDock.SetPinned(false);
            _navDock.OnPointerLeave();
            ApplyProjectNavigator();
        });
        // Stop followed by Start restarts the full delay, so each leave event pushes the hide back
        // by one PanelAutoHideDelay.
        _navIdleTimer.Stop();
        _navIdleTimer.Start();
    }

    /// <summary>
    /// Uses the same scheme for the tool dock, with its own armed flag, host element and
    /// ApplyToolDock.
    /// </summary>
    private void RestartToolIdleTimer()
    {
        if (!_toolAutoHideArmed || !_toolDock.IsVisible || !_toolDock.IsPinned)
        {
            _toolIdleTimer?.Stop();
            return;
        }
        _toolIdleTimer ??= CreateIdleTimer(() =>
        {
            if (!_toolAutoHideArmed || !_toolDock.IsVisible || !_toolDock.IsPinned) return;
            if (ToolHost?.IsMouseOver == true) return;
            _toolDock.SetPinned(false);
            _toolDock.OnPointerLeave();
            ApplyToolDock();
        });
        _toolIdleTimer.Stop();
        _toolIdleTimer.Start();
    }

    private static DispatcherTimer CreateIdleTimer(Action onElapsed)
    {
        // Background priority lets input and rendering run before the tick. The tick stops the
        // timer before running the action, which makes each Start fire only once.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = PanelAutoHideDelay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            onElapsed();
        };
        return timer;
    }

    private void RibbonRunCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Null, non-string or empty parameters are ignored.
        if (e.Parameter is not string cmd || cmd.Length == 0) return;
        // Cùng lệnh: gõ ra bảng Nhập lệnh HAY bấm nút Ribbon/Ctrl+F1 đều mở được hộp thoại.
        if (MoHopThoaiCuaLenh(cmd)) return;
        // Echoes the command like typed input and hands it to the command manager with the shared
        // context. Focus then returns to the canvas so further input goes to the drawing.
        WriteMsg("> " + cmd);
        _commands.TryStart(cmd, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void GanThamChieuDlg(bool laAnh)
    {
        string lenh = laAnh ? "IMAGEATTACH" : "XATTACH";
        // With FileDia off, the command runs through the prompt-based UI path instead of the
        // dialog.
        if (!Canvas.Settings.FileDia)
        {
            ChayLenhTuUi(lenh);
            return;
        }
        var w = new AttachRefWindow(laAnh) { Owner = this };
        if (w.ShowDialog() != true)
        {
            WriteMsg(lenh + ": da huy.");
            return;
        }
        WriteMsg("> " + lenh);
        // If the command fails to start, nothing is submitted. The chosen scale is set on
        // whichever attach command became active before the path is sent. The insertion point is
        // submitted only when the dialog returned one, as a pair of coordinates.
        if (!_commands.TryStart(lenh, _ctx)) return;
        if (_commands.Active is XAttachCommand xa) xa.TyLeDatTruoc = w.TyLeChon;
        else if (_commands.Active is ImageAttachCommand ia) ia.TyLeDatTruoc = w.TyLeChon;
        _commands.SubmitText(w.DuongDanTep, _ctx);
        if (w.DiemChen is { } p) _commands.SubmitPoint(new Vec2(p.Item1, p.Item2), _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void GanThamChieu_Click(object sender, RoutedEventArgs e)
    {
        // The Tag selects the command. A missing tag defaults to XATTACH, and the comparison
        // ignores case, so "imageattach" still attaches an image.
        string lenh = (sender as FrameworkElement)?.Tag as string ?? "XATTACH";
        GanThamChieuDlg(lenh.Equals("IMAGEATTACH", StringComparison.OrdinalIgnoreCase));
    }

    private void ArrayDlg_Click(object sender, RoutedEventArgs e)
    {
        // The selection is counted once to size the dialog. With nothing selected, the
        // prompt-based ARRAY command runs instead, so the dialog never opens with an empty
        // selection.
        int soPhanTu = Canvas.Document.SelectedEntities().Count();
        if (soPhanTu == 0 || !Canvas.Settings.FileDia)
        {
            ChayLenhTuUi("ARRAY");
            return;
        }
        var w = new ArrayWindow(soPhanTu) { Owner = this };
        if (w.ShowDialog() != true)
        {
            WriteMsg("ARRAY: da huy.");
            return;
        }
        WriteMsg("> ARRAYRECT");
        if (!_commands.TryStart("ARRAYRECT", _ctx)) return;
        // Answers are submitted in the order rows, columns, row spacing, column spacing, using the
        // invariant culture so the decimal point is always a period. The "0.####" format keeps at
        // most four decimals and drops trailing zeros: 1250.5 gives "1250.5" and 3.00001 gives
        // "3".
        _commands.SubmitText(w.SoHangChon.ToString(CultureInfo.InvariantCulture), _ctx);
        _commands.SubmitText(w.SoCotChon.ToString(CultureInfo.InvariantCulture), _ctx);
        _commands.SubmitText(w.CachHangChon.ToString("0.####", CultureInfo.InvariantCulture), _ctx);
        _commands.SubmitText(w.CachCotChon.ToString("0.####", CultureInfo.InvariantCulture), _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void PlotStyleDlg_Click(object sender, RoutedEventArgs e)
    {
        if (!Canvas.Settings.FileDia)
        {
            ChayLenhTuUi("PLOTSTYLE");
            return;
        }
        var w = new PlotStyleWindow(Canvas.Document.ActivePlotStyleTable) { Owner = this };
        if (w.ShowDialog() != true)
        {
            WriteMsg("PLOTSTYLE: da huy.");
            return;
        }
        // A null table from the dialog is stored as it is and clears the active table. The canvas
        // is invalidated so the drawing repaints with the new table.
        Canvas.Document.ActivePlotStyleTable = w.BangChon;
        WriteMsg(w.BangChon is null
            ? "PLOTSTYLE: da bo bang net in — ban ve in nhu khi chua co bang."
            : $"PLOTSTYLE: bang net in co {w.BangChon.Entries.Count} dong.");
        Canvas.InvalidateVisual();
        RefreshUi();
    }

    /// <summary>Gõ lệnh thay vì bấm Ribbon vẫn mở đủ hộp thoại — một nguồn sự thật.</summary>
    private bool MoHopThoaiCuaLenh(string cmd)
    {
        // One shared args object is passed to every handler. The name is trimmed and upper-cased,
        // so " array " matches ARRAY, and several cases are aliases for the same dialog.
        var e = new RoutedEventArgs();
        switch (cmd.Trim().ToUpperInvariant())
        {
            case "ARRAY":
                ArrayDlg_Click(this, e);
                return true;
            case "PLOTSTYLE":
                PlotStyleDlg_Click(this, e);
                return true;
            case "XATTACH":
                GanThamChieuDlg(laAnh: false);
                return true;
            case "IMAGEATTACH":
                GanThamChieuDlg(laAnh: true);
                return true;
            case "HATCH":
                Hatch_Click(this, e);
                return true;
            case "STYLE":
                TextStyleDlg_Click(this, e);
                return true;
            case "DIMSTYLE":
                DimStyleDlg_Click(this, e);
                return true;
            case "TABLESTYLE":
                TableStyleDlg_Click(this, e);
                return true;
            case "MLEADERSTYLE":
                MLeaderStyleDlg_Click(this, e);
                return true;
            case "QSELECT":
                QSelectDlg_Click(this, e);
                return true;
            case "FIND":
                FindDlg_Click(this, e);
                return true;
            case "PURGE":
                PurgeDlg_Click(this, e);
                return true;
            case "INSERT":
                InsertBlockDlg_Click(this, e);
                return true;
            case "PAGESETUP":
                PageSetupDlg_Click(this, e);
                return true;
            case "LAYER":
                LayerMgr_Click(this, e);
                return true;
            case "OPTIONS":
            case "OP":
                ShowOptionsDialog();
                return true;
            case "PROPERTIES":
                ToggleProperties_Click(this, e);
                return true;
            case "PLOT":
                PlotDlg_Click(this, e);
                return true;
            case "INNHANH":
            case "INNHIEUKHUNG":
            case "INK":
                InNhieuKhung_Click(this, e);
                return true;
            case "VIEW":
                ViewDlg_Click(this, e);
                return true;
            case "XREF":
            case "EXTERNALREFERENCES":
                XrefDlg_Click(this, e);
                return true;
            case "DSETTINGS":
            case "DS":
            case "SE":
                ShowDraftingSettings(2);
                return true;
            case "DDPTYPE":
                PointStyleDlg_Click(this, e);
                return true;
            case "LTYPE":
            case "LINETYPE":
            case "LT":
                LinetypeDlg_Click(this, e);
                return true;
            case "RENAME":
                RenameDlg_Click(this, e);
                return true;
            case "UNITS":
                UnitsDlg_Click(this, e);
                return true;
            case "HATCHEDIT":
            case "HE":
                // HATCHEDIT returns the dialog method's own result, so false lets the caller start
                // the command normally.
                return HatchEditDlg();
            // Unknown names return false and run as ordinary commands.
            default:
                return false;
        }
    }

    private void RibbonFlyout_Click(object sender, RoutedEventArgs e)
    {
        // Opens the element's own context menu as a drop-down beneath it. Elements without a
        // context menu are ignored.
        if (sender is not FrameworkElement fe || fe.ContextMenu is not { } m) return;
        m.PlacementTarget = fe;
        m.Placement = PlacementMode.Bottom;
        m.IsOpen = true;
    }

    private void ToggleMenubar_Click(object sender, RoutedEventArgs e)
    {
        // Visibility and the message both mirror the menu item's check state.
        ClassicMenuBar.Visibility = MenuToggleMenubar.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        WriteMsg(MenuToggleMenubar.IsChecked ? "<Menu bar on>" : "<Menu bar off>");
    }

    private void ThemeDark_Click(object sender, RoutedEventArgs e) => ApplyColorTheme(dark: true);
    private void ThemeLight_Click(object sender, RoutedEventArgs e) => ApplyColorTheme(dark: false);

    private void ApplyColorTheme(bool dark)
    {
        DatGiaoDienMau(dark, thongBao: true);
    }

    /// <summary>
    /// Đổi tông màu và bôi lại vùng vẽ ngay — không chờ chuột rê.
    /// </summary>
    private void DatGiaoDienMau(bool dark, bool thongBao)
    {
        // Resources are swapped first so that FindResource below returns the brush of the new
        // theme.
        ColorTheme.Apply(dark, Application.Current.Resources);
        Background = (Brush)FindResource("BrushBgDeep");
        Canvas.Settings.BackgroundColor = dark ? "Dark" : "White";
        // The command dock and the gizmo get semi-transparent brushes set directly here rather
        // than taken from resources.
        CommandDock.Background = dark
            ? new SolidColorBrush(Color.FromArgb(230, 42, 48, 59))
            : new SolidColorBrush(Color.FromArgb(230, 245, 245, 245));
        ViewGizmoHost.Background = dark
            ? new SolidColorBrush(Color.FromArgb(0xCC, 42, 42, 42))
            : new SolidColorBrush(Color.FromArgb(0xDD, 232, 232, 232));
        Canvas.InvalidateCad();
        if (thongBao)
            WriteMsg(dark ? "<Color theme: Dark>" : "<Color theme: Light>");
    }

    private void ViewGizmo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not string tag) return;
        // The camera is remembered before any change so the view history can return here. The
        // label shows the tag's first letter, e.g. FRONT shows F. Only TOP also resets the orbit
        // and zeroes yaw and pitch.
        Canvas.Camera.History.Remember(Canvas.Camera);
        ViewGizmoLabel.Text = tag[..1];
        switch (tag)
        {
            case "TOP":
                Canvas.Settings.Display.Set(DisplayRep.Plan);
                Canvas.Camera.ResetOrbit();
                Canvas.Settings.OrbitYaw = 0;
                Canvas.Settings.OrbitPitch = 0;
                SyncViewportControls(viewLabel: "Top");
                WriteMsg("Gizmo trục → TOP (Plan)");
                break;
            case "BOTTOM":
                Canvas.Settings.Display.Set(DisplayRep.ReflectedCeiling);
                SyncViewportControls(viewLabel: "Bottom");
                WriteMsg("Gizmo trục → BOTTOM (Reflected ceiling)");
                break;
            case "FRONT":
                Canvas.Settings.Display.SetElevation(ElevationView.Front);
                SyncViewportControls(viewLabel: "Front");
                WriteMsg("Gizmo trục → FRONT (mặt đứng nhìn từ phía Nam)");
                break;
            case "LEFT":
                Canvas.Settings.Display.SetElevation(ElevationView.West);
                SyncViewportControls(viewLabel: "Left");
                WriteMsg("Gizmo trục → LEFT (mặt đứng nhìn từ phía Tây)");
                break;
            case "RIGHT":
                Canvas.Settings.Display.SetElevation(ElevationView.East);
                SyncViewportControls(viewLabel: "Right");
                WriteMsg("Gizmo trục → RIGHT (mặt đứng nhìn từ phía Đông)");
                break;
        }
        // Unknown tags still update the label and redraw, but they change no display settings.
        Canvas.InvalidateCad();
        RefreshUi();
    }

    // -------- 3D-style viewport controls (gizmo cluster WCS) --------

    private void SyncViewportControls(string? viewLabel = null, string? styleLabel = null)
    {
        // Setting a view label also moves the cycle index to that label, compared without case, so
        // the next VpView click continues from the view shown. A label not in the cycle leaves the
        // index unchanged.
        if (viewLabel != null && VpViewBtn != null)
        {
            VpViewBtn.Content = "[" + viewLabel + "]";
            int idx = Array.FindIndex(ViewportViewCycle, v => v.Equals(viewLabel, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) _vpViewIndex = idx;
        }
        // Without an explicit style label, the button shows the canvas's current visual style.
        if (styleLabel != null && VpStyleBtn != null)
            VpStyleBtn.Content = "[" + styleLabel + "]";
        else if (VpStyleBtn != null && Canvas?.Settings != null)
            VpStyleBtn.Content = "[" + Canvas.Settings.VisualStyle + "]";
    }

    private void VpMaximize_Click(object sender, RoutedEventArgs e)
    {
        // After the toggle, the button shows [+] while clean screen is on and [-] otherwise.
        ToggleCleanScreen();
        if (VpMaximizeBtn != null)
            VpMaximizeBtn.Content = _cleanScreen ? "[+]" : "[-]";
    }

    private void VpView_Click(object sender, RoutedEventArgs e)
    {
        // Advances the index and wraps it: with n entries, index n-1 goes to 0. A throwaway button
        // carries the upper-cased tag so that the gizmo handler does the actual switch.
        _vpViewIndex = (_vpViewIndex + 1) % ViewportViewCycle.Length;
        var nextTag = ViewportViewCycle[_vpViewIndex].ToUpperInvariant();
        var fake = new Button { Tag = nextTag };
        ViewGizmo_Click(fake, e);
    }

    private void VpStyle_Click(object sender, RoutedEventArgs e)
    {
        var styles = GalbeLix.Core.Commands.VsCurrentCommand.MvpStyles;
        // A null style counts as 2D Wireframe. If the current style is not in the list, FindIndex
        // gives -1 and the +1 selects the first style; the last style wraps to index 0.
        var cur = Canvas.Settings.VisualStyle ?? "2D Wireframe";
        int i = Array.FindIndex(styles, s => s.Equals(cur, StringComparison.OrdinalIgnoreCase));
        i = (i + 1) % styles.Length;
        Canvas.Settings.VisualStyle = styles[i];
        SyncViewportControls(styleLabel: styles[i]);
        WriteMsg("VSCURRENT → " + styles[i]);
        Canvas.InvalidateCad();
    }

    /// <summary>Chép các cảnh báo kiểu ra (trong khoá, rồi xoá danh sách) và
    /// ghi từng cảnh báo ra dòng lệnh.
    /// </summary>
    private void XaCanhBaoKieu()
    {
        // WriteMsg runs only after the lock is released, so the lock is held just for the copy and
        // the clear.
        List<string> saoChep;
        lock (_styles.StyleWarnings)
        {
            if (_styles.StyleWarnings.Count == 0) return;

            saoChep = [.. _styles.StyleWarnings];
            _styles.StyleWarnings.Clear();
        }
        foreach (var msg in saoChep) WriteMsg("⚠ " + msg);
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.MessageBox.Show(
            "ZalleTia — phần mềm vẽ kỹ thuật 2D cho xây dựng và kiến trúc\n\n" +
            "Giao diện và biểu tượng do ZalleTia tự dựng.\n" +
            "Gõ lệnh ở dòng Command: · F1 mở trợ giúp · NOTICES xem giấy phép bên thứ ba",
            "Giới thiệu ZalleTia");
    }

    private void ShowToolPalettes_Click(object sender, RoutedEventArgs e) => ToggleToolPalettesDock();

    private void RebuildProjectTree()
    {
        // The tree is cleared and rebuilt from the document each time, so it always reflects the
        // current levels and constructs.
        ProjectTree.Items.Clear();

        var projectItem = new TreeViewItem { Header = $"Project: {Canvas.Document.Name}", IsExpanded = true };
        var levelsItem = new TreeViewItem { Header = "Levels / Constructs", IsExpanded = true };
        foreach (var level in Canvas.Document.Levels)
        {
            var levelItem = new TreeViewItem
            {
                Header = $"{level.Name} (Elev {level.ElevationMm} mm)",
                Tag = level.Id,
                IsExpanded = true
            };
            // Each level shows the first construct on that level, or "Construct" when there is
            // none. The child also carries the level id, so selecting it activates the same level.
            var construct = Canvas.Document.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
            levelItem.Items.Add(new TreeViewItem { Header = construct?.Name ?? "Construct", Tag = level.Id });
            levelsItem.Items.Add(levelItem);
        }
        projectItem.Items.Add(levelsItem);

        var sheetsItem = new TreeViewItem { Header = "Sheets", IsExpanded = true };
        var sheetsMenu = new System.Windows.Controls.MenuItem { Header = "Plot All Levels SVG" };
        sheetsMenu.Click += (_, _) => PlotAllLevelsSvg_Click(this, new RoutedEventArgs());
        sheetsItem.ContextMenu = new ContextMenu { Items = { sheetsMenu } };
        foreach (var level in Canvas.Document.Levels)
        {
            // Sheet items carry a SheetNavTag rather than a bare Guid, which lets the selection
            // handler tell sheets apart from levels. The plot menu reads its tag from the item
            // captured in this loop iteration.
            var num = AppUiHelpers.SheetNumberForLevel(Canvas.Document, level);
            var sheetItem = new TreeViewItem
            {
                Header = $"{num} — {level.Name}",
                Tag = new SheetNavTag { LevelId = level.Id, SheetNumber = num }
            };
            sheetItem.MouseDoubleClick += SheetItem_Plot;
            var plotItem = new System.Windows.Controls.MenuItem { Header = "Plot SVG" };
            plotItem.Click += (_, _) => PlotSheet(sheetItem.Tag as SheetNavTag);
            sheetItem.ContextMenu = new ContextMenu { Items = { plotItem } };
            sheetsItem.Items.Add(sheetItem);
        }
        projectItem.Items.Add(sheetsItem);

        var sampleHouse = new System.Windows.Controls.MenuItem { Header = "Sample House" };
        sampleHouse.Click += (_, _) => SampleHouse_Click(this, new RoutedEventArgs());
        projectItem.ContextMenu = new ContextMenu { Items = { sampleHouse } };

        ProjectTree.Items.Add(projectItem);
    }

    private void ProjectTree_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A Guid tag means a level or construct item. A SheetNavTag means a sheet, which also
        // switches the level and then reports the sheet number and level name. In both cases the
        // context is rebuilt before the UI refresh.
        if (ProjectTree.SelectedItem is TreeViewItem { Tag: Guid id })
        {
            Canvas.Document.SetActiveLevel(id);
            RebuildContext();
            RefreshUi();
            return;
        }
        if (ProjectTree.SelectedItem is TreeViewItem { Tag: SheetNavTag sheet })
        {
            Canvas.Document.SetActiveLevel(sheet.LevelId);
            RebuildContext();
            RefreshUi();
            WriteMsg("Sheet " + sheet.SheetNumber + " — " + Canvas.Document.ActiveLevel?.Name);
        }
    }
}
