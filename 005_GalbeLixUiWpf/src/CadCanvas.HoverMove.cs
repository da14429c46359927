using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Point = System.Windows.Point;

namespace GalbeLix.Ui.Wpf
{
public sealed partial class CadCanvas : SKElement
{
        /// <summary>
        /// Nhãn loại đối tượng cho tooltip: bỏ tiền tố hãng (Cad/Aec) — "CadLine" → "Line",
        /// "AecWall" → "Wall"; thực thể khác giữ nguyên tên lớp.
        /// </summary>
        private static string TenLoaiVat(Entity vat)
        {
            string ten = vat.EntityType;
            foreach (string tienTo in new[] { "Cad", "Aec" })
            {
                // The length check keeps a bare "Cad" or "Aec" as it is instead of returning an
                // empty name.
                if (ten.StartsWith(tienTo, StringComparison.Ordinal) && ten.Length > tienTo.Length)
                {
                    return ten[tienTo.Length..];
                }
            }
            return ten;
        }

        /// <summary>Cắt cuối chuỗi bằng dấu '…' cho vừa theo bề rộng cho phép.</summary>
        private static string CatTheoRong(string chu, SKFont font, float toiDa)
        {
            if (font.MeasureText(chu) <= toiDa)
            {
                return chu;
            }
            for (int dem = chu.Length - 1; dem > 0; dem--)
            {
                // Skip a low surrogate so the cut never falls inside a surrogate pair. Cutting
                // there would keep the high half without its low half and leave a broken character
                // before the ellipsis.
                if (char.IsLowSurrogate(chu[dem]))
                {
                    continue;
                }
                string cat = chu[..dem] + "…";
                if (font.MeasureText(cat) <= toiDa)
                {
                    return cat;
                }
            }
            // When even one character plus the ellipsis is too wide, the ellipsis alone is
            // returned, and it may still exceed toiDa.
            return "…";
        }

        /// <summary>Tiêu đề (tên loại vật) của tooltip vẽ gần nhất; null khi không vẽ.</summary>
        public string? HoverTipTieuDe { get; private set; }

        public SKRect? HopHoverTipDaVe { get; private set; }

        /// <summary>
        /// Tooltip ROLLOVERTIPS được phép khi: setting bật, Highlight bật, không lệnh đang chạy,
        /// không kéo grip/tay cầm khối, không quét khung/lasso, có vật đang hover và vật đó
        /// chưa được chọn.
        /// </summary>
        private bool HoverTipDuocPhep()
        {
            if (Settings.RolloverTips == 0 || !Settings.Highlight || Commands?.Active != null
                || _activeGrip.HasValue || _kdChen != null || _boxSelecting || _lassoSelecting)
            {
                return false;
            }
            var vat = _hoverEntity;
            return vat != null && !vat.IsSelected;
        }

        /// <summary>
        /// Cập nhật vật + vị trí tooltip khi trỏ rê và đặt lại đồng hồ độ trễ HoverTipDelayMs;
        /// không được phép thì ẩn ngay và dừng đồng hồ. Tip hiện khi hết độ trễ nếu vẫn được
        /// phép và vật hover chưa đổi. Độ trễ ≤ 0 → hiện ngay.
        /// </summary>
        private void CapNhatHoverTip(Vec2 raw)
        {
            // Every move hides the tip and restarts the delay, so the tip only appears after the
            // cursor rests on the same object for HoverTipDelayMs.
            Entity? ung = HoverTipDuocPhep() ? _hoverEntity : null;
            _hoverTipVat = ung;
            _hoverTipHien = false;
            _hoverTipViTri = raw;
            _hoverTipDongHo?.Stop();
            if (ung == null)
            {
                return;
            }
            if (HoverTipDelayMs <= 0)
            {
                _hoverTipHien = true;
                return;
            }
            // The timer and its handler are created once and reused. The handler stops the timer,
            // so each Start fires at most one tick.
            if (_hoverTipDongHo == null)
            {
                _hoverTipDongHo = new System.Windows.Threading.DispatcherTimer();
                _hoverTipDongHo.Tick += (_, _) =>
                {
                    _hoverTipDongHo.Stop();
                    // Check again at tick time, because the hover target may have changed, or a
                    // command or grip drag may have started, since the timer was armed.
                    if (_hoverTipVat != null && _hoverTipVat == _hoverEntity && HoverTipDuocPhep())
                    {
                        _hoverTipHien = true;
                        DanhDauLopPhuBan();
                    }
                };
            }
            _hoverTipDongHo.Interval = TimeSpan.FromMilliseconds(HoverTipDelayMs);
            _hoverTipDongHo.Start();
        }

        /// <summary>Ẩn tooltip và dừng đồng hồ độ trễ.</summary>
        private void AnHoverTip()
        {
            _hoverTipHien = false;
            _hoverTipVat = null;
            _hoverTipDongHo?.Stop();
        }

        /// <summary>
        /// Vẽ tooltip gần trỏ chuột: tên loại vật (chữ đậm) và các dòng Color/Layer/Linetype
        /// tách từ <see cref="ThuocTinhRibbon.ChuThuocTinhNhanh"/>; ghi lại tiêu đề, các dòng
        /// và khung đã vẽ.
        /// </summary>
        private void VeHoverTip(SKCanvas canvas, int w, int h)
        {
            // Clear the recorded outputs first, so that on every early return they read null or
            // empty rather than a previous frame's tip.
            HopHoverTipDaVe = null;
            HoverTipTieuDe = null;
            HoverTipDong = Array.Empty<(string, string)>();
            var vat = _hoverTipVat;
            if (!_hoverTipHien || vat == null || Context == null)
            {
                return;
            }
            // The tip can be marked visible while the hover moves elsewhere before the next paint,
            // so it must still match the current hover and still be allowed.
            if (vat != _hoverEntity || !HoverTipDuocPhep())
            {
                return;
            }
            var giaTriTheoNhan = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string chuNhanh = ThuocTinhRibbon.ChuThuocTinhNhanh(Context, new[] { vat });
            // The first line of the quick-properties text is skipped. Only "label: value" lines
            // with a non-empty label count, and TryAdd keeps the first value for a label, matched
            // case-insensitively.
            foreach (string dong in chuNhanh.Split('\n').Skip(1))
            {
                int viTriTach = dong.IndexOf(": ", StringComparison.Ordinal);
                if (viTriTach > 0)
                {
                    giaTriTheoNhan.TryAdd(dong[..viTriTach], dong[(viTriTach + 2)..]);
                }
            }
            var cacDong = new List<(string Nhan, string GiaTri)>();
            // The rows always come out in the order Color, Layer, Linetype, and any label that is
            // absent is left out.
            foreach (string nhan in new[] { "Color", "Layer", "Linetype" })
            {
                if (giaTriTheoNhan.TryGetValue(nhan, out string? giaTri))
                {
                    cacDong.Add((nhan, giaTri));
                }
            }
            string tieuDe = TenLoaiVat(vat);
            using var font = new SKFont { Size = 12f };
            using var fontDam = new SKFont { Size = 12f, Embolden = true };
            var metrics = font.Metrics;
            // Ascent is negative, so Descent - Ascent is the full glyph height, and the extra 2 px
            // is the gap between rows.
            float caoDong = metrics.Descent - metrics.Ascent + 2f;
            for (int i = 0; i < cacDong.Count; i++)
            {
                // Only values are truncated, to 220 px. Labels keep their full width.
                cacDong[i] = (cacDong[i].Nhan, CatTheoRong(cacDong[i].GiaTri, font, 220f));
            }
            float rongNhan = cacDong.Count == 0 ? 0f : cacDong.Max(d => font.MeasureText(d.Nhan));
            float rongGiaTri = cacDong.Count == 0 ? 0f : cacDong.Max(d => font.MeasureText(d.GiaTri));
            // 8 px padding on each side, with a 14 px gap between the label column and the value
            // column.
            float rong = Math.Max(fontDam.MeasureText(tieuDe), rongNhan + 14f + rongGiaTri) + 16f;
            // The title row plus one row per line and 8 px padding top and bottom, less the
            // trailing 2 px row gap. For example, with a row height of 16 and three rows: 16 * 4 +
            // 16 - 2 = 78.
            float cao = caoDong * (1 + cacDong.Count) + 16f - 2f;
            var (x, y) = Camera.WorldToScreen(_hoverTipViTri, w, h);
            // The tip is placed below and to the right of the cursor. If it would cross the 4 px
            // margin, it flips to the left or above instead, and is clamped to stay at least 4 px
            // from the edge.
            float trai = (float)x + 24f;
            float tren = (float)y + 30f;
            if (trai + rong > w - 4)
            {
                trai = Math.Max(4f, (float)x - 12f - rong);
            }
            if (tren + cao > h - 4)
            {
                tren = Math.Max(4f, (float)y - 14f - cao);
            }
            var hop = new SKRect(trai, tren, trai + rong, tren + cao);
            using var nen = new SKPaint { Color = new SKColor(238, 241, 244, 244), Style = SKPaintStyle.Fill, IsAntialias = false };
            using var vien = new SKPaint { Color = new SKColor(166, 172, 180), Style = SKPaintStyle.Stroke, StrokeWidth = 1f, IsAntialias = false };
            canvas.DrawRect(hop, nen);
            canvas.DrawRect(hop, vien);
            using var butChu = new SKPaint { Color = new SKColor(34, 39, 46), IsAntialias = true };
            using var butNhan = new SKPaint { Color = new SKColor(76, 83, 92), IsAntialias = true };
            // Baseline of the title: the top plus 8 px padding, pushed down by the ascent.
            float dongY = tren + 8f - metrics.Ascent;
            canvas.DrawText(tieuDe, trai + 8f, dongY, SKTextAlign.Left, fontDam, butChu);
            foreach (var (nhan, giaTri) in cacDong)
            {
                dongY += caoDong;
                canvas.DrawText(nhan, trai + 8f, dongY, SKTextAlign.Left, font, butNhan);
                canvas.DrawText(giaTri, trai + 8f + rongNhan + 14f, dongY, SKTextAlign.Left, font, butChu);
            }
            HoverTipTieuDe = tieuDe;
            HoverTipDong = cacDong;
            HopHoverTipDaVe = hop;
        }

        /// <summary>
        /// Đo vật đang hover dưới trỏ (SELECTIONPREVIEW). Khi lệnh xén sẽ xén vật hover là
        /// đường thẳng, ghi đoạn bị bỏ đi vào <see cref="_hoverTrimRemoved"/> thay cho highlight.
        /// </summary>
        private void UpdateHover(Vec2 raw)
        {
            _hoverTrimRemoved = null;
            if (!Settings.Highlight || _boxSelecting || _lassoSelecting || _activeGrip.HasValue)
            {
                _hoverEntity = null;
                return;
            }
            // Camera.Scale converts pixels to world length, so the pick radius is PickBox pixels,
            // with at least 1.
            double banKinh = Camera.Scale * Math.Max(1, Settings.PickBox);
            var trungVat = SelectionService.PickEntities(Document, raw, banKinh, Settings, false, false, false);
            // When several objects are hit, the last one in the pick list is the hover.
            _hoverEntity = trungVat.Count > 0 ? trungVat[^1] : null;
            var ctx = Context;
            if (ctx != null && Commands?.Active is TrimExtendCommandBase lenhXen && lenhXen.WouldTrim(ctx)
                && _hoverEntity is CadLine duong)
            {
                // Edges are projected only when EdgeMode is 1 and ProjMode is non-zero.
                bool chieu = Settings.EdgeMode == 1 && Settings.ProjMode != 0;
                Vec2 dauBo = default, cuoiBo = default;
                if (ModifyGeometry.TryFindTrimRemoved(duong, raw, lenhXen.EffectiveEdges(ctx), chieu, out dauBo, out cuoiBo, 0.001))
                {
                    _hoverTrimRemoved = (dauBo, cuoiBo);
                    // Clear the hover so the trim preview is shown in place of the highlight.
                    _hoverEntity = null;
                }
            }
        }

        /// <summary>
        /// Mouse moves are handled by the first matching state, in this order: pan, orbit, freehand
        /// drag, implied drag, block handle drag, grip drag, lasso, box, then normal snapping. Each
        /// earlier branch returns.
        /// </summary>
        private void XuLyReChuot(Point sp, System.Windows.Input.MouseButtonState nutTrai = System.Windows.Input.MouseButtonState.Released)
        {
            _spReChuotCuoi = sp;
            if (_panning)
            {
                // When a paper viewport takes the pan, the model camera stays still, but _lastPan
                // still advances so the next delta starts from here.
                if (TryPanActivePaperViewport(sp.X - _lastPan.X, sp.Y - _lastPan.Y))
                {
                    _lastPan = sp;
                    return;
                }
                Camera.PanScreen(sp.X - _lastPan.X, sp.Y - _lastPan.Y);
                _lastPan = sp;
                InvalidateCad();
                return;
            }
            // ORBIT: đang kéo xoay, hoặc chế độ ORBIT bật + giữ nút trái — xoay camera
            if (_orbitDragging || (Settings.OrbitActive && nutTrai == System.Windows.Input.MouseButtonState.Pressed))
            {
                // 0.4 degrees per pixel; for example, a 50 px drag turns 20 degrees. Pitch is
                // clamped to ±80 degrees.
                Camera.OrbitYawDeg += (sp.X - _lastPan.X) * 0.4;
                Camera.OrbitPitchDeg = Math.Clamp(Camera.OrbitPitchDeg - (sp.Y - _lastPan.Y) * 0.4, -80, 80);
                Settings.OrbitYaw = Camera.OrbitYawDeg;
                Settings.OrbitPitch = Camera.OrbitPitchDeg;
                _lastPan = sp;
                InvalidateCad();
                return;
            }
            var raw = Camera.ScreenToWorld(sp.X, sp.Y, ActualWidth, ActualHeight);
            // Kéo tự do: chỉ ghi vết chuột sau khi đã vượt ngưỡng 5 px
            if (_keoTuDo != null)
            {
                // Recording starts only after the pointer moves more than 5 screen px from the
                // press point, and stays on afterwards.
                if (!_keoTuDoDangVe && (sp - _keoTuDoGoc).Length > 5)
                {
                    _keoTuDoDangVe = true;
                }
                // _keoTuDo must already hold at least one point. A new point is added only when it
                // is more than 2 px, in world length, from the last one.
                if (_keoTuDoDangVe && Vec2.Distance(_keoTuDo[^1], raw) > Camera.Scale * 2)
                {
                    _keoTuDo.Add(raw);
                }
                _cursorWorld = raw;
                _lastSnapMode = OsnapMode.None;
                WorldMoved?.Invoke(raw);
                InvalidateCad();
                return;
            }
            var anchor = Commands?.Active?.RubberBandFrom;
            // With TempOverrides on, holding either Shift key flips Ortho for this move only. The
            // cloned settings leave Settings.Ortho unchanged.
            bool tempOrtho = Settings.TempOverrides != 0
                && (System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)
                    || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift));
            var settings = CloneSettings(tempOrtho ? !Settings.Ortho : Settings.Ortho);
            if (TryContinueImpliedDrag(sp, raw, settings))
            {
                return;
            }
            if (_gripNong && Commands?.Active != null && (_kdChen != null || _activeGrip.HasValue))
            {
                // Grip nóng đã chuyển sang lệnh: bỏ trạng thái kéo grip.
                HuyKeoGrip();
            }
            if (_kdChen != null && _kdThamSo != null)
            {
                // Prefer the handle taken from the current block definition, and fall back to the
                // insert's own data when the block name is not found.
                var tayNeoHienTai = Document.Blocks.TryGetValue(_kdChen.BlockName, out var dinhHienTai)
                    ? TayCamHienTai(dinhHienTai!, _kdChen, _kdThamSo)
                    : TayTrongKhoi(_kdChen, _kdThamSo);
                var MietRub = Snap.SnapWithMode(
                    raw, Document, settings, _kdChen.RaToaDoBanVe(tayNeoHienTai),
                    null, Camera.Scale, _kdChenTruoc != null ? new VatDangKeo(_kdChen, _kdChenTruoc) : null).Item1;
                KeoTayCamKhoiDong(MietRub);
                _cursorWorld = MietRub;
                WorldMoved?.Invoke(MietRub);
                // The insert's geometry changed during the drag, so the spatial index must be
                // rebuilt before the next pick.
                Document.InvalidateSpatialIndex();
                InvalidateCad();
                return;
            }
            if (_activeGrip.HasValue && _gripEntity != null)
            {
                // Đang kéo grip: bắt điểm với gốc là vị trí grip
                var (gMietRub, gLoai) = Snap.SnapWithMode(raw, Document, settings, _activeGrip.Value.Position,
                    _otrackAnchors, Camera.Scale, _gripBefore != null ? new VatDangKeo(_gripEntity, _gripBefore) : null);
                // Skipping OTRACK capture when the snapped point has not moved stops the same
                // point from being taken again as an anchor.
                if (Settings.Otrack && Settings.EffectiveOsnapEnabled && DuocThuNeoGiong()
                    && (!_cursorWorld.HasValue || Vec2.Distance(_cursorWorld.Value, gMietRub) >= 1e-6))
                {
                    // Chỉ thu điểm neo OTRACK khi trỏ thực sự đã di chuyển.
                    SnapEngine.ThuDiemNeoOtrack(_otrackAnchors, gMietRub, gLoai);
                }
                ThuNetNhatExt(
                    (gMietRub, gLoai));
                CapNhatNhanDuongGiong(gMietRub);

                _lastSnapMode = OsnapMode.None;
                // DRAGMODE: chỉ preview cho đến click xác nhận
                if (Settings.DragMode == DragMode.Auto)
                {
                    // In Auto drag mode the point is only stored for preview, and the entity is
                    // changed when the click confirms it.
                    _pendingGripPoint = gMietRub;
                    _cursorWorld = gMietRub;
                    WorldMoved?.Invoke(gMietRub);
                    InvalidateCad();
                    return;
                }
                ApplyGripPoint(_gripEntity, gMietRub);
                _cursorWorld = gMietRub;
                WorldMoved?.Invoke(gMietRub);
                InvalidateCad();
                return;
            }
            if (_lassoSelecting)
            {
                if (_lassoPoints.Count == 0 || Vec2.Distance(_lassoPoints[^1], raw) > Camera.Scale * 2)
                {
                    _lassoPoints.Add(raw);
                }
                _boxCurrentScreenX = sp.X;
                _cursorWorld = raw;
                _lastSnapMode = OsnapMode.None;
                WorldMoved?.Invoke(raw);
                InvalidateCad();
                return;
            }
            // Có lệnh đang chạy → huỷ khung chọn hai lần click đang chờ
            if (_twoClickBoxArmed && Commands?.Active != null)
            {
                HuyKhungChonCho(false);
            }
            if (_boxSelecting && _boxStart.HasValue)
            {
                _boxCurrent = raw;
                _boxCurrentScreenX = sp.X;
                _cursorWorld = raw;
                _lastSnapMode = OsnapMode.None;
                WorldMoved?.Invoke(raw);
                InvalidateCad();
                return;
            }
            // With no command running, OTRACK anchors and extension hits are dropped so stale ones
            // do not carry into the next command.
            if (Commands?.Active == null)
            {
                _otrackAnchors.Clear();
                Snap.NetNhatExt.Clear();
            }

            // While a command is selecting objects, nothing is snapped and the raw point is used.
            var (mietRub, snapLoai) = !(Commands?.DangChonDoiTuong ?? false)
                ? Snap.SnapWithMode(
                    raw, Document, settings, anchor, _otrackAnchors, Camera.Scale, null, HuongPolarGoc())
                : (raw, OsnapMode.None);
            _cursorWorld = Commands?.Active != null && !Commands.DangChonDoiTuong
                ? Commands.Active.RangBuocDiemChuot(mietRub) : mietRub;
            _lastSnapMode = snapLoai;
            // AUTOSNAPMAGNET tắt: chỉ đánh dấu điểm bắt, con trỏ vẫn theo chuột thô.
            _diemDauBatDiem = null;
            // With the magnet off, the snapped point is only marked, and the cursor stays on the
            // raw point.
            if (!Settings.AutoSnapMagnet && snapLoai != OsnapMode.None)
            {
                _diemDauBatDiem = _cursorWorld;
                _cursorWorld = raw;
            }
            CapNhatNhanDuongGiong(mietRub);
            // Cập nhật đường cao su của lệnh đang chạy.
            if (Commands?.Active is CadCommandBase ccActive)
            {
                ccActive.SetRubberBandTo(_cursorWorld);
            }
            if (Commands?.Active != null && Settings.Otrack && Settings.EffectiveOsnapEnabled && DuocThuNeoGiong())
            {
                SnapEngine.ThuDiemNeoOtrack(_otrackAnchors, mietRub, snapLoai);
            }
            if (Commands?.Active != null && !Commands.DangChonDoiTuong)
            {
                ThuNetNhatExt((mietRub, snapLoai));
            }

            // UpdateHover must run first, because CapNhatHoverTip reads the _hoverEntity it sets.
            UpdateHover(raw);
            CapNhatHoverTip(raw);
            // _cursorWorld was assigned above on this path, so .Value is set.
            WorldMoved?.Invoke(_cursorWorld.Value);
            DanhDauLopPhuBan();
        }

        /// <summary>
        /// Thu điểm neo OTRACK: khi AcquireByShift bật thì chỉ thu lúc đang giữ Shift.
        /// </summary>
        private bool DuocThuNeoGiong()
            => !Settings.AcquireByShift
               || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift)
               || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift);

        /// <summary>
        /// Ghi nhận điểm bắt cho chế độ bắt kéo dài (NearExtension) khi Osnap đang bật.
        /// </summary>
        private void ThuNetNhatExt((Vec2 Diem, OsnapMode Modes) hit)
        {
            if (!Settings.EffectiveOsnapEnabled
                || (Settings.EffectiveOsnapModes & OsnapMode.NearExtension) == 0)
            {
                return;
            }
            SnapEngine.ThuNetNhatExt(Snap.NetNhatExt, Document, hit.Diem, hit.Modes);
        }

        /// <summary>
        /// Chiếu điểm kéo lên phương của nét cũ, lấy đầu đối diện grip làm gốc; độ dài tối
        /// thiểu nửa pixel.
        /// </summary>
        private Vec2 ChieuLenPhuongNetCu(CadLine truoc, int chiSoGrip, Vec2 p)
        {
            // Grip 1 keeps Start fixed and grip 0 keeps End fixed. The point is projected onto the
            // old direction from that fixed end.
            Vec2 goc = chiSoGrip == 1 ? truoc.Start : truoc.End;
            Vec2 phuong = (chiSoGrip == 1 ? truoc.End : truoc.Start) - goc;
            double doDai = phuong.Length;
            // A zero-length old line has no direction, so the point is used unprojected.
            if (doDai < 1e-9)
            {
                return p;
            }
            Vec2 donVi = phuong * (1.0 / doDai);
            // The length is held to at least half a pixel, so the line cannot collapse onto, or
            // pass through, its fixed end.
            double khoang = Math.Max(Vec2.Dot(p - goc, donVi), Camera.Scale * 0.5);
            return goc + donVi * khoang;
        }

        /// <summary>
        /// GRIPMULTIPLE (Tab): bật/tắt lengthen khi đang kéo grip đầu mút của đường thẳng.
        /// Trả false khi không áp dụng được.
        /// </summary>
        public bool ChuyenCheDoKeoGrip()
        {
            // This applies only while dragging end grip 0 or 1 of a line.
            if (_activeGrip is not { } grip || _gripEntity is not CadLine || _gripBefore is not CadLine
                || grip.Index is not (0 or 1))
            {
                return false;
            }
            _keoLengthen = !_keoLengthen;
            // Apply the last cursor point again at once, so the mode switch shows without waiting
            // for a mouse move.
            if (_cursorWorld is { } diem)
            {
                if (Settings.DragMode == DragMode.Auto)
                {
                    _pendingGripPoint = diem;
                }
                else
                {
                    ApplyGripPoint(_gripEntity, diem);
                }
                Document.InvalidateSpatialIndex();
            }
            InvalidateCad();
            return true;
        }

        /// <summary>
        /// Áp điểm kéo vào grip đang hoạt động: cửa đi/cửa sổ trượt theo tường chủ, lengthen
        /// chiếu theo phương cũ, grip chữ của kích thước thẳng đặt vị trí chữ, lưới trục đồng bộ
        /// các vật neo.
        /// </summary>
        private void ApplyGripPoint(Entity entity, Vec2 gPoint)
        {
            if (!_activeGrip.HasValue)
            {
                return;
            }
            if (entity is AecDoor door)
            {
                // A door slides along its host wall, and moves its grip freely only when that wall
                // is not found.
                var tuongChu = Document.ActiveEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == door.HostWallId);
                if (tuongChu != null)
                {
                    door.SlideOnWall(tuongChu, gPoint);
                    return;
                }
                door.MoveGrip(_activeGrip.Value.Index, gPoint);
                return;
            }
            if (entity is AecWindow win)
            {
                // A window without a found host wall is left unchanged.
                var tuongChu = Document.ActiveEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == win.HostWallId);
                if (tuongChu != null)
                {
                    win.Parameter = tuongChu.ParameterAt(gPoint);
                    win.ResolveGeometry(tuongChu);
                }
                return;
            }
            if (_keoLengthen && entity is CadLine && _gripBefore is CadLine netCu
                && (_activeGrip.Value.Index is 0 or 1))
            {
                gPoint = ChieuLenPhuongNetCu(netCu, _activeGrip.Value.Index, gPoint);
            }
            // Grip 3 of a linear dimension sets the text position.
            if (entity is CadDimension dim && dim.IsLinear && _activeGrip.Value.Index == 3)
            {
                dim.DatViTriChu(gPoint, Document.DimStyles);
                return;
            }
            entity.MoveGrip(_activeGrip.Value.Index, gPoint);
            // Moving an axis grid re-syncs the entities anchored to it.
            if (entity is AecAxisGrid luoiTruc)
            {
                AxisGridAnchoring.SyncToGrid(luoiTruc, Document.ActiveEntities);
            }
        }

        private GalbeLix.Core.Drafting.DraftingSettings CloneSettings(bool ortho)
            => Settings.SaoChepChoBatDiem(ortho);
}
}
