/*
 * Handles the main window's file actions (save, save as, CAD export and import), undo and redo,
 * the clipboard, and the status-bar and ribbon toggles. When the FileDia setting is off, the file
 * buttons skip their dialogs and start the matching typed command through _commands.TryStart.
 * Saving funnels into LuuThanhTep, which picks CAD export or JSON by the path. Most handlers end
 * with RefreshUi, Canvas.InvalidateCad or both. Shared state includes two counters cycled modulo 3
 * (_ribbonChrome and _coordDisplay) and the _dangDongBoLopRibbon flag, which mutes
 * LayerCombo_Changed while SyncLayerCombo repopulates the combo.
 */
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Aec.Styles;
using GalbeLix.IO;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Ui;
using GalbeLix.IO.Dwg;
using GalbeLix.Ui.Wpf;
using Microsoft.Win32;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        // With file dialogs turned off, the command-line SAVEAS flow takes over and no dialog is
        // shown.
        if (!Canvas.Settings.FileDia)
        {
            _ = _commands.TryStart("SAVEAS", _ctx);
            RefreshUi();
            return;
        }
        // Whether the open document is a template sets both the default extension and the
        // preselected filter; index 3 is the third entry built by BoLocLuuThanh.
        var laTepMau = MauBanVe.LaTepMau(Canvas.Document.FilePath);
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = BoLocLuuThanh(),
            FilterIndex = laTepMau ? 3 : 1,
            FileName = Canvas.Document.Name + (laTepMau ? ".zalletiat.json" : ".zalletia.json"),
        };
        // Thêm thư mục Mẫu vào mục tắt để người dùng tìm thấy chỗ lưu mẫu; riêng khi đang tạo/sửa
        // mẫu thì mở thẳng ở đó để khỏi đi vòng.
        try
        {
            // The folder is created first so the custom place points at an existing directory; I/O
            // or permission failures are swallowed so the dialog still opens.
            Directory.CreateDirectory(MauBanVe.ThuMucMau);
            dlg.CustomPlaces.Add(new FileDialogCustomPlace(MauBanVe.ThuMucMau));
            if (laTepMau) dlg.InitialDirectory = MauBanVe.ThuMucMau;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* không mở được thư mục mẫu — bỏ qua */ }
        if (dlg.ShowDialog() != true) return;
        // FilterIndex is 1-based, so 3 means the user picked the template entry, and the name then
        // goes through MauBanVe.ThemDuoiMau before saving.
        LuuThanhTep(dlg.FilterIndex == 3 ? MauBanVe.ThemDuoiMau(dlg.FileName) : dlg.FileName);
    }

    /// <summary>Bộ lọc hộp thoại Save As — nhãn mục thêm vào (Template) lấy từ từ điển.</summary>
    private string BoLocLuuThanh() =>
        "ZalleTia (*.zalletia.json)|*.zalletia.json|" +
        "DXF (*.dxf)|*.dxf|" +
        $"{TryFindResource("Mau_LocTep") as string ?? "Mẫu bản vẽ"} (*.zalletiat.json)|*.zalletiat.json";

    /// <summary>Ghi bản vẽ ra đường dẫn đã cho (dùng tệp CAD hoặc JSON theo phần mở rộng).</summary>
    private void LuuThanhTep(string duongDan)
    {
        // When LaTepBanVeCad accepts the path, the drawing is exported through _oda instead of
        // JSON. Unlike the JSON branch, this does not mark the document clean or add a recent
        // entry. Errors go to a message box, and the UI is refreshed either way.
        if (LaTepBanVeCad(duongDan))
        {
            try
            {
                var result = _oda.ExportActiveConstructOrFallback(Canvas.Document, duongDan, _dwg, _styles);
                // The label gains a fallback marker only when the result reports that the fallback
                // exporter ran.
                var kind = result.UsedFallback ? $"{result.ExporterName} (ODA fallback Tier A)" : result.ExporterName;
                WriteMsg($"Đã lưu ra {kind}: {duongDan} (+ .aec.json side-car)");
                XaCanhBaoKieu();
            }
            catch (Exception ex) { _ = MessageBox.Show(ex.Message, TrGd("Msg_ErrSaveDxfTitle", "ZalleTia — Error saving DXF")); }
            RefreshUi();
            return;
        }
        var folder = Path.GetDirectoryName(duongDan);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);   // tránh crash nếu thư mục chưa tồn tại
        // The document takes its name from the file only for ordinary drawings; saving as a
        // template leaves the current name unchanged.
        if (!MauBanVe.LaTepMau(duongDan)) DatTenTheoTep(Canvas.Document, duongDan);
        _json.Save(Canvas.Document, _styles, duongDan,
            Canvas.Settings.Display.DefaultWallHeightMm);
        // This is reached only after Save returns, so if Save throws, the document stays dirty and
        // no recent entry is recorded.
        MarkDocumentClean(); // đã lưu -> hết dấu "chưa lưu"
        RememberRecent(duongDan);
        WriteMsg("Đã lưu " + duongDan);
        if (MauBanVe.LaTepMau(duongDan)) MauBanVe.DaLuuMau(duongDan, WriteMsg);              // vừa chỉnh sửa một mẫu → đưa vào Mẫu ngay
        RefreshUi();
    }

    private void ExportDwg_Click(object sender, RoutedEventArgs e)
    {
        // Same dialog-less fallback as Save As, but through the EXPORT command.
        if (!Canvas.Settings.FileDia)
        {
            _ = _commands.TryStart("EXPORT", _ctx);
            RefreshUi();
            return;
        }
        // The default file name is the active level's name, or "plan" when there is no active
        // level.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CAD (*.dwg)|*.dwg|DXF (*.dxf)|*.dxf",
            FileName = (Canvas.Document.ActiveLevel?.Name ?? "plan") + ".dwg",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var result = _oda.ExportActiveConstructOrFallback(Canvas.Document, dlg.FileName, _dwg, _styles);
            var kind = result.UsedFallback ? $"{result.ExporterName} (ODA fallback Tier A)" : result.ExporterName;
            WriteMsg($"Đã xuất bản vẽ [{kind}]: {dlg.FileName} (+ .aec.json side-car)");
            // Warnings the document collected during export are printed after the success line.
            // Unlike saving, export does not call RefreshUi.
            foreach (var w in Canvas.Document.ExportWarnings) WriteMsg("⚠ " + w);
            XaCanhBaoKieu();
        }
        catch (Exception ex) { _ = MessageBox.Show(ex.Message, "Export CAD"); }
    }

    private void ImportDwg_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "CAD (*.dwg;*.dxf)|*.dwg;*.dxf" };
        if (dlg.ShowDialog() != true) return;
        try { NhapCadVaoBanVe(dlg.FileName); }
        catch (Exception ex) { _ = MessageBox.Show(ex.Message, "Import CAD"); }
    }

    /// <summary>Nhập một tệp CAD (.dwg/.dxf) vào lớp đang dùng của bản vẽ đang mở. Trả về số loại hình đã nhập.</summary>
    public int NhapCadVaoBanVe(string path)
    {
        var doc = Canvas.Document;
        // The Ids present before the import are kept so that the new entities can be found
        // afterwards as a set difference. Any entity whose Id already existed is not counted as
        // imported.
        var truoc = doc.ActiveEntities.Select(x => x.Id).ToHashSet();
        var banVeTrong = truoc.Count == 0;      // chưa có gì trên bản vẽ → hình nhập sẽ là cả bản vẽ
        // Old warnings are cleared so that only this import's warnings are printed below.
        doc.ImportWarnings.Clear();
        _dwg.ImportIntoActiveConstruct(doc, path);
        var moi = doc.ActiveEntities.Where(x => !truoc.Contains(x.Id)).ToList();
        foreach (var w in doc.ImportWarnings) WriteMsg(w);
        // No new entities means nothing is zoomed or checked, and the method returns 0.
        if (moi.Count == 0)
        {
            WriteMsg($"Không nhập được đối tượng nào từ {path} — tệp rỗng, hoặc chưa đọc được loại hình trong đó.");
            RefreshUi();
            return 0;
        }
        WriteMsg($"Đã nhập {moi.Count} đối tượng vào {doc.ActiveLevel?.Name}: {path}");
        // The extent of the import is taken from snap points. Entities without snap points do not
        // widen it, and if none exist, the camera step is skipped.
        var diems = moi.SelectMany(x => x.GetSnapPoints()).ToList();
        if (diems.Count > 0)
        {
            double minX = diems.Min(p => p.X), maxX = diems.Max(p => p.X);
            double minY = diems.Min(p => p.Y), maxY = diems.Max(p => p.Y);
            // On a drawing that was empty, the view zooms to the imported shapes. Otherwise the
            // camera stays put and only warns when the import's box misses the visible rectangle.
            // For example, a view spanning x 0…1000 and an import at x 2000…2500 gives minX 2000 >
            // max.X 1000, so the warning is shown.
            if (banVeTrong)
                Canvas.Camera.ZoomExtents(diems, Canvas.ActualWidth, Canvas.ActualHeight, 0.08, 1);
            else
            {
                var (min, max) = Canvas.Camera.VisibleWorldRect(Canvas.ActualWidth, Canvas.ActualHeight);
                if (maxX < min.X || minX > max.X || maxY < min.Y || minY > max.Y)
                    WriteMsg($"Hình vừa nhập nằm NGOÀI khung nhìn hiện tại " +
                             $"(x {minX:0}…{maxX:0}, y {minY:0}…{maxY:0}) — gõ ZOOM rồi E để xem.");
            }
        }
        Canvas.InvalidateCad();
        RefreshUi();
        return moi.Count;
    }

    private void Oda_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes to a fixed relative file name; only the license exception is caught here.
            _oda.ExportActiveConstruct(Canvas.Document, "oda-test.dwg");
        }
        catch (OdaLicenseRequiredException ol) { _ = MessageBox.Show(ol.Message + "\n\nXem docs/COMPATIBILITY.md", "Tier B — ODA"); }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // A step inside the current undo group is tried first; a full Undo runs only when that
        // returns false.
        if (!_undo.HoanTacBuocTrongNhom()) _undo.Undo();
        RefreshUi();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        _undo.Redo();
        RefreshUi();
    }

    private void CopyClip_Click(object sender, RoutedEventArgs e)
    {
        var sel = Canvas.Document.SelectedEntities().ToList();
        CopyClipCommand.ApplyCopyClip(_ctx, sel);
        RefreshUi();
    }

    private void CutClip_Click(object sender, RoutedEventArgs e)
    {
        var sel = Canvas.Document.SelectedEntities().ToList();
        CutClipCommand.ApplyCutClipImplicit(_ctx, sel);
        RefreshUi();
    }

    private void PasteClip_Click(object sender, RoutedEventArgs e)
    {
        // Unlike copy and cut, which apply at once to the current selection, paste is started as a
        // command.
        _ = _commands.TryStart("PASTECLIP", _ctx);
        RefreshUi();
    }

    private void ZoomPrevious_Click(object sender, RoutedEventArgs e)
    {
        ZoomCommand.ZoomPrevious(_ctx);
        Canvas.InvalidateCad();
    }

    private void RibbonCycle_Click(object sender, RoutedEventArgs e) => CycleRibbonChrome();

    private void CycleRibbonChrome()
    {
        // Cycles 0 → 1 → 2 → 0: full ribbon at height 118, tabs only at 28, then collapsed. Case 2
        // leaves Height alone because returning to case 0 sets it again.
        _ribbonChrome = (_ribbonChrome + 1) % 3;
        switch (_ribbonChrome)
        {
            case 0: RibbonTabs.Visibility = Visibility.Visible; RibbonTabs.Height = 118; WriteMsg("<Ribbon: full>"); break;
            case 1: RibbonTabs.Visibility = Visibility.Visible; RibbonTabs.Height = 28;  WriteMsg("<Ribbon: tabs>"); break;
            default: RibbonTabs.Visibility = Visibility.Collapsed; WriteMsg("<Ribbon: off>"); break;
        }
    }

    private void UpdateCoordText(Vec2 p)
    {
        if (CoordText is null) return;
        // _coordDisplay is 2 for off, 1 for relative, and anything else for absolute, matching the
        // labels in CoordText_Click.
        if (_coordDisplay == 2) { CoordText.Text = "off"; return; }
        if (_coordDisplay == 1)
        {
            // The relative base is the active command's rubber-band start, else the last picked
            // point, else the origin. For example, base (100,50) and cursor (130,90) give "@30,40"
            // in the current length format.
            var from = _commands.Active?.RubberBandFrom ?? _commands.LastPoint ?? Vec2.Zero;
            var d = p - from;
            CoordText.Text = "@" + LuprecCommand.DinhDangDoDai(d.X, Canvas.Settings) + "," + LuprecCommand.DinhDangDoDai(d.Y, Canvas.Settings);
            return;
        }
        // absolute (default)
        if (_commands.Active?.RubberBandFrom is { } from2)
        {
            var dist = Vec2.Distance(from2, p);
            // Atan2 returns −180…180, so negatives are shifted into 0…360; a cursor straight below
            // the base gives −90, shown as 270.
            var ang = Math.Atan2(p.Y - from2.Y, p.X - from2.X) * 180.0 / Math.PI;
            if (ang < 0) ang += 360;
            CoordText.Text = $"{LuprecCommand.DinhDangDoDai(p.X, Canvas.Settings)} , {LuprecCommand.DinhDangDoDai(p.Y, Canvas.Settings)}    " +
                             $"{LuprecCommand.DinhDangDoDai(dist, Canvas.Settings)} < {AuprecCommand.DinhDangGoc(ang, Canvas.Settings)}";
            return;
        }
        CoordText.Text = LuprecCommand.DinhDangDoDai(p.X, Canvas.Settings) + " , " + LuprecCommand.DinhDangDoDai(p.Y, Canvas.Settings);
    }

    private void SyncQuickProperties(IReadOnlyList<Entity> sel)
    {
        if (QuickPropHost is null || QuickPropText is null) return;
        // The quick panel shows only when something is selected and the full properties panel is
        // hidden.
        var showQuick = sel.Count > 0 && !_propsVisible;
        QuickPropHost.Visibility = showQuick ? Visibility.Visible : Visibility.Collapsed;
        if (!showQuick) return;
        QuickPropText.Text = ThuocTinhRibbon.ChuThuocTinhNhanh(_ctx, sel);

        // The scale and rotate rows apply only to a single selected block reference. Each row is
        // updated only if its controls exist.
        var isBlock = sel.Count == 1 && sel[0] is CadBlockReference;
        var block = isBlock ? (CadBlockReference)sel[0] : null;
        if (QuickPropResizeRow is not null && QuickPropScaleText is not null)
        {
            QuickPropResizeRow.Visibility = isBlock ? Visibility.Visible : Visibility.Collapsed;
            // Scale is a factor, so 1.1 shows as "110%".
            if (block is not null) QuickPropScaleText.Text = $"{block.Scale * 100:0}%";
        }
        if (QuickPropRotateRow is not null && QuickPropAngleText is not null)
        {
            QuickPropRotateRow.Visibility = isBlock ? Visibility.Visible : Visibility.Collapsed;
            if (block is not null)
            {
                // C# % keeps the sign of the dividend, so −90° stays −90 and is then wrapped to
                // 270.
                var deg = (block.RotationRad * 180.0 / Math.PI) % 360.0;
                if (deg < 0) deg += 360.0;
                QuickPropAngleText.Text = $"{deg:0}°";
            }
        }
    }

    private void ResizeSelectedBlock(double factor)
    {
        var sel = Canvas.Document.SelectedEntities().ToList();
        if (sel.Count != 1 || sel[0] is not CadBlockReference block) return;
        ScaleCommand.ApplyScale(_ctx, block.Insertion, factor);
        WriteMsg($"Kích thước: {block.Scale * 100:0}%");
        RefreshUi();
        Canvas.InvalidateCad();
    }

    private void QuickPropResizePlus_Click(object sender, RoutedEventArgs e) => ResizeSelectedBlock(1.1);
    /// <summary>
    /// The minus button divides by the same 1.1 the plus button multiplies by, so one click of each
    /// returns to the starting scale, up to rounding.
    /// </summary>
    private void QuickPropResizeMinus_Click(object sender, RoutedEventArgs e) => ResizeSelectedBlock(1 / 1.1);

    private void RotateSelectedBlock(double degrees)
    {
        var sel = Canvas.Document.SelectedEntities().ToList();
        if (sel.Count != 1 || sel[0] is not CadBlockReference block) return;
        // Degrees are converted to radians around the block's insertion point; the message then
        // reports the block's resulting angle, wrapped into 0…360.
        RotateCommand.ApplyRotate(_ctx, [block], block.Insertion, degrees * Math.PI / 180.0, false);
        var deg = (block.RotationRad * 180.0 / Math.PI) % 360.0;
        if (deg < 0) deg += 360.0;
        WriteMsg($"Góc xoay: {deg:0}°");
        RefreshUi();
        Canvas.InvalidateCad();
    }

    /// <summary>
    /// Positive degrees turn counter-clockwise and negative ones clockwise, in 90° steps.
    /// </summary>
    private void QuickPropRotateCcw_Click(object sender, RoutedEventArgs e) => RotateSelectedBlock(90);
    private void QuickPropRotateCw_Click(object sender, RoutedEventArgs e) => RotateSelectedBlock(-90);

    private void CoordText_Click(object sender, MouseButtonEventArgs e)
    {
        _coordDisplay = (_coordDisplay + 1) % 3;
        var label = _coordDisplay switch { 1 => "relative", 2 => "off", _ => "absolute" };
        WriteMsg($"<Coords: {label}>");
        // The text is redrawn at once from the last point, or the origin, instead of waiting for
        // the mouse to move; Handled stops further routing of the click.
        UpdateCoordText(_commands.LastPoint ?? Vec2.Zero);
        e.Handled = true;
    }

    private void CommandHistory_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var text = CommandHistory.Text ?? "";
        if (text.Length == 0) return;
        // Finds the line under the caret: it starts after the last '\n' before the caret and ends
        // at the next '\n' at or after it. For "a\n> LINE\nb" with the caret at 4, start is 2 and
        // end is 8, giving "> LINE", which becomes "LINE".
        var caret = Math.Clamp(CommandHistory.CaretIndex, 0, text.Length);
        var lineStart = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        var lineEnd = text.IndexOf('\n', caret);
        if (lineEnd < 0) lineEnd = text.Length;
        var line = CommandHistoryCursor.Display(text[lineStart..lineEnd]);
        if (line.StartsWith("> ", StringComparison.Ordinal))
            line = line[2..].Trim();

        if (string.IsNullOrWhiteSpace(line))
            return;

        // The recalled line is only placed in the input box with the caret at its end; it is not
        // executed.
        CommandInput.Text = line;
        CommandInput.CaretIndex = line.Length;
        CommandInput.Focus();
    }

    private void ZoomExtents_Click(object sender, RoutedEventArgs e)
    {
        // The camera is remembered before it changes so that ZoomPrevious can return to this view.
        Canvas.Camera.History.Remember(Canvas.Camera);
        // With TileMode 0, the view fits every paper viewport corner plus the origin and a 420 ×
        // 297 rectangle. DefaultIfEmpty supplies the origin when there are no viewports.
        if (Canvas.Settings.TileMode == 0)
            Canvas.Camera.ZoomExtents(
                Canvas.Document.PaperViewports.SelectMany(v => new[] { v.Min, v.Max }).DefaultIfEmpty(new Vec2(0, 0))
                    .Concat([new Vec2(0, 0), new Vec2(420, 297)]), Canvas.ActualWidth, Canvas.ActualHeight, 0.08, 1);
        else
            Canvas.Camera.ZoomExtents(DiemKhungNhin.CuaTap(Canvas.Document, Canvas.Document.ActiveEntities), Canvas.ActualWidth, Canvas.ActualHeight, 0.1, 1000);
        Canvas.InvalidateCad();
    }

    private void LayerCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by SyncLayerCombo itself and any raised before the window has
        // loaded.
        if (_dangDongBoLopRibbon || !IsLoaded) return;
        if (LayerCombo.SelectedItem is not string name) return;
        // A TuChoi result leaves the canvas and UI untouched.
        if (ChonLopTuDanhSach.Chon(_ctx, name) == KetQuaChonLop.TuChoi)
            return;
        Canvas.InvalidateCad();
        // RefreshUi is queued at Background priority rather than called inline, so it runs after
        // the current selection change finishes.
        _ = Dispatcher.BeginInvoke(RefreshUi, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void SyncLayerCombo(IReadOnlyList<Entity> sel)
    {
        // The flag is cleared in finally so that a failure while filling the combo cannot leave
        // LayerCombo_Changed muted.
        _dangDongBoLopRibbon = true;
        try
        {
            LayerCombo.ItemsSource = Canvas.Document.Layers.Select(l => l.Name).ToList();
            // With a selection, the combo shows the layer returned by LopChungCuaTapChon for it;
            // otherwise it shows the current layer.
            LayerCombo.SelectedItem = sel.Count > 0
                ? ChonLopTuDanhSach.LopChungCuaTapChon(Canvas.Document, sel)
                : Canvas.Document.CurrentLayer?.Name;
        }
        finally { _dangDongBoLopRibbon = false; }
    }

    private void LayerList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // double-click toggles on/off
        if (LayerList.SelectedItem is LayerListEntry row)
        {
            // Rows are matched to document layers by name, and the first layer with that name
            // wins.
            var layer = Canvas.Document.Layers.FirstOrDefault(l => l.Name == row.Name);
            if (layer is null) return;
            layer.IsOn = !layer.IsOn;
            RefreshUi();
            return;
        }
        // Without a typed row, the list index is used directly as an index into Layers, which
        // relies on the list and the document sharing the same layer order.
        if (LayerList.SelectedIndex < 0) return;
        var docLayer = Canvas.Document.Layers[LayerList.SelectedIndex];
        docLayer.IsOn = !docLayer.IsOn;
        RefreshUi();
    }

    /// <summary>
    /// Maps only indices 1–6 and 8; every other index falls to light grey (240, 240, 240).
    /// </summary>
    private static Color AciToMediaColor(int index) => index switch
    {
        1 => Color.FromRgb(255, 0, 0),
        2 => Color.FromRgb(255, 255, 0),
        3 => Color.FromRgb(0, 255, 0),
        4 => Color.FromRgb(0, 255, 255),
        5 => Color.FromRgb(0, 0, 255),
        6 => Color.FromRgb(255, 0, 255),
        8 => Color.FromRgb(128, 128, 128),
        _ => Color.FromRgb(240, 240, 240),
    };

    private void ToggleGrid_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.ShowGrid = GridBtn.IsChecked == true;
        // The integer mode setting follows the boolean, 1 for on and 0 for off, so both forms stay
        // in step; the snap and ortho toggles below do the same.
        Canvas.Settings.GridMode = Canvas.Settings.ShowGrid != false ? 1 : 0; // refresh derived
        Canvas.InvalidateCad();
    }
    private void ToggleSnap_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.SnapToGrid = SnapBtn.IsChecked == true;
        Canvas.Settings.SnapMode = Canvas.Settings.SnapToGrid != false ? 1 : 0;
    }
    private void ToggleOrtho_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.Ortho = OrthoBtn.IsChecked == true;
        Canvas.Settings.OrthoMode = Canvas.Settings.Ortho != false ? 1 : 0;
    }
    private void TogglePolar_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.Polar = PolarBtn.IsChecked == true;
    }
    private void ToggleOsnap_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.OsnapEnabled = OsnapBtn.IsChecked == true;
    }
    private void OsnapBtn_RightClick(object sender, MouseButtonEventArgs e)
    {
        // The menu is anchored to the button, and the event is marked handled so it routes no
        // further.
        var menu = DungMenuOsnapThanhTrangThai();
        menu.PlacementTarget = OsnapBtn;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Builds a right mouse-up event with timestamp 0 so that the chevron buttons can reuse the
    /// right-click handlers, which expect mouse arguments.
    /// </summary>
    private static MouseButtonEventArgs SyntheticRightClick() =>
        new(Mouse.PrimaryDevice, 0, MouseButton.Right)
        {
            RoutedEvent = Mouse.MouseUpEvent,
        };

    private void SnapBtn_ChevronClick(object sender, RoutedEventArgs e) => SnapBtn_RightClick(SnapBtn, SyntheticRightClick());
    private void PolarBtn_ChevronClick(object sender, RoutedEventArgs e) => PolarBtn_RightClick(PolarBtn, SyntheticRightClick());
    private void OsnapBtn_ChevronClick(object sender, RoutedEventArgs e) => OsnapBtn_RightClick(OsnapBtn, SyntheticRightClick());
}
