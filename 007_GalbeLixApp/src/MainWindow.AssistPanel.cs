/*
 * Runs the assist side panel, the background update flow and the right-click menu of the on-canvas
 * text editor, all as handlers on the main window. Every dock handler changes the dock state
 * object and then calls ApplyAssistDock, which copies width and visibility onto the controls.
 * Typed text and clicked suggestions both go through SubmitAssist to the interpreter. The reply is
 * drawn as a bubble, a row of suggestion buttons or an editable script block, and a script runs
 * only after its state rule accepts the action. An update is downloaded in the background, may
 * force a modal prompt, and hands off to the new executable only after the window has closed,
 * guarded by two flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Ui;
using GalbeLix.Aec.Styles;
using GalbeLix.IO.Dwg;
using GalbeLix.AutoCAD;
using GalbeLix.Ui.Wpf;
namespace GalbeLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Copies the dock state onto the controls. When the dock is hidden, the host collapses to zero
    /// width so the column takes no space. Otherwise the content, the auto-hide tab, the column
    /// width and the pin glyph each follow their own dock property. It returns early while the
    /// named controls are still null.
    /// </summary>
    private void ApplyAssistDock()
    {
        if (AssistHost == null || AssistPanel == null) return;
        if (!_assistDock.IsVisible)
        {
            AssistHost.Visibility = Visibility.Collapsed;
            AssistHost.Width = 0;
            return;
        }

        AssistHost.Visibility = Visibility.Visible;
        AssistPanel.Visibility = _assistDock.ShowsContent
            ? Visibility.Visible
            : Visibility.Collapsed;
        if (AssistAutoHideTab != null)
            AssistAutoHideTab.Visibility = _assistDock.ShowsCollapsedTab
                ? Visibility.Visible
                : Visibility.Collapsed;
        AssistHost.Width = _assistDock.ColumnWidth;
        if (AssistPinBtn != null)
        {
            AssistPinBtn.Content = _assistDock.IsPinned ? "📌" : "▭";
            AssistPinBtn.ToolTip = _assistDock.IsPinned
                ? "Đang ghim — bấm để chuyển sang tự ẩn"
                : "Đang tự ẩn — bấm để ghim";
        }
    }

    private void AssistPin_Click(object sender, RoutedEventArgs e)
    {
        // The toggle only changes the dock state; the call after it is what updates the screen.
        _assistDock.TogglePinned();
        ApplyAssistDock();
    }

    private void AssistHost_MouseEnter(object sender, MouseEventArgs e)
    {
        // Đang kéo quai thì không bung/ẩn giữa chừng.
        if (_assistResizing) return;
    }

    private void AssistHost_MouseLeave(object sender, MouseEventArgs e)
    {
        // This is skipped during a grip drag, so the panel does not auto-hide under the pointer
        // while it is being resized.
        if (_assistResizing) return;
        _assistDock.OnPointerLeave();
        ApplyAssistDock();
    }

    private void AssistAutoHideTab_Click(object sender, MouseButtonEventArgs e)
    {
        _assistDock.BungRa();
        ApplyAssistDock();
        // Tab chỉ bung; không chuyển lệnh khi nhấp thường.
        e.Handled = true;
    }

    private void AssistGrip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A grip drag starts only while the panel content is showing.
        if (!_assistDock.ShowsContent) return;
        _assistResizing = true;
        // The start X and start width are saved once, so each move computes the width from the
        // original grab point rather than adding up small steps.
        _assistResizeStartX = e.GetPosition(this).X;
        _assistResizeStartWidth = _assistDock.DockedWidth;
        // Capturing the mouse keeps move and up events going to the grip even when a fast drag
        // leaves it.
        AssistGrip.CaptureMouse();
        e.Handled = true;
    }

    private void AssistGrip_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_assistResizing) return;
        double x = e.GetPosition(this).X;
        // Quai nằm ở mép trái: kéo sang trái = rộng ra.
        double delta = _assistResizeStartX - x;
        // Example: grabbed at x=800 with width 300, a pointer now at x=750 gives a delta of 50, so
        // the dock state receives 350.
        _assistDock.SetDockedWidth(_assistResizeStartWidth + delta);
        ApplyAssistDock();
    }

    private void AssistGrip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_assistResizing) return;
        // Clearing the flag lets the mouse-leave auto-hide work again.
        _assistResizing = false;
        AssistGrip.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void AssistInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (AssistInputWatermark == null) return;
        // The watermark shows only when the text is null or empty; text made only of spaces hides
        // it.
        AssistInputWatermark.Visibility = string.IsNullOrEmpty(AssistInput.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void AssistInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Enter is marked handled and submits; every other key passes through untouched.
        e.Handled = true;
        SubmitAssist();
    }

    private void AssistSend_Click(object sender, RoutedEventArgs e) => SubmitAssist();

    private void SubmitAssist()
    {
        // If normalising leaves an empty string, nothing is sent and the input box is left as it
        // is.
        var text = Core.Assist.TextNormalizer.CollapseSpaces(AssistInput?.Text ?? "");
        if (text.Length == 0) return;
        // The box is cleared and the user's bubble added first, so the user's line sits in the
        // thread above the reply.
        AssistInput.Text = "";
        AddAssistBubble(text, mine: true);

        // The request carries the drawing context the interpreter can use: the last picked point,
        // the current wall thickness in millimetres, the number of selected entities and a
        // language code detected from the text itself.
        var request = new Core.Assist.AssistRequest
        {
            Text = text,
            LastPoint = _commands.LastPoint,
            WallThicknessMm = _styles.Wall.ThicknessMm,
            SelectedCount = Canvas.Document.SelectedEntities().Count(),
            LanguageCode = Aec.Catalog.CatalogLabelLocalizer.DetectLanguage(text)
        };
        RenderAssistReply(Assist.Interpret(request));
    }

    private void EnsureAssistGreeting()
    {
        // The greeting is added only to an empty thread, so repeated calls show it once.
        if (AssistThread == null || AssistThread.Children.Count > 0) return;
        AddAssistNote(ChuoiGiaoDien("Assist_LoiChao"));
        AddAssistNote(ChuoiGiaoDien("Assist_GoiYThu"));
    }

    private void RenderAssistReply(Core.Assist.AssistReply reply)
    {
        // A reply kind outside these three adds nothing, but the thread still scrolls to the end.
        switch (reply.Kind)
        {
            case Core.Assist.AssistReplyKind.Script:
                AddAssistScript(reply);
                break;
            case Core.Assist.AssistReplyKind.Ambiguous:
                AddAssistBubble(reply.Text, mine: false);
                AddAssistSuggestions(reply.Suggestions);
                break;
            case Core.Assist.AssistReplyKind.Message:
                AddAssistBubble(reply.Text, mine: false);
                break;
        }

        AssistScroll?.ScrollToEnd();
    }

    private void AddAssistBubble(string text, bool mine)
    {
        if (AssistThread == null) return;
        // The user's own messages sit on the right, with a 44 left margin and an accent stripe on
        // the right edge. Replies sit on the left, with a 24 right margin and a stroke stripe on
        // the left edge.
        var bubble = new Border
        {
            Background = new SolidColorBrush(mine
                ? System.Windows.Media.Color.FromRgb(37, 54, 70)
                : System.Windows.Media.Color.FromRgb(43, 43, 43)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 6, 9, 6),
            Margin = new Thickness(mine ? 44 : 0, 4, mine ? 0 : 24, 4),
            HorizontalAlignment = mine ? System.Windows.HorizontalAlignment.Right : System.Windows.HorizontalAlignment.Left,
            BorderThickness = new Thickness(mine ? 0 : 3, 0, mine ? 3 : 0, 0),
            BorderBrush = (Brush)FindResource(mine ? "BrushAccent" : "BrushStroke"),
            Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("BrushText")
            }
        };
        AssistThread.Children.Add(bubble);
    }

    private void AddAssistNote(string text)
    {
        if (AssistThread == null) return;
        AssistThread.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11,
            Margin = new Thickness(2, 4, 2, 4),
            Foreground = (Brush)FindResource("BrushMuted")
        });
    }

    // Nút gợi ý: bấm là gửi đúng y như chính người dùng gõ câu đó, cùng một cách nhìn.
    private void AddAssistSuggestions(IReadOnlyList<string> suggestions)
    {
        // No row is added when the suggestion list is empty.
        if (AssistThread == null || suggestions.Count == 0) return;
        var row = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
        foreach (var suggestion in suggestions)
        {
            var button = new Button
            {
                Content = suggestion,
                Margin = new Thickness(0, 2, 6, 2),
                Padding = new Thickness(8, 3, 8, 3),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("BrushStroke"),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = (Brush)FindResource("BrushAccent")
            };
            // Each handler captures its own suggestion string from this loop, writes it into the
            // input box and calls SubmitAssist.
            button.Click += (_, _) =>
            {
                AssistInput.Text = suggestion;
                SubmitAssist();
            };
            row.Children.Add(button);
        }

        AssistThread.Children.Add(row);
    }

    /// <summary>Vô hiệu các khối kịch bản cũ còn dùng được — tránh hai khối cùng hiện hiệu lực.</summary>
    private void VoHieuHoaCacKhoiCu()
    {
        if (AssistThread == null) return;
        // Only Border children tagged with a script block are checked; bubbles, notes and
        // suggestion rows are skipped.
        foreach (var child in AssistThread.Children)
        {
            if (child is not Border { Tag: KhoiScript khoi }) continue;
            // Blocks whose state rule rejects the new-block transition are left untouched. Only
            // blocks that accept it are locked and greyed out.
            if (!Core.Ui.LuatKhoiScript.ThuChuyen(ref khoi.TrangThai,
                    Core.Ui.ThaoTacKhoiScript.CoKhoiMoi)) continue;
            KhoaKhoi(khoi);
            foreach (var button in new[] { khoi.Chay, khoi.Bo })
            {
                button.Background = System.Windows.Media.Brushes.Transparent;
                button.Foreground = (Brush)FindResource("BrushMuted");
                button.BorderBrush = (Brush)FindResource("BrushStroke");
                button.BorderThickness = new Thickness(1);
            }
            ((Border)child).Opacity = 0.55;
        }
    }

    /// <summary>Chạy rồi hoặc khách đổi ý rồi thì khoá luôn — không để một khối bỏ dở mà cmd vẫn nhận lệnh thật.</summary>
    private static void KhoaKhoi(KhoiScript khoi)
    {
        // Disables both buttons and makes the script box read-only, so a locked block can no
        // longer be run, dismissed or edited through these controls.
        khoi.Chay.IsEnabled = false;
        khoi.Bo.IsEnabled = false;
        khoi.OLenh.IsReadOnly = true;
    }

    private void AddAssistScript(Core.Assist.AssistReply reply)
    {
        if (AssistThread == null || reply.Script == null) return;
        // Old blocks are retired before the new block is added, so the sweep never catches the
        // block being built here.
        VoHieuHoaCacKhoiCu();

        // The script is shown in an editable multi-line monospace box, so the user can change it
        // before pressing Run.
        var box = new System.Windows.Controls.TextBox
        {
            Text = reply.Script.ToText(),
            AcceptsReturn = true,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(0, 4, 0, 6),
            Padding = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 26, 26)),
            Foreground = (Brush)FindResource("BrushText"),
            CaretBrush = System.Windows.Media.Brushes.White,
            BorderBrush = (Brush)FindResource("BrushStroke"),
            BorderThickness = new Thickness(1)
        };


        var chay = new Button { MinWidth = 64, Padding = new Thickness(12, 0, 12, 0), Height = 24, Cursor = System.Windows.Input.Cursors.Hand, Background = (Brush)FindResource("BrushAccent"), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0) };
        // The button captions use resource references, so they follow a resource change while the
        // block stays on screen.
        chay.SetResourceReference(ContentProperty, "TheDuyet_Chay");
        var bo = new Button { MinWidth = 48, Padding = new Thickness(10, 0, 10, 0), Height = 24, Margin = new Thickness(6, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent, Foreground = (Brush)FindResource("BrushMuted"), BorderBrush = (Brush)FindResource("BrushStroke"), BorderThickness = new Thickness(1) };
        bo.SetResourceReference(ContentProperty, "Assist_Bo");
        // The block record ties the two buttons and the box together. Each click passes its state
        // field by reference to the shared rule.
        var khoiScript = new KhoiScript { Chay = chay, Bo = bo, OLenh = box };
        chay.Click += (_, _) =>
        {
            // If the rule rejects the Run transition, the click is ignored. Otherwise the block is
            // locked before the script runs, so one block cannot start a run twice.
            if (!Core.Ui.LuatKhoiScript.ThuChuyen(ref khoiScript.TrangThai,
                    Core.Ui.ThaoTacKhoiScript.Chay)) return;
            KhoaKhoi(khoiScript);
            // Đọc lại chính ô gõ — không phải bản sinh lúc đầu — để sửa tới đâu chạy tới đó.
            RunAssistScript(box.Text);
        };
        bo.Click += (_, _) =>
        {
            // Dismiss uses the same order of rule check then lock, and only adds a note; no
            // command runs.
            if (!Core.Ui.LuatKhoiScript.ThuChuyen(ref khoiScript.TrangThai,
                    Core.Ui.ThaoTacKhoiScript.Bo)) return;
            KhoaKhoi(khoiScript);
            AddAssistNote(ChuoiGiaoDien("Assist_DaBo"));
            AssistScroll?.ScrollToEnd();
        };

        var actions = new System.Windows.Controls.WrapPanel();
        actions.Children.Add(chay);
        actions.Children.Add(bo);

        var inner = new System.Windows.Controls.StackPanel();
        // The summary line is built from a localised pattern, with the script summary as argument
        // {0}.
        inner.Children.Add(new TextBlock
        {
            Text = string.Format(ChuoiGiaoDien("Assist_HieuLaFmt"), reply.Script.Summary),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("BrushText")
        });
        // Each warning becomes a small muted bullet line between the summary and the script box.
        foreach (var warning in reply.Warnings)
        {
            inner.Children.Add(new TextBlock
            {
                Text = "• " + warning,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = (Brush)FindResource("BrushMuted")
            });
        }
        inner.Children.Add(box);
        inner.Children.Add(actions);

        // The block record is stored in Tag; VoHieuHoaCacKhoiCu uses it to find blocks in the
        // thread.
        AssistThread.Children.Add(new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 4, 12, 4),
            Child = inner,
            Tag = khoiScript
        });
    }

    private void RunAssistScript(string scriptText)
    {
        // Lines are split on both CR and LF, trimmed, and blank ones dropped. For example,
        // "LINE\r\n  \r\n 0,0 " gives ["LINE", "0,0"].
        var lines = scriptText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0)
        {
            AddAssistNote(ChuoiGiaoDien("Assist_KhongCoDongLenh"));
            return;
        }

        // Whether the drawing was empty is read before the run changes the document;
        // ZoomToFirstResult uses it to choose where to look.
        var wasEmpty = Core.Assist.KhungNhinSauTroLy.BanVeTrong(Canvas.Document);
        // The lines go to the shared command processor and context. The result reports how many
        // lines were processed, whether the run stopped and on which text, and whether a command
        // was left open.
        var result = Core.Assist.AssistRunner.Run(_commands, _ctx, lines);
        // The refresh, zoom and redraw happen after every run, stopped or not, so partial output
        // is still shown.
        RefreshUi();
        ZoomToFirstResult(wasEmpty);
        Canvas.InvalidateCad();

        if (result.Stopped)
        {
            // The stop message quotes the processed-line count and the text of the line that
            // failed.
            AddAssistNote($"Dừng ở dòng {result.LinesProcessed} — \"{result.StoppedAt}\" không chạy được. "
                + "Ctrl+Z để hoàn tác phần đã vẽ.");
        }
        else
        {
            AddAssistNote($"Đã chạy {result.LinesProcessed} dòng. Ctrl+Z để hoàn tác.");
            // An extra note is added when the last command is still waiting for input.
            if (result.LeftCommandOpen)
                AddAssistNote(ChuoiGiaoDien("Assist_LenhDangMo"));
            AssistScroll?.ScrollToEnd();
        }
    }

    private void ZoomToFirstResult(bool trongTruocKhiChay)
    {
        // The helper picks a point to view from the document and the before-run emptiness; null
        // means no zoom and no note.
        var diem = Core.Assist.KhungNhinSauTroLy.DiemCanNhin(Canvas.Document, trongTruocKhiChay);
        if (diem == null) return;

        // The current view is saved to the camera history before zooming, so the user can go back
        // to it.
        Canvas.Camera.History.Remember(Canvas.Camera);
        Canvas.Camera.ZoomExtents(diem, Canvas.ActualWidth, Canvas.ActualHeight);
        AddAssistNote(ChuoiGiaoDien("Assist_DaThuPhong"));
        AssistScroll?.ScrollToEnd();
    }

    /// <summary>Hỏi có lưu không trước khi thay bản vẽ; trả về giá trị người dùng đã bấm. Test gắn đồ giả.</summary>
    internal Func<string, MessageBoxResult>? HoiLuuBanVe { get; set; }

    /// <summary>Chạy tiến trình trình cập nhật; để trống thì dùng Process.Start.</summary>
    internal Action<ProcessStartInfo>? KhoiChayTienTrinh { get; set; }

    /// <summary>Đóng cửa sổ chính để cập nhật; để trống thì gọi Close.</summary>
    internal Action? DongCuaSoDeCapNhat { get; set; }

    /// <summary>
    /// The install folder comes from the app base directory, with the trailing separator trimmed.
    /// </summary>
    private static string ThuMucCai => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>
    /// Downloads use a fixed working folder under the user's temp path.
    /// </summary>
    private static string ThuMucLamViecCapNhat =>
        Path.Combine(Path.GetTempPath(), "ZalleTia-cap-nhat");

    /// <summary>
    /// This is async void, so any exception that escapes would not reach a caller. The catch at the
    /// end turns any failure into a message line.
    /// </summary>
    private async void BatDauHoiCapNhat()
    {
        // This install-folder call runs before the auto-update setting is checked, so it happens
        // even when updates are turned off.
        Core.CapNhat.BoThayTep.DonThuMucLui(ThuMucCai);
        if (!Canvas.Settings.TuCapNhat) return;
        try
        {
            // The service is kept in a field, because the button drawer, the forced prompt and the
            // update click all read it later.
            _capNhat = Core.CapNhat.DichVuCapNhat.DungVoiMang(ThuMucLamViecCapNhat);
            // The crash report is sent only when ZALLETIA_CAPNHAT_JSON is unset or blank. It is
            // fire-and-forget, so a failure there never holds up the update check.
            if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZALLETIA_CAPNHAT_JSON")))
                Task.Run(() => Core.CapNhat.BaoLoiSapApp.GuiBangMangThatAsync(Core.ProductInfo.Version));
            var (ma, tam) = Core.CapNhat.MaMay.LayHoacTao();
            // A false check ends the flow. Only the error state prints a message, so having no
            // update stays silent.
            if (!await _capNhat.Hoi(
                    Core.ProductInfo.Version,
                    Core.CapNhat.DichVuCapNhat.DiaChiHoi(Core.ProductInfo.Version, ma, tam)))
            {
                if (_capNhat.TrangThai == Core.CapNhat.TrangThaiCapNhat.Loi)
                    WriteMsg("Cập nhật: " + _capNhat.Loi);
                return;
            }

            // When the policy says this state must be forced, the modal prompt takes over and the
            // background download below is skipped.
            if (Core.CapNhat.ChinhSachCapNhat.PhaiEp(_capNhat.TrangThai))
            {
                EpKhachCapNhat();
                return;
            }
            VeOCapNhat();
            WriteMsg($"Có bản {_capNhat.BanTin!.PhienBan} — đang tải ở nền.");
            // The progress callback may run off the UI thread, so it redraws through
            // Dispatcher.Invoke. The button is drawn once more afterwards to show the final state.
            bool duoc = await _capNhat.TaiVaChuanBi(() => Dispatcher.Invoke(VeOCapNhat));
            VeOCapNhat();
            WriteMsg(duoc
                ? $"Đã tải xong bản {_capNhat.BanTin.PhienBan}. Bấm ô cập nhật ở thanh dưới để khởi động lại."
                : "Cập nhật: " + _capNhat.Loi);
        }
        catch (Exception ex) { WriteMsg("Cập nhật: " + ex.Message); }
    }

    private void EpKhachCapNhat()
    {
        // Without release info there is nothing to force.
        if (_capNhat?.BanTin is null) return;
        // This counter makes the progress callback act once: after it is bumped, later callbacks
        // return early.
        int soHong = 0;
        // This flag is set when a failed download closes the dialog by itself. The code after
        // ShowDialog then only writes a message and neither updates nor closes.
        bool boEp = false;

        // The dialog gets the new version and whether the document has unsaved changes, which is
        // false when no dirty check is set.
        var hop = new EpCapNhatWindow(
            _capNhat.BanTin.PhienBan,
            _ctx.IsDocumentDirty?.Invoke() ?? false)
        { Owner = this };

        // The download starts before the dialog opens and is not awaited, because ShowDialog below
        // blocks this method until the dialog closes.
        _ = _capNhat.TaiVaChuanBi(
                () =>
                    Dispatcher.Invoke(() =>
                    {
                        // Callbacks are ignored once the dialog is gone or the counter has already
                        // moved.
                        if (!hop.IsVisible || soHong > 0) return;
                        bool laNguoiTrao = _capNhat.ChuHuyTai.Noi;
                        // The policy computes a count from the dialog counter's value, the cancel
                        // holder's flag and its count. Only a positive result bumps soHong.
                        int soTrao =
                            Core.CapNhat.ChinhSachCapNhat.TraQuyenMatLanGac(
                                hop.BoDem.LayTroiLen(), laNguoiTrao,
                                _capNhat.ChuHuyTai.SoTraQuyen);
                        if (soTrao <= 0) return;
                        soHong++;
                    })
            ).ContinueWith(
                t =>
                {
                    // A successful download leaves the dialog alone.
                    if (t.Result) return;
                    var viec = _capNhat;
                    // On failure the cancel holder is cancelled and the network flag is read on
                    // the thread pool, before switching to the UI thread.
                    viec?.ChuHuyTai.Huy();
                    bool biHuycanh = viec?.TrongNetwork ?? false;
                    Dispatcher.Invoke(() =>
                    {
                        // If the dialog has already closed, the error goes to the message line
                        // instead.
                        if (!hop.IsVisible)
                        {
                            WriteMsg("Cập nhật: " + viec?.Loi);
                            return;
                        }
                        // With the network flag set, the dialog raises the try-later choice and
                        // shows the error. Otherwise it closes itself as try-later after two
                        // seconds and sets boEp.
                        if (biHuycanh)
                        {
                            hop.NangNutChonHayThuSau();
                            hop.HienLoi(viec?.Loi);
                        }
                        else
                        {
                            hop.HenGio(TimeSpan.FromSeconds(2), () => { boEp = true; hop.DatKetQua(QuyetDinhEpCapNhat.HayThuSau); });
                        }
                    });
                },
                TaskScheduler.Default);
        // This blocks until the dialog closes; the continuation above can set boEp during the
        // wait.
        hop.ShowDialog();

        if (boEp)
        {
            WriteMsg("Cập nhật: " + _capNhat.Loi + " Tạm bỏ qua lượt ép, lần mở sau sẽ hỏi lại.");
            return;
        }
        // Save-then-update saves first and then also runs the update click. Any result other than
        // the two update choices closes the window.
        if (hop.KetQua == QuyetDinhEpCapNhat.LuuRoiCapNhat) Save_Click(this, new RoutedEventArgs());
        if (hop.KetQua is QuyetDinhEpCapNhat.CapNhat or QuyetDinhEpCapNhat.LuuRoiCapNhat)
            CapNhat_Click(this, new RoutedEventArgs());
        else Close();
    }

    /// <summary>Phần trăm đã tải; chưa biết tổng dung lượng thì trả 0.</summary>
    private int PhanTramTai()
    {
        // Example: 3,000,000 of 12,000,000 bytes gives 25. A zero or unknown total gives 0 instead
        // of dividing by zero.
        long tong = _capNhat?.TongTai ?? 0;
        if (tong <= 0) return 0;
        return (int)Math.Clamp(_capNhat!.DaTai * 100 / tong, 0, 100);
    }

    /// <summary>Ô ở thanh dưới chỉ hiện khi đang tải bản mới hoặc bản mới đã sẵn sàng.</summary>
    private void VeOCapNhat()
    {
        // Nothing is drawn until both the button and an update service exist.
        if (CapNhatBtn == null || _capNhat == null) return;
        switch (_capNhat.TrangThai)
        {
            // While the update is downloading or waiting, the button is visible but disabled, and
            // its text comes from the service's description.
            case Core.CapNhat.TrangThaiCapNhat.DangTai:
            case Core.CapNhat.TrangThaiCapNhat.ChoKhoiDongLai:
                CapNhatBtn.Visibility = Visibility.Visible;
                CapNhatBtn.Content = _capNhat.MoTa();
                CapNhatBtn.IsEnabled = false;
                CapNhatBtn.ToolTip = "Đang tải bản mới ở nền — vẫn vẽ được bình thường.";
                break;
            case Core.CapNhat.TrangThaiCapNhat.SanSang:
                CapNhatBtn.Visibility = Visibility.Visible;
                CapNhatBtn.Content = "⭱ Cập nhật lên " + _capNhat.BanTin?.PhienBan;
                CapNhatBtn.IsEnabled = true;
                CapNhatBtn.ToolTip = "Bấm để đóng, thay tệp rồi mở lại. Bản vẽ chưa lưu sẽ được hỏi trước.";
                break;
            // Every other state hides the button.
            default:
                CapNhatBtn.Visibility = Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Chỉ đóng cửa lúc bản mới đã ở trên đĩa — không bao giờ để khách đóng cửa rồi bản mới mới tải giữa đường.
    /// </summary>
    private void CapNhat_Click(object sender, RoutedEventArgs e)
    {
        // The handler acts only in the ready state, with a known folder for the new version.
        if (_capNhat?.TrangThai != Core.CapNhat.TrangThaiCapNhat.SanSang || _capNhat.ThuMucBanMoi is null) return;
        // The button only turns clickable in the SanSang state, but the downloaded folder can
        // still be gone or incomplete. Checking for ZalleTia.exe first keeps the window from
        // closing when there is nothing to hand over to.
        if (!File.Exists(Path.Combine(_capNhat.ThuMucBanMoi, "ZalleTia.exe")))
        {
            MessageBox.Show(TrGd("Msg_UpdateNotFound", "Could not find the downloaded update. Please try again later."),
                TrGd("Msg_UpdateTitle", "ZalleTia — update"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The flag is raised before closing, so BanGiaoChoBanMoiNeuCan sees that a restart was
        // requested.
        _dangChoKhoiDongLai = true;
        // A test hook can replace the close call.
        if (DongCuaSoDeCapNhat is not null) DongCuaSoDeCapNhat();
        else Close();

        // Việc đóng bị huỷ thì cửa vẫn mở — hạ cờ chờ khởi động lại.
        if (IsVisible) _dangChoKhoiDongLai = false;
    }

    /// <summary>
    /// Chạy trình cập nhật sau khi cửa sổ đã đóng hẳn, chỉ một lần.
    /// </summary>
    private void BanGiaoChoBanMoiNeuCan()
    {
        // Nothing happens unless a restart was requested. The flag is cleared at once, so repeat
        // calls fall through.
        if (!_dangChoKhoiDongLai) return;
        _dangChoKhoiDongLai = false;
        // _daBanGiao is set only after a successful start, which keeps the updater from being
        // launched twice.
        if (_daBanGiao) return;

        string? thuMuc = _capNhat?.ThuMucBanMoi;
        if (thuMuc is null) return;
        try
        {
            string exe = Path.Combine(thuMuc, "ZalleTia.exe");
            // The arguments are built from the install folder and this process id.
            var tham = new Core.CapNhat.ThamSoHoanTat(ThuMucCai, Environment.ProcessId);
            // The working directory is the new-version folder, and the process is started through
            // the shell.
            var bal = new ProcessStartInfo(exe)
            {
                Arguments = tham.DongThamSo(),
                WorkingDirectory = thuMuc,
                UseShellExecute = true
            };
            // A test hook can take the start info instead of starting a real process.
            if (KhoiChayTienTrinh is not null) KhoiChayTienTrinh(bal);
            else Process.Start(bal);
            _daBanGiao = true;
        }
        catch (Exception ex)
        {
            // On failure _daBanGiao stays false, and the user sees the error with a localised
            // message that the current version is kept.
            MessageBox.Show(string.Format(TrGd("Msg_UpdateRunFailedFmt", "Could not run the updater: {0}"), ex.Message) + "\n\n" +
                TrGd("Msg_UpdateKeepCurrent", "The version in use is unchanged."),
                TrGd("Msg_UpdateTitle", "ZalleTia — update"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }


    /// <summary>
    /// Ghi lại vùng chọn ngay khi giữ chuột phải, để menu ngữ cảnh dùng đúng vùng đã chọn.
    /// </summary>
    private void InPlaceText_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // This only runs while editing in place; the saved selection ends are used up by the
        // menu-opening handler.
        if (!DangSoan) return;
        _bhDauKhiBamPhai = InPlaceTextBox.Selection.Start;
        _bhCuoiKhiBamPhai = InPlaceTextBox.Selection.End;
    }

    /// <summary>
    /// Ô soạn ngay trên bản vẽ dựng lại menu ngữ cảnh riêng mỗi lần mở.
    /// </summary>
    private void InPlaceText_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled cancels the menu when not editing or when the box is missing.
        if (!DangSoan || InPlaceTextBox == null)
        {
            e.Handled = true;
            return;
        }

        // The selection saved on right-button down is restored, then both fields are cleared so an
        // old selection is not reused next time.
        if (_bhDauKhiBamPhai is not null && _bhCuoiKhiBamPhai is not null)
        {
            InPlaceTextBox.Selection.Select(_bhDauKhiBamPhai, _bhCuoiKhiBamPhai);
            _bhDauKhiBamPhai = _bhCuoiKhiBamPhai = null;
        }

        // A fresh menu is built each time it opens and assigned to the box, replacing the previous
        // one.
        var menu = new ContextMenu { Name = TenMenuOSoan, PlacementTarget = InPlaceTextBox };
        foreach (var item in DungMucMenuOSoan()) menu.Items.Add(item);
        InPlaceTextBox.ContextMenu = menu;
    }
}
