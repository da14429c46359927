using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Core;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;

namespace GalbeLix.Ui.Wpf;

/// <summary>2D drawing canvas rendered with SkiaSharp.</summary>
public sealed partial class CadCanvas : SKElement
{
    // ----- grip editing -----
    /// <summary>
    /// Thử bắt đầu kéo tay cầm của khối động đang chọn nằm trong khoảng <paramref name="tol"/> quanh
    /// <paramref name="point"/>. Tham số hiển thị/bảng tra mở danh sách chọn, tham số lật đổi ngay, các loại khác
    /// bắt đầu một cú kéo. Trả <c>true</c> nếu trúng một tay cầm (kể cả khi bản chèn nằm trên lớp đang khoá).
    /// </summary>
    bool ThuBamTayCamKhoiDong(Vec2 point, double tol)
    {
        if (Settings.Grips == GripsMode.Off || Settings.Grips == GripsMode.HoverOnly) return false;
        // Locked entities are included so that clicking their grip is consumed with a message
        // instead of falling through to other click handling.
        foreach (var sel in Document.SelectedEntitiesIncludingLocked())
        foreach (var (chen, ts, diemDo, or) in TayCamKhoiDong(sel))
        {
            if (Vec2.Distance(point, or) > tol) continue;
            if (Document.IsOnLockedLayer(chen))
            {
                Context?.Msg($"GRIP: bản chèn nằm trên lớp '{KhoiDongKho.TenLop(Document, chen)}' đang khoá — "
                           + $"không sửa được tham số '{ts.Name}'. Mở khoá lớp rồi làm lại.");
                return true;
            }
            // This snapshot is taken before any change and is the baseline for both the undo step
            // and cancelling the drag.
            var truoc = ChupThamSo(chen);
            if (ts.Kind == BlockParamKind.VisibilityState)
            {
                MoDanhSachHienThi(chen, ts, truoc);
                return true;
            }
            if (ts.Kind == BlockParamKind.LookupTable)
            {
                MoDanhSachBangTra(chen, ts, truoc);
                return true;
            }
            if (ts.Kind == BlockParamKind.Flip)
            {
                // The toggle reads the effective value of the insertion when the block definition
                // exists; otherwise it reads the raw stored value.
                if (Document.Blocks.TryGetValue(chen.BlockName, out var def))
                    KhoiDongKho.DatGiaTri(def, chen, ts, KhoiDongKho.GhiLat(!DangLat(def.ChenHieuLuc(chen), ts)));
                else
                    chen.ParameterValues[ts.Name] = KhoiDongKho.GhiLat(!DangLat(chen, ts));
                ChotTayCamKhoiDong(chen, truoc);
                Document.InvalidateSpatialIndex();
                DocumentChanged?.Invoke();
                InvalidateCad();
                return true;
            }
            _kdChen = chen;
            _kdThamSo = ts;
            _kdTruoc = truoc;
            _kdChenTruoc = chen.CloneEntity();
            // The mouse is captured so move events keep arriving while the pointer leaves the
            // canvas during the drag.
            CaptureMouse();
            Context?.Msg($"Kéo tay cầm \"{ts.Name}\": rê chuột để đổi, Esc để huỷ.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Dựng một <see cref="ContextMenu"/> liệt kê các trạng thái hiển thị của khối, đánh dấu trạng thái đang dùng;
    /// menu được giữ chờ mở.
    /// </summary>
    void MoDanhSachHienThi(CadBlockReference chen, BlockParameter ts, Dictionary<string, string> truoc)
    {
        if (!Document.Blocks.TryGetValue(chen.BlockName, out var def)) return;
        string hienTai = KhoiDongKho.GiaTriDangDung(def.ChenHieuLuc(chen), ts);
        // The menu is only built here; MoDanhSachDangCho opens it later.
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        foreach (var vs in def.VisibilityStates)
        {
            string ten = vs.Name;
            var item = new MenuItem
            {
                Header = ten,
                IsCheckable = true,
                IsChecked = string.Equals(ten, hienTai, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) =>
            {
                KhoiDongKho.DatGiaTri(def, chen, ts, ten);
                ChotTayCamKhoiDong(chen, truoc);
                Document.InvalidateSpatialIndex();
                DocumentChanged?.Invoke();
                InvalidateCad();
            };
            menu.Items.Add(item);
        }
        // The menu clears the field only if it is still the current menu, so closing an older menu
        // does not drop a newer one.
        menu.Closed += (_, _) => { if (ReferenceEquals(_danhSachHienThi, menu)) _danhSachHienThi = null; };
        _danhSachHienThi = menu;
        _danhSachChoMo = menu;
    }

    /// <summary>
    /// Dựng một <see cref="ContextMenu"/> liệt kê các hàng của bảng tra, đánh dấu hàng đang dùng; giá trị tự nhập
    /// không khớp hàng nào hiện thành mục "(tuỳ chỉnh)" bị khoá. Menu được giữ chờ mở.
    /// </summary>
    void MoDanhSachBangTra(CadBlockReference chen, BlockParameter ts, Dictionary<string, string> truoc)
    {
        if (!Document.Blocks.TryGetValue(chen.BlockName, out var def)) return;
        string hienTai = KhoiDongKho.GiaTriDangDung(chen, ts);
        bool coHang = KhoiDongKho.TimHang(ts, hienTai) != null;
        var menu = new ContextMenu { PlacementTarget = this, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        // The disabled "(tuỳ chỉnh)" entry appears only when the stored value is that exact text
        // and no row matches it.
        if (!coHang && string.Equals(hienTai, "(tuỳ chỉnh)", StringComparison.Ordinal))
        {
            menu.Items.Add(new MenuItem
            {
                Header = "(tuỳ chỉnh)",
                IsCheckable = true,
                IsChecked = true,
                IsEnabled = false,
            });
        }
        foreach (var hang in ts.LookupRows)
        {
            string nhan = hang.Label;
            var item = new MenuItem
            {
                Header = nhan,
                IsCheckable = true,
                IsChecked = string.Equals(nhan, hienTai, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) =>
            {
                KhoiDongKho.DatGiaTri(def, chen, ts, nhan);
                ChotTayCamKhoiDong(chen, truoc);
                Document.InvalidateSpatialIndex();
                DocumentChanged?.Invoke();
                InvalidateCad();
            };
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => { if (ReferenceEquals(_danhSachHienThi, menu)) _danhSachHienThi = null; };
        _danhSachHienThi = menu;
        _danhSachChoMo = menu;
    }

    /// <summary>Mở menu đang chờ (nếu có). Trả <c>true</c> nếu đã mở một menu.</summary>
    bool MoDanhSachDangCho()
    {
        var menu = _danhSachChoMo;
        if (menu == null) return false;
        // The pending menu is cleared before opening, so each built menu opens at most once.
        _danhSachChoMo = null;
        menu.IsOpen = true;
        return true;
    }

    /// <summary>Cập nhật giá trị tham số của cú kéo tay cầm khối động theo điểm chuột <paramref name="world"/>.</summary>
    void KeoTayCamKhoiDong(Vec2 world)
    {
        if (_kdChen == null || _kdThamSo == null) return;
        var ts = _kdThamSo;

        if (ts.Kind == BlockParamKind.Polar)
        {
            var defCuc = Document.Blocks.TryGetValue(_kdChen.BlockName, out var dc) ? dc : null;
            var diemCuc = _kdChen.VeHeToaDoKhoi(world);
            if (defCuc != null) diemCuc = KhoiDong.BoXoay(defCuc, defCuc.ChenHieuLuc(_kdChen), diemCuc);
            var vCuc = diemCuc - ts.BasePoint;
            double dai = vCuc.Length;
            // A zero-length vector has no defined angle, so the value is left unchanged.
            if (dai < 1e-9) return;
            double goc = Math.Atan2(vCuc.Y, vCuc.X) * 180.0 / Math.PI;
            (dai, goc) = ts.ChanCuc(Math.Round(dai, 3), Math.Round(goc, 3));
            _kdChen.ParameterValues[ts.Name] = KhoiDongKho.GhiCuc(dai, goc);
            // A hand-edited value moves any lookup table that depends on this parameter to its
            // custom state.
            if (defCuc != null) KhoiDongKho.ChuyenBangTraSangTuyChinh(defCuc, _kdChen, ts.Name);
            return;
        }

        if (ts.Kind is BlockParamKind.Point or BlockParamKind.XY)
        {
            var defHai = Document.Blocks.TryGetValue(_kdChen.BlockName, out var dh) ? dh : null;
            var diemHai = _kdChen.VeHeToaDoKhoi(world);
            if (defHai != null) diemHai = KhoiDong.BoXoay(defHai, defHai.ChenHieuLuc(_kdChen), diemHai);
            string? giaTri = KhoiDong.GiaTriTuTayCamHaiChieu(ts, diemHai);
            if (giaTri == null) return;
            _kdChen.ParameterValues[ts.Name] = giaTri;
            if (defHai != null) KhoiDongKho.ChuyenBangTraSangTuyChinh(defHai, _kdChen, ts.Name);
            return;
        }

        var huong = (ts.HandlePoint - ts.BasePoint).Normalized();
        // A parameter whose handle coincides with its base point has no direction, and dragging it
        // does nothing.
        if (huong.Length < 1e-9) return;
        var diem = _kdChen.VeHeToaDoKhoi(world);
        var def = Document.Blocks.TryGetValue(_kdChen.BlockName, out var d) ? d : null;

        if (ts.Kind == BlockParamKind.Rotation)
        {
            var v = diem - ts.BasePoint;
            if (v.Length < 1e-9) return;
            double lech = (Math.Atan2(v.Y, v.X) - Math.Atan2(huong.Y, huong.X)) * 180.0 / Math.PI;
            // Wraps the offset into [0, 360); for example -30 becomes (-30 % 360 + 360) % 360 =
            // 330.
            lech = (lech % 360.0 + 360.0) % 360.0;
            // A default that is missing, non-numeric or infinite counts as 0 degrees.
            double gocGoc = double.TryParse(ts.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var g0) && double.IsFinite(g0) ? g0 : 0.0;
            _kdChen.ParameterValues[ts.Name] = KhoiDongKho.DinhSo(Math.Round(gocGoc + lech, 6));
            if (def != null) KhoiDongKho.ChuyenBangTraSangTuyChinh(def, _kdChen, ts.Name);
            return;
        }

        // Block rotation is removed before projecting. The rotation case above works in the
        // unrotated insertion frame.
        if (def != null) diem = KhoiDong.BoXoay(def, def.ChenHieuLuc(_kdChen), diem);
        // This is the signed projection of the pointer onto the base-to-handle direction, measured
        // from GocDo.
        double khoang = Vec2.Dot(diem - GocDo(ts), huong);
        // Measured from the middle, so the offset counts for both halves; an offset of 1.5 gives a
        // value of 3.0.
        if (ts.DoTuGiua) khoang *= 2.0;
        // Negative projections clamp to 0 before the parameter's own limits apply.
        if (khoang < 0.0) khoang = 0.0;
        khoang = ts.ChanKhoangCach(khoang);
        _kdChen.ParameterValues[ts.Name] = KhoiDongKho.DinhSo(khoang);
        if (def != null) KhoiDongKho.ChuyenBangTraSangTuyChinh(def, _kdChen, ts.Name);
    }

    /// <summary>Ghi một bước hoàn tác "GRIP" nếu tham số của bản chèn đã khác so với <paramref name="truoc"/>.</summary>
    void ChotTayCamKhoiDong(CadBlockReference chen, Dictionary<string, string> truoc)
    {
        // Without a context no undo step is recorded, but the edit stays applied.
        if (Context == null) return;
        var sau = ChupThamSo(chen);
        // An unchanged set of values records no undo step, for example when the current menu entry
        // is picked again.
        if (GiongNhau(truoc, sau)) return;
        var ctx = Context;
        ctx.Undo.Push(new LambdaUndo("GRIP",
            () =>
            {
                // Copies are assigned so that later edits to the insertion cannot alter the stored
                // snapshots.
                chen.ParameterValues = new Dictionary<string, string>(truoc);
                ctx.Redraw();
            },
            () =>
            {
                chen.ParameterValues = new Dictionary<string, string>(sau);
                ctx.Redraw();
            }));
    }

    /// <summary>
    /// Keys are compared case-insensitively.
    /// </summary>
    static Dictionary<string, string> ChupThamSo(CadBlockReference chen)
        => new Dictionary<string, string>(chen.ParameterValues, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys match through b's comparer, while values must match exactly (ordinal).
    /// </summary>
    static bool GiongNhau(Dictionary<string, string> a, Dictionary<string, string> b)
        => a.Count == b.Count
           && a.All(kv => b.TryGetValue(kv.Key, out var v) && string.Equals(v, kv.Value, StringComparison.Ordinal));

    /// <summary>
    /// A value that cannot be read as a flip counts as not flipped.
    /// </summary>
    static bool DangLat(CadBlockReference chen, BlockParameter ts)
        => KhoiDongKho.DocLat(KhoiDongKho.GiaTriDangDung(chen, ts), out bool lat) && lat;

    // ----- nhập trực tiếp giá trị tay cầm khối động -----
    /// <summary>
    /// <c>true</c> khi đang kéo tay cầm khối động loại <see cref="BlockParamKind.Distance"/> hoặc
    /// <see cref="BlockParamKind.Polar"/> (<see cref="ThuBamTayCamKhoiDong"/>).
    /// </summary>
    public bool DangKeoTayCamKhoiDong => _kdChen != null && _kdThamSo is { Kind: BlockParamKind.Distance or BlockParamKind.Polar };

    /// <summary>
    /// Nhận giá trị gõ vào khi đang kéo tay cầm khối động: loại <see cref="BlockParamKind.Distance"/> nhận một
    /// khoảng cách; loại <see cref="BlockParamKind.Polar"/> nhận "dài" hoặc "dài&lt;góc" (không có góc thì giữ
    /// góc hiện tại). Giá trị được ghi, chốt hoàn tác và kết thúc cú kéo.
    /// </summary>
    /// <returns><c>false</c> nếu không đang kéo tay cầm loại đó; ngược lại luôn <c>true</c>, kể cả khi giá trị
    /// không hợp lệ.</returns>
    public bool NhapGiaTriTayCamKhoiDong(string chu)
    {
        if (!DangKeoTayCamKhoiDong || _kdChen is not { } chen || _kdThamSo is not { } ts) return false;
        var def = Document.Blocks.TryGetValue(chen.BlockName, out var d) ? d : null;
        string nhap = (chu ?? "").Trim();

        if (ts.Kind == BlockParamKind.Distance)
        {
            if (!NumberInput.TryParse(nhap, out double dMoi) || !double.IsFinite(dMoi))
            { Context?.Msg($"GRIP: '{nhap}' không phải số."); return true; }
            dMoi = ts.ChanKhoangCach(Math.Max(0, dMoi));           // chiều dài không âm
            chen.ParameterValues[ts.Name] = KhoiDongKho.DinhSo(dMoi);
        }
        else // BlockParamKind.Polar
        {
            // The angle starts from the current effective angle, so input "5" keeps it and "5<30"
            // sets length 5 and angle 30.
            double dm, ag = KhoiDong.CucHienTai(def != null ? def.ChenHieuLuc(chen) : chen, ts).Item2;
            int lt = nhap.IndexOf('<');
            bool ok = lt >= 0
                ? (NumberInput.TryParse(nhap[..lt], out dm) && NumberInput.TryParse(nhap[(lt + 1)..], out ag))
                : NumberInput.TryParse(nhap, out dm);
            // On invalid input the method returns true but the drag stays active, so the user can
            // type again.
            if (!ok || !double.IsFinite(dm) || !double.IsFinite(ag))
            { Context?.Msg($"GRIP: '{nhap}' không phải số."); return true; }
            if (!(dm > 1e-9)) { Context?.Msg($"chiều dài phải lớn hơn 0."); return true; }
            (dm, ag) = ts.ChanCuc(dm, ag);
            chen.ParameterValues[ts.Name] = KhoiDongKho.GhiCuc(dm, ag);
        }
        if (def != null) KhoiDongKho.ChuyenBangTraSangTuyChinh(def, chen, ts.Name);
        // A missing snapshot falls back to empty, so the undo step restores no parameters.
        ChotTayCamKhoiDong(chen, _kdTruoc ?? new Dictionary<string, string>());
        _kdChen = null; _kdThamSo = null; _kdTruoc = null; _kdChenTruoc = null; _gripNong = false; _gripNhanTai = null;
        Document.InvalidateSpatialIndex();
        if (IsMouseCaptured) ReleaseMouseCapture();
        DocumentChanged?.Invoke(); InvalidateCad();
        return true;
    }

    /// <summary>
    /// Huỷ cú kéo tay cầm khối động: trả các tham số của bản chèn về giá trị lúc bắt đầu kéo.
    /// Trả <c>false</c> nếu không có cú kéo nào.
    /// </summary>
    bool HuyKeoTayCamKhoiDong()
    {
        if (_kdChen == null) return false;
        _gripNhanTai = null; _gripNong = false;
        // A cancelled drag restores a copy of the snapshot and records no undo step.
        if (_kdTruoc != null) _kdChen.ParameterValues = new Dictionary<string, string>(_kdTruoc);
        _kdChen = null; _kdThamSo = null; _kdTruoc = null; _kdChenTruoc = null;
        Document.InvalidateSpatialIndex();
        if (IsMouseCaptured) ReleaseMouseCapture();
        Context?.Msg("GRIP: đã bỏ cú kéo tay cầm khối động, giá trị trả về như trước.");
        DocumentChanged?.Invoke(); InvalidateCad();
        return true;
    }

    /// <summary><c>true</c> nếu vật của cú kéo tay cầm (bản chèn khối động hoặc vật đang kéo grip) vẫn còn trong
    /// các vật đang hiệu lực của bản vẽ; chỉ so tham chiếu.</summary>
    bool VatGripConTrongBanVe()
    {
        var vat = _kdChen ?? _gripEntity;
        // The match is by reference only; an equal-valued copy of the entity does not count.
        return vat != null && Document.ActiveEntities.Any(e => ReferenceEquals(e, vat));
    }

    /// <summary>Cancel the active grip drag and restore the entity.</summary>
    bool HuyKeoGrip()
    {
        // A dynamic-block drag takes precedence over an ordinary grip drag.
        if (HuyKeoTayCamKhoiDong()) return true;
        if (_activeGrip == null) return false;
        _gripNhanTai = null;
        _gripNong = false;
        // Geometry, dimensions and grid-following members are each restored from their before
        // copies.
        if (_gripEntity != null && _gripBefore != null) EntityGeometry.CopyGeom(_gripBefore, _gripEntity);
        if (_gripDims != null && _gripDimBefore != null) EntityGeometry.CopyAll(_gripDimBefore, _gripDims);
        if (_gripCauKienTheoLuoi != null)
            foreach (var (em, before) in _gripCauKienTheoLuoi) EntityGeometry.CopyGeom(before, em);
        _activeGrip = null;
        _gripEntity = null;
        _gripBefore = null;
        _keoLengthen = false;
        _gripDims = null;
        _gripDimBefore = null;
        _gripCauKienTheoLuoi = null;
        _pendingGripPoint = null;
        Document.InvalidateSpatialIndex();
        if (IsMouseCaptured) ReleaseMouseCapture();
        Context?.Msg("GRIP: đã bỏ cú kéo, hình trả về như trước.");
        DocumentChanged?.Invoke();
        InvalidateCad();
        return true;
    }

    /// <summary>Keep <see cref="ProjectDocument.PlotViewRect"/> in sync with the camera (PLOT window extents).</summary>
    void PublishPlotViewRect(double viewW, double viewH)
    {
        var (min, max) = Camera.VisibleWorldRect(viewW, viewH);
        Document.PlotViewRect = new PlotRect(min, max);
    }

    // ----- Performance cache -----
    GalbeLix.Aec.Entities.WallMiter.JointIndex? WallJointIndex { get; set; }
    GalbeLix.Aec.Model.WallPlanGeometry.OpeningIndex? WallOpeningIndex { get; set; }

    /// <summary>Bảng nhảy vượt của bản vẽ, tính lại khi bộ đệm bị xoá (<see cref="RebuildWallJointIndex"/>);
    /// rỗng khi chưa có bản vẽ.</summary>
    Aec.Entities.BanDoNhayVuot NhayVuotKhung =>
        _nhayVuot ??= Document is null ? Aec.Entities.BanDoNhayVuot.Rong :
            Aec.Entities.NhayVuotTuyen.Tinh(Document.ModelEntities, Document.NhayVuot, Document.Layers);

    void RebuildWallJointIndex()
    {
        // Dựng lại cùng một lần: WallJointIndex, WallOpeningIndex, bảng nhảy vượt.
        _machTheoId = null;
        _nhayVuot = null;
        var wallsMoi = Document?.ActiveEntities.OfType<Aec.Entities.AecWall>().ToList();
        // With no walls, both indexes are null.
        WallJointIndex = wallsMoi is { Count: > 0 } ? Aec.Entities.WallMiter.JointIndex.Build(wallsMoi) : null;
        WallOpeningIndex = Document != null && wallsMoi is { Count: > 0 }
            ? Aec.Model.WallPlanGeometry.OpeningIndex.Build(Document.ActiveEntities) : null;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        _frameClock.Restart();
        SKCanvas canvas = e.Surface.Canvas;
        int w = e.Info.Width;
        int h = e.Info.Height;
        var khoa = TaoKhoaAnhNen(e.Info);
        // The cached background is reused only when three things hold. The repaint came from
        // DanhDauLopPhuBan, a cached image exists, and the key is unchanged. The key covers size,
        // pixel format, camera, tile mode, document, construct, entity/layer/block counts, model
        // version, undo depths and PhienSoSanh, so changing any of them forces a full model
        // redraw.
        bool dungAnhNen = _chiLopPhuBan && _nenAnh != null && khoa == _nenKhoa;
        // Cleared on every paint, so the next repaint draws the model again unless
        // DanhDauLopPhuBan is called again first.
        _chiLopPhuBan = false;

        // In an overlay-only frame the wall indexes and bounding table are not rebuilt; only layer
        // lookup, cull rect and plot rect are refreshed.
        ChuanBiKhung(w, h, chiLopPhu: dungAnhNen);

        if (!dungAnhNen)
        {
            // If the cache surface cannot be created, the model is drawn straight onto the screen
            // canvas instead.
            if (VeAnhNen(e.Info, khoa)) canvas.DrawImage(_nenAnh, 0f, 0f);
            else VeMoHinh(canvas, w, h);
        }
        else canvas.DrawImage(_nenAnh, 0f, 0f);

        VeLopPhu(canvas, w, h);
        _frameClock.Stop();
        LastFrameMs = _frameClock.Elapsed.TotalMilliseconds;
        // Frame time feeds the degradation tracker only on full frames. Overlay-only frames skip
        // the model draw and would report misleadingly short times.
        if (!dungAnhNen)
        {
            if (Settings.AdaptiveDegradation) _degradation.Update(LastFrameMs);
            else _degradation.Reset();
        }
    }

    KhoaAnhNen TaoKhoaAnhNen(SKImageInfo info)
    {
        Construct? construct = Document?.ActiveConstruct;
        UndoStack? undo = Context?.Undo;
        return new KhoaAnhNen(info.Width, info.Height, info.ColorType, info.AlphaType,
            Camera.Target.X, Camera.Target.Y, Camera.Scale, Camera.OrbitYawDeg, Camera.OrbitPitchDeg,
            Settings.TileMode, Document, construct, construct?.Entities.Count ?? 0,
            Document?.Layers.Count ?? 0, Document?.Blocks.Count ?? 0,
            _phienBanMoHinh, undo?.Depth ?? 0, undo?.RedoDepth ?? 0, undo?.PendingGroupCount ?? 0,
            Document?.PhienSoSanh);
    }

    /// <summary>Đánh dấu mô hình đã đổi (tăng phiên bản, ảnh nền phải vẽ lại) rồi yêu cầu vẽ lại.</summary>
    public void InvalidateVisual()
    {
        // Bumping the version makes the next background key differ, so a call here never reuses
        // the cached image.
        _phienBanMoHinh++;
        base.InvalidateVisual();
    }

    /// <summary>
    /// Chỉ lớp phủ đổi — giữ ảnh nền nếu khung ở yên.
    /// Khác <see cref="InvalidateVisual"/> (đồ hoạ mô hình đổi).
    /// </summary>
    void DanhDauLopPhuBan()
    {
        _chiLopPhuBan = true;
        base.InvalidateVisual();
    }

    /// <summary>Vẽ mô hình lên cache surface CÙNG info với mặt hiển thị rồi chụp lại thành ảnh nền.</summary>
    bool VeAnhNen(SKImageInfo info, KhoaAnhNen khoa)
    {
        _nenAnh?.Dispose();
        _nenAnh = null;
        // The offscreen surface is kept across frames and recreated only when width, height, color
        // type or alpha type differ from the last key.
        if (_nenMat == null || _nenKhoa.W != info.Width || _nenKhoa.H != info.Height
            || _nenKhoa.Kieu != info.ColorType || _nenKhoa.KieuAlpha != info.AlphaType)
        {
            _nenMat?.Dispose();
            _nenMat = SKSurface.Create(new SKImageInfo(info.Width, info.Height, info.ColorType, info.AlphaType, info.ColorSpace));
            // Resetting the key makes sure no stale key can match when no cached image exists.
            if (_nenMat == null) { _nenKhoa = default; return false; }
        }
        SKCanvas canvas = _nenMat.Canvas;
        // Save/RestoreToCount keeps transforms or clips left by VeMoHinh from carrying into the
        // next redraw on the reused surface.
        int bat = canvas.Save();
        VeMoHinh(canvas, info.Width, info.Height);
        canvas.RestoreToCount(bat);
        canvas.Flush();
        _nenAnh = _nenMat.Snapshot();
        _nenKhoa = khoa;
        return true;
    }

    /// <summary>Dựng lại một khung vẽ y hệt màn hình (mặt vẽ ngoài màn hình) rồi xuất thành PNG.</summary>
    /// <param name="rong">Bề rộng pixel.</param>
    /// <param name="cao">Chiều cao pixel.</param>
    /// <returns>Byte của tệp PNG.</returns>
    /// <remarks>
    /// Tỉ lệ camera được đổi tạm theo tỉ lệ giữa khung đang hiển thị và khung xuất, để ảnh chứa đúng vùng đang thấy;
    /// tỉ lệ camera và <see cref="ProjectDocument.PlotViewRect"/> được trả lại sau khi vẽ.
    /// </remarks>
    public byte[] VeRaPng(int rong, int cao)
    {
        if (rong <= 0) throw new ArgumentOutOfRangeException(nameof(rong), rong, "Bề rộng ảnh phải lớn hơn 0.");
        if (cao <= 0) throw new ArgumentOutOfRangeException(nameof(cao), cao, "Chiều cao ảnh phải lớn hơn 0.");

        // Export always uses RGBA8888 premultiplied, whatever format the screen uses.
        using var surface = SKSurface.Create(new SKImageInfo(rong, cao, SKColorType.Rgba8888, SKAlphaType.Premul))
            ?? throw new InvalidOperationException($"Không dựng được mặt vẽ {rong}×{cao}.");

        var viewRect = Document.PlotViewRect;
        double luuTy = Camera.Scale;
        // The scale factor is the larger of the two view-to-export ratios. For a 1000×500 view
        // exported at 2000×2000, max(0.5, 0.25) gives 0.5. If the control has no laid-out size,
        // the scale is left as is.
        if (ActualWidth > 0 && ActualHeight > 0)
            Camera.Scale = luuTy * Math.Max(ActualWidth / rong, ActualHeight / cao);

        try { VeKhung(surface.Canvas, rong, cao); }
        finally
        {
            Camera.Scale = luuTy;
            Document.PlotViewRect = viewRect;
        }
        using SKImage anh = surface.Snapshot();
        using SKData du = anh.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Không mã hoá được ảnh PNG.");
        return du.ToArray();
    }

    /// <summary>Một khung vẽ ĐẦY ĐỦ — mô hình và lớp phủ — lên mặt vẽ ngoài màn hình, cùng bộ vẽ với màn hình
    /// (<c>VeMoHinh</c>/<c>VeLopPhu</c>).</summary>
    void VeKhung(SKCanvas canvas, int w, int h)
    {
        ChuanBiKhung(w, h, chiLopPhu: false);
        VeMoHinh(canvas, w, h);
        VeLopPhu(canvas, w, h);
    }

    void ChuanBiKhung(int w, int h, bool chiLopPhu)
    {
        // Layer lookup is rebuilt on every frame, including overlay-only frames.
        RebuildLayerLookup();
        if (!chiLopPhu)
        {
            RebuildWallJointIndex();
            LamMoiBangHopBaoNeuCan();
        }
        UpdateCullRect(w, h);
        PublishPlotViewRect(w, h);
    }
}
