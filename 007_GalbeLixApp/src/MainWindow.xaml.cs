using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Ui;
using GalbeLix.IO;
using GalbeLix.Core.Assist;
using GalbeLix.Ui.Wpf;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using WpfCursors = System.Windows.Input.Cursors;
using WpfPoint = System.Windows.Point;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    private bool _assistResizing;
    private double _assistResizeStartX;
    private double _assistResizeStartWidth;
    /// <summary>
    /// Stays null until the Assist property first creates the default pipeline.
    /// </summary>
    private AssistPipeline? _assistPipeline;
    /// <summary>
    /// Set before the background load starts and never cleared by RequestEmbedTier, so opening the
    /// panel again starts no second load, even when the first load produced no tier.
    /// </summary>
    private bool _embedTierRequested;

    /// <summary>
    /// null! only silences the nullable warning; the field must be assigned before first use, or
    /// the access throws NullReferenceException.
    /// </summary>
    private GalbeLix.Core.CapNhat.DichVuCapNhat _capNhat = null!;
    /// <summary>Đã chọn «Tải và cài» → khởi động lại để xả DLL vào thư mục app.</summary>
    private bool _dangChoKhoiDongLai;
    /// <summary>Đã bấm X tự do ("Đóng" / "Lưu rồi đóng") — không hỏi lưu lại nữa.</summary>
    private bool _daBanGiao;
    /// <summary>x:Name của ContextMenu soạn tại chỗ.</summary>
    internal const string TenMenuOSoan = "InPlaceContextMenu";
    private TextPointer? _bhDauKhiBamPhai;    // đầu vùng chọn khi bấm phải chuột
    private TextPointer? _bhCuoiKhiBamPhai;   // cuối vùng chọn khi bấm phải chuột
    private bool _dangNapProp;                // gỡ tín hiệu chữ đổi khi phần mềm tự điền
    private GalbeLix.Core.Entities.CadTable? _bangKieuO;
    // Thanh chữ nổi tại vùng soạn thảo.
    internal const string TenThanhChuNoi = "InPlaceFloatBar";
    private Border? _thanhChuNoi;
    private ComboBox? _nStyle, _nFont, _nHeight, _nColor, _nSpacing, _nSymbol, _nList, _nOblique, _nTracking, _nWidth;
    private bool _dangNapThanhNoi;
    private TuDongHoa.NoiUngDungWpf? _noiUngDung;
    private GalbeLix.Core.TuDongHoa.CongTuDongHoa? _cong; // null nếu chưa mở được cổng (cổng bận...)
    /// <summary>
    /// volatile makes each UI-thread write visible to the listener thread without a lock; it does
    /// not make a read followed by a write atomic.
    /// </summary>
    private volatile bool _tinCayCong;   // luôn chỉ đặt trên UI thread; cổng ghi, luồng lắng nghe đọc
    private bool _paletteUiReady;
    private CommandContext? _ctx;
    private bool _cleanScreen;
    private bool _propsVisible = true;
    private bool _propsVisibleBeforeClean = true;
    private bool _propResizing;
    private double _propResizeStartX;
    private double _propResizeStartWidth;
    private string? _lastAutosavePath;
    private string? _lastAutosaveError;
    private bool _documentDirty;
    private bool _suppressDirty;
    private DispatcherTimer? _navIdleTimer;
    private DispatcherTimer? _toolIdleTimer;
    private bool _toolResizing;
    private double _toolResizeStartX;
    private double _toolResizeStartWidth;
    private bool _commandDocked;
    private bool _commandResizing;
    private double _commandResizeStartY;
    private double _commandResizeStartH;
    private MepThanhLenh _commandMep;
    private bool _commandDoiCho;
    private WpfPoint _commandKeoTu;
    private KhungThanhLenh _commandKhungTruoc;
    private KhungThanhLenh? _commandKhungNoi;
    private bool _commandTheoDoiVung;
    private Guid? _fileTabDragId;
    private WpfPoint _fileTabDragStart;
    private bool _fileTabDragging;
    private bool _annoScaleReady;
    private CommandTextWindow? _textWindow;
    private int _ribbonChrome;
    private int _coordDisplay;
    private Vec2? _viTriConTroGanNhat;
    private ICadCommand? _chuOSoan;
    private bool _dangChotOSoan;
    private const double RongOSoanToiThieuPx = 56.0;
    private double? _thuocNhanTaiX;
    private double _thuocRongLucNhan;
    private bool _dangNapThanhChu;
    private object? _tabTruocKhiSoan;
    /// <summary>
    /// A public const is copied into every assembly that reads it, so changing this text needs
    /// those assemblies rebuilt.
    /// </summary>
    public const string InfoCenterGoiY = "Tìm lệnh hoặc chủ đề trợ giúp";
    private WpfPoint? _keoTieuDeTu;
    private int _vpViewIndex;
    private int _dynFocusField;
    private string? _kyTuVuaTuChenVaoOLenh;
    private bool _dangDatChuTuLichSu;
    private bool _dynDongBangTab;
    private long? _lucChayTuGoiY;
    private bool _dangDongBoThuocTinhRibbon;
    private bool _styleCombosLoading;
    private const string DimLayerUseCurrent = "Use Current";
    private HatchDialogSession? _phienSuaHatch;
    private InsertPaletteWindow? _bangKhoi;
    private const int ChiSoLocMau = 3;
    private bool _dangDongBoLopRibbon;
    private bool _uiLangComboReady;
    private LayerPropertiesWindow? _bangLop;
    private WpfPoint? _toolDragOrigin;
    private string? _toolDragPayload;
    private bool _ribbonPaletteChuaDung;
    private bool _ribbonPaletteDaMocHienThi;
    /// <summary>
    /// Static: one value shared by every MainWindow in the process, not one per window.
    /// </summary>
    private static int _daLamNongBoLuu;
    private int _dockPaletteTheHe;
    private int _ribbonPaletteTheHe;
    private bool _khayDangGon;

    // Thời lượng double-click của Windows.
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();
}
