/*
 * Connects the main window to the command engine and runs the on-canvas text editor.
 * RebuildContext packs window services into one CommandContext: save/load, import/export,
 * messages, redraw and dialogs. Its lambdas read Canvas.Document and _styles when invoked, so
 * after a document swap they act on the new one. While the active command exposes an
 * IInPlaceTextEdit frame, SyncInPlaceText places a rich text box over that frame. Commit and
 * cancel hand the text back to the command, sharing the _dangChotOSoan guard so focus loss during
 * either cannot submit twice.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Display;
using GalbeLix.Aec.Styles;
using GalbeLix.Ui.Wpf;

namespace GalbeLix.App;

public partial class MainWindow
{
    private void RebuildContext()
    {
        // Built as one object and handed to Canvas.Context at the end, so commands reach window
        // state only through these callbacks.
        _ctx = new GalbeLix.Core.Commands.CommandContext
        {
            Document = Canvas.Document,
            Settings = Canvas.Settings,
            Snap = Canvas.Snap,
            Undo = _undo,
            Camera = Canvas.Camera,
            DoVungVe = () => (Canvas.ActualWidth, Canvas.ActualHeight),
            Commands = _commands,
            WriteMessage = WriteMsg,
            RequestRedraw = () => { Canvas.InvalidateCad(); SyncSpaceUi(); RebuildLayoutTabs(); },
            DescribeDisplaySettings = () =>
            {
                // Reads the live display settings on every call, so the text reflects changes made
                // after the context was built.
                var d = Canvas.Settings.Display;
                return $"  Display={d.Active}  ModelExtrude={d.ModelShowWallExtrusion}  " +
                       $"ReflectedHeaders={d.ReflectedShowHeaders}  WallH={d.DefaultWallHeightMm:0} mm  " +
                       $"AnnotateH={Canvas.AnnotateTextHeightMm:0} mm  " +
                       $"({DisplayManager.DescribeActive(Canvas.Document, d)})";
            },
            ReadWorkspaceExtras = () =>
                (Canvas.Settings.Display.DefaultWallHeightMm, Canvas.AnnotateTextHeightMm),
            ApplyWorkspaceExtras = (wallH, annotateH) =>
            {
                // The annotate height is written to both the canvas and _options, keeping the two
                // in step before the UI refresh.
                Canvas.Settings.Display.DefaultWallHeightMm = wallH;
                Canvas.AnnotateTextHeightMm = annotateH;
                _options.AnnotateTextHeightMm = annotateH;
                RefreshUi();
            },
            IsDocumentDirty = () => _workspace.Active?.IsDirty ?? _documentDirty,
            OpenDocuments = () => _workspace.OpenDocuments(),
            SaveProjectAs = path =>
            {
                // The name is set before saving, so the written file and the open tab carry the
                // same name.
                DatTenTheoTep(Canvas.Document, path);
                _json.Save(Canvas.Document, _styles, path, Canvas.Settings.Display.DefaultWallHeightMm);
                MarkDocumentClean();
                RefreshUi();
            },
            LoadProject = path =>
            {
                // A CAD file is imported into a fresh default document and the source file is
                // never written; a save afterwards has no project path to reuse.
                if (LaTepBanVeCad(path))
                {
                    // Mở trực tiếp .dwg/.dxf → nhập vào một bản vẽ mới; tệp gốc giữ nguyên.
                    var banVe = ProjectDocument.CreateDefault();
                    _dwg.ImportIntoActiveConstruct(banVe, path);
                    DatTenTheoTep(banVe, path);
                    // Swapping through the context runs OnDocumentReplaced, which rebinds the
                    // canvas and workspace and clears undo.
                    _ctx.ReplaceDocument(() => banVe);
                    // Cảnh báo khi nhập → thông báo ra dòng lệnh.
                    foreach (var canh in banVe.ImportWarnings)
                        WriteMsg(canh);
                    DatKhungNhinSauKhiMo();
                    WriteMsg("Ban ve nhap vao — Save se hoi noi luu, tep goc giu evrofen.");
                }
                else
                {
                    // Project files carry their own style library.
                    var (doc, styles) = _json.Load(path);
                    DatTenTheoTep(doc, path);
                    // _styles is replaced before ReplaceDocument because OnDocumentReplaced
                    // applies _styles to the new document; swapping the order would apply the old
                    // library.
                    _styles = styles;
                    SyncStyles(styles);
                    _ctx.ReplaceDocument(() => doc);
                }
            },
            LoadProjectDocument = path => _json.Load(path).Document,
            DocBanVeSoSanh = GalbeLix.IO.XrefLoader.ReadDocument,
            SaveProjectDocument = (doc, path) =>
            {
                StyleLibrary styles;
                // Styles already in the target file are kept, so saving a side document does not
                // overwrite that file's styles with the session's.
                try { styles = _json.Load(path).Styles; }
                catch { styles = _styles; } // tệp mới/hỏng → giữ bảng phong hiện có
                _json.Save(doc, styles, path, Canvas.Settings.Display.DefaultWallHeightMm);
            },
            OnDocumentReplaced = doc =>
            {
                Canvas.Document = doc;
                var session = _workspace.Active;
                // The start tab keeps its own document; only a drawing tab takes the new one.
                if (session != null && !session.IsStartTab) session.Document = doc;
                ArchitectureContent.ApplyToSession(_styles, Canvas.Document, refreshSystemStyles: false);
                // Undo history from the previous document would point at entities that no longer
                // exist, so it is cleared together with the clean marker.
                ClearUndoClean();
                RefreshUi();
            },
            MoBanVeMoi = doc => AddDrawingTab(doc, _workspace.NextDrawingName("Drawing")),
            TaoBanVeMoi = () => TaoBanVeMoiTheoMau(BanVeDangMo()),
            PlotExport = path => GalbeLix.IO.Pdf.PlotService.ExportActiveLevelSvg(Canvas.Document, path, 500, settings: Canvas.Settings),
            PdfExport = path => GalbeLix.IO.Pdf.PdfPlotService.ExportActiveLevelPdf(Canvas.Document, path, 500, settings: Canvas.Settings),
            LayoutExport = (layout, path) => GalbeLix.IO.Pdf.LayoutPlotService.ExportOneLayout(Canvas.Document, layout, path),
            DxfExport = path => _dwg.ExportActiveConstruct(Canvas.Document, path),
            ImportDwg = path =>
            {
                // Unlike LoadProject, this merges the CAD file into the document already open.
                _dwg.ImportIntoActiveConstruct(Canvas.Document, path);
                RefreshUi();
            },
            ExportTextFile = GhiTepVanBan,
            OpenUrl = MoLienKet,
            OpenDocument = MoTepHoacThuMuc,
            HopThoaiSuaThuocTinh = MoHopThoaiSuaThuocTinh,
            HopThoaiThietLapQLeader = MoHopThoaiThietLapQLeader,
        };
        // Stored on the canvas so its input handling dispatches commands with this same context.
        Canvas.Context = _ctx;
    }

    private ThietLapQLeader MoHopThoaiThietLapQLeader(ThietLapQLeader hienHanh)
    {
        var hop = new QLeaderSettingsWindow(hienHanh) { Owner = this };
        // Returns null when the dialog is cancelled or closed; focus then goes back to the canvas
        // so keyboard input reaches the drawing again.
        var ketQua = hop.ShowDialog() == true ? hop.KetQua : null;
        Canvas.Focus();
        return ketQua;
    }

    private System.Collections.Generic.IReadOnlyList<SuaMotThuocTinh> MoHopThoaiSuaThuocTinh(
        CadBlockReference br, System.Collections.Generic.IReadOnlyList<DongThuocTinh> ds)
    {
        // The dialog gets the document's text style names so attribute rows can pick only existing
        // styles.
        var hop = new SuaThuocTinhBanChenWindow(br.BlockName, ds, Canvas.Document.TextStyles.Styles.Keys)
        {
            Owner = this
        };
        var ketQua = hop.ShowDialog() == true ? hop.KetQua : null;
        Canvas.Focus();
        return ketQua;
    }

    private void WriteMsg(string msg)
    {
        // Every message is translated first, so the history, the text window and _thongBaoCong all
        // receive the same translated text.
        msg = GalbeLix.Core.NgonNgu.NgonNguLenh.Dich(msg);
        CommandHistory.AppendText(msg + Environment.NewLine);
        // Keeps the newest line visible in the history box.
        CommandHistory.ScrollToEnd();
        _textWindow?.Append(msg);
        _thongBaoCong.Phat(msg);
    }

    private void GhiTepVanBan(string path, string content)
    {
        try
        {
            // The full path is resolved first so a bare file name yields the current directory
            // instead of an empty one.
            var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir!);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            System.IO.File.WriteAllText(path, content, new System.Text.UTF8Encoding(true));
            // The count is content.Length, that is UTF-16 code units, not bytes written.
            WriteMsg($"Đã ghi {path} ({content.Length} ký tự)");
        }
        catch (Exception ex)
        {
            // Errors go to the command line instead of propagating to the calling command.
            WriteMsg("Không ghi được " + path + ": " + ex.Message);
        }
    }

    /// <summary>Siêu liên kết → mở bằng ứng dụng mặc định của Windows; bị
    /// <see cref="GalbeLix.Core.Commands.HyperlinkPolicy"/> từ chối → báo lý do.</summary>
    private void MoLienKet(string url)
    {
        // The policy hands back the address it approves in duyet, and only that value is launched,
        // not the raw url.
        if (!GalbeLix.Core.Commands.HyperlinkPolicy.DuocMoTuDong(url, out var duyet))
        {
            WriteMsg(GalbeLix.Core.Commands.HyperlinkPolicy.LyDoTuChoi(url));
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(duyet) { UseShellExecute = true });
        }
        catch (Exception ex) { WriteMsg("Không mở được " + url + ": " + ex.Message); }
    }

    /// <summary>Mở tệp/thư mục: thư mục → Explorer; .json/.zalletia → mở bản vẽ;
    /// .dwg/.dxf → nhập vào bản vẽ hiện tại; đuôi khác → báo.</summary>
    private void MoTepHoacThuMuc(string path)
    {
        // A null or blank path does nothing.
        var p = (path ?? "").Trim();
        if (p.Length == 0) return;
        try
        {
            if (System.IO.Directory.Exists(p))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true });
                return;
            }
            if (!System.IO.File.Exists(p)) { WriteMsg("Không thấy " + p); return; }
            var ext = System.IO.Path.GetExtension(p).ToLowerInvariant();
            // GetExtension returns only the last suffix, so a name ending ".zalletia.json" arrives
            // here as ".json".
            if (ext is ".json" or ".zalletia") { OpenProjectPath(p, true); return; }
            if (ext is ".dwg" or ".dxf")
            {
                // CAD files merge into the current document rather than opening a new drawing.
                _dwg.ImportIntoActiveConstruct(Canvas.Document, p);
                WriteMsg("Đã nhập " + p + " vào bản vẽ hiện tại");
                RefreshUi();
                return;
            }
            WriteMsg("Không mở được " + p + " — ZalleTia chỉ mở .zalletia.json, .dwg, .dxf.");
        }
        catch (Exception ex) { WriteMsg("Không mở được " + p + ": " + ex.Message); }
    }

    /// <summary>Bật/tắt cửa sổ chữ chứa lịch sử lệnh.</summary>
    private void ToggleTextWindow()
    {
        if (_textWindow != null)
        {
            // Close raises Closed, whose handler already nulls the field; the explicit null keeps
            // the toggle correct either way.
            _textWindow.Close();
            _textWindow = null;
            return;
        }

        _textWindow = new CommandTextWindow(CommandHistory.Text) { Owner = this };
        // If the user closes the window directly, the field is cleared so the next toggle opens a
        // new one.
        _textWindow.Closed += (_, _) => _textWindow = null;
        _textWindow.Show();
    }

    private void OpenDroppedFiles(string[] files)
    {
        foreach (var path in files)
        {
            // Only the last suffix is returned, so any path ending in .json takes the project
            // branch.
            var ext = System.IO.Path.GetExtension(path);
            if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".zalletia.json", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".zalletia.json", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".galbelix.json", StringComparison.OrdinalIgnoreCase))
            {
                // Errors from OpenProjectPath are not caught here and stop the loop.
                OpenProjectPath(path, true);
                continue;
            }

            // Each CAD file is imported on its own: a failure shows a message box and the loop
            // goes on with the next file; other extensions are skipped silently.
            if (ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) || ext.Equals(".dxf", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _dwg.ImportIntoActiveConstruct(Canvas.Document, path);
                    WriteMsg("Đã nhập " + path);
                    RefreshUi();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "ZalleTia — Import");
                }
            }
        }
    }

    private void SyncCommandPrompt()
    {
        if (CommandPromptLabel == null) return;
        // An idle engine, or a prompt that is blank after translation, shows the default
        // "Command:" label.
        var label = _commands.IsIdle ? null : GalbeLix.Core.NgonNgu.NgonNguLenh.Dich(_commands.PromptHienThi);
        CommandPromptLabel.Text = string.IsNullOrWhiteSpace(label) ? "Command:" : label;
        SyncCommandPlaceholder();
    }

    /// <summary>
    /// Ô soạn MText tại chỗ: đặt theo khung chữ trên bản vẽ (vị trí, bề rộng, góc xoay, canh lề),
    /// ẩn đi khi lệnh đang chạy không soạn chữ.
    /// </summary>
    private void SyncInPlaceText()
    {
        if (InPlaceTextHost == null || InPlaceTextBox == null) return;
        // Any command without an in-place frame, or with a null one, hides the editor.
        if (_commands.Active is not GalbeLix.Core.Commands.IInPlaceTextEdit { InPlaceEdit: { } frame })
        {
            if (InPlaceTextHost.Visibility == Visibility.Visible)
            {
                // Focus state is read before collapsing, because hiding the box moves keyboard
                // focus away.
                bool coTiParTruocKhiAn = InPlaceTextBox.IsKeyboardFocusWithin;
                InPlaceTextHost.Visibility = Visibility.Collapsed;
                InPlaceTextBox.Document.Blocks.Clear();
                _chuOSoan = null;
                // Bàn phím còn trong ô vừa ẩn → trả tiêu điểm về ô lệnh.
                if (coTiParTruocKhiAn)
                    CommandInput?.Focus();
            }
            // The floating bar and ribbon tab are closed on every pass, even when the box was
            // already hidden.
            AnThanhChuNoi();
            DongTabSoanChu();
            return;
        }

        var vw = Math.Max(Canvas.ActualWidth, 1);
        var vh = Math.Max(Canvas.ActualHeight, 1);
        var (mapX, mapY) = Canvas.Camera.WorldToScreen(frame.TopLeft, vw, vh);
        // Camera.Scale is mm per screen pixel, so its reciprocal gives pixels per mm; the 1e-9
        // floor avoids dividing by zero.
        var pxMoiMm = 1.0 / Math.Max(Canvas.Camera.Scale, 1e-9);
        var caoMm = Math.Max(frame.TextHeightMm, 1e-9);
        // Cỡ chữ trên màn kẹp trong 9–64 px để ô soạn luôn đọc được.
        var hPxFrame = Math.Clamp(frame.TextHeightMm * pxMoiMm, 9, 64);
        // A frame with no width uses at least 160 px, because its width in pixels is zero or
        // negative.
        var wPx = frame.WidthMm > 0
            ? Math.Max(RongOSoanToiThieuPx, frame.WidthMm * pxMoiMm)
            : Math.Max(160, frame.WidthMm * pxMoiMm);
        // The box is at least 1.8 text lines tall even when the frame height is small.
        var hDayDu = Math.Max(frame.HeightMm * pxMoiMm, hPxFrame * 1.8);
        var doiKhung = !ReferenceEquals(_chuOSoan, _commands.Active);
        // Khung mới: chốt tỉ lệ px/mm của ô soạn; sau đó zoom chỉ đổi LayoutTransform.
        if (doiKhung)
            _pxMoiMmOSoan = hPxFrame / caoMm;
        // Equals the current clamped height over the locked one: zooming from 0.05 to 0.1 mm/px
        // gives 25 / 50 = 0.5, so the box is scaled by half without rewriting its content.
        var zoomToChu = hPxFrame / (caoMm * _pxMoiMmOSoan);
        // Within 1% of unity no transform is set, so tiny zoom changes do not blur the text.
        InPlaceTextBox.LayoutTransform = Math.Abs(zoomToChu - 1.0) > 0.01
            ? new ScaleTransform(zoomToChu, zoomToChu)
            : null;
        // Always the locked pixel height, used as the editor's default font size.
        var cadPx = caoMm * _pxMoiMmOSoan;
        SoanChuDinhDang.DoiCoMacDinh(InPlaceTextBox, cadPx);
        var canh = CanhCua(frame.Justify);
        foreach (var doan in InPlaceTextBox.Document.Blocks.OfType<Paragraph>())
            doan.TextAlignment = canh;
        InPlaceTextHost.Width = wPx;
        // NaN lets the height follow the content, bounded below by MinHeight.
        InPlaceTextHost.Height = double.NaN;
        InPlaceTextHost.MinHeight = hDayDu + 10;
        // The box sits 10 px above the frame's top-left corner, clamped so it never goes above the
        // canvas.
        InPlaceTextHost.Margin = new Thickness(mapX, Math.Max(0, mapY - 10), 0, 0);
        InPlaceTextHost.RenderTransformOrigin = new Point(0, 0);
        // The frame angle is applied with its sign flipped about the box's top-left corner.
        InPlaceTextHost.RenderTransform = Math.Abs(frame.RotationDeg) > 1e-9
            ? new RotateTransform(-frame.RotationDeg)
            : null;

        InPlaceTextHost.Visibility = Visibility.Visible;
        HienThanhChuNoi(mapX, Math.Max(0, mapY - 10));

        // Content, selection and focus are set only when a new command takes over, so zoom and pan
        // updates keep the text being typed.
        if (doiKhung)
        {
            // Set before loading content so any re-entrant sync sees this frame as already loaded.
            _chuOSoan = _commands.Active;
            // Nạp nội dung ban đầu và chọn hết để gõ là thay.
            SoanChuDinhDang.NapNoiDung(InPlaceTextBox, frame.InitialContent, caoMm, _pxMoiMmOSoan, canh);
            InPlaceTextBox.SelectAll();
            MoTabSoanChu(frame);
            InPlaceTextBox.Focus();
        }
    }

    /// <summary>Kéo cạnh phải khung soạn chữ (<see cref="GalbeLix.Core.Commands.IInPlaceTextEdit"/>).</summary>
    private void InPlaceWidthThumb_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_commands.Active is not GalbeLix.Core.Commands.IInPlaceTextEdit { InPlaceEdit: { } frame })
            return;
        // Converts pixels to mm for the drag.
        var pxDen = Math.Max(Canvas.Camera.Scale, 1e-9);
        // A frame with no width starts from the box's on-screen width converted to mm.
        _thuocRongLucNhan = frame.WidthMm > 0
            ? frame.WidthMm
            : InPlaceTextHost.ActualWidth * pxDen;
        _thuocNhanTaiX = e.GetPosition(Canvas).X;
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void InPlaceWidthThumb_MouseMove(object sender, MouseEventArgs e)
    {
        // A null start position means no drag is in progress.
        if (_thuocNhanTaiX is not double xGoc) return;
        // If the command ended mid-drag, the drag is dropped.
        if (_commands.Active is not GalbeLix.Core.Commands.IInPlaceTextEdit frame)
        {
            _thuocNhanTaiX = null;
            return;
        }
        var pxDen = Math.Max(Canvas.Camera.Scale, 1e-9);
        var x = e.GetPosition(Canvas).X;
        // Example: starting at 100 mm and dragging 40 px right at 0.5 mm/px asks for 120 mm; if
        // the command rejects the width, nothing is redrawn.
        if (!frame.TrySetInPlaceWidth(_thuocRongLucNhan + (x - xGoc) * pxDen)) return;
        SyncInPlaceText();
        Canvas.InvalidateCad();
        e.Handled = true;
    }

    private void InPlaceWidthThumb_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_thuocNhanTaiX is null) return;
        // Applies the final pointer position before ending the drag.
        InPlaceWidthThumb_MouseMove(sender, e);
        _thuocNhanTaiX = null;
        ((UIElement)sender).ReleaseMouseCapture();
        e.Handled = true;
    }

    private void InPlaceWidthThumb_LostCapture(object sender, MouseEventArgs e)
        => _thuocNhanTaiX = null;

    /// <summary>Canh MText ↔ WPF — trái/giữa/phải theo chuẩn CAD.</summary>
    private static System.Windows.TextAlignment CanhCua(TextJustify j) => j switch
    {
        TextJustify.Right => System.Windows.TextAlignment.Right,
        TextJustify.Center => System.Windows.TextAlignment.Center,
        _ => System.Windows.TextAlignment.Left
    };

    private void SyncEditSessionBanner()
    {
        if (EditSessionBanner == null || EditSessionBannerText == null) return;
        // A null banner text means no edit session is shown.
        var banner = EditSessionFade.BannerText(Canvas.Document);
        if (banner is null) { EditSessionBanner.Visibility = Visibility.Collapsed; return; }
        EditSessionBannerText.Text = banner;
        EditSessionBanner.Visibility = Visibility.Visible;
    }

    /// <summary>Save / Close trên banner — đóng phiên sửa đang mở (BEDIT / REFEDIT / ARRAYEDIT), giữ hoặc bỏ thay đổi.</summary>
    private void EditSessionSave_Click(object sender, RoutedEventArgs e) => DongPhienSuaTaiCho("SAVE");
    private void EditSessionClose_Click(object sender, RoutedEventArgs e) => DongPhienSuaTaiCho("DISCARD");

    private void DongPhienSuaTaiCho(string mode)
    {
        // Sessions are checked in block, reference, array order and only the first active one is
        // closed; "SAVE" keeps changes, "DISCARD" drops them.
        if (Canvas.Document.BlockEditActive)
            GalbeLix.Core.Commands.BCloseCommand.CloseSession(_ctx, mode);
        else if (Canvas.Document.RefEditActive)
            GalbeLix.Core.Commands.RefCloseCommand.CloseSession(_ctx, mode);
        else if (Canvas.Document.ArrayEditActive)
            GalbeLix.Core.Commands.ArrayCloseCommand.CloseSession(_ctx, mode);
        else
            return; // không phiên nào đang mở
        CommandInput?.Focus();
        RefreshUi();
    }

    private void ChotOSoanTaiCho()
    {
        // Hiding the box moves focus, which raises LostFocus and would call this again; the flag
        // blocks that second submit.
        if (_dangChotOSoan) return;
        if (InPlaceTextHost == null || InPlaceTextHost.Visibility != Visibility.Visible) return;
        // The active command is checked so text is never submitted to a command that does not edit
        // in place.
        if (_commands.Active is not GalbeLix.Core.Commands.IInPlaceTextEdit) return;

        _dangChotOSoan = true;
        try
        {
            // Both plain text and formatted content are read before the box is cleared below.
            var xem = SoanChuDinhDang.ChuTron(InPlaceTextBox);
            // Line breaks become the MText paragraph code \P, and sizes are converted back to mm
            // using the locked pixels-per-mm ratio.
            var mText = SoanChuDinhDang.LayNoiDung(InPlaceTextBox, _pxMoiMmOSoan).Replace("\n", "\\P");
            InPlaceTextHost.Visibility = Visibility.Collapsed;
            AnThanhChuNoi();
            InPlaceTextBox.Document.Blocks.Clear();
            // Cleared so the next frame is treated as new and reloads its content.
            _chuOSoan = null;
            // Ô rỗng → gửi Enter cho lệnh.
            if (xem.Trim().Length == 0)
                _commands.SubmitEnter(_ctx);
            else
            {
                // The echo joins lines with spaces so it stays one history line.
                WriteMsg("> " + xem.Replace("\n", " "));
                _commands.SubmitText(mText, _ctx);
            }

            CommandInput?.Focus();
            RefreshUi();
        }
        finally
        {
            // Reset in finally so an exception from the command cannot leave commits blocked.
            _dangChotOSoan = false;
        }
    }

    private void HuyOSoanTaiCho()
    {
        if (_dangChotOSoan) return;
        // Shares the commit guard so the focus loss from hiding the box cannot submit the text
        // being cancelled.
        _dangChotOSoan = true;
        try
        {
            InPlaceTextHost.Visibility = Visibility.Collapsed;
            AnThanhChuNoi();
            InPlaceTextBox.Document.Blocks.Clear();
            _chuOSoan = null;
            _commands.Cancel(_ctx);
            CommandInput?.Focus();
            RefreshUi();
        }
        finally
        {
            _dangChotOSoan = false;
        }
    }

    private void InPlaceText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Marked handled so Escape does not also reach other key handling.
            e.Handled = true;
            HuyOSoanTaiCho();
            return;
        }
        // Plain Enter is left to the rich text box as a new paragraph; Ctrl+Enter commits.
        if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            e.Handled = true;
            ChotOSoanTaiCho();
        }
    }

    private void InPlaceText_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var moi = e.NewFocus as DependencyObject;
        // Tiêu điểm rời hẳn khi cửa sổ không active → giữ ô soạn; còn lại → chốt.
        switch (moi)
        {
            // A null new focus while the window is inactive means the app lost focus; the box
            // stays open until the user returns.
            case null when !IsActive:
                return;
            // A null new focus with the window active commits the text.
            case null:
                ChotOSoanTaiCho();
                return;
        }
        // Tiêu điểm vẫn trong ô soạn, tab ngữ cảnh hay thanh chữ nổi → không chốt.
        if (InPlaceTextHost != null && InPlaceTextHost.IsAncestorOf(moi))
            return;

        if (TextEditorCtxTab != null && LaConCua(TextEditorCtxTab, moi))
            return;
        if (_thanhChuNoi != null && _thanhChuNoi.IsAncestorOf(moi))
            return;

        // Tiêu điểm sang cửa sổ khác (hộp thoại, danh sách thả) → không chốt.
        if (moi is Visual newFocus && PresentationSource.FromVisual(newFocus) is { } nguon
            && !ReferenceEquals(nguon.RootVisual, this))
        {
            return;
        }

        ChotOSoanTaiCho();
    }

    /// <summary>Phần tử nằm trong cây của phần tử cha (cây logic, thiếu thì cây hình ảnh).</summary>
    private static bool LaConCua(DependencyObject cha, DependencyObject con)
    {
        for (var nut = con; nut != null;)
        {
            if (ReferenceEquals(nut, cha)) return true;
            // The logical parent is tried first; the visual parent is used only for Visual or
            // Visual3D, since VisualTreeHelper.GetParent rejects other objects.
            var len = LogicalTreeHelper.GetParent(nut);
            if (len == null && (nut is Visual || nut is System.Windows.Media.Media3D.Visual3D))
                len = VisualTreeHelper.GetParent(nut);
            nut = len;
        }
        return false;
    }

    /// <summary>
    /// Puts the keyboard back in the editor after a toolbar click so typing continues.
    /// </summary>
    private void TraBanPhimOSoan() => InPlaceTextBox?.Focus();

    private bool DangSoan =>
        InPlaceTextHost?.Visibility == Visibility.Visible && LenhSoanChu != null;

    private void InPlaceBold_Click(object sender, RoutedEventArgs e)
    {
        if (!DangSoan) return;
        // Applies to the current selection, or to the next typed text if nothing is selected.
        EditingCommands.ToggleBold.Execute(null, InPlaceTextBox);
        TraBanPhimOSoan();
    }

    private void InPlaceItalic_Click(object sender, RoutedEventArgs e)
    {
        if (!DangSoan) return;
        EditingCommands.ToggleItalic.Execute(null, InPlaceTextBox);
        TraBanPhimOSoan();
    }

    private void InPlaceUnderline_Click(object sender, RoutedEventArgs e) => DaoGach(TextDecorationLocation.Underline);
    private void InPlaceOverline_Click(object sender, RoutedEventArgs e) => DaoGach(TextDecorationLocation.OverLine);
    private void InPlaceStrike_Click(object sender, RoutedEventArgs e) => DaoGach(TextDecorationLocation.Strikethrough);

    private void DaoGach(TextDecorationLocation viTri)
    {
        if (!DangSoan) return;
        SoanChuDinhDang.DaoGach(InPlaceTextBox, viTri);
        TraBanPhimOSoan();
    }

    private void InPlaceFont_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Changes made while _dangNapThanhChu is set are ignored, as are items that are not
        // strings.
        if (_dangNapThanhChu || InPlaceFontCombo?.SelectedItem is not string ten) return;
        // Đang gõ tên phông trong ô → chờ Enter.
        if (DangGoTrongO(InPlaceFontCombo)) return;
        ApDungPhong(ten);
    }

    /// <summary>
    /// Keyboard focus inside the combo with its list closed means the user is typing a name.
    /// </summary>
    private static bool DangGoTrongO(ComboBox o) => o.IsKeyboardFocusWithin && !o.IsDropDownOpen;

    private void InPlaceFont_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        // Enter applies the typed text, which need not match an item in the list.
        ApDungPhong(InPlaceFontCombo?.Text ?? "");
    }

    /// <summary>Gán phông cho vùng chọn; tên không ghi được vào MText → nạp lại phông của vùng chọn.</summary>
    private void ApDungPhong(string ten)
    {
        ten = (ten ?? "").Trim();
        if (!DangSoan || ten.Length == 0) return;
        // A name MText cannot store restores the combo to the selection's real font and applies
        // nothing.
        if (!GalbeLix.Core.Text.MTextFormat.TenPhongGhiDuoc(ten))
        {
            NapPhongCoVungChon();
            TraBanPhimOSoan();
            return;
        }
        // The font is applied to the selection only, through the family object given by PhongCho.
        InPlaceTextBox.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, SoanChuDinhDang.PhongCho(ten));
        TraBanPhimOSoan();
    }
}
