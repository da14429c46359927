/*
 * Builds the status-bar context menus and toggle handlers, the dialogs they open, and the
 * tool-palette actions of the main window. Most handlers write a value into Canvas.Settings and
 * then call Canvas.InvalidateCad or RefreshUi so the canvas and buttons show the change. Palette
 * buttons carry a tag string that is split into a command name and an argument, and then driven
 * through _commands with _ctx. Quick insert runs TryStart, SubmitText and SubmitPoint in that
 * order. Shared state is Canvas.Document, Canvas.Settings, _styles, _options and the single layer
 * window held in _bangLop.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Model;
using GalbeLix.Aec.Styles;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.NgonNgu;
using GalbeLix.Core.Spatial;
using GalbeLix.Core.Ui;
using GalbeLix.Core.Undo;
using GalbeLix.IO;
using GalbeLix.Ui.Wpf;
using GalbeLix.Assist;
using GalbeLix.IO.Dwg;
using Microsoft.Win32;

namespace GalbeLix.App;

public partial class MainWindow
{
    /// <summary>
    /// Builds the osnap menu in catalog order, with one checkable item per mode. Each item starts
    /// checked when its flag is set in the current OsnapModes.
    /// </summary>
    internal ContextMenu DungMenuOsnapThanhTrangThai()
    {
        var cm = new ContextMenu();
        cm.Background = (Brush)FindResource("BrushBgPanel");
        foreach (OsnapMode mode in OsnapModeCatalog.ThuTuMenuThanhTrangThai)
        {
            var item = new MenuItem
            {
                Header = SnapEngine.TooltipName(mode) ?? mode.ToString(),
                IsCheckable = true,
                IsChecked = Canvas.Settings.OsnapModes.HasFlag(mode)
            };
            // A checkable MenuItem flips IsChecked before it raises Click, so the handler sees the
            // new state. The current flags are read at click time, so toggling several items one
            // after another keeps the earlier changes.
            item.Click += (_, _) =>
            {
                var set = Canvas.Settings.OsnapModes;
                // Sets or clears only this mode's bit. For example, with Endpoint|Midpoint set,
                // unchecking Midpoint leaves just Endpoint.
                Canvas.Settings.OsnapModes = item.IsChecked ? set | mode : set & ~mode;
                Canvas.InvalidateCad();
            };
            cm.Items.Add(item);
        }

        cm.Items.Add(new Separator());
        // The label comes from the UI resource key, falling back to the key text. The click opens
        // the drafting settings dialog on page 2.
        var more = new MenuItem { Header = ChuoiGiaoDien("Menu_OsnapSettings") };
        more.Click += (_, _) => ShowDraftingSettings(2);
        cm.Items.Add(more);
        return cm;
    }

    private void PolarBtn_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Picking an angle also turns polar tracking on and checks the button, so the chosen
        // increment takes effect at once.
        ShowIncrementMenu(PolarBtn, "Polar increment",
            new[] { 90d, 45d, 30d, 22.5d, 15d, 10d, 5d },
            Canvas.Settings.PolarIncrementDeg, v =>
            {
                Canvas.Settings.PolarIncrementDeg = v;
                Canvas.Settings.Polar = true;
                PolarBtn.IsChecked = true;
                WriteMsg($"<Polar increment {v:0.##}°>");
            }, trangCaiDat: 1);
        // Marks the right-click handled so no other context handling runs for the button.
        e.Handled = true;
    }

    private void SnapBtn_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Snap and grid share GridSpacingMm, so picking a snap spacing also changes the grid
        // spacing, and the grid menu does the same in reverse.
        ShowIncrementMenu(SnapBtn, "Snap spacing", new[] { 10d, 20d, 50d, 100d, 200d, 500d },
            Canvas.Settings.GridSpacingMm, v =>
            {
                Canvas.Settings.GridSpacingMm = v;
                Canvas.Settings.SnapToGrid = true;
                Canvas.Settings.SnapMode = 1;
                SnapBtn.IsChecked = true;
                WriteMsg($"<Snap spacing {v:0} mm>");
                Canvas.InvalidateCad();
            }, trangCaiDat: 0);
        e.Handled = true;
    }

    private void GridBtn_RightClick(object sender, MouseButtonEventArgs e)
    {
        ShowIncrementMenu(GridBtn, "Grid spacing", new[] { 10d, 20d, 50d, 100d, 200d, 500d },
            Canvas.Settings.GridSpacingMm, v =>
            {
                Canvas.Settings.GridSpacingMm = v;
                Canvas.Settings.ShowGrid = true;
                Canvas.Settings.GridMode = 1;
                GridBtn.IsChecked = true;
                WriteMsg($"<Grid spacing {v:0} mm>");
                Canvas.InvalidateCad();
            }, trangCaiDat: 0);
        e.Handled = true;
    }

    /// <summary>
    /// Opens a popup at target. It has a disabled title row, one checkable row per value, a
    /// separator and a link to drafting settings page trangCaiDat. A row is checked when it lies
    /// within 1e-6 of current, so a current value missing from the list leaves every row unchecked.
    /// </summary>
    private void ShowIncrementMenu(FrameworkElement target, string title, double[] values, double current, Action<double> apply, int trangCaiDat)
    {
        var cm = new ContextMenu();
        cm.Background = (Brush)FindResource("BrushBgPanel");
        var header = new MenuItem { Header = title, IsEnabled = false };
        cm.Items.Add(header);
        foreach (var v in values)
        {
            var item = new MenuItem
            {
                Header = v % 1 == 0 ? v.ToString("0") : v.ToString("0.##"),
                IsCheckable = true,
                IsChecked = Math.Abs(current - v) < 1e-6
            };
            // Each foreach iteration captures its own v, so each row applies its own value.
            item.Click += (_, _) => apply(v);
            cm.Items.Add(item);
        }
        cm.Items.Add(new Separator());
        var more = new MenuItem { Header = ChuoiGiaoDien("Ds_MenuCaiDat") };
        more.Click += (_, _) => ShowDraftingSettings(trangCaiDat);
        cm.Items.Add(more);
        cm.PlacementTarget = target;
        cm.IsOpen = true;
    }

    /// <summary>
    /// The dynamic-input menu holds only the link to drafting settings page 3.
    /// </summary>
    private void DynBtn_RightClick(object sender, MouseButtonEventArgs e)
    {
        var cm = new ContextMenu();
        cm.Background = (Brush)FindResource("BrushBgPanel");
        var more = new MenuItem { Header = ChuoiGiaoDien("Ds_MenuCaiDat") };
        more.Click += (_, _) => ShowDraftingSettings(3);
        cm.Items.Add(more);
        cm.PlacementTarget = DynBtn;
        cm.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// IsChecked is a bool?, and comparing it with true turns an indeterminate null into false.
    /// </summary>
    private void ToggleOtrack_Click(object sender, RoutedEventArgs e) =>
        Canvas.Settings.Otrack = OtrackBtn.IsChecked == true;

    private void ToggleDyn_Click(object sender, RoutedEventArgs e) =>
        Canvas.Settings.Dyn = DynBtn.IsChecked == true;

    private void ToggleLwt_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.Lineweight = LwtBtn.IsChecked == true;
        Canvas.InvalidateCad();
    }

    private void ToggleTransparency_Click(object sender, RoutedEventArgs e)
    {
        // Transparency display is stored as a count, with 1 for on and 0 for off.
        Canvas.Settings.TransparencydisplayCount = TransparencyBtn.IsChecked == true ? 1 : 0;
        Canvas.InvalidateCad();
    }

    private void ToggleSelCycle_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.SelectionCycling = SelCycleBtn.IsChecked == true
            ? GalbeLix.Core.Drafting.SelectionCycling.On
            : GalbeLix.Core.Drafting.SelectionCycling.Off;
        WriteMsg("SELECTIONCYCLING: " + GalbeLix.Core.Commands.SelectionCyclingCommand.FormatSelectionCycling(Canvas.Settings.SelectionCycling));
    }

    private void ToggleAnnoVis_Click(object sender, RoutedEventArgs e)
    {
        Canvas.Settings.AnnoAllVisible = AnnoVisBtn.IsChecked == true;
        WriteMsg(GalbeLix.Core.Commands.AnnoAllVisibleCommand.FormatStatus(Canvas.Settings.AnnoAllVisible));
        Canvas.InvalidateCad();
    }

    private void Isolate_Click(object sender, RoutedEventArgs e)
    {
        // Unisolates when any active entity is hidden, and otherwise starts isolation.
        var cmd = Canvas.Document.ActiveEntities.Any(x => x.IsHidden)
            ? "UNISOLATEOBJECTS"
            : "ISOLATEOBJECTS";
        WriteMsg("> " + cmd);
        // The selection is read before the command starts.
        var selected = Canvas.Document.SelectedEntities().Any();
        // With a preselection, Enter is sent to accept it when the command is still active.
        // Without one, the command stays open to prompt for objects.
        if (_commands.TryStart(cmd, _ctx) && cmd == "ISOLATEOBJECTS" && selected && _commands.Active is not null)
        {
            _commands.SubmitEnter(_ctx);
        }
        RefreshUi();
    }

    private void Options_Click(object sender, RoutedEventArgs e) => ShowOptionsDialog();

    // ── OPTIONS ──

    private void InitUiLanguageCombo()
    {
        // The combo may be absent, and then nothing is populated.
        if (UiLanguageCombo is null)
            return;

        // Only catalog languages whose code is also in NgonNguLenh.CacMa are offered.
        var items = CatalogLanguages.All
            .Where(l => NgonNguLenh.CacMa.Contains(l.Code))
            .Select(l => new PaletteLanguageChoice(l.Code, $"{l.Native} ({l.Code})"))
            .ToList();
        // Clearing the ready flag keeps SelectionChanged from applying a language while
        // ItemsSource and SelectedIndex are being reset.
        _uiLangComboReady = false;
        UiLanguageCombo.ItemsSource = items;
        UiLanguageCombo.DisplayMemberPath = nameof(PaletteLanguageChoice.Display);
        var idx = items.FindIndex(i => i.Code.Equals(UiLanguageSwitcher.Current, StringComparison.OrdinalIgnoreCase));
        // Falls back to "en" when the current language is not listed. If "en" is missing too,
        // FindIndex gives -1 and nothing is selected.
        UiLanguageCombo.SelectedIndex = idx >= 0 ? idx : items.FindIndex(i => i.Code == "en");
        _uiLangComboReady = true;
    }

    /// <summary>
    /// Returns the string resource for khoa, or khoa itself when the lookup finds nothing or finds
    /// a non-string.
    /// </summary>
    private string ChuoiGiaoDien(string khoa) =>
        TryFindResource(khoa) is string s ? s : khoa;

    private void UiLanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_uiLangComboReady)
            return;

        if (UiLanguageCombo?.SelectedItem is not PaletteLanguageChoice choice)
            return;

        // The choice is saved only when switching succeeds. On failure the combo is rebuilt, which
        // reselects the language still in effect.
        if (UiLanguageSwitcher.Apply(choice.Code))
        {
            NgonNguDaLuu.Luu(choice.Code);
        }
        else
            InitUiLanguageCombo();
    }

    /// <summary>
    /// Background priority defers the focus change until the closing dropdown has finished its own
    /// focus handling, so the command line ends up focused.
    /// </summary>
    private void UiLanguageCombo_DropDownClosed(object sender, EventArgs e) =>
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => CommandInput.Focus());

    /// <summary>
    /// Gắn tên drawing theo tên file (bỏ phần đuôi) vào <see cref="ProjectDocument.Name"/>.
    /// </summary>
    internal static void DatTenTheoTep(ProjectDocument doc, string? duongDan)
    {
        // Blank paths and template files leave the current name unchanged.
        if (string.IsNullOrWhiteSpace(duongDan) || MauBanVe.LaTepMau(duongDan)) return;
        var ten = Path.GetFileName(duongDan.Trim());
        // Order matters: ".zalletia.json" is tested before ".json", so "a.zalletia.json" gives "a"
        // and not "a.zalletia". Only the first matching suffix is removed.
        foreach (var duoi in new[] { ".zalletia.json", ".json", ".dxf", ".dwg" })
        {
            if (ten.EndsWith(duoi, StringComparison.OrdinalIgnoreCase))
            {
                ten = ten[..^duoi.Length];
                break;
            }
        }

        // A file named just ".dxf" strips to an empty string, and then the old name is kept.
        if (!string.IsNullOrWhiteSpace(ten))
            doc.Name = ten;
    }

    private void ShowOptionsDialog() => ShowOptionsDialog(this);

    /// <summary>
    /// The DaGhi handler copies the saved options back, applies the annotation text height,
    /// persists the options and syncs the status bar. The method returns true only when the dialog
    /// closes with a true result.
    /// </summary>
    private bool ShowOptionsDialog(Window owner)
    {
        // DoiGiaoDienToi lets the dialog switch the colour theme through ApplyColorTheme.
        var win = new OptionsWindow(_options, Canvas.Settings)
        {
            Owner = owner,
            DoiGiaoDienToi = dark => ApplyColorTheme(dark)
        };
        win.DaGhi += (_, _) =>
        {
            _options = win.Options;
            Canvas.AnnotateTextHeightMm = _options.AnnotateTextHeightMm;
            LuuCaiDatTuyChon();
            SyncThanhThe();
            Canvas.InvalidateCad();
        };
        if (win.ShowDialog() != true)
            return false;
        WriteMsg("Đã cập nhật Options.");
        return true;
    }

    internal void ShowDraftingSettings(int trang)
    {
        // The callback opens Options owned by whichever window asks for it, so a nested dialog is
        // parented to the settings window.
        var win = new DraftingSettingsWindow(Canvas.Settings, trang, owner => ShowOptionsDialog(owner)) { Owner = this };
        if (win.ShowDialog() != true)
            return;
        WriteMsg("Đã cập nhật Drafting Settings.");
        // Snap settings are persisted only after the dialog is confirmed.
        CaiDatBatDiemDaLuu.Luu(Canvas.Settings);
        RefreshUi();
        Canvas.InvalidateCad();
    }

    // ── SHEETS & PLOT ──

    private void Sheets_Click(object sender, RoutedEventArgs e)
    {
        // The default name uses the active level. With no active level it becomes "Sheet_.pdf".
        var dlg = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf|SVG Sheet (*.svg)|*.svg",
            DefaultExt = ".pdf",
            FileName = "Sheet_" + Canvas.Document.ActiveLevel?.Name + ".pdf"
        };
        if (dlg.ShowDialog() != true) return;
        AppUiHelpers.ExportSheet(Canvas.Document, dlg.FileName, Canvas.Settings);
        // The format is chosen from the chosen file's extension through AppUiHelpers.IsPdf.
        WriteMsg("Sheet/Plot " + (AppUiHelpers.IsPdf(dlg.FileName) ? "PDF" : "SVG") + ": " + dlg.FileName);
        foreach (var w in Canvas.Document.ExportWarnings) WriteMsg(w);
    }

    // ── DISPLAY MANAGER ──

    private void DisplayPlan_Click(object sender, RoutedEventArgs e)
    {
        // Each of the three flags is inverted on its own, so flags that start out different stay
        // different after each click.
        var p = Canvas.Settings.Display.Plan;
        p.ShowWallHatch = !p.ShowWallHatch;
        p.ShowDoorSwing = !p.ShowDoorSwing;
        p.ShowWallCenterline = !p.ShowWallCenterline;
        WriteMsg($"Display Plan: hatch={p.ShowWallHatch} swing={p.ShowDoorSwing} centerline={p.ShowWallCenterline}");
        Canvas.InvalidateCad();
    }

    // ── LAYER + STYLE MANAGERS ──

    private void LayerMgr_Click(object sender, RoutedEventArgs e)
    {
        // Only one layer window exists at a time, and a loaded one is brought to the front instead
        // of opening another.
        if (_bangLop is { } cuaSo && cuaSo.IsLoaded)
        {
            _bangLop.Activate();
            return;
        }

        // The document is passed as a getter, so the window works on whatever document is current
        // when it acts, even after a replacement.
        _bangLop = new LayerPropertiesWindow(() => Canvas.Document, () =>
        {
            Canvas.InvalidateCad();
            RefreshUi();
        }, _ctx.Undo) { Owner = this };
        // Clearing the field on close lets the next click open a fresh window.
        _bangLop.Closed += (_, _) =>
        {
            _bangLop = null;
            RefreshUi();
        };
        _bangLop.Show();
    }

    private void StyleMgr_Click(object sender, RoutedEventArgs e)
    {
        // Modal dialog. The current styles are reported after it closes, whatever the result.
        new StyleManagerWindow(_styles) { Owner = this }.ShowDialog();
        WriteMsg($"Styles: Wall={_styles.CurrentWallStyle} Door={_styles.CurrentDoorStyle} Window={_styles.CurrentWindowStyle}");
    }

    private void PlotSvg_Click(object sender, RoutedEventArgs e) => Sheets_Click(sender, e);

    // ── SAMPLE HOUSE + PROJECT FOLDER + DISPLAY MANAGER + TOOL PALETTE ──

    private void SampleHouse_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Replaces the whole document, applies architecture content and clears the undo
            // history, so the previous drawing cannot be restored by undo.
            Canvas.Document = SampleHouseBuilder.CreateTwoStorey();
            ArchitectureContent.ApplyToSession(_styles, Canvas.Document);
            ClearUndoClean();

            RebuildContext();
            var lv = Canvas.Document.Levels.Count;
            // Counts the entities of the first construct on each level. A level with no construct
            // makes First throw, and the catch below shows the message.
            var added = Canvas.Document.Levels.Sum(l => Canvas.Document.Constructs.First(c => c.LevelId == l.Id).Entities.Count);
            WriteMsg($"Sample House: {Canvas.Document.Name} — {lv} level(s), {added} entity(ies).");
            if (WorkspaceCombo is not null) WorkspaceCombo.SelectedIndex = 0;
            ApplyWorkspace(WorkspaceCombo.SelectedIndex);
            SetPropertiesVisible(false, remember: true);
            // Zoom extents on new content (kích thước vùng vẽ thực).
            var (drawW, drawH) = _ctx.KichThuocVungVe();
            Canvas.Camera.ZoomExtents(DiemKhungNhin.CuaTap(Canvas.Document, Canvas.Document.ActiveEntities),
                drawW, drawH, 0.1, 1000);
            Canvas.InvalidateCad();
            RefreshUi();
            Title = ProductInfo.TieuDeCuaSo(Canvas.Document.Name, Canvas.Document.ActiveLevel?.Name);
            var sampleSession = _workspace.Active;
            // The active tab's session takes the new document unless it is the start tab, and the
            // file tabs are then rebuilt.
            if (sampleSession is not null && !sampleSession.IsStartTab)
                sampleSession.Document = Canvas.Document;
            RebuildFileTabs();
            WriteMsg($"Đã tạo Sample House 2 tầng ({added} entities). Ctrl+1 Properties · Project Navigator đổi tầng.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Sample House", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void PlotAllLevelsSvg_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes one SVG sheet per level. When the document has no project folder, the sheets
            // go to a temporary folder, and a second message reports this.
            var folder = AppUiHelpers.PlotAllLevelsToSvg(Canvas.Document, Canvas.Settings);
            var tmp = AppUiHelpers.ProjectFolderFromDocument(Canvas.Document) == null;
            var count = Canvas.Document.Levels.Count;
            WriteMsg($"Plot All Levels SVG: {count} sheet(s) → {folder}");
            if (tmp)
                WriteMsg("Project folder chưa biết — sheets lưu thư mục tạm (%TEMP%\\ZalleTia\\sheets).");
            RebuildContext();
            RefreshUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Plot All Levels SVG", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SaveFolder_Click(object sender, RoutedEventArgs e)
    {
        // The save dialog serves as a folder picker: only the directory of the chosen marker file
        // is used.
        var dlg = new SaveFileDialog
        {
            Title = "Chọn thư mục project (lưu file đánh dấu)",
            Filter = "ZalleTia marker|project.zalletia.json",
            FileName = "project.zalletia.json"
        };
        if (dlg.ShowDialog() != true) return;
        var folder = Path.GetDirectoryName(dlg.FileName)!;
        new GalbeLix.IO.ProjectFolderStore().SaveProjectFolder(Canvas.Document, _styles, folder);
        // A successful folder save marks the document clean.
        MarkDocumentClean();
        WriteMsg("Đã lưu project folder: " + folder);
    }

    private void DisplayRep_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a DisplayRep name, and any other tag is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        if (!Enum.TryParse<DisplayRep>(tag, out var rep)) return;
        Canvas.Settings.Display.Set(rep);
        WriteMsg($"Display Manager → {rep}" + (rep == DisplayRep.Model3D ? $" (extrude h={Canvas.Settings.Display.DefaultWallHeightMm}mm metadata)" : ""));

        if (rep == DisplayRep.Model3D)
        {
            // For the 3D representation, a spatial index is rebuilt over the active entities. The
            // count of entities near the origin is reported as a check.
            var idx = new SpatialIndex(2000);
            idx.Rebuild(Canvas.Document.ActiveEntities);
            WriteMsg($"Spatial index rebuilt: query sample near origin = {idx.QueryNear(GalbeLix.Core.Geometry.Vec2.Zero, 5000).Count()} ents");
        }

        Canvas.InvalidateCad();
    }

    private void PaletteWall_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        // Wall tags become "WALL|<tag>", so the part after the bar appears in the WALL message as
        // millimetres.
        ActivatePaletteTool($"WALL|{tag}");
    }

    private void PaletteDoor_Click(object sender, RoutedEventArgs e) => ActivatePaletteTool("DOOR");

    private void PaletteWindow_Click(object sender, RoutedEventArgs e) => ActivatePaletteTool("WINDOW");

    private void PaletteTool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string tag) return;
        ActivatePaletteTool(tag);
    }

    private void ActivatePaletteTool(string tag)
    {
        // Splits on the first '|' only and trims both parts. For example, "INSERT| Sofa | A" gives
        // the command "INSERT" and the block "Sofa | A".
        var parts = tag.Split('|', 2, StringSplitOptions.TrimEntries);
        var cmd = parts[0];
        // The style is prepared from the full tag before any command starts.
        PrepareStyleForTag(tag);
        // A bare "INSERT" with no block name falls through to the generic branch below.
        if (cmd.Equals("INSERT", StringComparison.OrdinalIgnoreCase) && parts.Length > 1)
        {
            ArchitectureContent.ApplyToSession(_styles, Canvas.Document);
            var blk = parts[1];
            // Loads the block from the external DXF library when needed. If it is still missing
            // afterwards, nothing is started.
            GalbeLix.IO.Dwg.ExternalDxfLibraryScanner.EnsureBlockLoaded(
                GalbeLix.Aec.Catalog.ArchitectureContent.Current, Canvas.Document, blk);
            if (!Canvas.Document.Blocks.ContainsKey(blk))
            {
                WriteMsg($"INSERT: chưa có block '{blk}' trong thư viện.");
                return;
            }
            var insertDef = ArchitectureContent.Current.Blocks.FirstOrDefault(x =>
                x.Name.Equals(blk, StringComparison.OrdinalIgnoreCase));
            // When the catalog entry names a layer, that layer, created if absent, becomes current
            // before the insert.
            if (insertDef is not null && !string.IsNullOrWhiteSpace(insertDef.Layer))
                Canvas.Document.CurrentLayerId = Canvas.Document.GetOrCreateLayer(insertDef.Layer).Id;
            _commands.TryStart("INSERT", _ctx);
            // Only the block name is supplied here, so the insert command then waits for the user
            // to pick the insertion point.
            _commands.SubmitText(blk, _ctx);
            WriteMsg($"Tool Palette → INSERT {blk}");
        }
        else
        {
            if (cmd.Equals("WALL", StringComparison.OrdinalIgnoreCase))
            {
                _commands.TryStart("WALL", _ctx);
                WriteMsg(parts.Length > 1 ? $"Tool Palette → WALL {parts[1]}mm" : "Tool Palette → WALL");
            }
            else if (cmd.Equals("DOOR", StringComparison.OrdinalIgnoreCase))
            {
                _commands.TryStart("DOOR", _ctx);
                WriteMsg($"Tool Palette → DOOR {_styles.CurrentDoorStyle}");
            }
            else if (cmd.Equals("WINDOW", StringComparison.OrdinalIgnoreCase))
            {
                _commands.TryStart("WINDOW", _ctx);
                WriteMsg($"Tool Palette → WINDOW {_styles.CurrentWindowStyle}");
            }
            else
            {
                // Any other tag is passed as the command name unchanged.
                _commands.TryStart(cmd, _ctx);
                WriteMsg($"Tool Palette → {cmd}");
            }
        }

        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Double-click or tile button → insert symbol at the center of the view, without modal prompts.
    /// </summary>
    private void QuickInsertPaletteTool(string tag)
    {
        var parts = tag.Split('|', 2, StringSplitOptions.TrimEntries);
        // Tags that are not INSERT with a block name fall back to normal activation.
        if (!parts[0].Equals("INSERT", StringComparison.OrdinalIgnoreCase) || parts.Length < 2)
        {
            ActivatePaletteTool(tag);
            return;
        }

        PrepareStyleForTag(tag);
        ArchitectureContent.ApplyToSession(_styles, Canvas.Document);
        var blk = parts[1];
        GalbeLix.IO.Dwg.ExternalDxfLibraryScanner.EnsureBlockLoaded(
            ArchitectureContent.Current, Canvas.Document, blk);
        if (!Canvas.Document.Blocks.ContainsKey(blk))
        {
            WriteMsg($"INSERT: chưa có block '{blk}' trong thư viện.");
            return;
        }
        var insertDef = ArchitectureContent.Current.Blocks.FirstOrDefault(x =>
            x.Name.Equals(blk, StringComparison.OrdinalIgnoreCase));
        if (insertDef is not null && !string.IsNullOrWhiteSpace(insertDef.Layer))
            Canvas.Document.CurrentLayerId = Canvas.Document.GetOrCreateLayer(insertDef.Layer).Id;
        // Converts the canvas's pixel centre to world coordinates with the current camera.
        var center = Canvas.Camera.ScreenToWorld(
            Canvas.ActualWidth / 2,
            Canvas.ActualHeight / 2,
            Canvas.ActualWidth,
            Canvas.ActualHeight);
        _commands.TryStart("INSERT", _ctx);
        _commands.SubmitText(blk, _ctx);
        // The name has to be submitted before the point, because the point answers the insert
        // command's placement prompt.
        _commands.SubmitPoint(center, _ctx);
        WriteMsg($"Thư viện → đã chèn {blk} vào giữa khung nhìn");

        Canvas.Focus();
        RefreshUi();
        Canvas.InvalidateCad();
    }

    private void PaletteToolQuickInsert_Click(object sender, RoutedEventArgs e)
    {
        // Marks the click handled so it does not bubble on to handlers of enclosing elements.
        if (sender is FrameworkElement fe && fe.Tag is string tag)
            QuickInsertPaletteTool(tag);
        e.Handled = true;
    }

    private void PaletteTool_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is string tag)
            QuickInsertPaletteTool(tag);
    }
}
