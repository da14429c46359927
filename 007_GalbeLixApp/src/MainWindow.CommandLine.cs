/*
 * Runs the main window's command line and the controls around it. Text typed in the box, or typed
 * anywhere in the window, goes to the command manager `_commands` on Enter or Space. It is input
 * to the running command when one is active; otherwise it is treated as a command name, helped by
 * an autocomplete popup ranked by use counts and an Up/Down history cursor. The file also plots
 * sheets to SVG, keeps the block palette filtered by a search box, and toggles and shows the
 * current layer's on, freeze and lock state. The command dock can be pinned, hidden, resized by
 * its edges or moved by its grip. Flags such as `_dynFocusField`, `_dynDongBangTab` and
 * `_dangDatChuTuLichSu` tie the key handlers to TextChanged, and drag handlers keep their start
 * state from mouse-down until mouse-up.
 */
using GalbeLix.Aec.Catalog;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using System.Runtime.InteropServices;
using GalbeLix.Core.Ui;
using GalbeLix.IO;
using GalbeLix.Ui.Wpf;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Plots only when the clicked tree item's Tag is a SheetNavTag, but marks the event handled in
    /// every case, so other elements on the route do not act on the same click.
    /// </summary>
    private void SheetItem_Plot(object sender, MouseButtonEventArgs e)
    {
        SheetNavTag? sheet = (sender as TreeViewItem)?.Tag as SheetNavTag;

        if (sheet != null)
            PlotSheet(sheet);

        e.Handled = true;
    }


    private void PlotSheet(SheetNavTag sheet)
    {
        if (sheet == null)
            return;

        try
        {
            // PlotLevelToSvg returns the written file's path, which is shown in the message. An
            // exception from it or from any later step lands in the catch and is shown in a
            // message box rather than propagating.
            string path = AppUiHelpers.PlotLevelToSvg(
                Canvas.Document,
                sheet.LevelId,
                sheet.SheetNumber,
                Canvas.Settings);

            RebuildContext();

            // A null project folder from the helper adds a second message after the path line.
            bool tempFolder = AppUiHelpers.ProjectFolderFromDocument(Canvas.Document) == null;

            WriteMsg($"Sheet {sheet.SheetNumber} → {path}");
            if (tempFolder)
                WriteMsg("Project folder chưa biết — sheet lưu thư mục tạm (%TEMP%\\ZalleTia\\sheets).");

            RefreshUi();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Plot Sheet");
        }
    }

    private void RefreshBlockPalette()
    {
        // Rebuilds the full, case-insensitively sorted list that the search filter narrows. Each
        // label is the name plus its entity count, so a block "Door" with 12 entities shows "Door
        // (12)". Because the list is rebuilt from Document.Blocks, removed blocks drop out.
        _allDocumentBlocks = Canvas.Document.Blocks.Values
            .OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .Select(b => new BlockPaletteEntry(b.Name, $"{b.Name} ({b.Entities.Count})"))
            .ToList();

        ApplyBlockSearchFilter();
        _bangKhoi?.DongBoNeuDoi();
    }

    private void ApplyBlockSearchFilter()
    {
        // The list control can be null, for example when a search event fires before the named
        // elements exist, so nothing is done then.
        if (BlockPaletteList == null)
            return;

        // The search is matched against display text plus name, so it hits either label. A missing
        // search box passes a null text on to FilterByDisplay.
        IReadOnlyList<BlockPaletteEntry> shown = ArchitectureCatalogSearch.FilterByDisplay(
            _allDocumentBlocks,
            b => b.Display + " " + b.Name,
            BlockSearchBox?.Text);

        BlockPaletteList.ItemsSource = shown;
        // Singular only for exactly one: 1 gives "1 block", while 0 or 3 give "0 blocks" and "3
        // blocks".
        if (BlockPaletteStatus != null)
            BlockPaletteStatus.Text = shown.Count == 1 ? "1 block" : $"{shown.Count} blocks";
    }

    private void BlockSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyBlockSearchFilter();
    }

    private void RefreshBlocks_Click(object sender, RoutedEventArgs e)
    {
        RefreshBlockPalette();
    }

    private void BlockPaletteItem_Click(object sender, RoutedEventArgs e)
    {
        // The palette item's Tag carries the block name; any other sender or Tag type is ignored.
        if (sender is FrameworkElement el && el.Tag is string name)
            InsertBlockFromPalette(name);
    }

    private void InsertBlockFromPalette(string blockName)
    {
        // A palette entry can be stale if the block was removed since the last refresh. Then a
        // message is written and the palette is rebuilt instead of starting INSERT.
        if (!Canvas.Document.Blocks.ContainsKey(blockName))
        {
            WriteMsg($"Block '{blockName}' không tồn tại.");
            RefreshBlockPalette();
            return;
        }

        WriteMsg($"> INSERT {blockName}");
        // Starts INSERT and at once submits the block name as its first text input, the same as
        // typing both at the command line. Focus then moves to the canvas.
        _commands.TryStart("INSERT", _ctx);
        _commands.SubmitText(blockName, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void CommandInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Space counts as an ordinary character while the active command expects free text.
        // Otherwise Enter and Space both submit, and every other key is ignored here.
        if (e.Key == Key.Space && _commands.Active?.ExpectsFreeText == true)
            return;
        if (e.Key != Key.Enter && e.Key != Key.Space)
            return;

        // While Canvas.DangKeoTayCamKhoiDong is set, non-empty text goes to
        // Canvas.NhapGiaTriTayCamKhoiDong instead of the command manager. The box, field, popup
        // and history are reset the same way as on the normal path. Empty text falls through to
        // the normal path.
        if (Canvas.DangKeoTayCamKhoiDong)
        {
            string textTay = CommandInput.Text.Trim();
            if (textTay.Length > 0)
            {
                CommandInput.Clear();
                _dynFocusField = 0;
                Canvas.PendingInputActiveField = 0;
                HideCommandSuggest();
                _historyCursor.Reset();
                e.Handled = true;
                WriteMsg($"> {textTay}");
                Canvas.NhapGiaTriTayCamKhoiDong(textTay);
                RefreshUi();
                return;
            }
        }

        // Takes the selected suggestion when the popup is open and it still matches the typed
        // prefix; otherwise takes the typed text.
        string text = AcceptSuggestOrTyped();
        // When the "length<angle" text was built by Tab and the active command does not want
        // width/height input, "@" is prefixed. For example, "100<45" becomes "@100<45", while text
        // already starting with "@" is left alone. The pattern requires a non-null active command.
        if (_dynDongBangTab && text.Contains('<') && !text.StartsWith('@')
            && _commands.Active is { WantsWidthHeightDynamicInput: false })
            text = "@" + text;
        // Each submit clears the Tab marker, the box, the dynamic field (back to 0 on both window
        // and canvas), the popup and the history cursor, so the next entry starts fresh.
        _dynDongBangTab = false;
        CommandInput.Clear();
        _dynFocusField = 0;
        Canvas.PendingInputActiveField = 0;
        HideCommandSuggest();
        _historyCursor.Reset();
        e.Handled = true;

        // A blank entry is sent as SubmitEnter, not as empty text.
        if (string.IsNullOrEmpty(text))
        {
            _commands.SubmitEnter(_ctx);
            RefreshUi();
            return;
        }

        WriteMsg($"> {text}");
        // With a command running, the text is its input. Otherwise MoHopThoaiCuaLenh gets the
        // first chance, and when it returns true TryStart is skipped.
        if (_commands.Active != null)
        {
            _commands.SubmitText(text, _ctx);
        }
        else
        {
            if (MoHopThoaiCuaLenh(text))
            {
                RefreshUi();
                return;
            }
            _commands.TryStart(text, _ctx);
        }
        RefreshUi();
    }

    private void Window_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Whitespace-only text, control characters, and typing while DangGoVaoOChu returns true
        // are left alone. Other printable input is appended to the command box, showing the
        // command line first if it is hidden.
        if (string.IsNullOrWhiteSpace(e.Text) || e.Text.Any(char.IsControl))
            return;
        if (DangGoVaoOChu())
            return;

        if (!_commandLineVisible)
            SetCommandLineVisible(true);

        CommandInput.Focus();
        CommandInput.Text += e.Text;
        CommandInput.CaretIndex = CommandInput.Text.Length;
        // Handling the event keeps the original target from also receiving the character.
        e.Handled = true;
    }

    private void CommandInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Swallows a single composition whose text equals `_kyTuVuaTuChenVaoOLenh`. The field is
        // then cleared, so only one such event is dropped.
        if (_kyTuVuaTuChenVaoOLenh != null && e.Text == _kyTuVuaTuChenVaoOLenh)
        {
            _kyTuVuaTuChenVaoOLenh = null;
            e.Handled = true;
        }
    }

    private void CommandInput_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Handling Space in the preview phase lets it submit before the TextBox inserts a space.
        // If KeyDown leaves it unhandled, as with free-text commands, the space reaches the box as
        // normal typing.
        if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None)
        {
            CommandInput_KeyDown(sender, e);
            if (e.Handled)
                return;
        }

        // Tab with an open, non-empty popup copies the selected suggestion, or the first item when
        // none is selected, into the box with the caret at the end. It does not submit.
        if (e.Key == Key.Tab && CommandSuggestPopup.IsOpen &&
            CommandSuggestList.Items.Count > 0)
        {
            if (CommandSuggestList.SelectedItem is string s1)
                CommandInput.Text = s1;
            else if (CommandSuggestList.Items[0] is string s2)
                CommandInput.Text = s2;
            CommandInput.CaretIndex = CommandInput.Text.Length;
            e.Handled = true;
            return;
        }

        // Dropdown gợi ý đang mở: Up/Down đổi mục chọn.
        bool popupNavKeys = CommandSuggestPopup.IsOpen &&
            CommandSuggestList.Items.Count > 0 &&
            (e.Key == Key.Up || e.Key == Key.Down);
        if (popupNavKeys)
        {
            // Selection wraps around. With 5 items, Down from index 4 goes to 0, and Up from 0, or
            // from no selection (-1), goes to 4.
            int count = CommandSuggestList.Items.Count;
            int idx = CommandSuggestList.SelectedIndex;
            CommandSuggestList.SelectedIndex = e.Key == Key.Down
                ? (idx + 1) % count
                : (idx <= 0 ? count - 1 : idx - 1);
            CommandSuggestList.ScrollIntoView(CommandSuggestList.SelectedItem);
            e.Handled = true;
            return;
        }

        // Tab khi lệnh đang kéo dây thun: đổi qua lại giữa 2 ô nhập động "chiều dài<góc".
        if (e.Key == Key.Tab && _commands.Active != null &&
            Canvas.Commands?.Active is { RubberBandFrom: not null } cmd
            && !cmd.ExpectsNumericText)
        {
            // The first Tab with no "<" appends "<" to the length, using
            // Canvas.DynDefaults().Item1 when the box is empty. It moves to field 1 and sets the
            // marker that later adds "@". Later Tabs toggle the selection between the angle and
            // the length. For "250<30" in field 0, angleSep is 3, so start 4 and length 2 select
            // "30".
            string ytq = CommandInput.Text;
            int angleSep = ytq.IndexOf('<');
            if (angleSep < 0)
            {
                if (ytq.Length == 0)
                    ytq = Canvas.DynDefaults().Item1;
                CommandInput.Text = ytq + "<";
                CommandInput.CaretIndex = CommandInput.Text.Length;
                _dynFocusField = 1;
                _dynDongBangTab = true;
            }
            else if (_dynFocusField == 0)
            {
                CommandInput.Select(angleSep + 1, ytq.Length - angleSep - 1);
                _dynFocusField = 1;
            }
            else
            {
                CommandInput.Select(0, angleSep);
                _dynFocusField = 0;
            }
            // Keeps the canvas's field index in step with the window's, whichever branch ran.
            Canvas.PendingInputActiveField = _dynFocusField;
            e.Handled = true;
            return;
        }

        // History navigation applies only with no active command; during a command, Up and Down go
        // on to the text box.
        if (_commands.Active != null)
            return;

        if (e.Key == Key.Up)
        {
            // MoveUp gets the current text along with the history. The key is consumed even when
            // no entry comes back.
            string? h = _historyCursor.MoveUp(_commands.History, CommandInput.Text);
            if (h != null)
                DatChuTuLichSu(h);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down)
        {
            string? h = _historyCursor.MoveDown(_commands.History);
            if (h != null)
                DatChuTuLichSu(h);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Đặt chữ vào ô lệnh khi nhấn Up/Down mà không kích hoạt autocomplete
    /// (TextChanged bị bỏ qua bằng cờ <see cref="_dangDatChuTuLichSu"/>).
    /// </summary>
    private void DatChuTuLichSu(string chu)
    {
        // The finally block clears the flag even if setting Text throws, so autocomplete cannot
        // stay switched off.
        _dangDatChuTuLichSu = true;
        try
        {
            CommandInput.Text = chu;
            CommandInput.CaretIndex = CommandInput.Text.Length;
        }
        finally
        {
            _dangDatChuTuLichSu = false;
        }
    }

    private void CommandInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Mirrors the text to the canvas and repaints before any early return, so the canvas sees
        // every edit. Deleting "<" also cancels the Tab marker, so no "@" is added later.
        Canvas.PendingInputText = CommandInput.Text;
        Canvas.InvalidateCad();
        if (!CommandInput.Text.Contains('<'))
            _dynDongBangTab = false;

        // Suggestions are hidden while a command is active, before the window has loaded, during
        // DangKeoTayCamKhoiDong, and while history text is being set. This return also skips
        // SyncCommandPlaceholder.
        if (_commands.Active != null || !IsLoaded || Canvas.DangKeoTayCamKhoiDong || _dangDatChuTuLichSu)
        {
            HideCommandSuggest();
            return;
        }

        // Ranks at most 12 registered command names against the trimmed text, using
        // `_lenhDaDung.SoLan` as each name's count. The first item is preselected so that Enter or
        // Tab takes it.
        IReadOnlyList<string> suggestions =
            CommandAutocomplete.Suggest(CommandInput.Text.Trim(), _commands.RegisteredNames,
                ten => _lenhDaDung.SoLan(ten), 12);
        CommandSuggestList.ItemsSource = suggestions;
        if (suggestions.Count > 0)
        {
            DatViTriGoiYCanhContro();
            CommandSuggestList.SelectedIndex = 0;
        }
        CommandSuggestPopup.IsOpen = suggestions.Count > 0;
        SyncCommandPlaceholder();
    }

    /// <summary>Đặt popup gợi ý ngay cạnh con trỏ trong vùng vẽ; khi chưa biết vị trí con trỏ thì
    /// bám phía trên ô nhập lệnh.</summary>
    private void DatViTriGoiYCanhContro()
    {
        if (_viTriConTroGanNhat is not { } wp)
        {
            CommandSuggestPopup.PlacementTarget = CommandInput;
            CommandSuggestPopup.Placement = PlacementMode.Top;
            return;
        }

        (double x, double y) = Canvas.Camera.WorldToScreen(wp, Canvas.ActualWidth, Canvas.ActualHeight);
        CommandSuggestPopup.PlacementTarget = Canvas;
        CommandSuggestPopup.Placement = PlacementMode.Relative;
        CommandSuggestPopup.HorizontalOffset = x + 14;
        CommandSuggestPopup.VerticalOffset = y + 18;
    }

    private void SyncCommandPlaceholder()
    {
        if (CommandPlaceholder == null)
            return;

        // The placeholder shows only when no command is active and the box is blank or whitespace.
        bool showPlaceholder = _commands.Active == null && string.IsNullOrWhiteSpace(CommandInput.Text);
        CommandPlaceholder.Visibility = showPlaceholder ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SyncLayerToggles()
    {
        // Each button is optional and skipped when null; nothing happens without a current layer.
        Layer layer = Canvas.Document.CurrentLayer;
        if (layer == null)
            return;

        if (LayerOnBtn != null)
        {
            LayerOnBtn.Foreground = layer.IsOn ? Brushes.LimeGreen : Brushes.DimGray;
            LayerOnBtn.ToolTip = string.Format(
                ChuoiGiaoDien(layer.IsOn ? "Tip_LopHienHanhDangBatFmt" : "Tip_LopHienHanhDangTatFmt"),
                layer.Name);
        }

        if (LayerFreezeBtn != null)
        {
            // Frozen layers get steel blue; thawed ones get a fixed RGB colour built per call.
            LayerFreezeBtn.Foreground = layer.IsFrozen
                ? Brushes.SteelBlue
                : new SolidColorBrush(Color.FromRgb(0xE8, 0xC3, 0x6A));
            LayerFreezeBtn.ToolTip = layer.IsFrozen ? "Frozen — click to Thaw" : "Thawed — click to Freeze";
        }
        if (LayerLockBtn != null)
        {
            LayerLockBtn.Content = layer.IsLocked ? "🔒" : "🔓";
            LayerLockBtn.ToolTip = layer.IsLocked ? "Locked — click to Unlock" : "Unlocked — click to Lock";
        }
    }

    private void LayerOn_Click(object sender, RoutedEventArgs e)
    {
        Layer layer = Canvas.Document.CurrentLayer;
        if (layer == null)
            return;
        // On and freeze flip the layer property directly, with no command history entry.
        layer.IsOn = !layer.IsOn;
        WriteMsg(layer.IsOn ? $"<Layer {layer.Name} on>" : $"<Layer {layer.Name} off>");
        RefreshUi();
    }

    private void LayerFreeze_Click(object sender, RoutedEventArgs e)
    {
        Layer layer = Canvas.Document.CurrentLayer;
        if (layer == null)
            return;
        layer.IsFrozen = !layer.IsFrozen;
        WriteMsg(layer.IsFrozen ? $"<Layer {layer.Name} frozen>" : $"<Layer {layer.Name} thawed>");
        RefreshUi();
    }

    private void LayerLock_Click(object sender, RoutedEventArgs e)
    {
        Layer layer = Canvas.Document.CurrentLayer;
        if (layer == null)
            return;
        // Lock goes through LayerLockCommands.PushLockChange with the toggle as a lambda and the
        // "LAYLCK" label. The message then reads IsLocked after that call returns.
        LayerLockCommands.PushLockChange(_ctx, () => layer.IsLocked = !layer.IsLocked, "LAYLCK");
        WriteMsg(layer.IsLocked ? $"<Layer {layer.Name} locked>" : $"<Layer {layer.Name} unlocked>");
        RefreshUi();
    }

    private void CommandSuggest_Click(object sender, MouseButtonEventArgs e)
    {
        // Finds the list item under the click. Clicks off an item, or on a suggestion that no
        // longer matches the typed text, are ignored.
        ListBoxItem? item = ItemsControl.ContainerFromElement(CommandSuggestList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item?.Content is not string suggestion || !GoiYConKhopChuDaGo(suggestion))
            return;
        CommandSuggestList.SelectedItem = suggestion;
        CommandInput.Text = suggestion;
        CommandInput.CaretIndex = suggestion.Length;
        CommandInput.Focus();
        e.Handled = true;

        // Simulates Enter by calling KeyDown with a synthetic event built from the box's
        // presentation source; without a source, nothing is submitted. The tick time is then
        // stored for NuotCuBamThuHaiSauGoiY.
        PresentationSource source = PresentationSource.FromVisual(CommandInput);
        if (source != null)
        {
            CommandInput_KeyDown(CommandInput, new System.Windows.Input.KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
        }

        _lucChayTuGoiY = Environment.TickCount64;
    }

    /// <summary>
    /// Nuốt cú bấm thứ hai (trong thời gian bấm đôi) ngay sau khi đã chạy lệnh từ gợi ý,
    /// để nó không dội sang phần giao diện khác.
    /// </summary>
    private void NuotCuBamThuHaiSauGoiY(object sender, MouseButtonEventArgs e)
    {
        // One-shot: the stored time is cleared on the first mouse event that follows. That event
        // is swallowed only within the double-click time, in milliseconds. With a 500 ms setting,
        // a run at 1000 and a click at 1300 is swallowed.
        if (_lucChayTuGoiY is not { } mocBam)
            return;
        _lucChayTuGoiY = null;
        if (Environment.TickCount64 - mocBam <= GetDoubleClickTime())
            e.Handled = true;
    }

    private string AcceptSuggestOrTyped()
    {
        if (CommandSuggestPopup.IsOpen &&
            CommandSuggestList.SelectedItem is string suggestion &&
            GoiYConKhopChuDaGo(suggestion))
        {
            // Returned trimmed, the same as the typed text on the other path.
            return suggestion.Trim();
        }

        return CommandInput.Text.Trim();
    }

    private bool GoiYConKhopChuDaGo(string goiY)
    {
        string chuDaGo = CommandInput.Text.Trim();
        // Empty typed text matches every suggestion; otherwise a case-insensitive prefix is
        // required, so "li" matches "LINE" but "xl" does not.
        return chuDaGo.Length == 0 ||
            goiY.StartsWith(chuDaGo, StringComparison.OrdinalIgnoreCase);
    }

    private void HideCommandSuggest()
    {
        if (CommandSuggestPopup != null)
            CommandSuggestPopup.IsOpen = false;
    }

    /// <summary>Chuỗi giao diện theo ngôn ngữ đang chọn (<see cref="UiLanguageCombo"/>); thiếu khóa → dùng <paramref name="tiengAnh"/>.</summary>
    internal string TrGd(string khoa, string tiengAnh)
        => TryFindResource(khoa) as string ?? tiengAnh;

    /// <summary>
    /// Câu hỏi «Save changes to &lt;tên tab&gt;?» theo ngôn ngữ giao diện đang chọn.
    /// </summary>
    internal string ChuoiLuuThayDoi(string tenTab)
        => string.Format(TryFindResource("Msg_SaveChangesToFmt") as string ?? "Save changes to {0}?", tenTab);

    /// <summary>Độ rộng ô chọn ngôn ngữ theo bề rộng cửa sổ.</summary>
    internal static double BeRongOChonNgonNgu(double beRongCuaSo) => beRongCuaSo < 1000 ? 96 : 124;

    private void CoOChonNgonNguTheoCuaSo()
    {
        // Below a 1000 px window width the box is 96 wide; at exactly 1000 or more it is 124.
        if (UiLanguageCombo != null)
            UiLanguageCombo.Width = BeRongOChonNgonNgu(ActualWidth);
    }

    /// <summary>
    /// Bề rộng tối đa cho phép của khung nổi thanh lệnh: bề rộng vùng chứa trừ lề trái
    /// (<paramref name="leTrai"/>), bề rộng nút trò chuyện và 20px — tránh khung lấn lên nút trò chuyện.
    /// </summary>
    internal static double ToiDaBeRongODongNoi(double beRongVung, double beRongNutChat, double leTrai)
        => Math.Max(240, beRongVung - leTrai - beRongNutChat - 20);

    /// <summary>
    /// Cập nhật giới hạn bề rộng tối đa của thanh lệnh: chỉ giới hạn khi khung đang nổi và nút
    /// trò chuyện đang hiện (<see cref="ToiDaBeRongODongNoi"/>).
    /// </summary>
    private void CapNhatBeRongToiDaODong()
    {
        // Needs a FrameworkElement parent to measure the container width.
        if (CommandDock.Parent is not FrameworkElement cha)
            return;

        // The cap applies only when floating with AssistFab visible. The button width is the
        // larger of ActualWidth and Width, falling back to RongOSoanToiThieuPx when Width is not
        // positive. A container of 1200, margin 12 and button 48 gives 1120, while a container of
        // 300 gives 220, raised to 240.
        CommandDock.MaxWidth = !_commandDocked && !double.IsNaN(AssistFab.ActualWidth) && AssistFab.Visibility == Visibility.Visible
            ? ToiDaBeRongODongNoi(cha.ActualWidth, Math.Max(AssistFab.ActualWidth, AssistFab.Width > 0 ? AssistFab.Width : RongOSoanToiThieuPx), CommandDock.Margin.Left)
            : double.PositiveInfinity;
    }

    private void CommandPin_Click(object sender, RoutedEventArgs e)
    {
        // MaxWidth is recomputed after the flag flips because it depends on it. Docked means
        // stretched, 100 high, no margin, a top border only and a hidden grip. Floating means 520
        // wide, automatic height, margins 12 and 10, and a saved frame restored when there is one.
        _commandDocked = !_commandDocked;
        CapNhatBeRongToiDaODong();
        CommandDock.HorizontalAlignment = _commandDocked
            ? System.Windows.HorizontalAlignment.Stretch
            : System.Windows.HorizontalAlignment.Left;
        CommandDock.Width = _commandDocked ? double.NaN : 520;
        CommandDock.Height = _commandDocked ? 100 : double.NaN;
        CommandDock.Margin = _commandDocked
            ? new Thickness(0, 0, 0, 0)
            : new Thickness(12, 0, 0, 10);
        CommandDock.CornerRadius = _commandDocked
            ? new CornerRadius(0)
            : new CornerRadius(2);
        CommandDock.BorderThickness = _commandDocked
            ? new Thickness(0, 2, 0, 0)
            : new Thickness(1);
        if (CommandGrip != null)
            CommandGrip.Visibility = _commandDocked ? Visibility.Collapsed : Visibility.Visible;
        MoCommandHistoryTheoCheDo();
        if (!_commandDocked && _commandKhungNoi is { } khung)
            DatKhungThanhLenh(khung);
        CommandPinBtn.Content = _commandDocked ? "📍" : "📌";
        CommandPinBtn.ToolTip = _commandDocked
            ? "Unpin command line"
            : "Pin command line to bottom";
    }

    private void MoCommandHistoryTheoCheDo()
    {
        if (CommandHistory == null)
            return;

        CommandHistory.Visibility = Visibility.Visible;
        // History height is unlimited when docked or when the dock has an explicit height;
        // floating at automatic height caps it at 54. It scrolls to the end so the latest line
        // shows.
        CommandHistory.MaxHeight = _commandDocked || !double.IsNaN(CommandDock.Height)
            ? double.PositiveInfinity
            : 54;
        CommandHistory.ScrollToEnd();
    }

    private void ToggleCommandLine()
    {
        SetCommandLineVisible(!_commandLineVisible);
    }

    private void SetCommandLineVisible(bool visible)
    {
        _commandLineVisible = visible;
        CommandDock.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The message is written whether showing or hiding; focus moves only when shown.
        WriteMsg(visible ? "<Command line on>" : "<Command line off> (Ctrl+9)");
        if (visible)
            CommandInput.Focus();
    }

    /// <summary>Bắt đầu kéo mép thanh lệnh để đổi kích thước (bắt trúng cạnh/góc nào thì kéo theo cạnh/góc đó).</summary>
    private void CommandDock_ResizeDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores presses from another presentation source, such as an open popup.
        if (e.OriginalSource is not Visual vis || PresentationSource.FromVisual(vis) != PresentationSource.FromVisual(CommandDock))
            return;

        MepThanhLenh mep = MepDuoiChuot(e.GetPosition(CommandDock));
        if (mep == MepThanhLenh.Khong)
            return;

        _commandMep = mep;
        _commandResizing = true;
        // Saves the start Y and height for docked resizing, and the start point and frame for
        // floating resizing. Mouse capture keeps moves and the release coming after the pointer
        // leaves the dock.
        _commandResizeStartY = e.GetPosition(this).Y;
        _commandResizeStartH = CommandDock.ActualHeight;
        _commandKeoTu = e.GetPosition(this);
        _commandKhungTruoc = KhungThanhLenhHienTai();
        CommandDock.CaptureMouse();
        e.Handled = true;
    }

    private MepThanhLenh MepDuoiChuot(Point p)
    {
        if (!_commandDocked)
            return ThanhLenhNoi.MepTai(p.X, p.Y, CommandDock.ActualWidth, CommandDock.ActualHeight);
        // When docked, only a top band from 0 to 6 px inclusive resizes. When floating,
        // ThanhLenhNoi.MepTai decides the edge or corner.
        return (p.Y >= 0 && p.Y <= 6) ? MepThanhLenh.Tren : MepThanhLenh.Khong;
    }

    private void CommandDock_ResizeMove(object sender, MouseEventArgs e)
    {
        // The cursor follows the edge being dragged during a resize, or the edge under the pointer
        // while hovering.
        MepThanhLenh mepHienTai = _commandResizing ? _commandMep : MepDuoiChuot(e.GetPosition(CommandDock));
        CommandDock.Cursor = mepHienTai switch
        {
            MepThanhLenh.Tren => System.Windows.Input.Cursors.SizeNS,
            MepThanhLenh.Trai or MepThanhLenh.Phai => System.Windows.Input.Cursors.SizeWE,
            MepThanhLenh.TrenTrai => System.Windows.Input.Cursors.SizeNWSE,
            MepThanhLenh.TrenPhai => System.Windows.Input.Cursors.SizeNESW,
            _ => System.Windows.Input.Cursors.Arrow,
        };

        if (!_commandResizing)
            return;

        if (_commandDocked)
        {
            // Dragging up grows the dock: start 100 and a pointer 40 px higher give 140, before
            // ClampCommandDockHeight.
            double giam = _commandResizeStartY - e.GetPosition(this).Y;
            CommandDock.Height = ChromePixelSpec.ClampCommandDockHeight(_commandResizeStartH + giam);
        }
        else
        {
            (double beRongVung, double caoVung) = VungChuaThanhLenh();
            Point bay = e.GetPosition(this);
            // Applies the total offset from the press point to the frame saved at press time, so
            // errors do not accumulate across moves. The result is bounded by the container size.
            DatKhungThanhLenh(ThanhLenhNoi.KeoMep(_commandKhungTruoc, _commandMep, bay.X - _commandKeoTu.X, bay.Y - _commandKeoTu.Y, beRongVung, caoVung));
        }

        e.Handled = true;
    }

    private void CommandDock_ResizeUp(object sender, MouseButtonEventArgs e)
    {
        if (!_commandResizing)
            return;

        // Resets the drag state, releasing capture only if the dock still holds it.
        _commandResizing = false;
        _commandMep = MepThanhLenh.Khong;
        if (CommandDock.IsMouseCaptured)
            CommandDock.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>Bắt đầu kéo tay nắm (khi thanh lệnh nổi) để đổi chỗ.</summary>
    private void CommandGrip_Down(object sender, MouseButtonEventArgs e)
    {
        // Moving by the grip works only while the dock is floating.
        if (_commandDocked || sender is not UIElement grip)
            return;

        _commandDoiCho = true;
        _commandKeoTu = e.GetPosition(this);
        _commandKhungTruoc = KhungThanhLenhHienTai();
        grip.CaptureMouse();
        e.Handled = true;
    }

    private void CommandGrip_Move(object sender, MouseEventArgs e)
    {
        if (!_commandDoiCho)
            return;

        (double beRongVung, double caoVung) = VungChuaThanhLenh();
        Point bay = e.GetPosition(this);
        // Like resizing, each move starts from the frame saved at press time plus the total
        // pointer offset, bounded by the container.
        DatKhungThanhLenh(ThanhLenhNoi.DoiCho(_commandKhungTruoc, bay.X - _commandKeoTu.X, bay.Y - _commandKeoTu.Y, beRongVung, caoVung));
        e.Handled = true;
    }

    private void CommandGrip_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_commandDoiCho)
            return;

        // Ends the move and releases capture from the grip if it still holds it.
        _commandDoiCho = false;
        if (sender is UIElement grip && grip.IsMouseCaptured)
            grip.ReleaseMouseCapture();
        e.Handled = true;
    }
}
