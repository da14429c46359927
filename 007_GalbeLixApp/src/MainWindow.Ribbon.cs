using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.App;

public partial class MainWindow
{
    /// <summary>Khung hiện tại của thanh lệnh: lề trái, lề dưới, rộng, cao.</summary>
    private GalbeLix.Core.Ui.KhungThanhLenh KhungThanhLenhHienTai() =>
        new(CommandDock.Margin.Left, CommandDock.Margin.Bottom, CommandDock.ActualWidth, CommandDock.ActualHeight);

    /// <summary>Vùng chứa thanh lệnh: phần tử cha của thanh, hoặc cả cửa sổ nếu không có.</summary>
    private (double W, double H) VungChuaThanhLenh()
    {
        if (CommandDock.Parent is not FrameworkElement cha) return (ActualWidth, ActualHeight);
        return (cha.ActualWidth, cha.ActualHeight);
    }

    /// <summary>Đặt thanh lệnh nổi theo khung (neo trái-dưới) và kẹp lại khi vùng chứa đổi kích thước.</summary>
    private void DatKhungThanhLenh(GalbeLix.Core.Ui.KhungThanhLenh k)
    {
        // Nhớ khung nổi để kẹp lại khi vùng chứa đổi kích thước.
        _commandKhungNoi = k;
        CommandDock.HorizontalAlignment = HorizontalAlignment.Left;
        CommandDock.VerticalAlignment = VerticalAlignment.Bottom;
        CommandDock.Margin = new Thickness(k.Trai, 0, 0, k.Duoi);
        CommandDock.Width = k.Rong;
        CommandDock.Height = k.Cao;
        MoCommandHistoryTheoCheDo();

        // The handler is attached once per window: the flag stops a second subscription every time
        // the bar is moved, and a bar with no FrameworkElement parent is placed but never
        // re-clamped.
        if (_commandTheoDoiVung || CommandDock.Parent is not FrameworkElement cha) return;
        _commandTheoDoiVung = true;
        // Vùng chứa đổi kích thước → kẹp lại khung nổi.
        cha.SizeChanged += (_, ev) =>
        {
            // A docked bar is laid out by its parent, so clamping only applies while floating with
            // a remembered frame.
            if (_commandDocked || _commandKhungNoi is not { } noi) return;
            var kep = GalbeLix.Core.Ui.ThanhLenhNoi.KepKhung(noi, ev.NewSize.Width, ev.NewSize.Height);
            // Re-entering DatKhungThanhLenh only when the clamp changed something avoids
            // re-setting margins on every resize; the recursive call returns early at the flag
            // check.
            if (kep != noi) DatKhungThanhLenh(kep);
        };
    }

    /// <summary>Gõ vào ô giá trị / combo? Khi đó phím chữ thuộc ô đó, không thành lệnh.</summary>
    private bool DangGoVaoOChu()
    {
        var o = Keyboard.FocusedElement;
        // Keys typed into an edit box or combo belong to that control, not to the command line.
        if (o is TextBoxBase or PasswordBox or ComboBox or ComboBoxItem) return true;
        return o is DependencyObject d && ComboBoxCha(d) is not null;
    }

    private static ComboBox? ComboBoxCha(DependencyObject d)
    {
        // Walks up the visual tree so focus inside a combo's template still counts as typing.
        for (; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is ComboBox box) return box;
        return null;
    }

    /// <summary>
    /// Phím → ký tự gõ vào dòng lệnh: chữ cái (thường, có Shift là hoa), chữ số,
    /// dấu trừ và dấu chấm.
    /// </summary>
    private static bool TryCommandChar(Key key, out string ch)
    {
        ch = "";
        if (key is >= Key.A and <= Key.Z)
        {
            var letter = (char)('A' + (key - Key.A));
            ch = (Keyboard.Modifiers & ModifierKeys.Shift) == 0
                ? char.ToLowerInvariant(letter).ToString()
                : letter.ToString();
            return true;
        }
        // Shifted digits are symbols, so they are not taken as digits; numpad digits are not
        // checked for Shift.
        if (key is >= Key.D0 and <= Key.D9 && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            ch = ((char)('0' + (key - Key.D0))).ToString();
            return true;
        }
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            ch = ((char)('0' + (key - Key.NumPad0))).ToString();
            return true;
        }
        // With Shift held, only letters and numpad digits count; minus and period do not.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return false;
        ch = key switch
        {
            Key.OemMinus or Key.Subtract => "-",
            Key.OemPeriod or Key.Decimal => ".",
            _ => "",
        };
        return ch.Length > 0;
    }

    /// <summary>Đổi màu / kiểu nét / bề dày trên ribbon.</summary>
    private void EntityPropCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The flag is set while SyncRibbonThuocTinh refills the combos, so programmatic selection
        // changes are not applied back to the entities.
        if (_dangDongBoThuocTinhRibbon || !IsLoaded) return;
        if (sender is not ComboBox { Tag: string che }) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not string chon) return;
        switch (che)
        {
            case "COLOR": GalbeLix.Core.Commands.ThuocTinhRibbon.ApMau(_ctx, chon); break;
            case "LINETYPE": GalbeLix.Core.Commands.ThuocTinhRibbon.ApKieuNet(_ctx, chon); break;
            default: GalbeLix.Core.Commands.ThuocTinhRibbon.ApBeDay(_ctx, chon); break;
        }
        Canvas.InvalidateCad();
        Canvas.Focus();
        // Deferred at Background priority so the ribbon refresh runs after the selection-change
        // event has finished.
        Dispatcher.BeginInvoke(RefreshUi, DispatcherPriority.Background);
    }

    /// <summary>Đồng bộ ba combo màu / kiểu nét / bề dày theo tập chọn.</summary>
    private void SyncRibbonThuocTinh(IReadOnlyList<Entity> sel)
    {
        if (EntityColorCombo is null || EntityLinetypeCombo is null || EntityLineweightCombo is null) return;
        var (color, linetype, lineweight) = GalbeLix.Core.Commands.ThuocTinhRibbon.GiaTriHienThi(_ctx, sel);
        _dangDongBoThuocTinhRibbon = true;
        try
        {
            // Màu BYLAYER xem trước lấy từ lớp chung của tập chọn (hoặc lớp hiện hành);
            // màu đó đổi thì vẽ lại danh sách màu.
            var tenLop = GalbeLix.Core.Commands.ChonLopTuDanhSach.LopChungCuaTapChon(Canvas.Document, sel);
            var maulunG = GalbeLix.Core.Commands.ThuocTinhRibbon.MauCuaLop(
                Canvas.Document.Layers.FirstOrDefault(l => tenLop is not null
                    && l.Name.Equals(tenLop, StringComparison.OrdinalIgnoreCase))
                ?? Canvas.Document.CurrentLayer);
            var truoc = MauXemTruocConverter.MauLop;
            // Items.Refresh only when the layer colour changed, because the BYLAYER preview is
            // drawn by the converter from this static value and existing items would otherwise
            // keep the old colour.
            var doi = truoc != maulunG;
            MauXemTruocConverter.MauLop = maulunG;
            GanNguonCombo(EntityColorCombo, GalbeLix.Core.Commands.ThuocTinhRibbon.DanhSachMau(color), color);
            if (doi) EntityColorCombo.Items.Refresh();
            var noi = GalbeLix.Core.Commands.KieuNetTuDanhSach.DanhSach(Canvas.Document, true).ToList();
            // A value from the selection that the drawing's list lacks is appended so the combo
            // can still show it.
            if (linetype is not null && !noi.Contains(linetype, StringComparer.OrdinalIgnoreCase)) noi.Add(linetype);
            GanNguonCombo(EntityLinetypeCombo, noi, linetype);
            var be = GalbeLix.Core.Commands.ThuocTinhRibbon.DanhSachBeDay().ToList();
            if (lineweight is not null && !be.Contains(lineweight)) be.Add(lineweight);
            GanNguonCombo(EntityLineweightCombo, be, lineweight);
        }
        finally
        {
            _dangDongBoThuocTinhRibbon = false;
        }
    }

    /// <summary>
    /// Nạp lại các combo style, view, cỡ chữ, lớp kích thước, plot, macro và khung
    /// theo bản vẽ hiện hành.
    /// </summary>
    private void SyncStyleCombos()
    {
        var doc = Canvas.Document;
        _styleCombosLoading = true;
        try
        {
            GanDanhSachKieu(TextStyleCombo, doc.TextStyles.Styles.Keys, doc.TextStyles.CurrentStyleName);
            GanDanhSachKieu(DimStyleCombo, doc.DimStyles.Styles.Keys, doc.DimStyles.CurrentStyleName);
            GanDanhSachKieu(TableStyleCombo, doc.TableStyles.Styles.Keys, doc.TableStyles.CurrentStyleName);
            GanDanhSachKieu(MLeaderStyleCombo, doc.MLeaderStyles.Styles.Keys, doc.MLeaderStyles.CurrentStyleName);
            GanDanhSachKieu(NamedViewCombo, doc.NamedViews.Keys, NamedViewCombo?.SelectedItem as string);
            SyncTextHeightCombo();
            SyncDimLayerCombo();
            SyncPlotCombos();
            SyncActionMacroCombo();
            SyncFrameCombo();
        }
        finally
        {
            _styleCombosLoading = false;
        }
    }

    private void StyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while SyncStyleCombos is loading so refilling the lists does not run commands.
        if (_styleCombosLoading || !IsLoaded) return;
        if (sender is not ComboBox { Tag: string tag }) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not string ten) return;
        if (!StyleComboOption.TryGetValue(tag, out var option)) return;

        // Dòng lệnh: ký tự tuỳ chọn, dấu cách, rồi tên đã chọn.
        var cau = $"{option} {ten}";
        WriteMsg("> " + tag + " " + cau);
        _commands.TryStart(tag, _ctx);
        _commands.SubmitText(cau, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void SyncActionMacroCombo()
    {
        if (ActionMacroCombo is null) return;
        var store = GalbeLix.Core.Commands.ActionRecorder.Store(_ctx);
        var ten = store.ListNames().ToList();
        ActionMacroCombo.ItemsSource = ten;
        ActionMacroCombo.IsEnabled = ten.Count > 0;
        // No case-insensitive match leaves nothing selected.
        ActionMacroCombo.SelectedItem = ten.FirstOrDefault(n => string.Equals(n, store.CurrentName, StringComparison.OrdinalIgnoreCase));
        if (ActPlayButton is not null) ActPlayButton.IsEnabled = ten.Count > 0;
    }

    private void ActPlay_Click(object sender, RoutedEventArgs e)
    {
        WriteMsg("> ACTPLAY");
        if (_commands.TryStart("ACTPLAY", _ctx))
            _commands.SubmitEnter(_ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void SyncTextHeightCombo()
    {
        if (TextHeightCombo is null) return;
        var hien = _ctx.Settings.TextSize;
        // The current size is added to the presets and duplicates removed, then formatted with up
        // to four decimals so the selected string matches an item; for example 2.5 gives "2.5".
        var ds = TextHeightPresets.Append(hien)
            .Distinct()
            .OrderBy(v => v)
            .Select(v => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        TextHeightCombo.ItemsSource = ds;
        TextHeightCombo.SelectedItem = hien.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void TextHeightCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_styleCombosLoading || !IsLoaded) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not string so) return;
        WriteMsg("> TEXTSIZE " + so);
        _commands.TryStart("TEXTSIZE", _ctx);
        _commands.SubmitText(so, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Danh sách lớp cho kích thước: "Use Current" đứng đầu, rồi các lớp theo tên;
    /// lớp đã đặt mà bản vẽ không có vẫn được thêm vào.
    /// </summary>
    private void SyncDimLayerCombo()
    {
        if (DimLayerCombo is null) return;
        var doc = Canvas.Document;
        var hien = (_ctx.Settings.DimlayerPath ?? "").Trim();
        // Colour index 7 is used when there is no current layer.
        var ds = new List<DimLayerChoice> { new(DimLayerUseCurrent, ChoiMauAci(doc.CurrentLayer?.ColorIndex ?? 7)) };
        ds.AddRange(doc.Layers
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(l => new DimLayerChoice(l.Name, ChoiMauAci(l.ColorIndex))));
        // A configured layer missing from the drawing is still listed so the current setting stays
        // selectable.
        if (hien.Length > 0 && !ds.Any(c => string.Equals(c.Name, hien, StringComparison.OrdinalIgnoreCase)))
            ds.Add(new DimLayerChoice(hien, ChoiMauAci(7)));
        DimLayerCombo.ItemsSource = ds;
        // Safe lookup: the previous step guarantees a matching entry whenever the name is
        // non-empty.
        DimLayerCombo.SelectedItem = hien.Length == 0 ? ds[0]
            : ds.First(c => string.Equals(c.Name, hien, StringComparison.OrdinalIgnoreCase));
    }

    private void DimLayerCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_styleCombosLoading || !IsLoaded) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not DimLayerChoice choice) return;
        var ten = choice.Name;
        // "Use Current" is sent to DIMLAYER as ".".
        var ccc = ten == DimLayerUseCurrent ? "." : ten;
        WriteMsg("> DIMLAYER " + ccc);
        _commands.TryStart("DIMLAYER", _ctx);
        _commands.SubmitText(ccc, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Danh sách khung; chọn khung theo thiết lập hiện hành, không khớp thì lấy mục cuối.
    /// </summary>
    private void SyncFrameCombo()
    {
        if (FrameCombo is null) return;
        var ds = FrameChoices.Select(c => c.Label).ToList();
        FrameCombo.ItemsSource = ds;
        var hien = FrameChoices.FirstOrDefault(c => c.Index == _ctx.Settings.Frame);
        // When no choice matches the current setting, the default struct has a null Label and the
        // last item is selected.
        FrameCombo.SelectedItem = hien.Label ?? ds[^1];
    }

    private void FrameCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_styleCombosLoading || !IsLoaded) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not string ten) return;
        // Label is matched exactly; the label came from FrameChoices, so First finds it.
        var chi = FrameChoices.First(c => c.Label == ten).Index;
        WriteMsg($"> FRAME {chi}");
        _commands.TryStart("FRAME", _ctx);
        _commands.SubmitText(chi.ToString(System.Globalization.CultureInfo.InvariantCulture), _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void SyncPlotCombos()
    {
        var doc = Canvas.Document;
        GanTuyChonCombo(PlotAreaCombo, PlotAreaCommand.RibbonAreas, PlotAreaCommand.ResolveArea(doc));
        GanTuyChonCombo(PageSetupCombo, PlotPageSetupCommand.SupportedModes, PlotPageSetupCommand.ResolveMode(doc));
    }

    /// <summary>
    /// Combo Plot trên ribbon: chạy lệnh theo Tag rồi gửi giá trị đã chọn làm đối số.
    /// </summary>
    private void PlotOptionCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_styleCombosLoading || !IsLoaded) return;
        if (sender is not ComboBox { Tag: string tag }) return;
        if (e.AddedItems.Count == 0 || e.AddedItems[0] is not string chon) return;

        WriteMsg("> " + tag + " " + chon);
        _commands.TryStart(tag, _ctx);
        _commands.SubmitText(chon, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    private void TextFindBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        var tu = box.Text.Trim();
        // An empty or blank search is ignored and the Enter key is left unhandled.
        if (tu.Length == 0) return;
        WriteMsg("> FIND " + tu);
        _commands.TryStart("FIND", _ctx);
        _commands.SubmitText(tu, _ctx);
        e.Handled = true;
        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Chạy một lệnh từ giao diện như khi gõ ở dòng lệnh.
    /// </summary>
    private void ChayLenhTuUi(string cmd)
    {
        HideCommandSuggest();
        WriteMsg("> " + cmd);
        _commands.TryStart(cmd, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Nút lệnh trên ribbon: chạy lệnh ghi trong Tag; GRADIENT và HATCHEDIT mở hộp thoại
    /// khi chế độ hộp thoại đang bật.
    /// </summary>
    private void Cmd_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string cmd }) return;
        HideCommandSuggest();

        // GRADIENT: mở hộp thoại hatch ở trang gradient khi HPDLGMODE và FILEDIA cho phép.
        if (cmd == "GRADIENT" && Canvas.Settings.HpdlgmodeCount != 0 && Canvas.Settings.FileDia)
        {
            MoHopThoaiHatch(HatchSettingsSnapshot.Chup(Canvas.Settings),
                new GalbeLix.Core.Commands.HatchDialogSession(), null, true);
            Canvas.Focus();
            RefreshUi();
            return;
        }

        // HATCHEDIT: dùng hộp thoại sửa hatch nếu được.
        if (cmd == "HATCHEDIT" && HatchEditDlg())
        {
            Canvas.Focus();
            RefreshUi();
            return;
        }

        WriteMsg("> " + cmd);
        _commands.TryStart(cmd, _ctx);
        Canvas.Focus();
        RefreshUi();
    }

    /// <summary>
    /// Sửa hatch qua hộp thoại: có hatch chọn sẵn thì mở ngay, không thì chạy HATCHEDIT
    /// để chọn rồi mở hộp thoại. Trả false khi chế độ hộp thoại tắt hoặc đang có lệnh chạy.
    /// </summary>
    private bool HatchEditDlg()
    {
        if (Canvas.Settings.HpdlgmodeCount == 0 || !Canvas.Settings.FileDia) return false;
        // A running command would be disrupted by the modal dialog, so the caller falls back to
        // the plain command path.
        if (_commands.Active is not null) return false;

        WriteMsg("> HATCHEDIT");
        var the = GalbeLix.Core.Commands.HatchEditCommand.GetPreselectedHatch(Canvas.Document);
        if (the is not null)
        {
            MoHopThoaiSuaHatch(the, null);
            return true;
        }
        if (_commands.TryStart("HATCHEDIT", _ctx)
            && _commands.Active is GalbeLix.Core.Commands.HatchEditCommand lenh)
        {
            // The dialog opens after the user picks a hatch; BeginInvoke defers it so the modal
            // window is not shown from inside the command's own processing.
            lenh.MoHopThoai = h => Dispatcher.BeginInvoke(() => MoHopThoaiSuaHatch(h, null));
        }
        // True even when the command did not start, so Cmd_Click never falls through and starts
        // HATCHEDIT a second time.
        return true;
    }

    /// <summary>
    /// Hộp thoại sửa hatch. Hủy thì bỏ phiên; tạo lại biên, chọn gốc hay kế thừa thì chạy
    /// phiên trên canvas rồi mở lại hộp thoại với bản nháp cũ; OK thì áp vào hatch.
    /// </summary>
    private void MoHopThoaiSuaHatch(GalbeLix.Core.Entities.CadHatch h, GalbeLix.Core.Commands.HatchDraft? nhap)
    {
        var tenLop = Canvas.Document.Layers.FirstOrDefault(l => l.Id == h.LayerId)?.Name;
        var draft = nhap ?? GalbeLix.Core.Commands.HatchEditDialog.DraftFrom(h, Canvas.Settings, tenLop);
        // One session is kept across reopenings (recreate boundary, pick origin, inherit) and
        // cleared only on cancel or apply.
        var phien = _phienSuaHatch ?? (_phienSuaHatch = new GalbeLix.Core.Commands.HatchDialogSession());

        var context = new HatchWindowContext
        {
            LayerNames = Canvas.Document.Layers.Select(l => l.Name).ToList(),
            Session = phien,
            Draft = draft,
            EditTarget = h,
            OpenOnGradient = draft.GradientActive,
        };
        var win = new HatchWindow(Canvas.Settings, context) { Owner = this };
        if (win.ShowDialog() != true)
        {
            _phienSuaHatch = null;
            WriteMsg("HATCHEDIT: da huy.");
            return;
        }

        switch (win.HanhDong)
        {
            case HatchWindowAction.RecreateBoundary:
                // The same draft is passed back so edits made before leaving the dialog survive
                // the round trip to the canvas.
                ChayTaoLaiBienRoiMoLai(h, () => MoHopThoaiSuaHatch(h, draft));
                return;
            case HatchWindowAction.PickOrigin:
                ChayHatchChoHop(GalbeLix.Core.Commands.HatchSessionMode.PickOrigin, phien,
                    () => MoHopThoaiSuaHatch(h, draft));
                return;
            case HatchWindowAction.Inherit:
                ChayHatchChoHop(GalbeLix.Core.Commands.HatchSessionMode.PickSource, phien,
                    () => MoHopThoaiSuaHatch(h, draft));
                return;
            default:
                _phienSuaHatch = null;
                GalbeLix.Core.Commands.HatchEditDialog.Apply(draft, h, _ctx);
                Canvas.InvalidateCad();
                RefreshUi();
                return;
        }
    }

    /// <summary>Tạo lại biên: chạy HATCHEDIT ở chế độ tạo lại biên, xong lệnh thì gọi tiếp; không chạy được thì gọi tiếp ngay.</summary>
    private void ChayTaoLaiBienRoiMoLai(GalbeLix.Core.Entities.CadHatch h, Action khiXong)
    {
        // Only start when no command is running; otherwise, or if the started command is not a
        // HatchEditCommand, the dialog is reopened straight away with the same draft.
        if (_commands.Active is null
            && _commands.TryStart("HATCHEDIT", _ctx)
            && _commands.Active is GalbeLix.Core.Commands.HatchEditCommand lenh)
        {
            lenh.BeginRecreate(h, _ctx);
            Canvas.Focus();
            RefreshUi();
            _commands.Changed += OnXong;
            return;
        }
        khiXong();
        return;

        void OnXong()
        {
            // Changed fires for every command-state change; the continuation waits until no
            // command is active, then unsubscribes before calling it so it can run only once.
            if (_commands.Active is not null) return;
            _commands.Changed -= OnXong;
            khiXong();
        }
    }

    /// <summary>Nút Hatch: mở hộp thoại hatch khi chế độ hộp thoại bật, không thì chạy lệnh HATCH.</summary>
    private void Hatch_Click(object sender, RoutedEventArgs e)
    {
        // With dialogs off, Hatch falls back to the typed HATCH command.
        if (Canvas.Settings.HpdlgmodeCount == 0 || !Canvas.Settings.FileDia) { ChayLenhTuUi("HATCH"); return; }
        MoHopThoaiHatch(HatchSettingsSnapshot.Chup(Canvas.Settings),
            new GalbeLix.Core.Commands.HatchDialogSession(), null, false);
    }

    /// <summary>Chạy HATCH theo chế độ của hộp thoại; khi lệnh kết thúc (hoặc không chạy được) thì gọi tiếp.</summary>
    private void ChayHatchChoHop(GalbeLix.Core.Commands.HatchSessionMode che,
        GalbeLix.Core.Commands.HatchDialogSession phien, Action? khiXong)
    {
        if (_commands.TryStart("HATCH", _ctx)
            && _commands.Active is GalbeLix.Core.Commands.HatchCommand lenh)
        {
            lenh.UseForDialog(phien, che, _ctx);
            Canvas.Focus();
            RefreshUi();
            // UseForDialog may finish the command at once; then there is nothing to wait for and
            // the continuation runs immediately instead of subscribing.
            if (_commands.Active is not null && khiXong is not null)
                _commands.Changed += OnXong;
            else if (_commands.Active is null) khiXong?.Invoke();
            return;
        }
        khiXong?.Invoke();
        return;

        void OnXong()
        {
            // Same rule as the recreate path: run the continuation once, after the hatch command
            // has finished, and unsubscribe first so a reopened dialog starting a new command does
            // not trigger it again.
            if (_commands.Active is not null) return;
            _commands.Changed -= OnXong;
            khiXong?.Invoke();
        }
    }
}
