/*
 * Builds the main drawing window at startup. It loads the saved languages, dock sides and options,
 * then registers the command set along with the PDF plot and print hooks. It creates a first
 * drawing from the template and wires the canvas, command engine, undo stack and autosave timer to
 * UI refresh. The file also places the floating text-format bar next to the in-place text editor
 * and fills it from the editor's own combos. It builds the MEP rows for the properties panel and
 * opens the named-pipe automation bridge, through which an external AI application's commands run
 * after approval or while trusted. Library categories are sorted and grouped by discipline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Threading;
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.Core.Document;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;
using GalbeLix.IO.Pdf;
using GalbeLix.Core.Ui;
using GalbeLix.Ui.Wpf;
using GalbeLix.Core.NgonNgu;
using GalbeLix.Core.Sheets;

namespace GalbeLix.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// When docked, the assistant panel is kept between 240 and 560 wide.
        /// </summary>
        private readonly GalbeLix.Core.Ui.PaletteDockState _assistDock = new() { MinDockedWidth = 240, MaxDockedWidth = 560 };
        private int _hangKieuO = 1;
        private readonly TuDongHoa.BoPhatThongBao _thongBaoCong = new();
        private List<BlockPaletteEntry> _allDocumentBlocks = new();
        private readonly GalbeLix.Core.Commands.CommandEngine _commands = new();
        private GalbeLix.Core.Ui.LenhDaDung _lenhDaDung = GalbeLix.Core.Ui.LenhDaDung.Nap();
        private GalbeLix.Core.Undo.UndoStack _undo = new();
        private readonly GalbeLix.IO.ProjectJsonStore _json = new();
        private readonly GalbeLix.IO.Dwg.ACadSharpDwgExchange _dwg = new();
        private readonly GalbeLix.IO.Dwg.OdaDwgAdapter _oda = new();
        private GalbeLix.Aec.Styles.StyleLibrary _styles = GalbeLix.Aec.Commands.AecCommandBootstrap.Styles;
        private AppOptions _options = new();
        private GridLength _navWidth = new(220);
        private bool _navVisible = true;
        private readonly GalbeLix.Core.Ui.PaletteDockState _navDock = new();
        private GridLength _propWidth = new(200);
        private readonly GalbeLix.Core.Ui.PaletteDockState _propDock = new();
        private readonly DispatcherTimer _saveTimer = new();
        private int _saveTimerMinutes = -1;
        private readonly GalbeLix.Core.Ui.DrawingWorkspace _workspace = new();
        /// <summary>
        /// Recent files are read once, from the default path, when the window is constructed.
        /// </summary>
        private readonly GalbeLix.Core.Ui.RecentFilesStore _recent = GalbeLix.Core.Ui.RecentFilesStore.Load(GalbeLix.Core.Ui.RecentFilesStore.DefaultPath, 12);
        private readonly GalbeLix.Core.Ui.CommandHistoryCursor _historyCursor = new();
        /// <summary>
        /// The tool palette has only a maximum docked width (760). No minimum is set.
        /// </summary>
        private readonly GalbeLix.Core.Ui.PaletteDockState _toolDock = new() { MaxDockedWidth = 760 };
        private bool _navAutoHideArmed = true;
        private bool _toolAutoHideArmed = true;
        private bool _commandLineVisible = true;
        private double _pxMoiMmOSoan = 1;
        private readonly GalbeLix.Core.Commands.InsertPaletteLists _danhSachBangKhoi = GalbeLix.Core.Commands.InsertPaletteLists.Load();
        private string _khoiGhiLanCuoi = "";
        /// <summary>
        /// Both recent-block lists start as the shared empty list KhoiGanDayRong rather than null.
        /// </summary>
        private IReadOnlyList<string> _khoiVuaChen = KhoiGanDayRong;
        private IReadOnlyList<string> _guongGanDay = KhoiGanDayRong;

        /// <summary>
        /// Steps run in a set order. Options are loaded before any value is copied from _options to
        /// the canvas. RebuildContext runs before Canvas.Context is taken from _ctx. Event handlers
        /// are attached before the first RefreshUi.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Counts how many ribbon buttons received a tooltip, so the startup trace can log that
            // number.
            int soNutCoTip = RibbonTip.GanChoCay(RibbonTabs);
            KhoiDongTrace.Moc("MainWindow: tooltip ribbon", $"{soNutCoTip} nút");
            MaximizedWindowFix.Attach(this);
            // Installs the Windows clipboard image source only when no source has been set yet. An
            // earlier assignment is kept.
            if (GalbeLix.Core.Drafting.BoNhoTamHeThong.Nguon == null)
            {
                GalbeLix.Core.Drafting.BoNhoTamHeThong.Nguon = new NguonAnhBoNhoTamWindows();
            }

            // Any change to the command dock's Height re-runs MoCommandHistoryTheoCheDo, so the
            // history follows the dock size.
            DependencyPropertyDescriptor.FromProperty(FrameworkElement.HeightProperty, typeof(Border))
                .AddValueChanged(CommandDock, (_, _) => MoCommandHistoryTheoCheDo());

            // A null language means nothing was saved, so the built-in default stays. The UI
            // language is normalized before it is applied.
            var (ngonNguGiaoDien, ngonNguNoiDung) = NgonNguDaLuu.Doc();
            if (ngonNguGiaoDien != null)
            {
                UiLanguageSwitcher.Apply(NgonNguLenh.ChuanHoa(ngonNguGiaoDien));
            }
            if (ngonNguNoiDung != null)
            {
                ArchitectureContent.UiLanguage = ngonNguNoiDung;
            }

            // Navigation docks on the left and properties on the right. Both sides are set before
            // ApDungBenPanel lays the panels out.
            _navDock.SetSide(PaletteSide.Trai);
            _propDock.SetSide(PaletteSide.Phai);
            ApDungBenPanel();
            NapCaiDatBatDiem();
            NapCaiDatTuyChon();

            // RegisterMany maps every listed name to the same factory, so typing "INK" or
            // "INNHANH" creates the same InNhieuKhungCommand.
            CommandBootstrap.RegisterCore(_commands);
            AecCommandBootstrap.Register(_commands);
            AecExtendedBootstrap.Register(_commands);
            WallLayerBootstrap.Register(_commands, null);
            _commands.RegisterMany(new[] { "BRIDGEPLAN", "ADBRIDGE" }, () => new GalbeLix.AutoCAD.BridgePlanCommand());
            // Sheet-set plotting and the default script hook both export layouts through
            // PdfPlotService.ExportLayoutsPdf with a null third argument.
            SheetSetPlot.Install((doc, path) => PdfPlotService.ExportLayoutsPdf(doc, path, null));
            GalbeLix.Core.ScriptCad.MocKichBan.MacDinh = new GalbeLix.Core.ScriptCad.MocKichBan
            {
                GhiPdf = (d, p) => PdfPlotService.ExportLayoutsPdf(d, p, null)
            };
            _commands.RegisterMany(new[] { "INBANVE", "PRINTOUT" }, () => new PrintCommand(null));
            _commands.RegisterMany(new[] { "-INNHIEUKHUNG", "INNHIEUKHUNG", "INK", "INNHANH" }, () => new InNhieuKhungCommand());
            CommandBindings.Add(new CommandBinding(RibbonAtt.RunCommand, RibbonRunCommand_Executed));
            KhoiDongTrace.Moc("MainWindow: bắt đầu dựng (sau InitializeComponent)", null);

            // The first document comes from the template (null argument) and is named "Drawing1"
            // before the workspace is initialized around it.
            Canvas.Document = TaoBanVeMoiTheoMau(null);
            Canvas.Document.Name = "Drawing1";
            InitDocumentWorkspace();
            // The external DXF merger and the geometry loader are set up before ApplyToSession
            // applies the catalog to the styles and to this document.
            ArchitectureContent.AttachExternalMerger(ExternalDxfLibraryScanner.MergeAll);
            ArchitectureContent.Current.DxfGeometryLoader = SymbolDxfGeometry.Load;
            ArchitectureContent.ApplyToSession(_styles, Canvas.Document, false);
            KhoiDongTrace.Moc("thư viện ký hiệu: quét tên + áp vào phiên",
                $"{ArchitectureContent.Current.Blocks.Count} ký hiệu, DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
            WallLayerBootstrap.NapBoDungSanChoPhien(_styles);

            // This value is available here because NapCaiDatTuyChon has already loaded _options
            // above.
            Canvas.AnnotateTextHeightMm = _options.AnnotateTextHeightMm;
            Canvas.Commands = _commands;
            RebuildContext();
            Canvas.Context = _ctx;
            KhoiTaoNoiUngDung();

            // Each cursor move updates the coordinate readout and the dynamic overlay. It also
            // stores the point as the latest cursor position.
            Canvas.WorldMoved += p =>
            {
                UpdateCoordText(p);
                UpdateDynOverlay(p);
                _viTriConTroGanNhat = p;
            };
            Canvas.PreviewMouseLeftButtonDown += NuotCuBamThuHaiSauGoiY;
            Canvas.DocumentChanged += RefreshUi;
            Canvas.FilesDropped += OpenDroppedFiles;
            Canvas.RequestProperties += () => SetPropertiesVisible(true, true);
            Canvas.RequestOptions += ShowOptionsDialog;
            // Returns true only when it takes over the double-click. That requires HATCHEDIT on a
            // CadHatch, a nonzero HpdlgmodeCount and FileDia enabled. The hatch dialog is queued
            // with BeginInvoke so it opens after the current input has been handled. Returning
            // false leaves the default double-click behaviour.
            Canvas.BamDupCoHopThoai = (lenh, vat) =>
            {
                if (lenh != "HATCHEDIT" || vat is not CadHatch h)
                {
                    return false;
                }
                if (Canvas.Settings.HpdlgmodeCount == 0 || !Canvas.Settings.FileDia)
                {
                    return false;
                }
                WriteMsg("> HATCHEDIT");
                Dispatcher.BeginInvoke(new Action(() => MoHopThoaiSuaHatch(h, null)));
                return true;
            };

            // Every command the engine starts is recorded in the used-commands list.
            _commands.LenhDaKhoiChay += ten => _lenhDaDung.GhiNhan(ten);
            // After each engine change, the prompt, in-place text, recent blocks and block palette
            // are resynced, the drawing is redrawn, and the autosave timer is rechecked.
            _commands.Changed += () =>
            {
                SyncCommandPrompt();
                SyncInPlaceText();
                GhiNhoKhoiVuaChon();
                RefreshBlockPalette();
                Canvas.InvalidateCad();
                SyncSaveTimer();
            };
            _undo.Changed += UndoChanged;
            _saveTimer.Tick += SaveTimer_Tick;
            // Syncs once now so the timer matches the loaded options before any command runs.
            SyncSaveTimer();

            KhoiDongTrace.Moc("trước bảng thư viện (ribbon)", $"DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
            InitObjectLibraryPalette();
            KhoiDongTrace.Moc("bảng thư viện (ribbon) dựng xong",
                $"{PaletteToolsHost?.Children.Count ?? 0} ô, DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
            InitAnnoScaleCombo();
            RefreshUi();
            KhoiDongTrace.Moc("MainWindow: dựng xong, chờ Loaded", null);
            Loaded += MainWindow_Loaded;
            // Bản cập nhật đã tải được giao việc thay tệp khi cửa sổ đã đóng hẳn.
            Closed += (_, _) => BanGiaoChoBanMoiNeuCan();
        }

        /// <summary>
        /// Runs a routed editing command against InPlaceTextBox only while in-place editing is
        /// active, then calls TraBanPhimOSoan. Outside editing it does nothing.
        /// </summary>
        private void LenhOSoan(RoutedUICommand lenh)
        {
            if (!DangSoan)
            {
                return;
            }

            lenh.Execute(null, InPlaceTextBox);
            TraBanPhimOSoan();
        }

        /// <summary>Hiện thanh định dạng chữ nổi ngay trên (hoặc dưới) ô soạn chữ tại chỗ.</summary>
        private void HienThanhChuNoi(double trai, double tren)
        {
            DungThanhChuNoi();
            if (_thanhChuNoi == null || InPlaceTextHost == null)
            {
                return;
            }

            // The canvas size is floored at 200 by 100, so the placement maths still works before
            // layout has given the canvas a real size.
            double rongKhung = Math.Max(Canvas.ActualWidth, 200);
            double caoKhung = Math.Max(Canvas.ActualHeight, 100);
            // The bar is capped at 780 wide and kept at least 8 narrower than the canvas, then
            // measured at that width.
            _thanhChuNoi.MaxWidth = Math.Min(780, rongKhung - 8);
            _thanhChuNoi.Measure(new System.Windows.Size(_thanhChuNoi.MaxWidth, double.PositiveInfinity));
            double rongThanh = _thanhChuNoi.DesiredSize.Width;
            // Placement treats the bar as at most 64 high, even if its content wants more.
            double caoThanh = Math.Min(_thanhChuNoi.DesiredSize.Height, 64);
            // Clamps the bar so its right edge stays 4 inside the canvas. For example, trai 700,
            // canvas 800 and bar 300 give min(700, 496) = 496.
            double x = Math.Max(0, Math.Min(trai, rongKhung - rongThanh - 4));
            // If the bar fits above the editor with a 2 gap, it is bottom-anchored. With tren 150
            // and a canvas 600 high, the bottom margin is 452, so the bar ends at 148.
            if (tren - caoThanh - 2 >= 0)
            {
                _thanhChuNoi.VerticalAlignment = VerticalAlignment.Bottom;
                _thanhChuNoi.Margin = new Thickness(x, 0, 0, Math.Max(0, caoKhung - tren + 2));
            }
            else
            {
                // Otherwise it goes below the editor: top = tren + the editor height (at least its
                // MinHeight) + 2.
                _thanhChuNoi.VerticalAlignment = VerticalAlignment.Top;
                _thanhChuNoi.Margin = new Thickness(x, tren + Math.Max(InPlaceTextHost.MinHeight, InPlaceTextHost.ActualHeight) + 2, 0, 0);
            }

            _thanhChuNoi.Visibility = Visibility.Visible;
            // Syncing comes after the bar is made visible, because DongBoThanhChuNoi returns early
            // while the bar is hidden.
            DongBoThanhChuNoi();
        }

        private void AnThanhChuNoi()
        {
            if (_thanhChuNoi != null)
            {
                _thanhChuNoi.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Chép nguồn và giá trị đang chọn từ các ô của thanh soạn chữ sang thanh chữ nổi.</summary>
        private void DongBoThanhChuNoi()
        {
            if (_thanhChuNoi == null || _thanhChuNoi.Visibility != Visibility.Visible)
            {
                return;
            }

            // The flag is raised while values are copied in and is cleared in finally, even if one
            // of the copies throws.
            _dangNapThanhNoi = true;
            try
            {
                if (_nStyle != null && InPlaceStyleCombo != null)
                {
                    _nStyle.ItemsSource = InPlaceStyleCombo.ItemsSource;
                    _nStyle.SelectedItem = InPlaceStyleCombo.SelectedItem;
                }
                if (_nFont != null && InPlaceFontCombo != null)
                {
                    _nFont.ItemsSource = InPlaceFontCombo.ItemsSource;
                    _nFont.Text = InPlaceFontCombo.Text;
                }
                if (_nHeight != null && InPlaceHeightCombo != null)
                {
                    _nHeight.ItemsSource = InPlaceHeightCombo.ItemsSource;
                    _nHeight.Text = InPlaceHeightCombo.Text;
                }
                if (_nSpacing != null && InPlaceSpacingCombo != null)
                {
                    _nSpacing.ItemsSource = InPlaceSpacingCombo.ItemsSource;
                    _nSpacing.Text = InPlaceSpacingCombo.Text;
                }
                // Unlike the other combos, the symbol list is copied only once, while the floating
                // combo has no source. No selection is copied for it.
                if (_nSymbol != null && InPlaceSymbolCombo != null && _nSymbol.ItemsSource == null)
                {
                    _nSymbol.ItemsSource = InPlaceSymbolCombo.ItemsSource;
                }
            }
            finally
            {
                _dangNapThanhNoi = false;
            }
        }

        /// <summary>Các dòng thuộc tính cơ điện của vùng chọn trong bảng thuộc tính.</summary>
        private IEnumerable<UIElement> DongCoDien(IReadOnlyList<GalbeLix.Core.Entities.Entity> sel)
        {
            var dong = ThuocTinhCoDien.CacDong(Canvas.Document, sel);
            if (dong.Count == 0)
            {
                yield break;
            }

            yield return TieuDe(ChuoiProp("PropMep_Section", "Cơ điện"));
            string khacNhau = ChuoiProp("Prop_Varies", "*Khác nhau*");
            foreach (var d in dong)
            {
                string ma = d.Truong.Ma;
                string nhan = ChuoiProp(d.Truong.KhoaNhan, d.Truong.NhanViet);
                // Non-choice fields get a DongSo editor. A null GiaTri (mixed values across the
                // selection) shows the "varies" text instead.
                if (d.Truong.Kieu != KieuTruongCoDien.LuaChon)
                {
                    yield return DongSo(nhan, d.GiaTri ?? khacNhau, raw => DoiCoDien(sel, ma, raw));
                }
                else
                {
                    // Choice fields map each displayed label to its stored value. TryAdd keeps the
                    // first option with a given label and drops later duplicates. The current
                    // label is set only on an exact ordinal match with GiaTri, so a mixed
                    // selection shows nothing selected.
                    var chuSangMa = new Dictionary<string, string>(StringComparer.Ordinal);
                    var cacChu = new List<string>();
                    string? chuDangChon = null;
                    foreach (var luaChon in d.LuaChon)
                    {
                        string chu = luaChon.KhoaNhan == null ? luaChon.NhanViet : ChuoiProp(luaChon.KhoaNhan, luaChon.NhanViet);
                        if (chuSangMa.TryAdd(chu, luaChon.GiaTri))
                        {
                            cacChu.Add(chu);
                            if (d.GiaTri != null && string.Equals(luaChon.GiaTri, d.GiaTri, StringComparison.Ordinal))
                            {
                                chuDangChon = chu;
                            }
                        }
                    }

                    var cb = OChon(cacChu, chuDangChon);
                    // Changes made while _dangNapProp is set are ignored. A user pick is
                    // translated back to the stored value before it is written.
                    cb.SelectionChanged += (_, _) =>
                    {
                        if (_dangNapProp)
                        {
                            return;
                        }
                        if (cb.SelectedItem is string chon && chuSangMa.TryGetValue(chon, out var maChon))
                        {
                            DoiCoDien(sel, ma, maChon);
                        }
                    };
                    yield return Khung(nhan, cb);
                }
            }
        }

        /// <summary>
        /// Writes the raw value for field ma to every selected entity through the current context,
        /// then runs SauKhiDoi.
        /// </summary>
        private void DoiCoDien(IReadOnlyList<GalbeLix.Core.Entities.Entity> sel, string ma, string raw)
        {
            ThuocTinhCoDien.Sua(_ctx, sel, ma, raw);
            SauKhiDoi();
        }

        /// <summary>
        /// The bridge gets lambdas rather than values, so it reads the current _ctx and trust flag
        /// at each call. When the window closes, the pipe is disposed and the field cleared.
        /// </summary>
        private void KhoiTaoNoiUngDung()
        {
            _noiUngDung = new TuDongHoa.NoiUngDungWpf(
                _commands,
                () => _ctx,
                Dispatcher,
                AssistThread,
                () => _tinCayCong,
                _thongBaoCong,
                (rong, cao) => Canvas.VeRaPng(rong, cao),
                () =>
                {
                    RefreshUi();
                    Canvas.InvalidateCad();
                },
                MoPanelTroLyChoCong,
                () => AssistScroll?.ScrollToEnd());
            Closed += (_, _) =>
            {
                _cong?.Dispose();
                _cong = null;
            };
        }

        /// <summary>
        /// Does nothing if the assistant panel already shows content. A hidden panel is made
        /// visible and the AssistPanelEnabled setting is set to 1 before the panel is expanded and
        /// the dock applied.
        /// </summary>
        private void MoPanelTroLyChoCong()
        {
            if (_assistDock.ShowsContent)
            {
                return;
            }

            if (!_assistDock.IsVisible)
            {
                _assistDock.SetVisible(true);
                Canvas.Settings.AssistPanelEnabled = 1;
            }
            _assistDock.BungRa();
            ApplyAssistDock();
        }

        private void TinCayCong_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) checkbox state counts as not trusted.
            _tinCayCong = TinCayCongCheck?.IsChecked == true;
            WriteMsg(_tinCayCong
                ? "Đã tin cậy ứng dụng AI bên ngoài trong phiên này — lệnh vẽ chạy không cần bấm Chạy; lưu đè tệp vẫn hỏi."
                : "Đã tắt tin cậy — lệnh từ ứng dụng AI bên ngoài phải bấm Chạy.");
        }

        /// <summary>Dựng thử thẻ duyệt lệnh và thẻ xác nhận của ứng dụng bên ngoài.</summary>
        private void DungCanhTheNgoai()
        {
            if (_noiUngDung == null)
            {
                return;
            }

            _ = _noiUngDung.XinDuyetAsync(
                new GalbeLix.Core.TuDongHoa.YeuCauChayLenh(
                    new[] { "LINE", "0,0", "5000,0", "(ENTER)", "CIRCLE", "2500,0", "800" },
                    "Vẽ một đoạn 5 m và một vòng tròn bán kính 0,8 m"),
                TimeSpan.FromMinutes(2),
                System.Threading.CancellationToken.None);
            _ = _noiUngDung.XinXacNhanAsync("Ghi đè tệp C:\\Bản vẽ\\nhà.rennobex?", TimeSpan.FromMilliseconds(300), System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Runs the launch script, if one was given, against the current context. A blank or
        /// missing script is skipped. Errors go to the message line, and the UI is refreshed and
        /// redrawn either way.
        /// </summary>
        private void ChayKichBanKhoiDong()
        {
            string? kichBan = ThamSoKhoiDong.HienTai?.KichBan;
            if (string.IsNullOrWhiteSpace(kichBan))
            {
                return;
            }

            try
            {
                ScriptCommand.ApplyScript(_ctx, kichBan, true);
            }
            catch (Exception ex)
            {
                WriteMsg("Kịch bản khởi động gặp lỗi: " + ex.Message);
            }
            RefreshUi();
            Canvas.InvalidateCad();
        }

        /// <summary>
        /// Reads the gate settings from the environment and reports the reason if the gate is off.
        /// The same generated secret goes to both the dispatcher and Mo, so both sides check
        /// against one value. If opening fails, the error is shown and _cong keeps its previous
        /// value.
        /// </summary>
        private void MoCongTuDongHoa()
        {
            if (_noiUngDung == null)
            {
                return;
            }

            var cauHinh = TuDongHoa.CauHinhCong.DocTuMoiTruong();
            if (!cauHinh.Mo)
            {
                WriteMsg("Cổng tự động hoá tắt theo biến môi trường (" + cauHinh.LyDoTat + ").");
                return;
            }

            try
            {
                string maBiMat = GalbeLix.Core.TuDongHoa.CongTuDongHoa.TaoMaBiMat();
                _cong = GalbeLix.Core.TuDongHoa.CongTuDongHoa.Mo(
                    new GalbeLix.Core.TuDongHoa.BoDieuPhoi(_noiUngDung, maBiMat, null),
                    maBiMat,
                    GalbeLix.Core.ProductInfo.Version,
                    cauHinh.TepPhatHien);
                WriteMsg("Cổng tự động hoá đã mở (pipe " + _cong.TenPipe + ") — ứng dụng AI bên ngoài nối được.");
            }
            catch (Exception ex)
            {
                WriteMsg("Cổng tự động hoá không mở được: " + ex.Message);
            }
        }

        /// <summary>Danh mục thư viện xếp theo thứ tự bộ môn; mục "*" (tất cả) đứng đầu.</summary>
        private static List<PaletteCategoryChoice> NhomXepTheoBoMon()
        {
            var thuTu = BoMonThuVien.TatCa
                .Select((bm, i) => (bm, i))
                .ToDictionary(x => x.bm, x => x.i, StringComparer.Ordinal);
            var ds = new List<PaletteCategoryChoice>();
            foreach (var (id, nhan) in ArchitectureCatalogSearch.CategoryChoices(ArchitectureContent.Current))
            {
                if (string.Equals(id, "*", StringComparison.Ordinal))
                {
                    ds.Add(new PaletteCategoryChoice(id, nhan, ""));
                }
                else
                {
                    ds.Add(new PaletteCategoryChoice(id, nhan, BoMonThuVien.Ten(BoMonThuVien.Cua(id), null)));
                }
            }

            return ds
                .OrderBy(c => string.IsNullOrEmpty(c.TenBoMon) ? -1 : thuTu.GetValueOrDefault(BoMonThuVien.Cua(c.Id), int.MaxValue))
                .ToList();
        }

        /// <summary>
        /// ListCollectionView creates groups in the order their first item appears. Passing the
        /// list already sorted by NhomXepTheoBoMon therefore keeps the discipline order.
        /// </summary>
        private static ListCollectionView NhomTheoDauMuc(List<PaletteCategoryChoice> choices)
        {
            var view = new ListCollectionView(choices);
            view.GroupDescriptions.Add(new PropertyGroupDescription("TenBoMon"));
            return view;
        }
    }
}
