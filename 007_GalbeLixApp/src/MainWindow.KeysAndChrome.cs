/*
 * Routes window-level keyboard input and manages the main window's chrome: function-key toggles of
 * drafting aids, Escape and Delete, Ctrl shortcuts, type-to-command, clean-screen mode, the
 * Properties dock, the custom title bar and workspace switching. Window_PreviewKeyDown tests keys
 * in a fixed order and returns at the first branch that handles the key, so the function-key
 * branches, which ignore modifiers, win over the Ctrl switch (Ctrl+F3 still toggles Osnap). The
 * Properties dock's state lives in _propDock, and each handler here that changes it then calls
 * ApplyPropDock to push that state onto the host, panel, auto-hide tab, grid column and pin
 * button. Clean-screen mode and workspaces share _cleanScreen: ApplyWorkspace does nothing while
 * it is set, and leaving clean screen re-applies the selected workspace.
 */
using GalbeLix.Core.Entities;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace GalbeLix.App
{
    public partial class MainWindow
    {
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Cleared on every key press, so the field holds a character only for the keystroke
            // whose type-to-command branch stored it below.
            _kyTuVuaTuChenVaoOLenh = null;
            // Ctrl is passed to the canvas without marking the event handled, so processing
            // continues; the IsRepeat test keeps a held Ctrl from calling it again on each
            // auto-repeat.
            if (e.Key is Key.LeftCtrl or Key.RightCtrl && !e.IsRepeat)
            {
                Canvas.ChuyenCheDoKeoGrip();
            }
            // Plain Tab is offered to the canvas only when the command box is focused and empty,
            // or when focus is inside the canvas; because short-circuiting applies,
            // TabXoayVongBatDiem runs only then, and if it returns false the key goes on
            // unhandled. Requiring no modifiers lets Ctrl+Tab reach the drawing-tab branch further
            // down.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None
                && (Keyboard.FocusedElement == CommandInput
                    ? CommandInput.Text.Length == 0
                    : Canvas.IsKeyboardFocusWithin)
                && Canvas.TabXoayVongBatDiem())
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F1)
            {
                // Ctrl+F1 cycles the ribbon chrome; F1 alone, or with other modifiers, opens the
                // help box.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                    CycleRibbonChrome();
                else
                    Help_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F2)
            {
                ToggleTextWindow();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F3)
            {
                Canvas.Settings.OsnapEnabled = !Canvas.Settings.OsnapEnabled;
                WriteMsg("<Osnap " + (Canvas.Settings.OsnapEnabled ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F7)
            {
                Canvas.Settings.ShowGrid = !Canvas.Settings.ShowGrid;
                // GridMode is kept as 1 or 0 to match ShowGrid, so both settings change together;
                // F8 and F9 below follow the same pattern for Ortho and Snap.
                Canvas.Settings.GridMode = Canvas.Settings.ShowGrid ? 1 : 0;
                WriteMsg("<Grid " + (Canvas.Settings.ShowGrid ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F8)
            {
                Canvas.Settings.Ortho = !Canvas.Settings.Ortho;
                Canvas.Settings.OrthoMode = Canvas.Settings.Ortho ? 1 : 0;
                WriteMsg("<Ortho " + (Canvas.Settings.Ortho ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F9)
            {
                Canvas.Settings.SnapToGrid = !Canvas.Settings.SnapToGrid;
                Canvas.Settings.SnapMode = Canvas.Settings.SnapToGrid ? 1 : 0;
                WriteMsg("<Snap " + (Canvas.Settings.SnapToGrid ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F10)
            {
                Canvas.Settings.Polar = !Canvas.Settings.Polar;
                WriteMsg("<Polar " + (Canvas.Settings.Polar ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F11)
            {
                Canvas.Settings.Otrack = !Canvas.Settings.Otrack;
                WriteMsg("<Otrack " + (Canvas.Settings.Otrack ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F12)
            {
                Canvas.Settings.Dyn = !Canvas.Settings.Dyn;
                WriteMsg("<Dyn " + (Canvas.Settings.Dyn ? "on" : "off") + ">");
                RefreshUi();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // Both flags are read before _commands.Cancel runs, so they describe what was in
                // progress when Escape was pressed.
                var huyThaoTacVung = Canvas.HuyThaoTacDangDoTrenVungVe();
                var coLenhChay = _commands.Active != null;
                _commands.Cancel(_ctx);
                CommandInput.Clear();
                // The selection is cleared only when this Escape cancelled nothing: with a running
                // command, the first Escape cancels it and a second Escape clears the selection.
                if (!coLenhChay && !huyThaoTacVung && Canvas.Document.SelectedEntities().Any())
                {
                    Canvas.Document.ClearSelection();
                    WriteMsg("<Selection cleared>");
                }
                e.Handled = true;
                RefreshUi();
                return;
            }

            // When DeleteLaXoaHinh returns false the key falls through, so Delete can edit text in
            // a text box.
            if (e.Key == Key.Delete && DeleteLaXoaHinh())
            {
                // The event is marked handled even when a command is running or nothing is
                // selected, so Delete over the canvas never reaches later handlers.
                if (_commands.IsIdle)
                {
                    // ToList takes a snapshot, so the count in the message matches the entities
                    // passed to ApplyErase.
                    var targets = Canvas.Document.SelectedEntities().ToList();
                    if (targets.Count > 0)
                    {
                        GalbeLix.Core.Commands.EraseCommand.ApplyErase(_ctx, targets);
                        WriteMsg($"ERASE — xoá {targets.Count} đối tượng.");
                        RefreshUi();
                    }
                }
                e.Handled = true;
                return;
            }

            // HasFlag lets extra modifiers through, so Ctrl+Shift+Tab still counts as Ctrl and
            // steps to the previous drawing with -1.
            var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

            if (ctrl && e.Key == Key.Tab)
            {
                CycleDrawingTab(shift ? -1 : 1);
                e.Handled = true;
                return;
            }

            if (ctrl && e.Key == Key.PageDown)
            {
                CycleLayoutTab(+1);
                e.Handled = true;
                return;
            }

            if (ctrl && e.Key == Key.PageUp)
            {
                CycleLayoutTab(-1);
                e.Handled = true;
                return;
            }

            // Type-to-command: any printable key when not in a text box and không ctrl
            if (!ctrl && !DangGoVaoOChu() && TryCommandChar(e.Key, out var typed))
            {
                // The command line is shown first, because a hidden box cannot take the focus or
                // show the typed character.
                if (!_commandLineVisible)
                    SetCommandLineVisible(true);
                CommandInput.Focus();
                // The character is appended by hand and the caret moved to the end; marking the
                // event handled stops other handlers from acting on the same key.
                CommandInput.Text += typed;
                CommandInput.CaretIndex = CommandInput.Text.Length;
                _kyTuVuaTuChenVaoOLenh = typed;
                e.Handled = true;
                return;
            }

            // Keys without Ctrl that reach here are left unhandled for their normal target.
            if (!ctrl)
                return;

            // When PhimSoanThaoThuocVeOChu accepts the key, the Ctrl shortcuts below are skipped
            // and the key continues unhandled to the focused control.
            if (PhimSoanThaoThuocVeOChu(e.Key))
                return;

            switch (e.Key)
            {
                case Key.N:
                    New_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.O:
                    Open_Click(sender, e);
                    e.Handled = true;
                    break;
                // The shift-guarded case must come before the plain Key.S case, since cases are
                // tried in order; Key.C below relies on the same ordering for Ctrl+Shift+C.
                case Key.S when shift:
                    SaveAs_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.S:
                    Save_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.P:
                    Sheets_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Z:
                    Undo_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.Y:
                    Redo_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.A:
                    // ApplySelectAll returns a value that is shown in the message as the selection
                    // result.
                    var selected = GalbeLix.Core.Commands.SelectAllCommand.ApplySelectAll(_ctx);
                    WriteMsg($"Select all: {selected}");
                    RefreshUi();
                    e.Handled = true;
                    break;
                case Key.C when shift:
                    _commands.TryStart("COPYBASE", _ctx);
                    RefreshUi();
                    e.Handled = true;
                    break;
                case Key.C:
                    CopyClip_Click(sender, e);
                    e.Handled = true;
                    break;
                // Paste is started as a command through the command manager, while copy and cut go
                // through their click handlers.
                case Key.V:
                    _commands.TryStart("PASTECLIP", _ctx);
                    RefreshUi();
                    e.Handled = true;
                    break;
                case Key.X:
                    CutClip_Click(sender, e);
                    e.Handled = true;
                    break;
                case Key.D1:
                case Key.NumPad1:
                    // remember is true, so the new state is kept in _propsVisible and later
                    // restored after clean screen.
                    SetPropertiesVisible(!_propsVisible, remember: true);
                    e.Handled = true;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    ToggleProjectNavigator();
                    e.Handled = true;
                    break;
                case Key.D3:
                case Key.NumPad3:
                    ToggleToolPalettesDock();
                    e.Handled = true;
                    break;
                case Key.D5:
                case Key.NumPad5:
                    ToggleAssistDock();
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    ToggleCleanScreen();
                    e.Handled = true;
                    break;
                case Key.D9:
                case Key.NumPad9:
                    ToggleCommandLine();
                    e.Handled = true;
                    break;
                case Key.Q:
                    Close();
                    e.Handled = true;
                    break;
                case Key.R:
                    CyclePaperViewport();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Decides whether Delete erases the selection. In the command box it does so only when the
        /// box is empty: with "LI" typed it returns false and the key edits the text. Any other
        /// text box keeps the key; otherwise it erases when focus is inside the canvas or nothing
        /// has keyboard focus.
        /// </summary>
        private bool DeleteLaXoaHinh()
        {
            var focus = Keyboard.FocusedElement;
            if (focus == CommandInput)
                return string.IsNullOrEmpty((focus as System.Windows.Controls.TextBox)?.Text);
            if (focus is System.Windows.Controls.Primitives.TextBoxBase)
                return false;
            return Canvas.IsKeyboardFocusWithin || focus == null;
        }

        private void ToggleCleanScreen()
        {
            // The flag is flipped first, so on the way out ApplyWorkspace below sees it cleared
            // and runs.
            _cleanScreen = !_cleanScreen;
            if (_cleanScreen)
            {
                // Navigator width, Properties visibility and Properties width are saved before the
                // panels are collapsed, because collapsing overwrites them.
                _navWidth = CotCua(_navDock).Width;
                _propsVisibleBeforeClean = _propsVisible;
                _propWidth = new GridLength(_propDock.DockedWidth);
                TopChrome.Visibility = Visibility.Collapsed;
                ClassicMenuBar.Visibility = Visibility.Collapsed;
                RibbonTabs.Visibility = Visibility.Collapsed;
                NavHost.Visibility = Visibility.Collapsed;
                // remember is false so _propsVisible keeps the user's choice while the panel is
                // hidden.
                SetPropertiesVisible(false, remember: false);
                CotCua(_navDock).Width = new GridLength(0);
                if (VpMaximizeBtn != null)
                    VpMaximizeBtn.Content = "[ + ]";
                if (ViewportControls != null)
                    ViewportControls.Visibility = Visibility.Collapsed;
                if (NavBarHost != null)
                    NavBarHost.Visibility = Visibility.Collapsed;
                if (ViewGizmoHost != null)
                    ViewGizmoHost.Visibility = Visibility.Collapsed;
                if (AssistFab != null)
                    AssistFab.Visibility = Visibility.Collapsed;
                WriteMsg("<Clean screen on> (Ctrl+0 to restore)");
            }
            else
            {
                TopChrome.Visibility = Visibility.Visible;
                // The classic menu bar comes back only if its menu toggle is still checked.
                if (MenuToggleMenubar.IsChecked)
                    ClassicMenuBar.Visibility = Visibility.Visible;
                RibbonTabs.Visibility = Visibility.Visible;
                // Restores the Properties visibility saved on entry; the navigator is restored
                // through ApplyWorkspace below rather than here.
                SetPropertiesVisible(_propsVisibleBeforeClean, remember: true);
                if (VpMaximizeBtn != null)
                    VpMaximizeBtn.Content = "[ - ]";
                if (ViewportControls != null)
                    ViewportControls.Visibility = Visibility.Visible;
                if (NavBarHost != null)
                    NavBarHost.Visibility = Visibility.Visible;
                if (ViewGizmoHost != null)
                    ViewGizmoHost.Visibility = Visibility.Visible;
                if (AssistFab != null)
                    AssistFab.Visibility = Visibility.Visible;
                ApplyWorkspace(WorkspaceCombo.SelectedIndex);
                WriteMsg("<Clean screen off>");
            }
        }

        /// <summary>
        /// Changes the Properties dock's visibility; remember decides whether the choice is also
        /// stored in _propsVisible, which Ctrl+1 and the toolbar toggle flip.
        /// </summary>
        private void SetPropertiesVisible(bool visible, bool remember = true)
        {
            if (remember)
                _propsVisible = visible;
            _propDock.SetVisible(visible);
            ApplyPropDock();
        }

        private void ApplyPropDock()
        {
            // Does nothing until all three controls exist.
            if (PropHost == null || PropPanel == null || PropCol == null)
                return;

            // A hidden dock collapses its host, panel and tab and shrinks its grid column to zero.
            if (!_propDock.IsVisible)
            {
                PropHost.Visibility = Visibility.Collapsed;
                PropPanel.Visibility = Visibility.Collapsed;
                if (PropAutoHideTab != null)
                    PropAutoHideTab.Visibility = Visibility.Collapsed;
                CotCua(_propDock).Width = new GridLength(0);
                return;
            }

            PropHost.Visibility = Visibility.Visible;
            // A visible dock keeps its host on screen but shows the panel only when ShowsContent
            // is true and the auto-hide tab only when ShowsCollapsedTab is true.
            PropPanel.Visibility = _propDock.ShowsContent ? Visibility.Visible : Visibility.Collapsed;
            if (PropAutoHideTab != null)
                PropAutoHideTab.Visibility = _propDock.ShowsCollapsedTab ? Visibility.Visible : Visibility.Collapsed;
            // The column takes ColumnWidth, while _propWidth records DockedWidth, the width the
            // panel has when shown in full.
            CotCua(_propDock).Width = new GridLength(_propDock.ColumnWidth);
            _propWidth = new GridLength(_propDock.DockedWidth);

            // Button content and tooltip follow the pinned state so the tooltip names the action
            // the next click performs.
            if (PropPinBtn != null)
            {
                PropPinBtn.Content = _propDock.IsPinned ? "📌" : "▭";
                PropPinBtn.ToolTip = _propDock.IsPinned ? "Pinned — click to auto-hide" : "Auto-hide — click to pin";
            }
        }

        private void PropPin_Click(object sender, RoutedEventArgs e)
        {
            _propDock.TogglePinned();
            ApplyPropDock();
        }

        private void PropHost_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void PropHost_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leave events are ignored during a grip drag, because the pointer can move past the
            // host while resizing.
            if (_propResizing)
                return;
            _propDock.OnPointerLeave();
            ApplyPropDock();
        }

        private void PropAutoHideTab_Click(object sender, MouseButtonEventArgs e)
        {
            _propDock.BungRa();
            ApplyPropDock();
            e.Handled = true;
        }

        private void PropGrip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Resizing starts only while the panel content is shown.
            if (!_propDock.ShowsContent)
                return;
            _propResizing = true;
            // The start X is taken in window coordinates and the mouse captured, so moves keep
            // arriving when the pointer leaves the narrow grip.
            _propResizeStartX = e.GetPosition(this).X;
            _propResizeStartWidth = _propDock.DockedWidth;
            PropGrip.CaptureMouse();
            e.Handled = true;
        }

        private void PropGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_propResizing)
                return;
            // Width grows as the pointer moves left: starting at X 1000 with width 300, a move to
            // X 950 gives dx 50 and passes 350 to SetDockedWidth.
            var dx = _propResizeStartX - e.GetPosition(this).X;
            _propDock.SetDockedWidth(_propResizeStartWidth + dx);
            ApplyPropDock();
        }

        private void PropGrip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_propResizing)
                return;
            _propResizing = false;
            // Releasing capture ends the drag, after which MouseMove returns early again.
            PropGrip.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>
        /// Shows a fixed help text covering basic usage and the shortcut list; F1 and Enter in the
        /// info-center box both open it.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
@"ZalleTia — bảng tra lệnh và phím tắt (bản desktop)

=== Cách dùng cơ bản ===
1. Gõ lệnh vào dòng Command: (dưới cùng) rồi Enter
   Ví dụ: LINE   WALL   CIRCLE   Z E   LA
   Khi đang chỉ điểm: 100,200 | @50,0 | @100<45 | 1500 (khoảng cách theo rubber-band)
2. Hoặc bấm nút trên Ribbon — rê chuột lên nút để xem tên lệnh gõ tương ứng
3. Space / Enter khi dòng lệnh trống = chạy lại lệnh vừa dùng
4. Esc = hủy lệnh đang chạy
5. Chuột: click chọn; kéo = lasso (trái→phải window, phải→trái crossing)
   Hai click = cửa sổ chữ nhật (PICKDRAG off); FENCE = hàng rào
   Shift+click = bỏ chọn (PICKADD); Right-click = menu; Shift+RMB = osnap override
6. Trong lệnh: 'ZOOM E / 'PAN (transparent — không hủy LINE)
7. OTRACK (F11): đường căn ngang/dọc từ điểm snap
8. Tool Palettes (Ctrl+3): click hoặc kéo thả tool/block lên canvas
9. Tab Model / Layout1: model space ↔ paper space (khung viewport MVP)
10. Menu Bar cổ điển: File / Edit / View / … (View → Menu Bar để ẩn)
11. Gizmo trục (góc phải canvas): TOP/FRONT/LEFT/RIGHT/BOTTOM
12. Tools → Dark/Light Theme (COLORTHEME)

=== Phím tắt ===
F1  Help          F2  Text Window (lịch sử lệnh)
F3  OSNAP         F7  GRID
F8  ORTHO         F9  SNAP
F10 POLAR         F11 OTRACK
F12 DYN
Esc Hủy lệnh
Space / Enter  Xác nhận / lặp lệnh
Delete  ERASE
Ctrl+N  New       Ctrl+O  Open
Ctrl+S  Save      Ctrl+Shift+S  Save As
Ctrl+P  Plot      Ctrl+Z / Y  Undo / Redo
Ctrl+A  Select all (tầng active)
Ctrl+C / V / X  Copyclip / Pasteclip / Cutclip
Ctrl+Shift+C  Copy with base point
Ctrl+1  Properties
Ctrl+3  Tool Palettes
Ctrl+0  Clean screen
Ctrl+9  Command line on/off
Ctrl+Q  Quit
Ctrl+R  Cycle paper viewports
Ctrl+F1 Ribbon full / tabs / off
Ctrl+Tab / Ctrl+Shift+Tab  Next / previous drawing
Ctrl+PageDown / PageUp  Next / previous layout
Middle-double-click  Zoom Extents
Middle-click file tab  Close
Drag file tab  Reorder
Esc (idle)  Clear selection
Double-click object  DDEDIT / HATCHEDIT / DIMEDIT / PEDIT
Drag selected (Ctrl=copy)  Implied MOVE / COPY
Grip RMB  Stretch / Move / Rotate / Scale / Mirror
Click MODEL/PAPER  TILEMODE / MSPACE / PSPACE
ZOOM P  Previous view
Click coords  absolute / relative / off

=== Architecture (ZalleTia) ===
Tab Architecture: WALL DOOR WINDOW COLUMN BEAM…
Alias AD*: ADWALL=ADDOOR=… chạy lệnh native ZalleTia (không cần ACA)

=== File / Plot ===
Project: *.zalletia.json
DWG: Nhập/Xuất Tier A (ACadSharp)
Plot: xuất SVG → mở browser → in PDF", "ZalleTia — Help (F1)");
        }

        private void InfoCenter_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder text is cleared and normal text brush applied only when the box
            // still holds the placeholder, so typed text survives re-focusing.
            if (InfoCenterBox.Text == InfoCenterGoiY)
            {
                InfoCenterBox.Text = "";
                InfoCenterBox.Foreground = (System.Windows.Media.Brush)FindResource("BrushText");
            }
        }

        private void InfoCenter_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty or whitespace-only box gets the placeholder back in the muted brush.
            if (string.IsNullOrWhiteSpace(InfoCenterBox.Text))
            {
                InfoCenterBox.Text = InfoCenterGoiY;
                InfoCenterBox.Foreground = (System.Windows.Media.Brush)FindResource("BrushMuted");
            }
        }

        private void InfoCenter_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter opens the help box whatever text has been typed.
                Help_Click(sender, e);
                e.Handled = true;
            }
        }

        private void NewLayout_Click(object sender, RoutedEventArgs e)
        {
            // Tries Layout1, Layout2 and so on and keeps the first name not already in
            // NamedLayouts: with Layout1 and Layout2 present the loop ends at Layout3.
            var i = 1;
            string name;
            do { name = $"Layout{i++}"; }
            while (Canvas.Document.NamedLayouts.ContainsKey(name)
                   || name.Equals("Model", StringComparison.OrdinalIgnoreCase));

            GalbeLix.Core.Document.NamedLayoutLibrary.Create(Canvas.Document, name);
            // A viewport stub is added only when the new layout has none, so a layout that Create
            // filled already is left unchanged.
            if (Canvas.Document.NamedLayouts.TryGetValue(name, out var stubs)
                && stubs.Count == 0)
            {
                stubs.Add(new GalbeLix.Core.Document.PaperViewportStub(
                    System.Guid.NewGuid(),
                    new GalbeLix.Core.Geometry.Vec2(25, 25),
                    new GalbeLix.Core.Geometry.Vec2(395, 272)));
            }
            ActivatePaperLayout(name);
            // The page setup dialog opens only when both ShowPageSetupForNewLayouts and FileDia
            // are true.
            if (Canvas.Settings.ShowPageSetupForNewLayouts && Canvas.Settings.FileDia)
                PageSetupDlg_Click(this, new RoutedEventArgs());
        }

        // ——— Custom title bar ———
        private void AppMenuBtn_Click(object sender, RoutedEventArgs e)
        {
            // The recent list is filled each time before the popup opens, so it reflects the
            // current recent files.
            FillRecentList(AppMenuRecentList);
            AppMenuPopup.IsOpen = true;
        }

        private void AppMenuRecent_Open(object sender, MouseButtonEventArgs e)
        {
            OpenRecentFromList(AppMenuRecentList);
        }

        private void AppMenuRecent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenRecentFromList(AppMenuRecentList);
                e.Handled = true;
            }
        }

        private void StartRecent_Open(object sender, MouseButtonEventArgs e)
        {
            OpenRecentFromList(StartRecentList);
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MaxRestore_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between Maximized and Normal; a minimized window goes to Maximized.
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            var max = WindowState == WindowState.Maximized;
            // The button glyph and tooltip follow the new state, whether it was changed by this
            // button or otherwise.
            MaxRestoreBtn.Content = max ? "\uE923" : "\uE922";
            MaxRestoreBtn.ToolTip = max ? "Restore" : "Maximize";
        }

        private void WorkspaceGear_Click(object sender, RoutedEventArgs e)
        {
            // A fresh context menu is built on each click from the combo's items, with the
            // selected workspace checked.
            var menu = new System.Windows.Controls.ContextMenu();
            for (var i = 0; i < WorkspaceCombo.Items.Count; i++)
            {
                // Items that are not ComboBoxItem or have no content get a numbered fallback name.
                var name = (WorkspaceCombo.Items[i] as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? $"Workspace {i}";
                var item = new System.Windows.Controls.MenuItem
                {
                    Header = name,
                    IsChecked = WorkspaceCombo.SelectedIndex == i,
                };
                // The loop variable is copied because a for loop shares one variable across
                // iterations; without the copy every handler would see the final value,
                // Items.Count.
                var index = i;
                // Selecting the item in the combo box applies the workspace through
                // WorkspaceCombo_Changed and keeps the combo box in step.
                item.Click += (_, _) => WorkspaceCombo.SelectedIndex = index;
                menu.Items.Add(item);
            }
            menu.PlacementTarget = (System.Windows.UIElement)sender;
            // The menu opens above the gear button.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            menu.IsOpen = true;
        }

        private void ToggleProperties_Click(object sender, RoutedEventArgs e)
        {
            SetPropertiesVisible(!_propsVisible, remember: true);
        }

        private void CleanScreen_Click(object sender, RoutedEventArgs e)
        {
            ToggleCleanScreen();
        }

        private void WorkspaceCombo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes raised before the window has loaded are ignored.
            if (!IsLoaded)
                return;
            ApplyWorkspace(WorkspaceCombo.SelectedIndex);
        }

        private void ApplyWorkspace(bool draftingAndAnnotation)
        {
            ApplyWorkspace(draftingAndAnnotation ? 1 : 0);
        }

        private void ApplyWorkspace(int index)
        {
            // Clean-screen mode keeps all chrome hidden; ToggleCleanScreen calls this again after
            // leaving that mode.
            if (_cleanScreen)
                return;

            // Index 0 shows the navigator, the Architecture and Tool Palettes tabs and the level
            // text; the message is written only once the window has loaded and the history control
            // exists.
            if (index == 0)
            {
                ApplyProjectNavigator();
                ArchitectureTab.Visibility = Visibility.Visible;
                ToolPalettesTab.Visibility = Visibility.Visible;
                LevelText.Visibility = Visibility.Visible;
                if (IsLoaded && CommandHistory != null)
                    WriteMsg("<Workspace: Architecture Drafting>");
                return;
            }

            // Every other index hides the navigator, its column and the architecture-only tabs.
            NavHost.Visibility = Visibility.Collapsed;
            CotCua(_navDock).Width = new GridLength(0);
            ArchitectureTab.Visibility = Visibility.Collapsed;
            ToolPalettesTab.Visibility = Visibility.Collapsed;
            LevelText.Visibility = Visibility.Collapsed;
            // If a tab being hidden is selected, the first ribbon tab is selected so no collapsed
            // tab stays active.
            if (RibbonTabs.SelectedItem == ArchitectureTab || RibbonTabs.SelectedItem == ToolPalettesTab)
                RibbonTabs.SelectedIndex = 0;

            // Index 2 also selects the View tab; any other index ends with the Drafting &
            // Annotation message.
            if (index == 2)
            {
                if (ViewTab != null)
                    ViewTab.IsSelected = true;
                if (IsLoaded && CommandHistory != null)
                    WriteMsg("<Workspace: 3D Basics>");
                return;
            }

            if (IsLoaded && CommandHistory != null)
                WriteMsg("<Workspace: Drafting & Annotation>");
        }
    }
}
