/*
 * Drives the contextual text-editor ribbon tab used while text is edited in place, and also
 * refreshes the general UI and runs autosave. Filling the tab's combos happens under the
 * _dangNapThanhChu flag, so their change handlers ignore updates made by code. A user change is
 * applied in one of two ways: directly to the rich text box selection, or through the active
 * command's IInPlaceTextEdit methods, followed by a canvas repaint and SyncInPlaceText. RefreshUi
 * re-syncs the panels from the document and settings and ends by re-syncing the save timer. That
 * timer writes a recovery copy while the document is dirty and no command runs, and marking the
 * document clean deletes the last copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Text;
using GalbeLix.Core.Ui;
using GalbeLix.Core.Undo;
using GalbeLix.Ui.Wpf;
using GalbeLix.IO;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    private void InPlaceColor_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips when the combos are being filled by code or no in-place edit is in progress.
        if (_dangNapThanhChu || !DangSoan) return;
        // ComboBoxItem.Tag là SỐ NGUYÊN ACI (0=ByLayer, 1..7).
        if (InPlaceColorCombo?.SelectedItem is not ComboBoxItem { Tag: int idx }) return;
        // Tag 0 takes the default editor colour; any other index is turned into a colour by
        // building a run style with that ACI.
        Color mau = idx == 0 ? SoanChuDinhDang.MauMacDinh
            : SoanChuDinhDang.MauCuaKieu(new MTextRunStyle { Aci = idx }).Value;
        InPlaceTextBox.Selection.ApplyPropertyValue(TextElement.ForegroundProperty,
            new SolidColorBrush(mau));
        TraBanPhimOSoan();
    }

    /// <summary>
    /// Reformatting only happens if the active command accepts the style name; otherwise the canvas
    /// and text box are left untouched.
    /// </summary>
    private void InPlaceStyle_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNapThanhChu) return;
        if (InPlaceStyleCombo?.SelectedItem is not string ten) return;
        if (LenhSoanChu is not { } tiep) return;
        if (!tiep.TrySetInPlaceStyle(ten)) return;
        Canvas.InvalidateCad();
        SyncInPlaceText();
        TraBanPhimOSoan();
    }

    private void InPlaceText_SelectionChanged(object sender, RoutedEventArgs e) => NapPhongCoVungChon();

    /// <summary>
    /// Reads the selection's formatting back into the font and height combos. When the selection
    /// mixes several values, WPF returns UnsetValue instead of a FontFamily or double, so the
    /// pattern fails and the combo is blanked.
    /// </summary>
    private void NapPhongCoVungChon()
    {
        if (!DangSoan || InPlaceTextBox is null) return;
        _dangNapThanhChu = true;
        try
        {
            TextSelection vung = InPlaceTextBox.Selection;
            if (InPlaceFontCombo is not null)
            {
                // An unrecognised family name also gives an empty combo text through the null
                // fallback.
                InPlaceFontCombo.Text = vung.GetPropertyValue(TextElement.FontFamilyProperty) is FontFamily phong
                    ? SoanChuDinhDang.TenPhong(phong) ?? string.Empty
                    : string.Empty;
            }
            // Font size is stored in pixels and shown in millimetres; for example, 40 px at 4 px
            // per mm shows "10". The positive check avoids dividing by zero before the scale is
            // known.
            if (InPlaceHeightCombo is not null && _pxMoiMmOSoan > 0)
            {
                InPlaceHeightCombo.Text = vung.GetPropertyValue(TextElement.FontSizeProperty) is double px
                    ? (px / _pxMoiMmOSoan).ToString("0.###", CultureInfo.InvariantCulture)
                    : string.Empty;
            }
        }
        finally { _dangNapThanhChu = false; }
        // Runs after the flag is cleared, whether or not filling threw.
        DongBoThanhChuNoi();
    }

    /// <summary>
    /// Null when no command is active or the active one does not support in-place text editing.
    /// </summary>
    private IInPlaceTextEdit? LenhSoanChu => _commands.Active as IInPlaceTextEdit;

    private void MoTabSoanChu(InPlaceTextFrame khung)
    {
        if (TextEditorCtxTab is null) return;
        // Returning here keeps _tabTruocKhiSoan from being overwritten by the text tab itself when
        // this is called again during the same edit.
        if (TextEditorCtxTab.Visibility == Visibility.Visible) return;

        NapComboSoanChu(khung);
        TextEditorCtxTab.Visibility = Visibility.Visible;
        // The tab selected before editing is remembered so that DongTabSoanChu can return to it.
        _tabTruocKhiSoan = RibbonTabs?.SelectedItem;
        if (RibbonTabs is not null) RibbonTabs.SelectedItem = TextEditorCtxTab;
    }

    private void DongTabSoanChu()
    {
        if (TextEditorCtxTab is null || TextEditorCtxTab.Visibility != Visibility.Visible) return;

        // The previous tab is restored before the contextual tab collapses, so the ribbon is never
        // left pointing at a hidden tab.
        if (RibbonTabs is not null && _tabTruocKhiSoan is not null)
            RibbonTabs.SelectedItem = _tabTruocKhiSoan;
        TextEditorCtxTab.Visibility = Visibility.Collapsed;
        _tabTruocKhiSoan = null;
    }

    private void NapComboSoanChu(InPlaceTextFrame khung)
    {
        _dangNapThanhChu = true;
        // try/finally ensures the guard flag is reset even if filling throws; otherwise every
        // combo handler would stay disabled.
        try { NapComboSoanChuTrong(khung); }
        finally { _dangNapThanhChu = false; }
        DongBoThanhChuNoi();
    }

    private void NapComboSoanChuTrong(InPlaceTextFrame khung)
    {
        NapComboDinhDang(khung);

        if (InPlaceHeightCombo is not null)
        {
            // Presets are strings, while Text shows the frame's own height with up to three
            // decimals; 2.12345 shows "2.123". The invariant culture keeps the '.' that
            // ApDungCaoChu parses.
            InPlaceHeightCombo.ItemsSource = new[] { "100", "150", "200", "250", "300", "400", "500" };
            InPlaceHeightCombo.Text = khung.TextHeightMm.ToString("0.###", CultureInfo.InvariantCulture);
        }
        if (InPlaceSpacingCombo is not null)
        {
            InPlaceSpacingCombo.ItemsSource = new[] { "1", "1.25", "1.5", "2" };
            InPlaceSpacingCombo.Text = khung.LineSpacingFactor.ToString("0.###", CultureInfo.InvariantCulture);
        }
        if (InPlaceSymbolCombo is not null)
        {
            InPlaceSymbolCombo.ItemsSource =
                GalbeLix.Core.Entities.TextSymbols.All.Select(k => k.Label).ToList();
            // No item is left selected, so picking any symbol raises a selection change and
            // inserts it.
            InPlaceSymbolCombo.SelectedIndex = -1;
        }
        if (InPlaceColumnCombo is not null)
        {
            InPlaceColumnCombo.ItemsSource = new[] { Tip("TxtMenu_Auto", "Auto"), "1", "2", "3", "4" };
            // Item 0 is the Auto entry and items 1–4 are column counts, so the index equals the
            // count.
            InPlaceColumnCombo.SelectedIndex = ChiSoCot(khung.ColumnCount);
        }
        NapOChuThem();
    }

    private void NapComboDinhDang(InPlaceTextFrame khung)
    {
        if (InPlaceStyleCombo is not null)
        {
            var tenKieu = Canvas.Document.TextStyles.Names().ToList();
            // A document without text styles still offers "Standard", so the combo is never empty.
            if (tenKieu.Count == 0) tenKieu.Add("Standard");
            InPlaceStyleCombo.ItemsSource = tenKieu;
            // Matches the frame's style, or the document's current style when the frame has none,
            // ignoring case; no match leaves nothing selected.
            InPlaceStyleCombo.SelectedItem = tenKieu.FirstOrDefault(n =>
                string.Equals(n,
                    string.IsNullOrEmpty(khung.StyleName) ? Canvas.Document.TextStyles.CurrentStyleName : khung.StyleName,
                    StringComparison.OrdinalIgnoreCase));
        }

        if (InPlaceFontCombo is not null)
        {
            // The system font list is built once and reused on later fills; names are
            // de-duplicated and sorted ignoring case.
            if (InPlaceFontCombo.ItemsSource is null)
            {
                InPlaceFontCombo.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source)
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            }
            // Reset to "Arial" on each fill; the actual selection font is loaded later by
            // NapPhongCoVungChon.
            InPlaceFontCombo.Text = "Arial";
        }

        // The colour items are built only once. Each Tag holds the int index that
        // InPlaceColor_Changed reads, with 0 for ByLayer and 1–7 for swatches.
        if (InPlaceColorCombo is not null && InPlaceColorCombo.Items.Count == 0)
        {
            InPlaceColorCombo.Items.Add(new ComboBoxItem { Content = "ByLayer", Tag = 0 });
            for (int i = 1; i <= 7; i++)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 12, Height = 12, Margin = new Thickness(0, 0, 4, 0),
                    Fill = new SolidColorBrush(SoanChuDinhDang.MauCuaKieu(new MTextRunStyle { Aci = i }).Value)
                });
                sp.Children.Add(new TextBlock { Text = i.ToString(CultureInfo.InvariantCulture) });
                InPlaceColorCombo.Items.Add(new ComboBoxItem { Content = sp, Tag = i });
            }
        }
        // Clears the colour selection on every fill; the resulting change event is ignored because
        // the guard flag is still set.
        InPlaceColorCombo?.SetValue(Selector.SelectedIndexProperty, -1);
    }

    /// <summary>
    /// Maps a column count to a combo index. For example, 0 gives 0 (Auto) and 3 gives 3, while 7
    /// or -2 fall back to index 1.
    /// </summary>
    private static int ChiSoCot(int soCot)
        => soCot < 0 || soCot > 4 ? 1 : soCot;

    private void InPlaceReplace_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marking Enter handled keeps it from reaching other key handlers after the replace.
        e.Handled = true;
        ThayHetTrongOSoan();
    }

    private void InPlaceReplaceAll_Click(object sender, RoutedEventArgs e) => ThayHetTrongOSoan();

    private void ThayHetTrongOSoan()
    {
        if (InPlaceTextBox is null) return;
        // Replacing only works while the in-place editor host is shown.
        if (InPlaceTextHost is null || InPlaceTextHost.Visibility != Visibility.Visible) return;

        string tim = InPlaceFindBox?.Text ?? string.Empty;
        if (tim.Length == 0)
        {
            WriteMsg("Tìm & thay: chưa nhập chuỗi cần tìm.");
            InPlaceFindBox?.Focus();
            return;
        }
        // ThayHet returns the number of replacements; a missing replace box counts as replacing
        // with an empty string.
        int soCho = SoanChuDinhDang.ThayHet(InPlaceTextBox, tim, InPlaceReplaceBox?.Text ?? string.Empty);
        WriteMsg(soCho > 0
            ? $"Tìm & thay: đã thay {soCho} chỗ."
            : "Tìm & thay: không thấy \"" + tim + "\" trong đoạn đang soạn.");
        InPlaceTextBox.Focus();
    }

    private void InPlaceColumn_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNapThanhChu) return;
        // The selected index is passed as the column count, so index 0 means the Auto entry.
        if (InPlaceColumnCombo?.SelectedIndex is not int cot || cot < 0) return;
        if (LenhSoanChu is not { } tiep) return;
        if (!tiep.TrySetInPlaceColumns(cot, null, null)) return;
        Canvas.InvalidateCad();
        SyncInPlaceText();
        InPlaceTextBox?.Focus();
    }

    private void InPlaceSymbol_Changed(object sender, SelectionChangedEventArgs e)
    {
        var kyHieu = GalbeLix.Core.Entities.TextSymbols.All;
        // Resetting the index to -1 below raises this handler again, and that call stops here
        // because -1 fails the range check.
        if (InPlaceSymbolCombo?.SelectedIndex is not int chiSo || chiSo < 0 || chiSo >= kyHieu.Count) return;
        if (InPlaceTextBox is null) return;
        if (_dangNapThanhChu) return;
        // Replaces the current selection with the symbol's text, or inserts it at the caret, then
        // moves the caret past it.
        InPlaceTextBox.Selection.Text = kyHieu[chiSo].Text;
        InPlaceTextBox.CaretPosition = InPlaceTextBox.Selection.End;
        InPlaceSymbolCombo.SelectedIndex = -1;
        InPlaceTextBox.Focus();
    }

    private void ApDinhDangSoanChu(double? cao, TextJustify? canhLe, double? gian)
    {
        // Callers pass only the value they change and null for the others. Repaint and resync
        // happen only when the command accepts the change.
        if (LenhSoanChu is not { } tiep) return;
        if (!tiep.TrySetInPlaceFormat(cao, canhLe, gian)) return;
        Canvas.InvalidateCad();
        SyncInPlaceText();
        InPlaceTextBox?.Focus();
    }

    private void InPlaceJustify_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string ma }) return;
        // Tags "C" and "R" select centre and right; any other tag gives left.
        TextJustify canhLe = ma switch
        {
            "C" => TextJustify.Center,
            "R" => TextJustify.Right,
            _ => TextJustify.Left
        };
        ApDinhDangSoanChu(null, canhLe, null);
    }

    private void InPlaceHeight_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNapThanhChu) return;
        if (InPlaceHeightCombo?.SelectedItem is not string giaTri) return;
        // While the user is typing in the box, selection changes are ignored, and Enter applies
        // the typed value instead.
        if (DangGoTrongO(InPlaceHeightCombo)) return;
        ApDungCaoChu(giaTri);
    }

    private void InPlaceHeight_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ApDungCaoChu(InPlaceHeightCombo?.Text);
    }

    private void ApDungCaoChu(string? giaTri)
    {
        string chuoi = (giaTri ?? string.Empty).Trim();
        // `!(cao > 0)` also rejects NaN, and IsFinite rejects infinity. An empty entry is ignored
        // silently, while any other invalid text is reported.
        if (!double.TryParse(chuoi, NumberStyles.Float, CultureInfo.InvariantCulture, out double cao)
            || !(cao > 0) || !double.IsFinite(cao))
        {
            if (chuoi.Length > 0)
                WriteMsg("Cỡ chữ \"" + chuoi + "\" không hợp lệ — phải là số dương (mm).");
            return;
        }
        // With a non-empty selection, only that run is resized, in pixels and at least 1 px. For
        // example, 2.5 mm at 4 px per mm gives 10 px, while 0.1 mm gives 0.4 px, which is raised
        // to 1. With no selection the whole frame's height changes through the command.
        if (DangSoan && !InPlaceTextBox.Selection.IsEmpty)
        {
            InPlaceTextBox.Selection.ApplyPropertyValue(TextElement.FontSizeProperty,
                Math.Max(1d, cao * _pxMoiMmOSoan));
            TraBanPhimOSoan();
            return;
        }
        ApDinhDangSoanChu(cao, null, null);
    }

    private void InPlaceSpacing_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNapThanhChu) return;
        if (InPlaceSpacingCombo?.SelectedItem is not string giaTri) return;
        // ApDungGianDong reads Text, so the chosen item is copied there first.
        InPlaceSpacingCombo.Text = giaTri;
        ApDungGianDong();
    }

    private void InPlaceSpacing_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        ApDungGianDong();
    }

    private void ApDungGianDong()
    {
        // Unlike the height, an invalid or non-positive spacing is dropped without a message; NaN
        // also fails the > 0 test.
        if (double.TryParse((InPlaceSpacingCombo?.Text ?? string.Empty).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double gian) && gian > 0)
            ApDinhDangSoanChu(null, null, gian);
    }

    private void InPlaceTextDone_Click(object sender, RoutedEventArgs e) => ChotOSoanTaiCho();

    private void InPlaceTextCancel_Click(object sender, RoutedEventArgs e) => HuyOSoanTaiCho();

    private void RefreshUi()
    {
        DonDynInput();
        SyncCommandPrompt();
        SyncInPlaceText();
        SyncEditSessionBanner();
        LevelText.Text = Canvas.Document.ActiveLevel?.Name ?? string.Empty;
        LayerList.ItemsSource = Canvas.Document.Layers
            .Select(l => new LayerListEntry(l.Name, (l.IsOn ? "On" : "Off") + "  " + l.Name,
                new SolidColorBrush(AciToMediaColor(l.ColorIndex))))
            .ToList();
        RebuildProjectTree();
        RefreshBlockPalette();
        SyncAssistFromSettings();
        // The selection is read once and the same list is passed to every sync call below.
        List<Entity> chon = Canvas.Document.SelectedEntities().ToList();
        SyncLayerCombo(chon);
        SyncRibbonThuocTinh(chon);
        SyncPropertyRows(chon);
        // In workspace index 0, selecting a wall, door or window as the first entity switches the
        // ribbon to the Architecture tab.
        if (chon.Count > 0 && WorkspaceCombo.SelectedIndex == 0
            && chon[0] is AecWall or AecDoor or AecWindow)
            ArchitectureTab.IsSelected = true;
        SyncQuickProperties(chon);
        SyncLayerToggles();
        SyncCommandPlaceholder();
        SyncContextualRibbon(chon);
        GridBtn.IsChecked = Canvas.Settings.ShowGrid;
        SnapBtn.IsChecked = Canvas.Settings.SnapToGrid;
        OrthoBtn.IsChecked = Canvas.Settings.Ortho;
        PolarBtn.IsChecked = Canvas.Settings.Polar;
        OsnapBtn.IsChecked = Canvas.Settings.OsnapEnabled;
        OtrackBtn.IsChecked = Canvas.Settings.Otrack;
        DynBtn.IsChecked = Canvas.Settings.Dyn;
        LwtBtn.IsChecked = Canvas.Settings.Lineweight;
        if (TransparencyBtn is not null)
            TransparencyBtn.IsChecked = TransparencydisplayCommand.ResolveCount(Canvas.Settings) != 0;
        if (SelCycleBtn is not null)
            SelCycleBtn.IsChecked = Canvas.Settings.SelectionCycling != 0;
        if (AnnoVisBtn is not null)
            AnnoVisBtn.IsChecked = Canvas.Settings.AnnoAllVisible;
        SyncSpaceUi();
        RebuildLayoutTabs();
        Title = GalbeLix.Core.ProductInfo.TieuDeCuaSo(Canvas.Document.Name, Canvas.Document.ActiveLevel?.Name);
        RebuildFileTabs();
        ApplyStatusTrayVisibility();
        // Removing before adding keeps repeated refreshes from attaching the size handler more
        // than once.
        SizeChanged -= StatusTray_WindowSizeChanged;
        SizeChanged += StatusTray_WindowSizeChanged;
        ApplyStatusTrayCompact(ActualWidth);
        SyncAnnoScaleCombo();
        SyncStyleCombos();
        ApplyStartTabVisibility();
        // Lets a changed SaveTime setting take effect on each refresh.
        SyncSaveTimer();
        SyncThanhThe();
        Canvas.InvalidateCad();
    }

    private void SyncThanhThe()
    {
        var caiDat = Canvas.Settings;
        // File tabs are shown for any non-zero FiletabCount. The layout tabs, the model tab and
        // the new-layout button share one visibility flag.
        FileTabStrip.Visibility = caiDat.FiletabCount != 0 ? Visibility.Visible : Visibility.Collapsed;
        Visibility hienLayout = caiDat.ShowLayoutTabs ? Visibility.Visible : Visibility.Collapsed;
        ModelSpaceTab.Visibility = hienLayout;
        LayoutTabHost.Visibility = hienLayout;
        NutLayoutMoi.Visibility = hienLayout;
    }

    private void MarkDocumentClean()
    {
        // Clears both the window flag and the active workspace entry, then removes the recovery
        // copy, which is no longer needed once saved.
        _documentDirty = false;
        if (_workspace.Active is not null) _workspace.Active.IsDirty = false;
        DonBanTuLuu();
    }

    private void DonBanTuLuu()
    {
        string? duongDan = _lastAutosavePath;
        // The path is forgotten before deletion, so a failed delete is not retried later; delete
        // errors are swallowed.
        _lastAutosavePath = null;
        if (string.IsNullOrWhiteSpace(duongDan)) return;
        try
        {
            if (File.Exists(duongDan)) File.Delete(duongDan);
        }
        catch
        {
        }
    }

    private void ClearUndoClean()
    {
        // _suppressDirty is set while the undo history is cleared, and the finally block resets it
        // even if Clear throws.
        _suppressDirty = true;
        try
        {
            _undo.Clear();
            _documentDirty = false;
            if (_workspace.Active is not null) _workspace.Active.IsDirty = false;
        }
        finally { _suppressDirty = false; }
    }

    private void SyncSaveTimer()
    {
        // SaveTime is in minutes; zero or less stops the timer and resets the stored interval.
        int phut = Canvas.Settings.SaveTime;
        if (phut <= 0)
        {
            _saveTimer.Stop();
            _saveTimerMinutes = 0;
            return;
        }
        // The interval is reassigned only when the minutes change, and Start runs only when the
        // timer is stopped.
        if (_saveTimerMinutes != phut)
        {
            _saveTimer.Interval = TimeSpan.FromMinutes(phut);
            _saveTimerMinutes = phut;
        }
        if (!_saveTimer.IsEnabled) _saveTimer.Start();
    }

    private void SaveTimer_Tick(object? sender, EventArgs e)
    {
        // Re-syncing first lets a setting change stop or retime the timer on its next tick.
        SyncSaveTimer();
        if (Canvas.Settings.SaveTime <= 0) return;
        // Autosave waits while a command is active and skips clean documents. The dirty flag is
        // not cleared here, so each tick rewrites the file until a real save.
        if (_commands.Active is not null) return;
        if (!_documentDirty) return;
        try
        {
            string duongDan = DuongDanTuLuu();
            _json.Save(Canvas.Document, _styles, duongDan, Canvas.Settings.Display.DefaultWallHeightMm);
            _lastAutosavePath = duongDan;
        }
        catch (Exception ex)
        {
            string loi = ex.GetType().Name + ": " + ex.Message;
            // A failure is reported only when its type and message differ from the last one, so a
            // lasting error is not repeated every tick. A success clears it so that a later
            // failure is reported again.
            if (_lastAutosaveError != loi)
            {
                _lastAutosaveError = loi;
                WriteMsg("Không ghi được bản tự lưu — " + ex.Message);
                WriteMsg("Hãy tự lưu bản vẽ (Ctrl+S) và kiểm tra dung lượng ổ đĩa.");
            }
            return;
        }
        _lastAutosaveError = null;
    }

    private string DuongDanTuLuu()
    {
        // The recovery folder is created if missing.
        string thuMuc = DrawingRecoveryCommand.ResolveRecoveryFolder(Canvas.Settings);
        Directory.CreateDirectory(thuMuc);
        string? tep = Canvas.Document.FilePath;
        string ten;
        if (!string.IsNullOrWhiteSpace(tep))
        {
            // ".zalletia" is removed from the path before the extension is stripped, so
            // "Plan.zalletia" becomes "Plan" and then "Plan.sv$". Each drawing keeps overwriting
            // one recovery file.
            ten = SanitizeFileName(Path.GetFileNameWithoutExtension(tep.Replace(".zalletia", "")));
        }
        else
        {
            string? tenBanVe = Canvas.Document.Name;
            // Untitled drawings use the document name, or a fixed default name when it is empty.
            ten = SanitizeFileName(!string.IsNullOrEmpty(tenBanVe) ? tenBanVe : "BanVeChuaDatTen");
        }
        return Path.Combine(thuMuc, ten + ".sv$");
    }

    private static string SanitizeFileName(string ten)
    {
        // Each invalid file-name character becomes '_', so "A:B" gives "A_B"; a blank result falls
        // back to "BanVe".
        foreach (char c in Path.GetInvalidFileNameChars())
            ten = ten.Replace(c, '_');
        return !string.IsNullOrWhiteSpace(ten) ? ten : "BanVe";
    }

    private static bool PhimSoanThaoThuocVeOChu(Key key)
    {
        PhimSoanThao phim;
        // Only V, C, X and A map to editing actions; any other key returns false at once.
        switch (key)
        {
            case Key.V:
                phim = PhimSoanThao.Dan;
                break;
            case Key.C:
                phim = PhimSoanThao.Chep;
                break;
            case Key.X:
                phim = PhimSoanThao.Cat;
                break;
            case Key.A:
                phim = PhimSoanThao.ChonTatCa;
                break;
            default:
                return false;
        }
        // Whether the key belongs to the text box depends on the focused TextBox being editable
        // and on its selection and text lengths. With no focused TextBox, both lengths are passed
        // as 0.
        var oChu = Keyboard.FocusedElement as TextBox;
        bool suaDuoc = oChu is not null && !oChu.IsReadOnly;
        return DinhTuyenPhimSoanThao.ThuocVeOChu(phim, suaDuoc, oChu?.SelectionLength ?? 0, oChu?.Text.Length ?? 0);
    }
}
