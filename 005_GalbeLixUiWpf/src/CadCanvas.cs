/*
 * A SkiaSharp WPF drawing surface for a CAD document that turns mouse, wheel and key input into
 * camera moves, pick cycling and snap updates. The constructor wires the input handlers. A mouse
 * press starts a pan or orbit drag and captures the mouse, and the matching release ends it and
 * frees the capture. The wheel zooms the camera, or zooms the active paper viewport instead when
 * model space is seen through one. Private fields carry drag, selection and grip state between
 * these handlers, and every redraw request goes through InvalidateCad.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.View;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    /// <summary>
    /// True while a pan drag holds mouse capture; it is set by a middle press, or by a left press
    /// while Settings.PanActive, and cleared on the matching release.
    /// </summary>
    private bool _panning;
    private bool _orbitDragging;
    /// <summary>
    /// Canvas-relative screen position recorded when a pan or orbit drag starts.
    /// </summary>
    private Point _lastPan;
    private Vec2? _cursorWorld;
    private OsnapMode _lastSnapMode;
    private bool _boxSelecting;
    private bool _lassoSelecting;
    private Vec2? _boxStart;
    private Vec2? _boxCurrent;
    private double _boxStartScreenX;
    private double _boxCurrentScreenX;
    private Grip? _activeGrip;
    private Entity? _gripEntity;
    private Entity? _gripBefore;
    private bool _keoLengthen;
    private List<CadDimension>? _gripDims;
    private List<Entity>? _gripDimBefore;
    private IReadOnlyList<(Entity, Entity)>? _gripCauKienTheoLuoi;
    private Vec2? _pendingGripPoint;
    private Point? _gripNhanTai;
    private bool _gripNong;
    private CadBlockReference? _kdChen;
    private BlockParameter? _kdThamSo;
    private Dictionary<string, string>? _kdTruoc;
    private Entity? _kdChenTruoc;
    /// <summary>
    /// Entities found under the last pick when there was more than one; _cycleIndex selects among
    /// them and _cyclePoint is where they were picked, so a new pick near that point steps through
    /// them instead of re-picking.
    /// </summary>
    private List<Entity>? _cycleHits;
    private int _cycleIndex;
    private Vec2? _cyclePoint;
    private List<Vec2>? _keoTuDo;
    private Point _keoTuDoGoc;
    private bool _keoTuDoDangVe;

    private const int MaxOtrackAnchors = 4;

    public const int MauMaySoSanh = 40;

    /// <summary>
    /// Uses MauMaySoSanh (40) as its blue channel, so changing that public constant also changes
    /// this colour.
    /// </summary>
    private static readonly SKColor MauDayThun = new(0xF0, 0xA0, MauMaySoSanh);

    /// <summary>
    /// Runs once, before the first instance is created or any static member is used, so both
    /// registrations are in place before any canvas exists.
    /// </summary>
    static CadCanvas()
    {
        SkiaTextMetrics.DangKy();
        AnhRasterWpf.DangKy();
    }

    public CommandEngine Commands { get; set; } = null!;
    public CommandContext Context { get; set; } = null!;
    public double AnnotateTextHeightMm { get; set; } = 250;
    public ProjectDocument Document { get; set; } = ProjectDocument.CreateDefault();
    public Camera2D Camera { get; } = new();
    public DraftingSettings Settings { get; } = new();
    public SnapEngine Snap { get; } = new();

    /// <summary>Dòng đang gõ dở ở ô nhập động.</summary>
    public string PendingInputText { get; set; } = "";

    /// <summary>Index ô đang gõ dở.</summary>
    public int PendingInputActiveField { get; set; } = -1;
    private readonly List<Vec2> _lassoPoints = [];
    private readonly List<Vec2> _blips = [];
    private readonly List<Vec2> _otrackAnchors = [];
    private bool _twoClickBoxArmed;
    private Point? _khungLenhNhanTai;
    private Entity? _hoverEntity;
    private (Vec2, Vec2)? _hoverTrimRemoved;
    private DateTime _lastWheelRemember;
    private bool _impliedArmed;
    private bool _impliedActive;
    private bool _impliedCopy;
    private Vec2? _impliedOrigin;
    private Point _impliedScreen;
    private List<Entity>? _impliedTargets;
    private List<Entity>? _impliedBefore;
    public event Action<Vec2>? WorldMoved;
    public event Action? DocumentChanged;
    public Func<string, Entity?, bool>? BamDupCoHopThoai { get; set; }

    public static readonly SKColor CanvasBackground = new(30, 38, 43);
    public static readonly SKColor PaperBackground = new(0xD8, 0xD4, 0xCC);
    public event Action<string[]>? FilesDropped;
    private Point? _spReChuotCuoi;
    private Entity? _hoverTipVat;
    private bool _hoverTipHien;
    private Vec2 _hoverTipViTri;
    public int HoverTipDelayMs { get; set; } = 500;
    private DispatcherTimer? _hoverTipDongHo;
    public event Action? RequestProperties;
    public event Action? RequestOptions;
    private ContextMenu? _danhSachHienThi;
    private ContextMenu? _danhSachChoMo;

    public IReadOnlyList<(string Text, string Tag)> HoverTipDong { get; private set; }
        = Array.Empty<(string, string)>();

    private double? _mmGiayMoiPx;
    private readonly List<(Vec2, Vec2)> _wallPlanSegments = new(8);
    private Dictionary<Guid, Aec.Entities.AecElectricalCircuit>? _machTheoId;
    private Aec.Entities.BanDoNhayVuot? _nhayVuot;

    private SKSurface? _nenMat;
    private SKImage? _nenAnh;
    private KhoaAnhNen _nenKhoa;

    private long _phienBanMoHinh;
    private bool _chiLopPhuBan;
    private bool _dangToSangHover;
    private Vec2? _diemDauBatDiem;
    private HoverVong _hoverVong = HoverVong.Loi;
    private const float MinorGridStrokeWidth = 0.45f;
    private const float MajorGridStrokeWidth = 1.0f;

    private const int SauKhoiToiDa = 24;

    private const double DimConstraintOffsetPx = 26.0;

    /// <summary>Số đoạn tối đa khi xẻ cung về nét gẫy.</summary>
    private const int SoDoanCungToiDa = 32;

    /// <summary>Dung sai coi như đã thẳng (theo pixel màn).</summary>
    private const double SaiSoDayCungPx = 0.05;

    private readonly CadLine _nhapNet = new();
    private readonly CadArc _nhapCung = new();
    private readonly CadCircle _nhapTron = new();
    private readonly CadPolyline _nhapDaTuyen = new();
    private readonly CadEllipse _nhapElip = new();
    private readonly CadSpline _nhapSpline = new();
    private readonly CadBlockReference[] _nhapKhoi = new CadBlockReference[25];

    private SKPath? _duongGapKhuc;
    private SKPaint? _butChu;
    private SKFont? _phongChu;
    private SKPathEffect? _dashDemo;

    private SKPathEffect? _dashDashed, _dashCenter;
    private double _dashScale = double.NaN;
    private readonly Dictionary<string, SKPathEffect> _dashDinhNghia = new(StringComparer.Ordinal);
    private double _dashDinhNghiaCam = double.NaN;
    private Dictionary<Guid, Layer>? _layerById;
    private int _mucMoXref;
    private SKColor? _mauEpSoSanh;
    private SKPaint? _entityPaint;
    private Vec2 _cullMin;
    private Vec2 _cullMax;
    private readonly Stopwatch _frameClock = new();
    private readonly GraphicsDegradation _degradation = new();
    private KhoaBangHopBao _khoaBangHopBao;
    private const int SauHopBaoToiDa = 8;
    private long _soLanTinhHopBaoCucBo;
    private KieuTooltip _kdDong = KieuTooltip.MacDinh;
    private KieuTooltip _kdVe = KieuTooltip.MacDinh;

    public CadCanvas()
    {
        // WPF sends keyboard events only to the focused element, so without this the KeyDown
        // handlers below would never run.
        Focusable = true;
        AllowDrop = true;
        MouseMove += OnMouseMove;
        MouseLeftButtonDown += OnLeftDown;
        MouseLeftButtonUp += OnLeftUp;
        // Leaving the canvas ends any freehand drag at the point where the mouse left.
        MouseLeave += (_, e) => ChotDuongKeoTuDo(e.GetPosition(this));
        MouseRightButtonDown += OnRightDown;
        MouseDown += OnMouseDown;
        MouseUp += OnMouseUp;
        MouseWheel += OnWheel;
        KeyDown += OnKeyDown;
        // Both KeyDown handlers run for each key press, in the order they were added.
        KeyDown += OnKeyDownMenu;
        DragOver += OnToolDragOver;
        Drop += OnToolDrop;
    }

    public IReadOnlyList<string> CacOSoDaVe { get; private set; } = Array.Empty<string>();
    private readonly List<string> _osoDangVe = new();
    private readonly Dictionary<(BlockDefinition Def, string Lop), MucHopBao> _hopBaoKhoi = new();

    public void InvalidateCad()
    {
        InvalidateVisual();
    }

    public void ClearBlips()
    {
        // Skips the redraw when there are no blips to remove.
        if (_blips.Count == 0) return;
        _blips.Clear();
        InvalidateCad();
    }

    /// <summary>
    /// Returns the candidate list, and the caller reads _cycleIndex to choose among the hits. If
    /// cycling is on, more than one hit is cached and the new point lies within tol of the cached
    /// point, only the index advances; with three hits, repeated picks go 0, 1, 2, 0. Otherwise it
    /// picks again and resets the index to 0.
    /// </summary>
    private List<Entity> AdvanceCycle(Vec2 point, double tol, bool cyclingEnabled)
    {
        if (cyclingEnabled && _cycleHits is { Count: > 1 } hits && _cyclePoint.HasValue
            && Vec2.Distance(point, _cyclePoint.Value) <= tol)
        {
            _cycleIndex = (_cycleIndex + 1) % hits.Count;
            return hits;
        }
        var picked = SelectionService.PickEntities(Document, point, tol, Settings, false, false, false);
        _cycleIndex = 0;
        // Only multi-hit results are cached; zero or one hit clears the cache, so the next click
        // always re-picks.
        if (cyclingEnabled && picked.Count > 1)
        {
            _cycleHits = picked;
            _cyclePoint = point;
        }
        else
        {
            _cycleHits = null;
            _cyclePoint = null;
        }
        return picked;
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        AnHoverTip();
        if (e.ChangedButton == MouseButton.Middle)
        {
            // A middle double-click zooms to extents instead of panning.
            if (e.ClickCount >= 2)
            {
                // The current view is saved first so a zoom-previous can return to it.
                Camera.History.Remember(Camera);
                if (Settings.TileMode == 0)
                {
                    // In paper layout the extents are all viewport corners plus the fixed
                    // rectangle from (0,0) to (420,297); DefaultIfEmpty adds the origin when there
                    // are no viewports, so the set is never empty.
                    var da = Document.PaperViewports
                        .SelectMany(v => new[] { v.Min, v.Max })
                        .DefaultIfEmpty(new Vec2(0, 0))
                        .Concat(new[] { new Vec2(0, 0), new Vec2(420, 297) });
                    Camera.ZoomExtents(da, ActualWidth, ActualHeight, 0.08, 1.0);
                }
                else
                {
                    Camera.ZoomExtents(DiemKhungNhin.CuaTap(Document, Document.ActiveEntities), ActualWidth, ActualHeight, 0.1, 1000.0);
                }
                InvalidateCad();
                e.Handled = true;
                return;
            }
            // When the middle-button pan setting resolves to 0, the press is left unhandled and no
            // pan starts.
            if (MbuttonpanCommand.ResolveCount(Settings) == 0) return;

            _panning = true;
            _lastPan = e.GetPosition(this);
            // Capture makes moves and the release reach this canvas even outside its bounds, so
            // OnMouseUp can always end the drag.
            CaptureMouse();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Left && Settings.PanActive)
        {
            _panning = true;
            _lastPan = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Left && Settings.OrbitActive)
        {
            _orbitDragging = true;
            _lastPan = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Middle)
        {
            _panning = false;
            ReleaseMouseCapture();
        }
        // A left release ends the pan only while PanActive is still set; a middle release ends it
        // unconditionally.
        if (e.ChangedButton == MouseButton.Left && _panning && Settings.PanActive)
        {
            _panning = false;
            ReleaseMouseCapture();
        }
        if (e.ChangedButton == MouseButton.Left && _orbitDragging)
        {
            _orbitDragging = false;
            ReleaseMouseCapture();
        }
        if (e.ChangedButton == MouseButton.Left && MoDanhSachDangCho()) e.Handled = true;
    }

    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        AnHoverTip();
        var mouse = e.GetPosition(this);
        // The setting is a percentage step: a count of 25 gives factor 1.25, so wheel up scales by
        // 1.25 and wheel down by 1/1.25 = 0.8.
        int count = ZoomfactorCommand.ResolveCount(Settings);
        double factor = 1.0 + count / 100.0;
        bool zoomIn = e.Delta > 0;
        // A ZoomwheelCommand count of 1 reverses the wheel direction.
        if (ZoomwheelCommand.ResolveCount(Settings) == 1) zoomIn = !zoomIn;
        double scaleFactor = zoomIn ? factor : (1.0 / factor);
        // Viewport zoom takes over completely: no camera history entry is saved and the camera
        // scale is left unchanged.
        if (TryZoomActivePaperViewport(mouse.X, mouse.Y, scaleFactor)) return;
        // The view is saved only when more than 400 ms have passed since the last tick, and the
        // timestamp is refreshed on every tick, so continuous scrolling stores a single history
        // entry.
        if ((DateTime.UtcNow - _lastWheelRemember).TotalMilliseconds > 400) Camera.History.Remember(Camera);
        _lastWheelRemember = DateTime.UtcNow;
        Camera.ZoomAt(mouse.X, mouse.Y, ActualWidth, ActualHeight, scaleFactor);
        InvalidateCad();
    }

    /// <summary>
    /// True only in paper layout (TileMode 0) while a paper viewport is active.
    /// </summary>
    private bool IsModelThroughViewport()
        => Settings.TileMode == 0 && Document.ActivePaperViewportId.HasValue;

    private List<Vec2> ModelSnapPoints() => DiemKhungNhin.CuaTap(Document, Document.ActiveEntities).ToList();

    private bool TryZoomActivePaperViewport(double sx, double sy, double factor)
    {
        if (!IsModelThroughViewport()) return false;
        Vec2 world = Camera.ScreenToWorld(sx, sy, ActualWidth, ActualHeight);
        // A message is shown only when the zoom fails and returns non-empty text; either way the
        // canvas redraws and reports the wheel as handled.
        if (!PaperViewports.TryZoomActive(Document, world, factor, ModelSnapPoints(), out string? msg)
            && !string.IsNullOrEmpty(msg)) Context?.Msg(msg);
        InvalidateCad(); return true;
    }

    private bool TryPanActivePaperViewport(double dxScreen, double dyScreen)
    {
        if (!IsModelThroughViewport()) return false;
        // pan-drag theo ảnh = kéo nội dung theo chuột = ngược viewTarget.
        var delta = new Vec2(dxScreen * Camera.Scale, -dyScreen * Camera.Scale);
        // The outcome is ignored; the method redraws and returns true whenever a viewport is
        // active.
        PaperViewports.TryPanActive(Document, delta, ModelSnapPoints(), out _);
        InvalidateCad(); return true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // Passes the left-button state so the shared handler can tell dragging from hovering.
        XuLyReChuot(e.GetPosition(this), e.LeftButton);
    }

    /// <summary>
    /// Lets Tab cycle object-snap candidates by replaying the last mouse position with the left
    /// button released, which recomputes the snap. It returns false, leaving the key unconsumed,
    /// when there is no mouse position yet, osnap is off, a command is picking objects, a box
    /// select, pan or grip drag is running, or Snap.YeuCauTab returns false.
    /// </summary>
    public bool TabXoayVongBatDiem()
    {
        if (_spReChuotCuoi is not { } vt) return false;
        if (!Settings.EffectiveOsnapEnabled || (Commands?.DangChonDoiTuong == true)) return false;
        if (_boxSelecting || _panning || _activeGrip != null) return false;
        if (!Snap.YeuCauTab()) return false;
        XuLyReChuot(vt, MouseButtonState.Released);
        return true;
    }
}
