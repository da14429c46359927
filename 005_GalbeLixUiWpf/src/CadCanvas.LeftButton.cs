/*
 * Handles left mouse press and release on the CAD canvas. A press converts the screen point to
 * world coordinates and snaps it. It then tries, in order: a pending grip or box gesture, viewport
 * or edit double-clicks, the active command, grips and picks, and finally starting a box or lasso.
 * A release finishes whatever gesture the press began: a freehand trim path, a command's implied
 * window, an implied move/copy drag, a grip or handle edit, or a lasso or box selection. State
 * passes between press and release through shared fields, such as the hot-grip flag, recorded
 * screen press points, the implied-drag snapshots, the freehand point list and the box/lasso
 * corners. TryContinueImpliedDrag advances an armed drag and FinishImpliedDrag ends it, so an
 * implied drag needs ArmImpliedDrag before either is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalbeLix.Aec.Commands;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using SkiaSharp.Views.WPF;

namespace GalbeLix.Ui.Wpf;

/// <summary>SKElement vẽ CAD + input.</summary>
public sealed partial class CadCanvas : SKElement
{
    private void OnLeftDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Reads live keyboard state each time it is called, not the modifiers captured with the
        // event.
        bool shiftDown() => System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);
        AnHoverTip();
        Focus();
        var sp = e.GetPosition(this);
        // The unsnapped point is kept for viewport hit tests, box corners and lasso points; the
        // snapped point feeds commands and entity picks.
        Vec2 raw = Camera.ScreenToWorld(sp.X, sp.Y, ActualWidth, ActualHeight);
        // While the command is picking objects, snapping is skipped so the pick lands exactly
        // where the user clicked.
        bool coLoc = Commands is { DangChonDoiTuong: true };
        var snapPt = coLoc ? raw : Snap.Snap(raw, Document, Settings,
            Commands?.Active?.RubberBandFrom, _otrackAnchors, Camera.Scale, HuongPolarGoc());
        if (Commands?.Active is not null && !Commands.DangChonDoiTuong)
        {
            // The active command may adjust the point before it is used, but not while it is
            // picking objects.
            snapPt = Commands.Active.RangBuocDiemChuot(snapPt);
        }
        Snap.XoaTab();
        // Every branch below needs the command context, so without it the click is ignored after
        // clearing the hover tip and taking focus.
        if (Context is null)
        {
            return;
        }
        // A grip clicked without dragging is left in this hot state by the release handler, and
        // the next press ends it. With no command running and VatGripConTrongBanVe true, clearing
        // the flag and consuming the click is all that happens; otherwise HuyKeoGrip is called and
        // the press continues below.
        if (_gripNong)
        {
            if (_kdChen is not null || _activeGrip.HasValue)
            {
                if (Commands?.Active is null && VatGripConTrongBanVe())
                {
                    _gripNong = false;
                    e.Handled = true;
                    return;
                }
                HuyKeoGrip();
            }
        }
        bool boxComplete = false;
        // A second single click of a two-click box commits it at this point, using the screen X to
        // decide direction. A double-click or a running command instead drops the box, and
        // boxComplete records a box ended with no command so the PickDrag-off branch does not
        // reopen one.
        if (_twoClickBoxArmed && _boxSelecting && _boxStart.HasValue)
        {
            if (Commands?.Active is null && e.ClickCount < 2)
            {
                ChotKhungChonCho(raw, sp.X, shiftDown());
                e.Handled = true;
                return;
            }
            boxComplete = Commands?.Active is null;
            HuyKhungChonCho(false);
        }
        // In paper layout, a double-click with no command activates the first viewport containing
        // the point, or returns to paper space if none does.
        if (Settings.TileMode == 0 && e.ClickCount == 2 && Commands?.Active is null)
        {
            PaperViewportStub? hit = null;
            foreach (PaperViewportStub v in Document.PaperViewports)
            {
                // Corners are normalised so viewports stored in either order hit-test alike: Min
                // (10,20), Max (0,0) gives x 0..10, y 0..20, so a click at (5,5) hits.
                double x0 = Math.Min(v.Min.X, v.Max.X), x1 = Math.Max(v.Min.X, v.Max.X);
                double y0 = Math.Min(v.Min.Y, v.Max.Y), y1 = Math.Max(v.Min.Y, v.Max.Y);
                if (raw.X >= x0 && raw.X <= x1 && raw.Y >= y0 && raw.Y <= y1) { hit = v; break; }
            }
            if (hit is not null)
            {
                Document.ActivePaperViewportId = hit.Id;
                // A non-positive viewport scale leaves the document's active scale unchanged.
                if (hit.Scale > 0)
                {
                    Document.ActiveViewportScale = hit.Scale;
                }
                Context?.Msg(hit.Locked ? "MSPACE: viewport active (locked)" : "MSPACE: viewport active (PSPACE / double-click outside to leave)");
            }
            else
            {
                Document.ActivePaperViewportId = null;
                Context?.Msg("PSPACE: paper space");
            }
            DocumentChanged?.Invoke();
            InvalidateCad();
            e.Handled = true;
            return;
        }
        if (e.ClickCount == 2 && Commands is { Active: null } && Settings.DblclkeditCount != 0)
        {
            // PICKBOX in pixels times world-units-per-pixel gives a world radius: scale 0.5 and
            // PickBox 3 give 1.5; PickBox below 1 is treated as 1.
            double r0 = Camera.Scale * Math.Max(1, Settings.PickBox);
            // Prefers the last entity from the first pick; failing that, the second pick is
            // searched for block references that have editable attributes.
            Entity? t = SelectionService.PickEntities(Document, snapPt, r0, Settings, false, false, false)
                .LastOrDefault()
                ?? SelectionService.PickEntities(Document, snapPt, r0, Settings, false, true, false)
                    .OfType<CadBlockReference>().LastOrDefault(b => ThuocTinhBanChen.CoThuocTinhSuaDuoc(Document, b));
            string? cmd = t is null ? null : DoubleClickEdit.CommandFor(t, Document);
            if (cmd is not null && t is not null)
            {
                Document.ClearSelection();
                t.IsSelected = true;
                // The callback may handle the edit itself (returning true); otherwise the edit
                // command starts and receives the clicked point as its first input.
                if (BamDupCoHopThoai?.Invoke(cmd, t) == true)
                {
                    DocumentChanged?.Invoke();
                    InvalidateCad();
                    e.Handled = true;
                    return;
                }
                Commands.TryStart(cmd, Context);
                if (Commands.Active is not null)
                {
                    Commands.SubmitPoint(snapPt, Context);
                }
                DocumentChanged?.Invoke();
                InvalidateCad();
                e.Handled = true;
                return;
            }
        }
        if (Commands?.Active is not null)
        {
            if (Settings.BlipMode)
            {
                _blips.Add(snapPt);
            }
            // Only the four most recent tracking anchors are kept; the oldest is removed first.
            if (Settings.Otrack && Settings.EffectiveOsnapEnabled && !Commands.DangChonDoiTuong)
            {
                _otrackAnchors.Add(snapPt);
                while (_otrackAnchors.Count > 4)
                {
                    _otrackAnchors.RemoveAt(0);
                }
            }
            // Holding Shift asks the command to keep its state across this point.
            bool persist = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            Vec2? wasBox = Commands.GocKhungChonNgam;
            Commands.SubmitPoint(snapPt, Context, persist);
            // An osnap override lasts for one point only.
            Settings.OsnapOverride = null;
            // The screen press point is remembered only when this point opened the command's
            // implied selection window, so the release handler can turn a drag into the opposite
            // corner.
            _khungLenhNhanTai = wasBox is null && Commands.GocKhungChonNgam is not null ? sp : null;
            // Lệnh cắt/giãn nhận đường kéo tự do: điểm bấm là điểm đầu đường kéo.
            if (Commands.Active is TrimExtendCommandBase { NhanKeoTuDo: true })
            {
                _keoTuDo = new List<Vec2> { raw };
                _keoTuDoGoc = sp;
                _keoTuDoDangVe = false;
            }
            DocumentChanged?.Invoke();
            InvalidateCad();
            return;
        }
        // Ngưỡng pick 10px ở view-space
        double grabRadiusWorld = Camera.Scale * 10;
        // Handles take precedence over ordinary grips; the press point is kept only when a handle
        // drag actually began, so release can tell click from drag.
        if (ThuBamTayCamKhoiDong(snapPt, grabRadiusWorld))
        {
            _gripNhanTai = _kdChen is null ? null : sp;
            _gripNong = false;
            e.Handled = true;
            return;
        }
        // Grips are hit-tested only while they are shown for the selection; a hit starts a drag,
        // captures the mouse and records the press point for the click-versus-drag check on
        // release.
        Grip? grip = GripDangHienChoTapChon() ? SelectionService.HitGrip(Document, snapPt, grabRadiusWorld) : null;
        if (grip is { } hitGrip)
        {
            BatDauKeoGrip(hitGrip);
            _gripNhanTai = sp;
            _gripNong = false;
            CaptureMouse();
            e.Handled = true;
            return;
        }
        // PICKBOX pixel → bán kính đo trên tọa độ vẽ. Dùng ở mọi nhánh pick đơn bên dưới.
        double pickRadiusWorld = Camera.Scale * Math.Max(1, Settings.PickBox);

        // SELECTIONCYCLING: danh sách chồng + chỉ số bước click lặp tại chỗ.
        List<Entity> cycleList = AdvanceCycle(snapPt, pickRadiusWorld,
            (uint)Settings.SelectionCycling != 0U);
        Entity? entity = null;
        if (cycleList.Count > 0)
        {
            // With cycling on and overlaps, the entry at the current cycle index is chosen; the
            // message is 1-based, so index 1 of 3 shows 2/3. Otherwise the last entry is taken.
            if (Settings.SelectionCycling != SelectionCycling.Off && cycleList.Count > 1)
            {
                entity = cycleList[_cycleIndex];
                if (Settings.SelectionCycling == SelectionCycling.CommandLine && Context is not null)
                {
                    Context.Msg($"SELECTIONCYCLING: {cycleList.Count} chồng — chọn {_cycleIndex + 1}/{cycleList.Count}");
                }
            }
            else
            {
                entity = cycleList[^1];
            }
        }
        if (entity is not null)
        {
            bool ctrl = shiftDown();
            // PickAdd on: a plain click adds, Shift subtracts. PickAdd off: a plain click
            // replaces, Shift adds.
            SelectionMode mode = Settings.PickAdd
                ? (ctrl ? SelectionMode.Subtract : SelectionMode.Add)
                : (ctrl ? SelectionMode.Add : SelectionMode.Replace);
            SelectionService.SelectWithGroupExpand(Document, entity, mode, Settings);
            // Only a plain click that leaves the entity selected with no command running arms an
            // implied drag of the selection.
            if (!ctrl && Commands?.Active is null && entity.IsSelected)
            {
                ArmImpliedDrag(snapPt, sp);
            }
            DocumentChanged?.Invoke();
            InvalidateCad();
            return;
        }

        // With PickAuto off, clicking empty space clears the selection unless Shift is held, and
        // no box starts.
        if (!Settings.PickAuto)
        {
            if (!shiftDown())
            {
                Document.ClearSelection();
            }
            DocumentChanged?.Invoke();
            InvalidateCad();
            return;
        }
        // With PickDrag off, an empty click starts a two-click box whose opposite corner comes
        // from a later click or a release beyond the drag threshold.
        if (!Settings.PickDrag)
        {
            if (boxComplete)
            {
                e.Handled = true;
                InvalidateCad();
                return;
            }
            _twoClickBoxArmed = true;
            _boxSelecting = true;
            _boxStart = raw;
            _boxCurrent = raw;
            _boxStartScreenX = sp.X;
            _boxCurrentScreenX = sp.X;
            if (!shiftDown())
            {
                Document.ClearSelection();
            }
            e.Handled = true;
            InvalidateCad();
            return;
        }
        // With PickDrag on, press-and-drag draws a lasso from the unsnapped point; the start
        // screen X is kept to choose window or crossing on release.
        _twoClickBoxArmed = false;
        _lassoSelecting = true;
        _lassoPoints.Clear();
        _lassoPoints.Add(raw);
        _boxStartScreenX = sp.X;
        _boxCurrentScreenX = sp.X;
        if (!shiftDown())
        {
            Document.ClearSelection();
        }
        CaptureMouse();
        e.Handled = true;
    }


    /// <summary>
    /// Snapshots the current selection as drag targets; nothing moves until the pointer leaves the
    /// 5-pixel dead zone in TryContinueImpliedDrag.
    /// </summary>
    private void ArmImpliedDrag(Vec2 origin, Point screen)
    {
        _impliedArmed = true;
        _impliedActive = false;
        _impliedCopy = false;
        _impliedOrigin = origin;
        _impliedScreen = screen;
        _impliedTargets = Document.SelectedEntities().ToList();
        _impliedBefore = null;
        CaptureMouse();
    }


    /// <summary>
    /// Returns false when no drag is armed, so the caller can handle the move in other ways;
    /// otherwise it consumes the move.
    /// </summary>
    private bool TryContinueImpliedDrag(Point sp, Vec2 raw, DraftingSettings settings)
    {
        if (!_impliedArmed && !_impliedActive) return false;
        if (_impliedOrigin is not { } origin) return false;
        if (!_impliedActive)
        {
            // The dead zone is measured as the sum of the x and y distances: moving by (3,2) is 5
            // and stays armed; only the cursor position is reported.
            if (Math.Abs(sp.X - _impliedScreen.X) + Math.Abs(sp.Y - _impliedScreen.Y) <= 5) { _cursorWorld = raw; _lastSnapMode = OsnapMode.None; WorldMoved?.Invoke(raw); return true; }
            _impliedActive = true;
            // Ctrl held at the moment the drag starts chooses copy; the clones are added to the
            // document and become the targets, and the originals stay put.
            _impliedCopy = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            var list = _impliedTargets ?? Document.SelectedEntities().ToList();
            if (_impliedCopy)
            {
                var copies = new List<Entity>();
                foreach (var e in list) { var c = e.CloneEntity(); Document.AddEntity(c); copies.Add(c); }
                _impliedTargets = copies;
            }
            else _impliedTargets = list;
            // Geometry at drag start is snapshotted so each move can restore it and apply the
            // whole offset from the origin, so offsets never accumulate.
            _impliedBefore = _impliedTargets.Select(t => t.CloneEntity()).ToList();
            Cursor = Cursors.SizeAll;
        }
        if (_impliedTargets is null || _impliedBefore is null) return true;
        // Snaps with the drag origin as base point and polar angle 0.
        var target = Snap.Snap(raw, Document, settings, origin, null, Camera.Scale, 0d);
        var delta = target - origin;
        for (int i = 0; i < _impliedTargets.Count; i++) { EntityGeometry.CopyGeom(_impliedBefore[i], _impliedTargets[i]); _impliedTargets[i].Transform(p => p + delta); }
        Document.InvalidateSpatialIndex();
        _cursorWorld = target; _lastSnapMode = OsnapMode.None; WorldMoved?.Invoke(target); InvalidateCad();
        return true;
    }


    private void FinishImpliedDrag()
    {
        // A drag that was only armed, with no movement beyond the threshold, skips straight to the
        // reset below.
        if (_impliedActive && Context is not null && _impliedTargets is { Count: > 0 } targets && _impliedBefore is { Count: > 0 } befores)
        {
            var afters = targets.Select(t => t.CloneEntity()).ToList();
            bool changed = false;
            // A change is detected by comparing each entity's first snap point before and after,
            // with a 1e-6 tolerance; entities with no snap points compare default against default
            // and count as unchanged.
            for (int i = 0; i < targets.Count && i < befores.Count; i++)
                if (Vec2.Distance(afters[i].GetSnapPoints().FirstOrDefault(), befores[i].GetSnapPoints().FirstOrDefault()) > 1e-6) changed = true;
            if (changed)
            {
                if (_impliedCopy) CopyCommand.FinalizeSession(Context, targets);
                else
                {
                    // The undo entry holds the before and after clones and copies their geometry
                    // back into the same target objects in both directions.
                    Context.Undo.Push(new LambdaUndo("MOVE", () => { for (int i = 0; i < targets.Count && i < befores.Count; i++) EntityGeometry.CopyGeom(befores[i], targets[i]); Document.InvalidateSpatialIndex(); Context.Redraw(); }, () => { for (int i = 0; i < targets.Count && i < afters.Count; i++) EntityGeometry.CopyGeom(afters[i], targets[i]); Document.InvalidateSpatialIndex(); Context.Redraw(); }));
                    Context.Msg($"MOVE: {targets.Count}");
                }
            }
            else if (_impliedCopy)
                Document.RemoveEntities(targets, false);
        }
        // State is reset in every case, so a plain click on a selected entity ends here too.
        _impliedArmed = false; _impliedActive = false; _impliedCopy = false; _impliedOrigin = null; _impliedTargets = null; _impliedBefore = null;
        Cursor = Cursors.None;
        if (IsMouseCaptured) ReleaseMouseCapture();
        DocumentChanged?.Invoke(); InvalidateCad();
    }


    private void ChotDuongKeoTuDo(Point? diemCuoi)
    {
        // State is cleared before applying, so a path is committed at most once.
        if (_keoTuDo is null) return;
        var dem = _keoTuDo;
        bool dangVe = _keoTuDoDangVe;
        _keoTuDo = null;
        _keoTuDoDangVe = false;
        // The path is applied only if drawing actually began and a trim/extend command is still
        // active. The release point is appended, and at least two points (press plus release) are
        // required.
        if (dangVe && Commands?.Active is TrimExtendCommandBase keo && Context is not null)
        {
            if (diemCuoi is { } dc) dem.Add(Camera.ScreenToWorld(dc.X, dc.Y, ActualWidth, ActualHeight));
            if (dem.Count >= 2)
            {
                keo.ApDungDuongKeoTuDo(dem, Context);
                Document.InvalidateSpatialIndex();
                DocumentChanged?.Invoke();
            }
        }
        InvalidateCad();
    }

    private void OnLeftUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Release handling follows the same priority as the gestures a press can begin; the first
        // one pending consumes the release.
        if (_keoTuDo is not null) { ChotDuongKeoTuDo(e.GetPosition(this)); return; }
        if (_khungLenhNhanTai is { } nhan)
        {
            _khungLenhNhanTai = null;
            var nha = e.GetPosition(this);
            var kt = nha - nhan;
            // Only a release beyond the system drag distance submits the opposite corner; a
            // shorter movement submits nothing here.
            if ((Math.Abs(kt.X) >= SystemParameters.MinimumHorizontalDragDistance || Math.Abs(kt.Y) >= SystemParameters.MinimumVerticalDragDistance)
                && Commands?.GocKhungChonNgam is not null && Context is not null)
            {
                Commands.SubmitPoint(Camera.ScreenToWorld(nha.X, nha.Y, ActualWidth, ActualHeight), Context);
                DocumentChanged?.Invoke();
                InvalidateCad();
            }
            return;
        }
        if (_impliedArmed || _impliedActive) { FinishImpliedDrag(); return; }
        if (_kdChen is not null || _activeGrip.HasValue)
        {
            if (_gripNhanTai is { } diemNhan)
            {
                _gripNhanTai = null;
                var ketKeo = e.GetPosition(this) - diemNhan;
                // A release within the drag distance counts as a click: the grip or handle stays
                // active in the hot state and the edit waits for the next press.
                if (Math.Abs(ketKeo.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(ketKeo.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    _gripNong = true;
                    if (_kdChen is null) Context?.Msg("GRIP: rê chuột tới chỗ mới rồi bấm trái để chốt, Esc để huỷ.");
                    else Context?.Msg($"Tay cầm \"{_kdThamSo?.Name}\": rê chuột tới chỗ mới rồi bấm trái để chốt, Esc để huỷ.");
                    e.Handled = true;
                    return;
                }
            }
        }
        _gripNhanTai = null;
        _gripNong = false;
        if (_kdChen is not null)
        {
            // The handle edit is committed against its earlier values, or an empty set if none
            // were recorded.
            ChotTayCamKhoiDong(_kdChen, _kdTruoc ?? new Dictionary<string, string>());
            _kdChen = null;
            _kdThamSo = null;
            _kdTruoc = null;
            _kdChenTruoc = null;
            Document.InvalidateSpatialIndex();
            ReleaseMouseCapture();
            DocumentChanged?.Invoke();
            InvalidateCad();
            return;
        }
        if (_activeGrip.HasValue)
        {
            // A grip point still pending is applied before the after-state is cloned, so undo
            // captures the final geometry.
            if (_pendingGripPoint is { } point && _gripEntity is not null)
            {
                ApplyGripPoint(_gripEntity, point);
                _pendingGripPoint = null;
            }
            var gripEntity = _gripEntity;
            if (gripEntity is not null && _gripBefore is not null && Context is not null)
            {
                // For centreline entities, hosted dimensions are first synced to the new end
                // points, and one undo step restores both the entity and those dimensions.
                if (gripEntity is IHasCenterline wall
                    && _gripBefore is IHasCenterline oldWall)
                {
                    HostedDimensionSync.SyncFullLength(Document, wall.Id,
                        oldWall.Start, oldWall.End, wall.Start, wall.End);
                    var after = gripEntity.CloneEntity();
                    var dims = _gripDims ?? new List<CadDimension>();
                    var beforeDims = _gripDimBefore ?? new List<Entity>();
                    var afterDims = dims.Select(d => d.CloneEntity()).ToList();
                    var before = _gripBefore;
                    Context.Undo.Push(new LambdaUndo("GRIP",
                        () => { EntityGeometry.CopyGeom(before, gripEntity); EntityGeometry.CopyAll(beforeDims, dims); Context.Redraw(); },
                        () => { EntityGeometry.CopyGeom(after, gripEntity); EntityGeometry.CopyAll(afterDims, dims); Context.Redraw(); }));
                }
                else
                {
                    // The undo group is closed in finally so it stays balanced even if committing
                    // throws.
                    Context.Undo.BeginGroup();
                    try
                    {
                        Entity after = gripEntity.CloneEntity();
                        Context.PushGeometryUndo(gripEntity, _gripBefore, after, "GRIP");
                        LuoiTrucKeoGrip.Chot(Context, gripEntity, _gripCauKienTheoLuoi, "GRIP");
                    }
                    finally
                    {
                        Context.Undo.EndGroup("GRIP");
                    }
                }
            }
            Document.InvalidateSpatialIndex();
            _activeGrip = null;
            _gripEntity = null;
            _gripBefore = null;
            _gripDims = null;
            _gripDimBefore = null;
            _gripCauKienTheoLuoi = null;
            ReleaseMouseCapture();
            DocumentChanged?.Invoke();
            InvalidateCad();
            return;
        }
        if (_lassoSelecting)
        {
            // Fewer than three points cannot enclose an area, so the selection is left unchanged.
            if (_lassoPoints.Count >= 3)
            {
                SelectionMode mode = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)
                    ? SelectionMode.Add
                    : SelectionMode.Replace;
                // Dragging rightwards selects only whole entities; leftwards selects by crossing.
                // A start at x=100 and end at x=250 requires whole entities.
                bool requireWholeEntity = _boxCurrentScreenX >= _boxStartScreenX;
                SelectionService.SelectByLasso(Document, _lassoPoints, mode, requireWholeEntity, Settings);
            }
            _lassoSelecting = false;
            _lassoPoints.Clear();
            ReleaseMouseCapture();
            DocumentChanged?.Invoke();
            InvalidateCad();
        }
        else if (_boxSelecting && _boxStart.HasValue && _boxCurrent.HasValue)
        {
            var sp = e.GetPosition(this);
            _boxCurrent = Camera.ScreenToWorld(sp.X, sp.Y, ActualWidth, ActualHeight);
            _boxCurrentScreenX = sp.X;
            double dx = Math.Abs(_boxCurrent.Value.X - _boxStart.Value.X);
            double dy = Math.Abs(_boxCurrent.Value.Y - _boxStart.Value.Y);
            // Movement beyond 4 pixels (in world units) commits the box; a smaller move keeps a
            // two-click box waiting for the opposite corner, and otherwise cancels the box.
            if (dx > Camera.Scale * 4 || dy > Camera.Scale * 4)
            {
                ChotKhungChonCho(_boxCurrent.Value, sp.X, Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift));
            }
            else if (_twoClickBoxArmed)
            {
                Context?.Msg("Chỉ góc đối diện:");
                InvalidateCad();
            }
            else
            {
                _boxSelecting = false;
                _boxStart = null;
                _boxCurrent = null;
                ReleaseMouseCapture();
                DocumentChanged?.Invoke();
                InvalidateCad();
            }
        }
    }
}
