using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Ui;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    private void ChotKhungChonCho(Vec2 gocDoiDien, double gocDoiDienManHinhX, bool shift)
    {
        // With no stored start corner no selection is made, but the box state below is still
        // cleared and listeners are still notified. The direction flag compares screen X
        // positions: a start at X 100 and an opposite corner at X 250 passes true, and an opposite
        // corner at X 40 passes false. Holding Shift removes the boxed entities from the
        // selection; otherwise they replace it.
        if (_boxStart is Vec2 start)
        {
            var mode = shift ? SelectionMode.Remove : SelectionMode.Replace;
            SelectionService.SelectByRect(Document, start, gocDoiDien, mode, gocDoiDienManHinhX >= _boxStartScreenX, Settings);
        }
        // All four box fields are reset together so the next left click starts a new box instead
        // of continuing this one.
        _twoClickBoxArmed = false;
        _boxSelecting = false;
        _boxStart = null;
        _boxCurrent = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        DocumentChanged?.Invoke();
        InvalidateCad();
    }

    /// <summary>
    /// Returns false and changes nothing when no box is armed or being dragged. Otherwise it clears
    /// the same fields as ChotKhungChonCho but selects nothing, does not release mouse capture and
    /// does not raise DocumentChanged. baoHuy only controls whether "*Hủy*" is printed.
    /// </summary>
    private bool HuyKhungChonCho(bool baoHuy)
    {
        if (!_twoClickBoxArmed && !_boxSelecting) return false;
        _twoClickBoxArmed = false;
        _boxSelecting = false;
        _boxStart = null;
        _boxCurrent = null;
        if (baoHuy) Context?.Msg("*Hủy*");
        InvalidateCad();
        return true;
    }

    /// <summary>
    /// Set true only while OnKeyDownMenu calls OnRightDown. Shift is still held during Shift+F10,
    /// so this flag stops that key press from opening the osnap override menu.
    /// </summary>
    private bool _menuTuBanPhim;

    /// <summary>
    /// Branches are tried in order, and each marks the event handled. Shift opens the osnap
    /// override menu. Otherwise, a grip hit with no active command opens the grip menu. Otherwise,
    /// RightClickMode "Enter" submits Enter. Anything else opens the context menu.
    /// </summary>
    private void OnRightDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Context == null || Commands == null) return;
        if (!_menuTuBanPhim
            && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)
            || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift)))
        {
            ShowOsnapOverrideMenu();
            e.Handled = true;
            return;
        }
        var p = e.GetPosition(this);
        // The grip hit tolerance is ten screen pixels in world units. For example, Camera.Scale
        // 0.5 gives a radius of 5.
        var world = Camera.ScreenToWorld(p.X, p.Y, ActualWidth, ActualHeight);
        if (Commands.Active == null && GripDangHienChoTapChon()
            && SelectionService.HitGrip(Document, world, Camera.Scale * 10) is { } gripHit)
        {
            ShowGripMenu(gripHit);
            e.Handled = true;
            return;
        }
        // A null setting counts as "ContextMenu". The comparison ignores case, so "enter" and
        // "ENTER" also submit Enter.
        var mode = Settings.RightClickMode ?? "ContextMenu";
        if (string.Equals(mode, "Enter", StringComparison.OrdinalIgnoreCase))
        {
            Commands.SubmitEnter(Context);
            DocumentChanged?.Invoke();
            e.Handled = true;
            return;
        }
        // Cả lệnh lẫn không lệnh đều mở MENU NGỮ CẢNH (để người dùng chọn lại
        // lệnh đã chạy gần đây), bỏ Enter-tắt-lệnh.
        DungMenuNguCanh().IsOpen = true;
        e.Handled = true;
        DocumentChanged?.Invoke();
    }

    /// <summary>
    /// Builds a new menu on every call, so enabled states and recent names reflect the moment of
    /// the right click. Commands is dereferenced with "!", so callers must check it for null first,
    /// as OnRightDown does.
    /// </summary>
    internal System.Windows.Controls.ContextMenu DungMenuNguCanh()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        if (Commands!.Active != null)
        {
            menu.Items.Add(MakeMenu("Enter / Confirm", () => Commands.SubmitEnter(Context!)));
            menu.Items.Add(MakeMenu("Cancel (Esc)", () => Commands.Cancel(Context!)));
            menu.Items.Add(new System.Windows.Controls.Separator());
            // The apostrophe-prefixed names are passed to TryStart unchanged while another command
            // is still active.
            menu.Items.Add(MakeMenu("'ZOOM Extents", () => Commands.TryStart("'ZOOM E", Context!)));
            menu.Items.Add(MakeMenu("'PAN", () => Commands.TryStart("'PAN", Context!)));
        }
        else
        {
            var hasSelection = Document.SelectedEntities().Any();
            // Only the newest history name is used for the label. The Repeat item itself calls
            // SubmitEnter rather than TryStart with that name.
            var recent = CommandHistoryCursor.RecentCommands(Commands.History, 1).FirstOrDefault();
            if (recent is { Length: > 0 })
                menu.Items.Add(MakeMenu("Repeat " + recent, () => Commands.SubmitEnter(Context!)));
            var recentInput = new System.Windows.Controls.MenuItem { Header = "Recent Input" };
            // Asks for six recent names. Each lambda captures its own loop variable, so each item
            // starts its own command.
            foreach (var name in CommandHistoryCursor.RecentCommands(Commands.History, 6))
                recentInput.Items.Add(MakeMenu(name, () => Commands.TryStart(name, Context!)));
            // The submenu stays visible but disabled when the history yields no names.
            recentInput.IsEnabled = recentInput.Items.Count > 0;
            menu.Items.Add(recentInput);
            if (hasSelection) menu.Items.Add(new System.Windows.Controls.Separator());

            var clipboard = new System.Windows.Controls.MenuItem { Header = "Clipboard" };
            // Cut, Copy and Copy with Base Point need a selection, but Paste is always enabled.
            // Gesture strings are labels only; MakeMenu binds no keys.
            clipboard.Items.Add(MakeMenu("Cut", () => Commands.TryStart("CUTCLIP", Context!), "Ctrl+X", hasSelection));
            clipboard.Items.Add(MakeMenu("Copy", () => Commands.TryStart("COPYCLIP", Context!), "Ctrl+C", hasSelection));
            clipboard.Items.Add(MakeMenu("Copy with Base Point", () => Commands.TryStart("COPYBASE", Context!), "Ctrl+Shift+C", hasSelection));
            clipboard.Items.Add(MakeMenu("Paste", () => Commands.TryStart("PASTECLIP", Context!), "Ctrl+V"));
            menu.Items.Add(clipboard);

            var isolate = new System.Windows.Controls.MenuItem { Header = "Isolate" };
            isolate.Items.Add(MakeMenu("Isolate Objects", () => Commands.TryStart("ISOLATEOBJECTS", Context!)));
            isolate.Items.Add(MakeMenu("Hide Objects", () => Commands.TryStart("HIDEOBJECTS", Context!)));
            isolate.Items.Add(MakeMenu("End Object Isolation", () => Commands.TryStart("UNISOLATEOBJECTS", Context!)));
            menu.Items.Add(isolate);
            menu.Items.Add(new System.Windows.Controls.Separator());

            if (hasSelection)
            {
                // Erase starts the ERASE command and then submits Enter as a second step, in that
                // order, within one click.
                menu.Items.Add(MakeMenu("Erase", () => { Commands.TryStart("ERASE", Context!); Commands.SubmitEnter(Context!); }));
                menu.Items.Add(MakeMenu("Move", () => Commands.TryStart("MOVE", Context!)));
                menu.Items.Add(MakeMenu("Copy Selection", () => Commands.TryStart("COPY", Context!)));
                menu.Items.Add(MakeMenu("Scale", () => Commands.TryStart("SCALE", Context!)));
                menu.Items.Add(MakeMenu("Rotate", () => Commands.TryStart("ROTATE", Context!)));
                var drawOrder = new System.Windows.Controls.MenuItem { Header = "Draw Order" };
                // Each pair holds a header and the letter submitted to DRAWORDER. The letter is
                // sent only when TryStart returns true, so a refused start sends no stray text.
                foreach (var (header, chu) in new[]
                {
                    ("Bring to Front", "F"), ("Send to Back", "B"),
                    ("Bring Above Objects", "A"), ("Send Under Objects", "U")
                })
                    drawOrder.Items.Add(MakeMenu(header, () =>
                    {
                        if (Commands.TryStart("DRAWORDER", Context!)) Commands.SubmitText(chu, Context!);
                    }));
                menu.Items.Add(drawOrder);

                var group = new System.Windows.Controls.MenuItem { Header = "Group" };
                group.Items.Add(MakeMenu("Group", () => Commands.TryStart("GROUP", Context!)));
                group.Items.Add(MakeMenu("Ungroup", () => Commands.TryStart("UNGROUP", Context!)));
                menu.Items.Add(group);
                menu.Items.Add(new System.Windows.Controls.Separator());
                menu.Items.Add(MakeMenu("Add Selected", () => Commands.TryStart("ADDSELECTED", Context!)));
                menu.Items.Add(MakeMenu("Select Similar", () => Commands.TryStart("SELECTSIMILAR", Context!)));
                // Clears the selection directly without starting a command, then refreshes
                // listeners and the canvas.
                menu.Items.Add(MakeMenu("Deselect All", () => { Document.ClearSelection(); DocumentChanged?.Invoke(); InvalidateCad(); }));
            }
            else
            {
                // The enabled state is read once, when the menu is built. The click handler checks
                // CanUndo or CanRedo again before acting. Undo shows no gesture text, while Redo
                // shows Ctrl+Y.
                menu.Items.Add(MakeMenu("Undo", () => { if (Context?.Undo.CanUndo ?? false) Context.Undo.Undo(); DocumentChanged?.Invoke(); InvalidateCad(); }, null, Context?.Undo.CanUndo ?? false));
                menu.Items.Add(MakeMenu("Redo", () => { if (Context?.Undo.CanRedo ?? false) Context.Undo.Redo(); DocumentChanged?.Invoke(); InvalidateCad(); }, "Ctrl+Y", Context?.Undo.CanRedo ?? false));
                menu.Items.Add(MakeMenu("Pan", () => Commands.TryStart("PAN", Context!)));
                menu.Items.Add(MakeMenu("Zoom", () => Commands.TryStart("ZOOM", Context!)));
            }
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(MakeMenu("Quick Select...", () => Commands.TryStart("QSELECT", Context!)));
            menu.Items.Add(MakeMenu("QuickCalc", () => Commands.TryStart("QUICKCALC", Context!)));
            menu.Items.Add(MakeMenu("Count", () => Commands.TryStart("COUNT", Context!)));
            menu.Items.Add(MakeMenu("Find...", () => Commands.TryStart("FIND", Context!)));
            // The last item depends on the selection: Properties when something is selected,
            // otherwise Options.
            menu.Items.Add(hasSelection
                ? MakeMenu("Properties", () => RequestProperties?.Invoke())
                : MakeMenu("Options...", () => RequestOptions?.Invoke()));
        }
        return menu;
    }

    private void OnKeyDownMenu(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (Context == null || Commands == null) return;
        // Phím Apps hoặc Shift+F10 mở menu ngữ cảnh như bấm chuột phải
        // (F10 đến dưới dạng phím hệ thống).
        var phim = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
        // Keys arriving as Key.System are resolved through SystemKey, so F10 is recognised. The
        // Apps key opens the menu on its own, while F10 also needs Shift.
        bool moMenu = phim == System.Windows.Input.Key.Apps
            || (phim == System.Windows.Input.Key.F10 && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0);
        if (!moMenu) return;
        // Focus moves to the canvas before the menu opens.
        Focus();
        // A synthetic right-button event lets the keyboard path reuse OnRightDown unchanged. The
        // finally block resets _menuTuBanPhim even if opening the menu throws.
        var fakeRightArgs = new System.Windows.Input.MouseButtonEventArgs(
            System.Windows.Input.Mouse.PrimaryDevice,
            Environment.TickCount,
            System.Windows.Input.MouseButton.Right) { RoutedEvent = MouseRightButtonDownEvent, Source = this };
        _menuTuBanPhim = true;
        try { OnRightDown(this, fakeRightArgs); }
        finally { _menuTuBanPhim = false; }
        e.Handled = true;
    }

    /// <summary>
    /// Snapshots everything a grip drag may need before any geometry moves: the entity, its clone,
    /// grid-axis members and hosted dimensions. First throws if no active entity has grip.EntityId.
    /// </summary>
    private void BatDauKeoGrip(Grip grip)
    {
        _activeGrip = grip;
        // Anchors and extension snap points from an earlier drag are cleared so they do not carry
        // into this one.
        _otrackAnchors.Clear();
        Snap.NetNhatExt.Clear();
        _gripEntity = Document.ActiveEntities.First(x => x.Id == grip.EntityId);
        _gripBefore = _gripEntity.CloneEntity();
        _keoLengthen = false;
        // Rule 15: chụp các cấu kiện theo lưới trục của đối tượng TRƯỚC khi kéo
        // (xem LuoiTrucKeoGrip).
        _gripCauKienTheoLuoi = Aec.Commands.LuoiTrucKeoGrip.BatDau(_gripEntity, Document.ActiveEntities);
        // Neo KD nối CHÍNH tường đang kéo: chụp TRƯỚC kéo.
        if (_gripEntity is IHasCenterline c)
        {
            // Only entities with a centerline collect hosted linear dimensions, queried with one
            // (id, start, end) tuple. The clones capture those dimensions before the drag changes
            // them.
            _gripDims = HostedDimensionSync.HostedLinear(Document,
                new[] { (c.Id, c.Start, c.End) });
            _gripDimBefore = _gripDims.Select(d => d.CloneEntity()).ToList();
        }
        else
        {
            _gripDims = null;
            _gripDimBefore = null;
        }
    }

    /// <summary>
    /// The grip menu opens instead of the general menu when a right click lands on a grip with no
    /// active command running.
    /// </summary>
    private void ShowGripMenu(Grip grip)
    {
        var menu = new System.Windows.Controls.ContextMenu();
        menu.Items.Add(MakeMenu("Stretch", () =>
        {
            // Stretch begins the drag with the same snapshot as a normal grip drag, then captures
            // the mouse so moves and the confirming left click reach the canvas.
            BatDauKeoGrip(grip);
            CaptureMouse();
            _gripNhanTai = null;
            _gripNong = true;
            Context?.Msg("GRIP Stretch: rê chuột để kéo, bấm trái để chốt, Esc để huỷ.");
            InvalidateCad();
        }));
        // The other items start their commands by name, without passing the grip.
        menu.Items.Add(MakeMenu("Move", () => { Commands?.TryStart("MOVE", Context!); }));
        menu.Items.Add(MakeMenu("Rotate", () => { Commands?.TryStart("ROTATE", Context!); }));
        menu.Items.Add(MakeMenu("Scale", () => { Commands?.TryStart("SCALE", Context!); }));
        menu.Items.Add(MakeMenu("Mirror", () => { Commands?.TryStart("MIRROR", Context!); }));
        menu.Items.Add(new System.Windows.Controls.Separator());
        menu.Items.Add(MakeMenu("Properties", () => RequestProperties?.Invoke()));
        menu.IsOpen = true;
        DocumentChanged?.Invoke();
    }

    /// <summary>
    /// Builds one menu item. The gesture text is only displayed, and a click runs the action with
    /// no arguments.
    /// </summary>
    private static System.Windows.Controls.MenuItem MakeMenu(string header, Action action, string? phim = null, bool enabled = true)
    {
        var item = new System.Windows.Controls.MenuItem { Header = header, IsEnabled = enabled };
        if (phim != null) item.InputGestureText = phim;
        item.Click += (_, _) => action();
        return item;
    }

    private void ShowOsnapOverrideMenu()
    {
        var menu = new System.Windows.Controls.ContextMenu();
        // Copies the mode into a local so each lambda applies its own entry. Picking a mode also
        // turns OsnapEnabled on.
        foreach (var item in OsnapModeCatalog.Live)
        {
            var mode = item.Mode;
            menu.Items.Add(MakeMenu(item.Code + "  " + item.Label, () =>
            {
                Settings.OsnapOverride = mode;
                Settings.OsnapEnabled = true;
                Context?.Msg("<Osnap override: " + item.Code + ">");
                InvalidateCad();
            }));
        }
        menu.Items.Add(new System.Windows.Controls.Separator());
        // NON sets the override to OsnapMode.None and leaves OsnapEnabled unchanged. This differs
        // from the null that HuyThaoTacDangDoTrenVungVe writes.
        menu.Items.Add(MakeMenu("NON  None", () =>
        {
            Settings.OsnapOverride = OsnapMode.None;
            Context?.Msg("<Osnap override: NON>");
            InvalidateCad();
        }));
        menu.IsOpen = true;
    }

    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (Context == null || Commands == null) return;

        // Enter and Space both submit Enter. Other keys are not marked handled, but every key
        // press still triggers a redraw and DocumentChanged.
        switch (e.Key)
        {
            case System.Windows.Input.Key.Enter:
            case System.Windows.Input.Key.Space:
                Commands.SubmitEnter(Context);
                e.Handled = true;
                break;
        }
        InvalidateCad();
        DocumentChanged?.Invoke();
    }

    /// <summary>Huỷ thao tác đang dở trên vùng vẽ (kéo grip, khung chọn), bỏ osnap override;
    /// trả true nếu có thao tác bị huỷ.</summary>
    public bool HuyThaoTacDangDoTrenVungVe()
    {
        // Both cancel calls are stored in locals before the OR, so a cancelled grip drag does not
        // skip cancelling the box through short-circuiting.
        var dangKeoGrip = HuyKeoGrip();
        var dangChonKhung = HuyKhungChonCho(baoHuy: true);
        _khungLenhNhanTai = null;
        // Null clears the one-shot override entirely, unlike the NON menu item, which stores
        // OsnapMode.None.
        Settings.OsnapOverride = null;
        ClearBlips();
        return dangKeoGrip || dangChonKhung;
    }

    // Tay cầm của khối động: (chèn, tham số, gốc, điểm tay cầm) theo toạ độ bản vẽ.
    private IEnumerable<(CadBlockReference ent, BlockParameter ts, Vec2 gốc, Vec2 diTuNhien)> TayCamKhoiDong(
        GalbeLix.Core.Entities.Entity? ent)
    {
        // Lazily yields nothing for a non-block entity, a block name missing from Document.Blocks,
        // or a block definition that is not dynamic. The base point and handle point are both
        // converted to drawing coordinates with RaToaDoBanVe.
        if (ent is not CadBlockReference chen) yield break;
        if (!Document.Blocks.TryGetValue(chen.BlockName, out var def)) yield break;
        if (!def.LaKhoiDong) yield break;
        foreach (var ts in def.Parameters)
        {
            // Visibility/Lookup chỉ hiện tay cầm khi có từ 2 trạng thái/dòng trở lên;
            // FlipState không có tay cầm.
            if (ts.Kind == BlockParamKind.Visibility && def.VisibilityStates.Count < 2) continue;
            if (ts.Kind == BlockParamKind.Lookup && (ts.LookupRows?.Count ?? 0) < 2) continue;
            if (ts.Kind == BlockParamKind.FlipState) continue;
            yield return (chen, ts, chen.RaToaDoBanVe(GocTayCamHienTai(def, chen, ts)),
                chen.RaToaDoBanVe(TayCamHienTai(def, chen, ts)));
        }
    }

    /// <summary>Điểm tay cầm hiện tại của tham số trong khối.</summary>
    private static Vec2 TayCamHienTai(BlockDefinition def, CadBlockReference chen, BlockParameter ts)
    {
        // Every branch works on the effective insert returned by ChenHieuLuc, not the passed one.
        // Cases are checked in this order: Polar, RotationAngle, the two-way handle, then Flip and
        // the rest.
        chen = GalbeLix.Core.Entities.KhoiDong.ChenHieuLuc(def, chen);
        if (ts.Kind == BlockParamKind.Polar)
        {
            // Cực: tính điểm từ tâm, rồi mới quay Rule 14.
            var (goc, b) = GalbeLix.Core.Entities.KhoiDong.CucHienTai(chen, ts);
            return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, GalbeLix.Core.Entities.KhoiDong.DiemCuc(ts.BasePoint, goc, b));
        }
        if (ts.Kind == BlockParamKind.RotationAngle)
        {
            // Rotates the base-to-handle vector by the current angle, converting degrees to
            // radians. For example, base (0,0), handle (10,0) and 90° give (0,10). This branch
            // returns without passing through QuaXoay.
            var vector = ts.HandlePoint - ts.BasePoint;
            return ts.BasePoint + vector.Rotate(GalbeLix.Core.Entities.KhoiDong.GocXoayDangDung(chen, ts) * Math.PI / 180d);
        }
        var tayHaiTren = GalbeLix.Core.Entities.KhoiDong.TayCamHaiChieu(chen, ts);
        // When TayCamHaiChieu yields a point, it is used instead of the linear or flip computation
        // below.
        if (tayHaiTren is Vec2 truoc) return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, truoc);
        // Tham số lật: dời theo trục lật đã đổi trước khi quay Rule 14.
        var dichDuoiCoChieu = ts.Kind == BlockParamKind.Flip
            ? GalbeLix.Core.Entities.KhoiDong.TrucLatDaDoi(def, chen, ts) - ts.BasePoint
            : Vec2.Zero;
        return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, TayTrongKhoi(chen, ts) + dichDuoiCoChieu);
    }

    /// <summary><b>GỐC TAY CẦM trên thân đã quay</b> — cùng cách tính theo loại với
    /// TayCamHienTai, nhưng lấy điểm CỐ ĐỊNH của loại đó thay cho
    /// <c>TayTrongKhoi(chen, ts)</c>.</summary>
    private static Vec2 GocTayCamHienTai(BlockDefinition def, CadBlockReference chen, BlockParameter ts)
    {
        // Mirrors TayCamHienTai case by case, but returns the fixed end of each parameter. For
        // RotationAngle that is BasePoint, returned without QuaXoay.
        chen = GalbeLix.Core.Entities.KhoiDong.ChenHieuLuc(def, chen);
        if (ts.Kind == BlockParamKind.RotationAngle)
            return ts.BasePoint; // tâm xoay
        if (ts.Kind == BlockParamKind.Polar)
            return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, ts.BasePoint); // cực: tâm
        if (ts.Kind == BlockParamKind.Linear && ts.DoTuGiua)
            return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, GocDo(ts)); // điểm giữa
        var dichDuoiCoChieu = ts.Kind == BlockParamKind.Flip
            ? GalbeLix.Core.Entities.KhoiDong.TrucLatDaDoi(def, chen, ts) - ts.BasePoint
            : Vec2.Zero; // LẬT → gốc dời theo trục lật
        return GalbeLix.Core.Entities.KhoiDong.QuaXoay(def, chen, ts.BasePoint + dichDuoiCoChieu);
    }

    /// <summary>Điểm tay cầm trong lòng khối CHƯA quay.</summary>
    private static Vec2 TayTrongKhoi(CadBlockReference chen, BlockParameter ts)
    {
        // Non-linear kinds keep their stored HandlePoint. A near-zero direction also falls back to
        // HandlePoint, because no direction can be scaled.
        if (ts.Kind != BlockParamKind.Linear) return ts.HandlePoint;
        var huong = (ts.HandlePoint - ts.BasePoint).Normalized();
        if (huong.Length < 1e-9) return ts.HandlePoint;
        var goc = Vec2.Distance(ts.BasePoint, ts.HandlePoint);
        // Chiều dài đang dùng của tham số; không đọc được thì giữ khoảng cách gốc–tay cầm.
        var chieuDaiMoi = KhoiDongKho.GiaTriDangDung(chen, ts) is { } raw
                && double.TryParse(raw, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                && double.IsFinite(parsed)
                    ? parsed : goc;
        chieuDaiMoi = GalbeLix.Core.Entities.KhoiDong.ChanKhoangCach(ts, chieuDaiMoi);
        // Đo từ giữa: tay cầm cách gốc đo nửa chiều dài.
        if (!ts.DoTuGiua) return ts.BasePoint + huong * chieuDaiMoi;
        return GocDo(ts) + huong * (chieuDaiMoi / 2);
    }

    /// <summary>Gốc đo: điểm giữa BasePoint–HandlePoint khi đo từ giữa, nếu không là BasePoint.</summary>
    private static Vec2 GocDo(BlockParameter ts) =>
        ts.DoTuGiua ? (ts.BasePoint + ts.HandlePoint) * 0.5 : ts.BasePoint;
}
