/*
 * Collects shared lookup tables and small helpers for the main window: fixed string-to-key maps,
 * preset value lists, display records for combo boxes, and routines that fill and select combo
 * items. The Loaded handler drives startup in a set order: workspace and panels first, then a
 * deferred batch queued at ContextIdle, then an optional auto-open chosen by environment
 * variables. Console helpers send sample Assist requests and report focus and shortcut state so
 * behaviour can be checked from console output.
 */
using System.IO;
using System.Windows;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.Core.Ui;
using GalbeLix.Ui.Wpf;

namespace GalbeLix.App;

/// <summary>
/// Cửa sổ chính của ZalleTia.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Maps English geometry property labels to string keys with an ordinal (case-sensitive)
    /// comparer, so a label must match exactly; both "Height" and "Text height" map to the same
    /// key.
    /// </summary>
    static readonly Dictionary<string, string> KhoaNhanHinhHoc = new(StringComparer.Ordinal)
    {
        ["Length"] = "Prop_Geo_Length",
        ["Angle"] = "Prop_Geo_Angle",
        ["Radius"] = "Prop_Radius",
        ["Diameter"] = "Prop_Diameter",
        ["Circumference"] = "Prop_Geo_Circumference",
        ["Area"] = "Prop_Geo_Area",
        ["Total angle"] = "Prop_Geo_TotalAngle",
        ["Arc length"] = "Prop_Geo_ArcLength",
        ["Vertices"] = "Prop_Geo_Vertices",
        ["Major radius"] = "Prop_Geo_MajorRadius",
        ["Minor radius"] = "Prop_Geo_MinorRadius",
        ["Contents"] = "Prop_Contents",
        ["Height"] = "Prop_TextHeight",
        ["Rotation"] = "Prop_Geo_Rotation",
        ["Measurement"] = "Prop_Measurement",
        ["Text override"] = "Prop_TextOverride",
        ["Text height"] = "Prop_TextHeight",
        ["Dim style"] = "Prop_Geo_DimStyle",
        ["Block"] = "Prop_Geo_BlockName",
        ["Scale"] = "Prop_Geo_Scale",
    };
    /// <summary>
    /// Seven fixed values, with the positive ones listed before their negative counterparts.
    /// </summary>
    static readonly double[] CoNghieng = { 0, 15, 30, 45, -15, -30, -45 };
    static readonly double[] CoGian = { 0.5, 0.75, 1, 1.25, 1.5, 2, 3 };
    static readonly double[] CoRongDoan = { 0.5, 0.75, 1, 1.25, 1.5, 2.0 };
    /// <summary>
    /// Each tuple pairs the label text shown with a list-kind value; there are five entries.
    /// </summary>
    static readonly (string Nhan, MTextDanhSachKieu Kieu)[] KieuDanhSach =
    {
        ("—", MTextDanhSachKieu.Khong), ("•", MTextDanhSachKieu.GachDau),
        ("1. 2.", MTextDanhSachKieu.SoEvrofen), ("a. b.", MTextDanhSachKieu.ChuThuong),
        ("A. B.", MTextDanhSachKieu.ChuHoa),
    };
    /// <summary>
    /// Fixed key list; the first entry is "Prop_Varies" and every other entry carries the
    /// "PropMep_" prefix.
    /// </summary>
    internal static readonly string[] KhoaNhanCoDien =
    {
        "Prop_Varies",
        "PropMep_Section", "PropMep_NoCircuit", "PropMep_Name", "PropMep_PipeSystem",
        "PropMep_Diameter", "PropMep_Material", "PropMep_StartInvert", "PropMep_EndInvert",
        "PropMep_RiserTop", "PropMep_RiserBottom", "PropMep_LabelSpacing",
        "PropMep_Circuit", "PropMep_ConductorCount", "PropMep_ConductorSize", "PropMep_Conduit",
        "PropMep_Kind", "PropMep_PowerW", "PropMep_Quantity", "PropMep_MountHeight",
        "PropMep_SupplyStub", "PropMep_DrainStub",
        "PropMep_Width", "PropMep_Height", "PropMep_Finish",
        "PropMep_Sys_ColdSupply", "PropMep_Sys_HotSupply", "PropMep_Sys_Drain",
        "PropMep_Sys_SoilDrain", "PropMep_Sys_WasteDrain", "PropMep_Sys_StormDrain",
        "PropMep_Sys_Vent",
        "PropMep_Mat_CastIron", "PropMep_Mat_Galvanised", "PropMep_Mat_Other",
        "PropMep_Dev_Outlet", "PropMep_Dev_Switch", "PropMep_Dev_Light", "PropMep_Dev_Fan",
        "PropMep_Dev_AirConditioner", "PropMep_Dev_Other",
        "PropMep_Fix_Lavatory", "PropMep_Fix_WaterCloset", "PropMep_Fix_Urinal",
        "PropMep_Fix_FloorDrain", "PropMep_Fix_WashingMachine", "PropMep_Fix_RoofDrain",
        "PropMep_Fix_Other",
        "PropMep_Tray_Trunking", "PropMep_Tray_Perforated", "PropMep_Tray_Ladder",
        "PropMep_Tray_WireMesh",
        "PropMep_Fin_Unspecified", "PropMep_Fin_PreGalvanized", "PropMep_Fin_HotDip",
        "PropMep_Fin_PowderCoated", "PropMep_Fin_Stainless",
    };
    private static readonly TimeSpan PanelAutoHideDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Five view names in a fixed order; the array order is the cycle order.
    /// </summary>
    private static readonly string[] ViewportViewCycle = { "Top", "Front", "Left", "Right", "Bottom" };
    /// <summary>
    /// Uses the default comparer, so keys are case-sensitive and must be given in upper case as
    /// written.
    /// </summary>
    private static readonly Dictionary<string, char> StyleComboOption = new()
    {
        ["STYLE"] = 'C', ["DIMSTYLE"] = 'C', ["TABLESTYLE"] = 'C',
        ["MLEADERSTYLE"] = 'S', ["VIEW"] = 'R', ["ACTMANAGER"] = 'C',
    };
    static readonly double[] TextHeightPresets = { 50, 100, 150, 200, 250, 300, 400, 500, 750, 1000 };
    /// <summary>
    /// Each Index equals the entry's position in the array.
    /// </summary>
    static readonly (int Index, string Label)[] FrameChoices =
    {
        (0, "Not displayed"),
        (1, "Display and plot"),
        (2, "Display but don't plot"),
        (3, "Frames vary"),
    };
    /// <summary>
    /// One shared empty read-only list, so callers can use it instead of allocating a new empty
    /// list.
    /// </summary>
    static readonly IReadOnlyList<string> KhoiGanDayRong = new List<string>();
    /// <summary>
    /// Ordinal map from each status item id to "Status_Item_" followed by that same id.
    /// </summary>
    static readonly Dictionary<string, string> KhoaNhanMucKhay = new(StringComparer.Ordinal)
    {
        ["MODEL"] = "Status_Item_MODEL",
        ["GRID"] = "Status_Item_GRID",
        ["SNAP"] = "Status_Item_SNAP",
        ["ORTHO"] = "Status_Item_ORTHO",
        ["POLAR"] = "Status_Item_POLAR",
        ["OSNAP"] = "Status_Item_OSNAP",
        ["OTRACK"] = "Status_Item_OTRACK",
        ["DYN"] = "Status_Item_DYN",
        ["LWT"] = "Status_Item_LWT",
        ["TRANSPARENCY"] = "Status_Item_TRANSPARENCY",
        ["SELCYCLE"] = "Status_Item_SELCYCLE",
        ["ANNOVIS"] = "Status_Item_ANNOVIS",
        ["ANNOSCALE"] = "Status_Item_ANNOSCALE",
        ["COORDS"] = "Status_Item_COORDS",
        ["WORKSPACE"] = "Status_Item_WORKSPACE",
        ["ISOLATE"] = "Status_Item_ISOLATE",
        ["CLEANSCREEN"] = "Status_Item_CLEANSCREEN",
        ["LANGUAGE"] = "Status_Item_LANGUAGE",
    };

    /// <summary>
    /// Groups the two buttons and the text box of one script block with its state; the required
    /// init properties must all be set when the object is created.
    /// </summary>
    private sealed class KhoiScript
    {
        public required System.Windows.Controls.Button Chay { get; init; }
        public required System.Windows.Controls.Button Bo { get; init; }
        public required System.Windows.Controls.TextBox OLenh { get; init; }
        /// <summary>
        /// A plain mutable field rather than an init-only property, so the state can change after
        /// the block is built.
        /// </summary>
        public TrangThaiKhoiScript TrangThai;
    }

    private sealed record BlockPaletteEntry(string Name, string Display);

    /// <summary>
    /// ToString returns Title so a combo box bound to these records shows the title; TenBoMon
    /// defaults to an empty string when omitted.
    /// </summary>
    private sealed record PaletteCategoryChoice(string Id, string Title, string TenBoMon = "")
    {
        public override string ToString() => Title;
    }

    private sealed partial record PaletteLanguageChoice(string Code, string Display)
    {
        public override string ToString() => Display;
    }

    // Chẩn đoán phím soạn thảo: in phần tử đang giữ tiêu điểm và từng phím tắt có nhường cho ô chữ không.
    internal static void InChanDoanPhimSoanThao(string canh)
    {
        // Prints the type name of the element holding keyboard focus, or "(null)" when nothing has
        // focus.
        Console.WriteLine("KEYTEST [" + canh + "] tieu diem="
            + (System.Windows.Input.Keyboard.FocusedElement?.GetType().Name ?? "(null)"));
        // Checks four Ctrl shortcuts and prints, for each key, the value returned by
        // PhimSoanThaoThuocVeOChu.
        foreach (var k in new[]
                 {
                     (System.Windows.Input.Key.V, "Ctrl+V"), (System.Windows.Input.Key.C, "Ctrl+C"),
                     (System.Windows.Input.Key.X, "Ctrl+X"), (System.Windows.Input.Key.A, "Ctrl+A"),
                 })
        {
            Console.WriteLine($"KEYTEST [{canh}] {k.Item2}: nhuong-cho-o-chu="
                + PhimSoanThaoThuocVeOChu(k.Item1));
        }
    }

    // Đếm số đối tượng đã vẽ và số ghi chú "Đã bỏ" trong luồng Trợ lý.
    int DemDoiTuong() => Canvas.Document.ActiveEntities.Count();
    /// <summary>
    /// Only direct TextBlock children are counted, and the prefix match is ordinal, so the
    /// diacritics must match exactly.
    /// </summary>
    int DemGhiChuDaBo() => AssistThread.Children.OfType<System.Windows.Controls.TextBlock>()
        .Count(t => t.Text.StartsWith("Đã bỏ", StringComparison.Ordinal));

    /// <summary>
    /// Simulates a click by raising the routed Click event on the button; a null button is ignored
    /// through the null-conditional call.
    /// </summary>
    internal static void BamNut(System.Windows.Controls.Button b) => b?.RaiseEvent(
        new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    // Gửi một yêu cầu mẫu cho Trợ lý, chạy các bước trên hai nút của khối cuối rồi in kết quả.
    void ThuKhoiTroLy(string nhan, Action<System.Windows.Controls.Button, System.Windows.Controls.Button>[] buoc)
    {
        // Always sends the same fixed request, so results from different runs can be compared.
        AssistInput.Text = "vẽ tường dài 5m";
        SubmitAssist();
        var (chay, bo) = TimNutKhoiCuoi();
        // Both counts are taken after submitting and before the steps run, so the printed
        // differences cover only the effect of the steps; for example, 3 objects before and 4
        // after prints 1.
        int truoc = DemDoiTuong();
        int noteTruoc = DemGhiChuDaBo();
        foreach (var buoc1 in buoc) buoc1(chay, bo);
        // The buttons may be null, in which case the enabled flags print empty.
        Console.WriteLine($"UITEST B7 [{nhan}] doi tuong sinh ra = {DemDoiTuong() - truoc}, ghi chu 'Da bo' = {DemGhiChuDaBo() - noteTruoc}, Chay bat = {chay?.IsEnabled}, Bo bat = {bo?.IsEnabled}");
    }

    void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        KhoiDongTrace.Moc("Loaded: bắt đầu");
        // The workspace is applied before any messages or panels, so later steps see the chosen
        // layout.
        ApplyWorkspace(WorkspaceCombo.SelectedIndex);
        KhoiDongTrace.Moc("Loaded: ApplyWorkspace xong");
        WriteMsg("Command:");
        WriteMsg("Bảng Thuộc tính / Lớp: Ctrl+1 (mặc định ẩn)");
        SyncViewportControls("Top", Canvas.Settings.VisualStyle);
        WriteMsg($"Thư viện đối tượng: {_styles.Doors.Count} cửa-style, {_styles.Windows.Count} cửa sổ-style, {ArchitectureContent.Current.Blocks.Count} ký hiệu (DXF ngoài: {ArchitectureContent.ExternalSymbolCount}).");
        KhoiDongTrace.Moc("Loaded: ba dòng lệnh + SyncViewportControls xong");
        _toolDock.SetDockedWidth(248);
        ApplyToolDock();
        KhoiDongTrace.Moc("Loaded: xong phần đồng bộ", $"DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
        // Queued at ContextIdle, so the block runs once layout and the first render have finished;
        // the trace stamps inside therefore measure time after the first frame appears.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
        {
            const string canh = "khung hình đầu đã ra màn hình";
            KhoiDongTrace.Moc(canh, $"khung cuối {Canvas.LastFrameMs:0.#} ms, DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
            CommandInput.Focus();
            KhoiDongTrace.Moc("sau khung đầu: tiêu điểm vào ô lệnh");
            SyncDockPaletteTools();
            const string canh2 = "sau khung đầu: bảng thư viện (dock) dựng xong";
            KhoiDongTrace.Moc(canh2, $"{DockPaletteToolsHost?.Children.Count ?? 0} ô, DXF đã đọc: {SymbolDxfGeometry.SoTepDaDoc}");
            // Background loading, file-save warm-up, scripts and automation start only after the
            // palette is built, keeping them off the path to the first frame.
            SymbolPreview.MoCongDocNen();
            LamNongBoLuuTep();
            KhoiDongTrace.Ghi();
            ChayKichBanKhoiDong();
            MoCongTuDongHoa();
            BatDauHoiCapNhat();
        }));
        // These timers and the language combo are set up synchronously, before the deferred block
        // runs.
        RestartToolIdleTimer();
        RestartNavIdleTimer();
        InitUiLanguageCombo();
        // Only hooked when the command dock's parent is a FrameworkElement; resizing that parent
        // recomputes the maximum width.
        if (CommandDock.Parent is FrameworkElement parent)
            parent.SizeChanged += (_, _) => CapNhatBeRongToiDaODong();
        SizeChanged += (_, _) => CoOChonNgonNguTheoCuaSo();
        OpenAssistIfRequested();
        // Any exception during auto-open is written to the command line instead of being thrown,
        // so the hooks after the try still run.
        try
        {
            // Setting ZALLETIA_SAMPLE to exactly "1" (ordinal match) loads the sample house and
            // then ZALLETIA_OPEN is ignored; any other value falls through to the project path.
            if (string.Equals(Environment.GetEnvironmentVariable("ZALLETIA_SAMPLE"), "1", StringComparison.Ordinal))
            {
                SampleHouse_Click(this, new RoutedEventArgs());
            }
            else
            {
            string? open = Environment.GetEnvironmentVariable("ZALLETIA_OPEN");
            // Opens only when the variable is non-blank and names an existing file; otherwise
            // nothing happens.
            if (!string.IsNullOrWhiteSpace(open) && File.Exists(open))
            {
                // The document and styles are installed, undo is cleared and the context rebuilt
                // before the workspace is reapplied, so the workspace sees the loaded drawing.
                var (doc, styles) = _json.Load(open);
                Canvas.Document = doc;
                _styles = styles;
                SyncStyles(styles);
                ClearUndoClean();
                RebuildContext();
                if (WorkspaceCombo is not null) WorkspaceCombo.SelectedIndex = 0;
                ApplyWorkspace(WorkspaceCombo.SelectedIndex);
                SetPropertiesVisible(false, remember: true);
                // Zooms to the bounds of the active entities using the current drawing-area size.
                var (w, h) = _ctx.KichThuocVungVe();
                Canvas.Camera.ZoomExtents(DiemKhungNhin.CuaTap(Canvas.Document, Canvas.Document.ActiveEntities), w, h);
                Title = ProductInfo.TieuDeCuaSo(Canvas.Document.Name, Canvas.Document.ActiveLevel?.Name);
                {
                    // Attaches the loaded document to the active tab unless that tab is the start
                    // tab.
                    var underStart = _workspace.Active;
                    if (underStart is not null && !underStart.IsStartTab) underStart.Document = Canvas.Document;
                }
                // The path is recorded before the file tabs are rebuilt, then the UI is refreshed
                // and the canvas redrawn.
                RememberRecent(open);
                RebuildFileTabs();
                WriteMsg("Đã mở " + open);
                RefreshUi();
                Canvas.InvalidateCad();
            }
            }
        }
        catch (Exception ex)
        {
            WriteMsg("Auto-open failed: " + ex.Message);
        }
        WindowSnapshot.HookIfRequested(this);
        InputBridge.HookIfRequested(this);
    }

    // Chỉ thay ItemsSource khi danh sách khác (SequenceEqual), rồi chọn mục khớp không phân biệt hoa thường.
    internal static void GanNguonCombo(System.Windows.Controls.ComboBox o, IReadOnlyList<string> ds, string? chon)
    {
        // ItemsSource is replaced only when the current source is not a string list or differs
        // item by item; an equal list leaves the existing items in place.
        if (o.ItemsSource is not IReadOnlyList<string> cu || !cu.SequenceEqual(ds))
            o.ItemsSource = ds;
        // The selection takes the item from the list that matches case-insensitively; with chon
        // "a" and list ["A","B"] it selects "A", and null or no match clears the selection.
        o.SelectedItem = chon is null ? null : ds.FirstOrDefault(s => string.Equals(s, chon, StringComparison.OrdinalIgnoreCase));
    }

    // Danh sách tên kiểu đã sắp xếp ("Standard" khi rỗng), chọn tên hiện tại hoặc mục đầu.
    internal static void GanDanhSachKieu(System.Windows.Controls.ComboBox combo, IEnumerable<string> names, string? current)
    {
        if (combo is null) return;
        // Sorted case-insensitively; for names {"b","A"} and current "B" the list is ["A","b"] and
        // "b" is selected, while an unknown or null current selects the first item.
        var list = names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) list.Add("Standard");
        combo.ItemsSource = list;
        combo.SelectedItem = current != null && list.Contains(current, StringComparer.OrdinalIgnoreCase)
            ? list.First(n => string.Equals(n, current, StringComparison.OrdinalIgnoreCase)) : list[0];
    }

    /// <summary>
    /// Builds a new brush on each call from the colour that AciToMediaColor returns.
    /// </summary>
    internal static System.Windows.Media.Brush ChoiMauAci(int aci)
        => new System.Windows.Media.SolidColorBrush(AciToMediaColor(aci));


    // Thêm giá trị hiện tại vào danh sách nếu chưa có rồi chọn nó.
    internal static void GanTuyChonCombo(System.Windows.Controls.ComboBox combo, IReadOnlyList<string> options, string current)
    {
        if (combo is null) return;
        // A value not already present (ignoring case) is appended at the end; with options
        // ["Solid","Dashed"] and current "Dotted" the list becomes ["Solid","Dashed","Dotted"], so
        // the First below always finds a match.
        var list = options.Contains(current, StringComparer.OrdinalIgnoreCase) ? options.ToList() : options.Append(current).ToList();
        combo.ItemsSource = list;
        combo.SelectedItem = list.First(o => string.Equals(o, current, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// First throws InvalidOperationException when no construct has this level's id; otherwise it
    /// counts the entities of the first matching construct.
    /// </summary>
    int DemDoiTuongCuaTang(Level l)
        => Canvas.Document.Constructs.First(c => c.LevelId == l.Id).Entities.Count;

    /// <summary>
    /// When hep is true a fixed width is set; otherwise the local width is cleared so the element
    /// falls back to its style or default sizing. A null element is ignored.
    /// </summary>
    static void DatBeRong(FrameworkElement? el, double w, bool hep)
    {
        if (el is null) return;
        if (hep)
        {
            el.Width = w;
            return;
        }
        el.ClearValue(FrameworkElement.WidthProperty);
    }
}
