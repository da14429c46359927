/*
 * Runs the main window's dialog buttons and file commands. Most handlers first check
 * Canvas.Settings.FileDia; when it is off, they echo a command name and start the matching command
 * through _commands instead of opening a window. When it is on, they open a modal window owned by
 * this window and read its result properties. After a change they usually call UndoChanged,
 * Canvas.InvalidateCad and RefreshUi, in that order, while a cancel only writes a message. Hatch,
 * Units, Plot and multi-frame plotting leave their dialog to run a picking command on the canvas,
 * then reopen it with the saved draft or state so the user's entries survive.
 */
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Styles;
using GalbeLix.Assist.Embed;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Ui;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;
using GalbeLix.Ui.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using SkPath = SkiaSharp.SKPath;

namespace GalbeLix.App
{
    public partial class MainWindow : Window
    {
        // Hop thoai Hatch: cac nut chon tren ban ve chay phien qua host roi mo lai
        // hop thoai voi nhap hien tai. theGradient mo thang tab Gradient.
        private void MoHopThoaiHatch(HatchSettingsSnapshot truoc,
                                     HatchDialogSession phien, HatchDraft? nhap,
                                     bool theGradient = false)
        {
            // The context gives the window a list of the current layer names, plus the shared
            // session and the draft from the previous opening. This lets a reopening after a
            // canvas pick show the user's earlier entries, and OpenOnGradient picks the starting
            // tab.
            var cua = new HatchWindowContext
            {
                LayerNames = Canvas.Document.Layers.Select(l => l.Name).ToList(),
                Session = phien,
                Draft = nhap,
                OpenOnGradient = theGradient,
            };
            var hop = new HatchWindow(Canvas.Settings, cua) { Owner = this };
            // ShowDialog returns bool?, and GetValueOrDefault treats a null result like a cancel.
            // On cancel, the settings snapshot taken before the first opening is written back, so
            // changes made across several reopenings are undone together, not just the last one.
            if (!hop.ShowDialog().GetValueOrDefault())
            {
                truoc.KhoiPhuc(Canvas.Settings);        // huy: tra ve dung luc mo
                WriteMsg("HATCH: da huy.");
                return;
            }
            // The draft is read from the closing window before the switch, so each reopen lambda
            // below carries the latest values into the next HatchWindow.
            nhap = hop.Draft;

            // Each picking action hands control to ChayHatchChoHop with a callback that reopens
            // this dialog with the same snapshot, session, draft and tab flag. The dialog
            // therefore comes back through that callback once per pick rather than through a loop
            // here.
            switch (hop.HanhDong)
            {
                case HatchWindowAction.PickPoints:
                    ChayHatchChoHop(HatchSessionMode.Pick, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.SelectObjects:
                    ChayHatchChoHop(HatchSessionMode.CollectObjects, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.NewBoundarySet:
                    ChayHatchChoHop(HatchSessionMode.CollectBoundarySet, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.Remove:
                    ChayHatchChoHop(HatchSessionMode.Remove, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.View:
                    ChayHatchChoHop(HatchSessionMode.View, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.Preview:
                    ChayHatchChoHop(HatchSessionMode.Preview, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.PickOrigin:
                    ChayHatchChoHop(HatchSessionMode.PickOrigin, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                case HatchWindowAction.Inherit:
                    ChayHatchChoHop(HatchSessionMode.PickSource, phien, () => MoHopThoaiHatch(truoc, phien, nhap, theGradient));
                    break;
                default:
                    // Any other action is the apply path: it echoes pattern, scale and angle, then
                    // uses Apply if the session already holds boundaries, otherwise Direct. No
                    // reopen callback is passed, which ends the cycle.
                    WriteMsg($"HATCH — mau {hop.PatternName}, ti le {Canvas.Settings.HpscaleValue:0.###}, " +
                             $"goc {Canvas.Settings.HpangValue:0.###} do");
                    ChayHatchChoHop(phien.Boundaries.Count > 0 ? HatchSessionMode.Apply : HatchSessionMode.Direct,
                                    phien, null);
                    break;
            }
        }
        private void TextStyleDlg_Click(object sender, RoutedEventArgs e)
        {
            // With FileDia off, no window opens and STYLE is started on the command line instead;
            // the same early return repeats in most handlers below.
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> STYLE");
                _commands.TryStart("STYLE", _ctx);
                RefreshUi();
                return;
            }

            // The second argument answers whether a style name is in use by scanning every entity
            // of every construct for a CadText whose StyleName matches case-insensitively. It is
            // passed as a callback, so the scan runs only when the window calls it.
            var hop = new TextStyleWindow(
                Canvas.Document.TextStyles,
                ten => Canvas.Document.Constructs.SelectMany(c => c.Entities)
                    .Any(en => en is CadText chu &&
                               string.Equals(chu.StyleName, ten, StringComparison.OrdinalIgnoreCase)))
            {
                Owner = this
            };
            hop.ShowDialog();
            // This window reports through DaApDung; the ShowDialog result is not read here.
            if (!hop.DaApDung)
            {
                WriteMsg("STYLE: da huy.");
                return;
            }

            // A null current style name is shown as Standard; this only affects the message.
            var ten_ = Canvas.Document.TextStyles.CurrentStyleName ?? "Standard";
            WriteMsg($"STYLE — kieu chu hien tai: {ten_}");
            UndoChanged();
            RefreshUi();
        }
        private void DimStyleDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> DIMSTYLE");
                _commands.TryStart("DIMSTYLE", _ctx);
                RefreshUi();
                return;
            }

            // The window is given the document's DimStyles and the document itself, and a true
            // dialog result alone triggers the undo notice and redraw below.
            if (!new DimStyleWindow(Canvas.Document.DimStyles, Canvas.Document) { Owner = this }.ShowDialog().GetValueOrDefault())
            {
                WriteMsg("DIMSTYLE: da huy.");
                return;
            }

            var ten_ = Canvas.Document.DimStyles.CurrentStyleName ?? "Standard";
            WriteMsg($"DIMSTYLE — kieu kich thuoc hien tai: {ten_}");
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void QSelectDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> QSELECT");
                _commands.TryStart("QSELECT", _ctx);
                RefreshUi();
                return;
            }

            // When BaoNeuBanVeTrong returns true, the handler stops before the window is built and
            // writes no message of its own.
            if (QuickSelectWindow.BaoNeuBanVeTrong(Canvas.Document, this)) return;

            var hop = new QuickSelectWindow(Canvas.Document) { Owner = this };
            if (!hop.ShowDialog().GetValueOrDefault())
            {
                WriteMsg("QSELECT: da huy.");
                return;
            }

            WriteMsg($"QSELECT — da chon {hop.SoDaChon} doi tuong.");
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void FindDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> FIND");
                _commands.TryStart("FIND", _ctx);
                RefreshUi();
                return;
            }

            var hop = new FindReplaceWindow(Canvas.Document, _ctx) { Owner = this };
            hop.ShowDialog();

            // The dialog result is not used here; the two counts decide. Both zero means nothing
            // changed and no undo step is announced, and when both are positive both messages are
            // written.
            if (hop.SoDaThay == 0 && hop.SoDaChon == 0)
            {
                WriteMsg("FIND: da dong.");
                return;
            }
            if (hop.SoDaThay > 0) WriteMsg($"FIND — da thay {hop.SoDaThay} cho.");
            if (hop.SoDaChon > 0) WriteMsg($"FIND — da chon {hop.SoDaChon} doi tuong khop.");
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void PurgeDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> PURGE");
                _commands.TryStart("PURGE", _ctx);
                RefreshUi();
                return;
            }

            // Moi lan don trong hop thoai chay plan va ve lai canvas ngay.
            var hop = new PurgeWindow(Canvas.Document, plan =>
            {
                PurgeCommand.ApplyPurge(_ctx, plan);
                Canvas.InvalidateCad();
            })
            {
                Owner = this
            };
            hop.ShowDialog();

            // SoLanDon counts purge runs made through the callback; zero means ApplyPurge never
            // ran, so the handler returns without UndoChanged or RefreshUi.
            if (hop.SoLanDon == 0)
            {
                WriteMsg("PURGE: da dong, khong don gi.");
                return;
            }

            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void LinetypeDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> LINETYPE");
                _commands.TryStart("LINETYPE", _ctx);
                RefreshUi();
                return;
            }

            var hop = new LinetypeManagerWindow(Canvas.Document, Canvas.Settings) { Owner = this };
            // Changes are gathered in hop.Draft and reach the document only through Commit below.
            // A cancelled dialog or a draft without changes leaves the document as it was.
            if (!hop.ShowDialog().GetValueOrDefault() || !hop.Draft.HasChanges)
            {
                WriteMsg("LINETYPE: khong doi gi.");
                return;
            }

            hop.Draft.Commit(_ctx);
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void RenameDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> RENAME");
                // With FileDia off, the dash-prefixed command-line form -RENAME is started, while
                // the echoed text shows RENAME.
                _commands.TryStart("-RENAME", _ctx);
                RefreshUi();
                return;
            }

            var hop = new RenameWindow(Canvas.Document)
            {
                Owner = this
            };
            // SoLanDoi counts renames held in the draft. Zero, or a cancelled dialog, means Commit
            // is never called, though the canvas and UI are still refreshed.
            if (!hop.ShowDialog().GetValueOrDefault() || hop.Draft.SoLanDoi == 0)
            {
                WriteMsg("RENAME: khong doi ten gi.");
                Canvas.InvalidateCad();
                RefreshUi();
                return;
            }

            hop.Draft.Commit(_ctx);
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void UnitsDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> UNITS");
                _commands.TryStart("-UNITS", _ctx);
                RefreshUi();
                return;
            }

            // The draft is built from the current settings and document, and false is passed as
            // moHuongNgay for an opening from the button.
            MoHopThoaiUnits(UnitsDraft.From(Canvas.Settings, Canvas.Document), false);
        }
        /// <summary>
        /// moHuongNgay is handed to the window as is. It is true on every reopening after an angle
        /// pick and false from the menu button.
        /// </summary>
        private void MoHopThoaiUnits(GalbeLix.Core.Drafting.UnitsDraft nhap, bool moHuongNgay)
        {
            var hop = new UnitsWindow(nhap, moHuongNgay) { Owner = this };
            var ok = hop.ShowDialog().GetValueOrDefault();

            // Nguoi dung muon chon goc tren ban ve: chay lenh chon goc truoc.
            if (hop.YeuCauChonGoc)
            {
                // The pick request is checked before ok, so it wins however the window closed. The
                // same draft object is passed on and later receives the measured angle.
                BatDauChonGocHuong(nhap);
                return;
            }

            if (!ok)
            {
                WriteMsg("UNITS: da huy.");
                return;
            }

            // Commit returns false when the draft made no change, and then no undo step is
            // announced; the canvas is redrawn either way.
            if (!nhap.Commit(_ctx))
                WriteMsg("UNITS: khong doi gi.");
            else
                UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        /// <summary>
        /// Starts CHONGOCHUONG and waits on _commands.Changed. The local handler is subscribed only
        /// after the command is confirmed active, and it removes itself on both finish and cancel,
        /// so a finished pick leaves no handler attached.
        /// </summary>
        private void BatDauChonGocHuong(GalbeLix.Core.Drafting.UnitsDraft nhap)
        {
            WriteMsg("UNITS: chi hai diem de do goc co so (Esc de quay lai hop thoai).");

            // Khong vao duoc lenh chon goc thi mo lai hop thoai ngay.
            if (!_commands.TryStart("CHONGOCHUONG", _ctx) ||
                _commands.Active is not ChonGocHuongCommand chonGoc)
            {
                // Whether TryStart failed or another command became active, the dialog reopens at
                // once with the unchanged draft.
                MoHopThoaiUnits(nhap, true);
                return;
            }

            _commands.Changed += XuLyChonGocHuongXong;
            Canvas.Focus();
            RefreshUi();

            // Runs on every command-state change. Xong copies the measured angle, if any, into the
            // draft and reopens the dialog; DaHuy reopens it unchanged. Any other state copies
            // AngleHint into the canvas for live feedback while picking.
            void XuLyChonGocHuongXong()
            {
                switch (chonGoc.Trang)
                {
                    case ChonDiemCommand.TrangThai.Xong:
                        _commands.Changed -= XuLyChonGocHuongXong;
                        if (chonGoc.Goc is { } huong)
                        {
                            // Clockwise is forced false together with the new BaseAngle, so the
                            // picked value is used counterclockwise whatever direction the draft
                            // had before.
                            nhap.Clockwise = false;
                            nhap.BaseAngle = huong;
                            WriteMsg($"UNITS: da do goc = {nhap.BaseAngle:0.00} do.");
                        }
                        MoHopThoaiUnits(nhap, true);
                        break;
                    case ChonDiemCommand.TrangThai.DaHuy:
                        _commands.Changed -= XuLyChonGocHuongXong;
                        WriteMsg("UNITS: huy chon goc - quay lai hop thoai.");
                        MoHopThoaiUnits(nhap, true);
                        break;
                    default:
                        Canvas.HuongChonGocHuong = chonGoc.AngleHint();
                        break;
                }
            }
        }
        private void PointStyleDlg_Click(object sender, RoutedEventArgs e)
        {
            // The window is seeded with the current PDMODE and PDSIZE. Settings are written only
            // after OK, then the canvas is redrawn to show the new point style.
            var hop = new PointStyleWindow(Canvas.Settings.PdMode, Canvas.Settings.PdSize) { Owner = this };
            if (!hop.ShowDialog().GetValueOrDefault())
            {
                WriteMsg("DDPTYPE: da huy.");
                return;
            }

            Canvas.Settings.PdMode = hop.KetQuaMode;
            Canvas.Settings.PdSize = hop.KetQuaPdSize;
            WriteMsg($"DDPTYPE: PDMODE={hop.KetQuaMode}  PDSIZE={hop.KetQuaPdSize:0.####}");
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void InsertBlockDlg_Click(object sender, RoutedEventArgs e)
        {
            // FILEDIA=0: khong mo bang khoi, chay lenh tren dong lenh.
            if (!Canvas.Settings.FileDia)
            {
                ChayLenhTuUi("INSERT");
                return;
            }
            // Bang khoi dang mo thi chi dua len truoc.
            var dangMo = _bangKhoi;
            // The palette is modeless and kept in _bangKhoi. If it is still visible, a second
            // click only activates it, so this handler does not create a second visible palette.
            if (dangMo is { IsVisible: true })
            {
                dangMo.Activate();
                return;
            }
            // The palette gets a document getter rather than the document, so each call reads
            // whichever document Canvas holds at that moment. DongBoGanDay supplies the recent
            // list, and the third callback performs an insert.
            var bang = new InsertPaletteWindow(
                () => Canvas.Document,
                DongBoGanDay,
                (ten, ke) =>
                {
                    // The insert callback returns false when the block is missing or the command
                    // does not start. It returns true after feeding the name, each keyword and an
                    // optional point text to the command, in that order.
                    if (!Canvas.Document.Blocks.ContainsKey(ten))
                    {
                        WriteMsg("Block '" + ten + "' không tồn tại.");
                        RefreshUi();
                        return false;
                    }
                    // Only the exact CommandName -INSERT selects the dash form; any other name
                    // starts INSERT.
                    if (!(ke.CommandName == "-INSERT"
                            ? _commands.TryStart("-INSERT", _ctx)
                            : _commands.TryStart("INSERT", _ctx)))
                    {
                        return false;
                    }

                    WriteMsg($"> {ke.CommandName} {ten}");
                    _commands.SubmitText(ten, _ctx);
                    foreach (var kw in ke.Keywords)
                        _commands.SubmitText(kw, _ctx);
                    if (ke.PointText != null)
                        _commands.SubmitText(ke.PointText, _ctx);
                    Canvas.Focus();
                    RefreshUi();
                    return true;
                },
                _danhSachBangKhoi,
                null)
            { Owner = this };
            // Chi xoa tham chieu neu bang dang dong chinh la bang dang giu.
            bang.Closed += (_, _) => { if (ReferenceEquals(_bangKhoi, bang)) _bangKhoi = null; };
            // Position is set and _bangKhoi assigned before Show, so the palette first appears at
            // the lower right and a quick second click finds it.
            ViTriBangKhoi(bang);
            _bangKhoi = bang;
            bang.Show();
        }

        /// Tra danh sach <see cref="_khoiVuaChen"/> cho bang khoi; neu danh sach nay
        /// da doi so voi ban ghi nho lan truoc thi dat lai muc "Recent" theo no.
        private IReadOnlyList<string> DongBoGanDay()
        {
            // This is a reference comparison, not a content comparison. _guongGanDay holds the
            // list last pushed into the palette, so a new list object in _khoiVuaChen triggers a
            // reset even with equal names, while the same object is pushed only once.
            if (!ReferenceEquals(_khoiVuaChen, _guongGanDay))
            {
                _danhSachBangKhoi.DatLaiGanDay(
                    _khoiVuaChen.Select(n => new InsertPaletteEntry(n, null)));
                _guongGanDay = _khoiVuaChen;
            }
            return _khoiVuaChen;
        }

        /// Chep ten cac khoi trong _danhSachBangKhoi.Recent thanh danh sach hien thi.
        private void ChieuGanDay()
        {
            // A new list is built and both fields point at it, so the next DongBoGanDay sees them
            // equal and does not push the same names back into the palette.
            _khoiVuaChen = _danhSachBangKhoi.Recent.Select(e => e.Name).ToList();
            _guongGanDay = _khoiVuaChen;
        }

        /// "Insert Recent": sau khi chen xong, dua ten khoi len dau danh sach,
        /// luu ra file va cap nhat danh sach hien thi.
        private void GhiNhoKhoiVuaChon()
        {
            var ten = Canvas.Settings.InsertName;
            // An empty InsertName, or the same name as last time, returns early. _khoiGhiLanCuoi
            // is updated before the block check, so a name that is not a block is not rechecked on
            // the next call.
            if (ten.Length == 0 || ten == _khoiGhiLanCuoi) return;
            _khoiGhiLanCuoi = ten;
            if (!Canvas.Document.Blocks.ContainsKey(ten)) return;
            // Syncing first makes Recent match _khoiVuaChen before its head is compared.
            DongBoGanDay();
            // If the name already heads Recent (case-insensitive), nothing is saved. Otherwise it
            // is remembered, the list is saved to file, and the displayed list is rebuilt from
            // Recent.
            if (_danhSachBangKhoi.Recent.Count > 0 &&
                string.Equals(_danhSachBangKhoi.Recent[0].Name, ten, StringComparison.OrdinalIgnoreCase))
                return;
            _danhSachBangKhoi.RememberRecent(new InsertPaletteEntry(ten, null));
            _danhSachBangKhoi.Save();
            ChieuGanDay();
        }

        /// Dat bang khoi o goc duoi ben phai cua so chinh (cua so thuong hoac phong to).
        private void ViTriBangKhoi(Window bang)
        {
            // Minimized windows skip placement.
            if (WindowState != WindowState.Normal && WindowState != WindowState.Maximized)
                return;
            // The negated comparisons also return when a size is NaN, as with a WPF Window whose
            // Width or Height is unset, leaving default placement.
            if (!(ActualWidth > bang.Width) || !(ActualHeight > bang.Height))
                return;
            // A maximized window uses (0,0) as its origin, because WPF keeps the restored position
            // in Left and Top while maximized.
            var goc = WindowState == WindowState.Maximized
                ? new Point(0, 0)
                : new Point(Left, Top);
            // Example: a normal window at Left 100 with ActualWidth 1200 and a 300-wide palette
            // gives Left = 100 + 1200 - 300 - 16 = 984; Top uses a 48 margin the same way.
            bang.Left = goc.X + ActualWidth - bang.Width - 16.0;
            bang.Top = goc.Y + ActualHeight - bang.Height - 48.0;
        }
        private void PageSetupDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> PAGESETUP");
                _commands.TryStart("PAGESETUP", _ctx);
                RefreshUi();
                return;
            }

            // The window gets three callbacks. The first saves a page setup through
            // PageSetupCommand and reports success only for Completed. The second reports how many
            // setups were imported from a file and how many were skipped. The third reports an
            // unreadable file. Only RefreshUi follows.
            new PageSetupWindow(
                Canvas.Document,
                Canvas.Settings,
                ban => PageSetupCommand.SavePageSetup(_ctx, ban) == CommandResult.Completed,
                (nhap, bo, tep) =>
                {
                    WriteMsg(bo > 0
                        ? $"PAGESETUP: đã nhập {nhap} page setup từ '{tep}', bỏ qua {bo} (trùng tên đã có hoặc bị lệnh từ chối)."
                        : $"PAGESETUP: đã nhập {nhap} page setup từ '{tep}'.");
                },
                tep => WriteMsg($"PAGESETUP: không đọc được '{tep}' (không phải tệp bản vẽ ZalleTia hoặc tệp hỏng).")) { Owner = this }.ShowDialog();
            RefreshUi();
        }
        private void TableStyleDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> TABLESTYLE");
                _commands.TryStart("TABLESTYLE", _ctx);
                RefreshUi();
                return;
            }

            // Moi thay doi nam trong nhap; chi ghi xuong ban ve khi Commit.
            var nhap = new TableStyleDraft(Canvas.Document);
            // The second argument returns the first selected CadTable, or null, when the window
            // asks. The dialog result is ignored because Commit alone decides whether anything is
            // written.
            new TableStyleWindow(nhap, () => Canvas.Document.SelectedEntities().OfType<CadTable>().FirstOrDefault())
            { Owner = this }.ShowDialog();

            if (!nhap.Commit(_ctx))
            {
                WriteMsg("TABLESTYLE: khong doi gi.");
                return;
            }
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void MLeaderStyleDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> MLEADERSTYLE");
                _commands.TryStart("MLEADERSTYLE", _ctx);
                RefreshUi();
                return;
            }

            // The window is given the document's MLeaderStyles collection, and a true result
            // announces an undo step and redraws.
            var hop = new MLeaderStyleWindow(Canvas.Document.MLeaderStyles) { Owner = this };
            if (!hop.ShowDialog().GetValueOrDefault()) { WriteMsg("MLEADERSTYLE: da huy."); return; }
            WriteMsg($"MLEADERSTYLE — kieu hien tai: {Canvas.Document.MLeaderStyles.CurrentStyleName ?? "Standard"}");
            UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void PlotDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                ChayLenhTuUi("PLOT");
                return;
            }
            MoHopThoaiIn(null);
        }

        /// Mo hop thoai in; goi lai sau khi chon xong khung in de giu trang thai truoc.
        private void MoHopThoaiIn(PlotWindow.TrangThaiHopThoai? truoc)
        {
            // The previous state, null on the first opening, is passed so that a reopening after a
            // frame pick shows the same choices.
            var hop = new PlotWindow(Canvas.Document, Canvas.Settings, truoc) { Owner = this };
            hop.ShowDialog();

            // An empty DaInRa means nothing was output, and no message is written.
            if (hop.DaInRa.Length > 0) WriteMsg("PLOT: da in ra " + hop.DaInRa);

            // A non-null YeuCauChonKhung means the window closed so the user can pick an area. Its
            // state is handed on, and RefreshUi is left to that path.
            if (hop.YeuCauChonKhung is { } giu) BatDauChonKhungIn(giu);
            else RefreshUi();
        }

        /// In nhieu khung: FILEDIA=0 chay lenh dong lenh, con lai mo hop thoai.
        private void InNhieuKhung_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia) { ChayLenhTuUi("-INNHIEUKHUNG"); return; }
            MoHopThoaiInNhieuKhung(null);
        }

        private void MoHopThoaiInNhieuKhung(InNhieuKhungWindow.TrangThai? truoc)
        {
            var hop = new InNhieuKhungWindow(Canvas.Document, Canvas.Settings, truoc)
            {
                Owner = this
            };
            hop.ShowDialog();

            if (hop.DaInRa.Length > 0) WriteMsg("INNHIEUKHUNG: " + hop.DaInRa);

            // Leaving for a canvas pick needs both a request other than Khong and a kept state;
            // otherwise the UI is just refreshed.
            if (hop.YeuCau != InNhieuKhungWindow.YeuCauChi.Khong && hop.GiuLai is { } giu)
                BatDauChiChoInNhieuKhung(hop.YeuCau, giu);
            else
                RefreshUi();
        }

        private void BatDauChiChoInNhieuKhung(InNhieuKhungWindow.YeuCauChi yeuCau, InNhieuKhungWindow.TrangThai giu)
        {
            // The request picks the keyword sent to CHONKHUNGIN: Lop gives L, Vung gives V, and
            // anything else gives K.
            var tuKhoa = yeuCau switch
            {
                InNhieuKhungWindow.YeuCauChi.Lop => "L",
                InNhieuKhungWindow.YeuCauChi.Vung => "V",
                _ => "K",
            };
            if (_commands.TryStart("CHONKHUNGIN", _ctx))
                _commands.SubmitText(tuKhoa, _ctx);
            // This is checked even when TryStart fails. If the active command is not a
            // ChonKhungInCommand, the dialog reopens at once with the kept state.
            if (_commands.Active is not ChonKhungInCommand chon)
            {
                MoHopThoaiInNhieuKhung(giu);
                return;
            }

            // The command and the kept state are stored in fields before XuLyChonKhungXong is
            // subscribed to _commands.Changed.
            _chonKhungDangCho = chon;
            _giuInNhieuKhung = giu;
            _commands.Changed += XuLyChonKhungXong;
            Canvas.Focus();
            RefreshUi();
        }

        private void BatDauChonKhungIn(PlotWindow.TrangThaiHopThoai giu)
        {
            // Chay PLOTAREA thang nhanh Window ("W"); chon xong thi mo lai hop thoai in.
            var doc = Canvas.Document;
            // The current plot window is saved and cleared before PLOTAREA starts, and written
            // back here only if the command cannot be entered.
            var khungCu = doc.PlotWindow;
            doc.PlotWindow = null;

            WriteMsg("PLOT: chi hai goc khung in tren ban ve (Esc de quay lai hop thoai).");
            if (_commands.TryStart("PLOTAREA", _ctx))
                _commands.SubmitText("W", _ctx);
            if (_commands.Active is not PlotAreaCommand)
            {
                doc.PlotWindow = khungCu;   // khong vao duoc lenh - khoi phuc
                MoHopThoaiIn(giu);
                return;
            }

            // On success, the dialog state and the old frame go into fields and XuLyPlotAreaXong
            // is subscribed to _commands.Changed.
            _giuHopThoaiIn = giu;
            _khungInCu = khungCu;
            _commands.Changed += XuLyPlotAreaXong;
            Canvas.Focus();
            RefreshUi();
        }
        private void ViewDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> VIEW");
                _commands.TryStart("VIEW", _ctx);
                RefreshUi();
                return;
            }

            var hop = new ViewManagerWindow(_ctx) { Owner = this };
            hop.ShowDialog();
            // Only a positive SoDaLam announces an undo step; the canvas is redrawn either way.
            if (hop.SoDaLam > 0) UndoChanged();
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void XrefDlg_Click(object sender, RoutedEventArgs e)
        {
            if (!Canvas.Settings.FileDia)
            {
                WriteMsg("> EXTERNALREFERENCES");
                _commands.TryStart("EXTERNALREFERENCES", _ctx);
                RefreshUi();
                return;
            }

            var hop = new XrefManagerWindow(_ctx) { Owner = this };
            hop.ShowDialog();
            // A positive SoDaLam writes the count of handled references and announces an undo
            // step; with zero, only the redraw and refresh run.
            if (hop.SoDaLam > 0)
            {
                WriteMsg($"EXTERNALREFERENCES - da xu ly {hop.SoDaLam} tham chieu.");
                UndoChanged();
            }
            Canvas.InvalidateCad();
            RefreshUi();
        }
        private void New_Click(object sender, RoutedEventArgs e)
        {
            AppMenuPopup.IsOpen = false;
            // The new drawing is built from the template, based on the open drawing or on null for
            // the Start tab, and named by _workspace.NextDrawingName with the Drawing prefix.
            AddDrawingTab(TaoBanVeMoiTheoMau(BanVeDangMo()), _workspace.NextDrawingName("Drawing"));
        }

        /// <see cref="Canvas.Document"/> dang mo; tab Start thi khong co.
        private ProjectDocument? BanVeDangMo()
        {
            // The pattern also fails when Active is null, so having no session returns null too.
            if (_workspace.Active is { IsStartTab: false })
                return Canvas.Document;
            return null;
        }

        /// Tao ban ve moi theo mau, dua tren ban ve dang mo (neu co).
        private ProjectDocument TaoBanVeMoiTheoMau(ProjectDocument? dangMo)
            => MauBanVe.TaoBanVeMoi(dangMo, p => _json.Load(p).Item1, WriteMsg);
        private void CloseCurrentDrawing_Click(object sender, RoutedEventArgs e)
        {
            AppMenuPopup.IsOpen = false;
            // The Start tab and a missing session close nothing.
            if (_workspace.Active is { IsStartTab: false } session)
                CloseDrawingTab(session.Id);
        }
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            AppMenuPopup.IsOpen = false;
            if (!Canvas.Settings.FileDia)
            {
                _commands.TryStart("OPEN", _ctx);
                RefreshUi();
                return;
            }

            // Each filter is a display text and a pattern list. The first, default entry accepts
            // DWG, DXF and the JSON drawing format together.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Bản vẽ (*.dwg;*.dxf;*.zalletia.json)|*.dwg;*.dxf;*.zalletia.json|" +
                         "CAD (*.dwg;*.dxf)|*.dwg;*.dxf|ZalleTia (*.zalletia.json)|*.zalletia.json|" +
                         "Legacy (*.galbelix.json)|*.galbelix.json|JSON (*.json)|*.json"
            };
            // ShowDialog returns bool?; anything but true, including null, means no file was
            // chosen.
            if (dlg.ShowDialog() != true) return;
            OpenAnyPath(dlg.FileName);
        }

        /// <summary>
        /// Only .dwg and .dxf, compared case-insensitively, count. Path.GetExtension takes the last
        /// extension, so a name like a.dwg.json does not count.
        /// </summary>
        private static bool LaTepBanVeCad(string path)
        {
            var duoi = Path.GetExtension(path);
            return duoi.Equals(".dwg", StringComparison.OrdinalIgnoreCase)
                || duoi.Equals(".dxf", StringComparison.OrdinalIgnoreCase);
        }

        /// Tep DWG/DXF duoc nhap vao mot tab ban ve moi, ten tab lay tu ten file;
        /// cac tep khac mo nhu tep du an.
        private void OpenAnyPath(string path)
        {
            // Any other extension is opened through OpenProjectPath with true.
            if (!LaTepBanVeCad(path))
            {
                OpenProjectPath(path, true);
                return;
            }
            try
            {
                // A CAD file is imported into the active construct of a fresh default document,
                // and the tab is named from the file name without its extension.
                var doc = ProjectDocument.CreateDefault();
                _dwg.ImportIntoActiveConstruct(doc, path, null);
                AddDrawingTab(doc, Path.GetFileNameWithoutExtension(path));
                RememberRecent(path);
                WriteMsg("Đã mở " + path);
                // Warnings gathered during import are written one per line after the open message.
                foreach (var w in doc.ImportWarnings) WriteMsg(w);
                WriteMsg("Bản vẽ nhập vào — Save sẽ hỏi nơi lưu, tệp gốc giữ nguyên.");
                DatKhungNhinSauKhiMo();
                RefreshUi();
            }
            catch (Exception ex)
            {
                // Any exception from the import or the following steps is shown in a message box
                // whose title comes from TrGd.
                System.Windows.MessageBox.Show(ex.Message, TrGd("Msg_ErrOpenDrawingTitle", "ZalleTia — Error opening drawing"));
            }
        }

        // Dat khung nhin ban dau sau khi mo ban ve (logic nam trong KhungNhinBanDau).
        private void DatKhungNhinSauKhiMo()
        {
            // A canvas not yet laid out reports sizes below 2, so one layout pass is forced. If it
            // is still too small, 1200 by 800 is assumed, so the initial view is computed against
            // a usable area.
            if (Canvas.ActualWidth < 2 || Canvas.ActualHeight < 2)
                Canvas.UpdateLayout();
            var rong = Canvas.ActualWidth < 2 ? 1200.0 : Canvas.ActualWidth;
            var cao = Canvas.ActualHeight < 2 ? 800.0 : Canvas.ActualHeight;
            KhungNhinBanDau.Dat(Canvas.Document, Canvas.Camera, rong, cao);

            // CanhBao returns a message or null; only a non-null message is written.
            if (VatLac.CanhBao(Canvas.Document) is { } canhBao)
                WriteMsg(canhBao);

            Canvas.InvalidateCad();
        }
        /// Chep styles cua ban ve vao thu vien dung chung (AecCommandBootstrap.Styles)
        /// thay vi gan theo tham chieu.
        private void SyncStyles(StyleLibrary styles)
        {
            // The shared library object keeps its identity and receives a copy of the drawing's
            // styles. _styles then points at that shared object, so code holding
            // AecCommandBootstrap.Styles sees the new styles.
            var tien = AecCommandBootstrap.Styles;
            tien.CopyFrom(styles);
            _styles = tien;
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Chua co duong dan hoac ban ve tu DWG/DXF: khong ghi de, chuyen sang Save As.
            var path = Canvas.Document.FilePath;
            // A null or empty path, or a .dwg or .dxf path, goes to Save As, so an imported CAD
            // file is not overwritten by the JSON save.
            if (string.IsNullOrEmpty(path) || LaTepBanVeCad(path))
            {
                SaveAs_Click(sender, e);
                return;
            }

            // The default wall height from the display settings is passed along with the document
            // and the style library.
            _json.Save(Canvas.Document, _styles, path, Canvas.Settings.Display.DefaultWallHeightMm);
            // The drawing is marked clean and added to the recent list only after Save returns; an
            // exception from Save skips both.
            MarkDocumentClean();
            RememberRecent(path);
            WriteMsg("Đã lưu " + path);
        }
    }
}
