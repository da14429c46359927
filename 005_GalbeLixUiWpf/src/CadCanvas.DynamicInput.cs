/*
 * Draws the dynamic-input overlay near the cursor: temporary dimensions, value boxes and the
 * active command's prompt, plus temporary dimensions shown while dragging a grip or a dynamic
 * block distance parameter outside a command. DrawDyn reads DynMode, the active command's flags
 * and PendingInputText to choose a layout, builds dimensions through KichThuocTamDong and draws
 * them with VeKichThuocTam, then places the prompt box and one or two value boxes.
 * VeKichThuocTamNgoaiLenh handles grip drags (ghost outline, rubber band, filtered dimensions,
 * stretch/lengthen prompt) or else a dragged block parameter. A '<' in PendingInputText splits
 * typed text into a first and second field, and PendingInputActiveField picks which box is
 * highlighted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using SkiaRect = SkiaSharp.SKRect;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    /// <summary>Vẽ nhập động: kích thước tạm, ô tọa độ/khoảng cách/góc và câu hỏi của lệnh cạnh con trỏ.</summary>
    private void DrawDyn(SKCanvas canvas, Vec2 world, int w, int h)
    {
        // DynMode is a bitmask: bit 1 turns on pointer (coordinate) input and bit 2 dimension
        // input, so 3 enables both and 2 only dimensions.
        int cheDo = Settings.DynMode;
        bool nhapDiem = (cheDo & 1) != 0, nhapKichThuoc = (cheDo & 2) != 0;
        // The base point is the pending selection-window corner if there is one, otherwise the
        // active command's rubber-band origin; null sends drawing to the plain coordinate branch.
        Vec2? goc = Commands?.GocKhungChonNgam ?? Commands?.Active?.RubberBandFrom;
        var numeric = Commands?.Active?.ExpectsNumericText == true;
        var dimWh = Commands?.Active?.WantsWidthHeightDynamicInput == true;
        var thamChieu = Commands?.Active?.Name is "MOVE" or "COPY";
        // With a base point, the cursor is adjusted by the typed text, so temporary dimensions
        // follow what is typed rather than the raw mouse position.
        Vec2 cursor = goc is { } g2 ? DiemTheoChuDangGo(g2, world) : world;
        Vec2 taiGoc = goc is { } gA ? gA : world;
        // Temporary dimensions need a base point and dimension input, and are never built for
        // MOVE/COPY; width/height commands get a rectangle, numeric-text commands a radius, all
        // others a line segment.
        var kich = goc.HasValue && nhapKichThuoc && !thamChieu
            ? dimWh ? KichThuocTamDong.ChuNhat(taiGoc, cursor, Camera.Scale, Settings)
                : numeric ? KichThuocTamDong.BanKinh(taiGoc, cursor, Camera.Scale, Settings)
                : KichThuocTamDong.DoanThang(taiGoc, cursor, Camera.Scale, Settings)
            : Array.Empty<KichThuocTam>();
        string? chuO1 = null, chuO2 = null, chuPolarNoi = null;
        bool dangGo = !string.IsNullOrEmpty(PendingInputText);
        // DYNPIVIS: 0 = chỉ khi đang gõ, 2 = luôn hiện, còn lại = khi lệnh đang hỏi điểm
        bool HienOToaDo() => Settings.DynpivisCount switch
        {
            0 => dangGo,
            2 => true,
            _ => Commands?.Active != null && !Commands.DangChonDoiTuong,
        };
        // Absolute XY is shown when there is no base point or giuToaDoXY is set; otherwise
        // DYNPICOORDS 1 keeps absolute coordinates, anything else uses the offset from the base.
        // DYNPIFORMAT 1 prints X,Y, other values distance and angle, e.g. offset (0,-5) gives
        // atan2 -90°, shifted to 270°.
        string ChuToaDoConTro(Vec2? tu, bool giuToaDoXY)
        {
            if (tu is null || giuToaDoXY) return XY(world);
            Vec2 diemGo = Settings.DynpicoordsCount == 1 ? world : world - tu!.Value;
            if (Settings.DynpiformatCount == 1) return XY(diemGo);
            double gocDo = Math.Atan2(diemGo.Y, diemGo.X) * 180 / Math.PI;
            if (gocDo < 0) gocDo += 360;
            return LuprecCommand.DinhDangKhoangCachGoc(diemGo.Length, gocDo, Settings, Settings.Polar && !Settings.Ortho);
        }
        string XY(Vec2 p) => LuprecCommand.DinhDangDoDai(p.X, Settings) + " , " + LuprecCommand.DinhDangDoDai(p.Y, Settings);

        // Dimensions carry their own value boxes, so chuO1 stays null here and only the prompt or
        // polar label is placed below.
        if (kich.Count > 0)
        {
            VeKichThuocTam(canvas, kich, w, h);
            // The polar label appears only for ordinary line input when polar tracking is on,
            // ortho off, and the cursor is locked onto a polar line from the base point.
            if (!numeric && !dimWh && Settings.Polar && !Settings.Ortho && Settings.AutoTrackTooltip && goc is { } gP &&
                KhauDoBatDiem.DuongPolarDangKhoa(Settings, gP, world, Camera.Scale, HuongPolarGoc()))
            {
                Vec2 ve = world - gP;
                double gocPolar = KichThuocTamDong.GocDo(ve) - HuongPolarGoc();
                // Wraps the angle into [0,360): -30 becomes -30 - 360·floor(-0.083) = 330; values
                // that would round to 360 are then snapped to 0.
                gocPolar -= 360 * Math.Floor(gocPolar / 360.0);
                if (gocPolar > 359.9995) gocPolar = 0;
                chuPolarNoi = LuprecCommand.DinhDangKhoangCachGoc(ve.Length, gocPolar, Settings, true);
                NhanPolar = chuPolarNoi;
            }
        }
        else if (goc.HasValue && nhapKichThuoc &&
                 !numeric && PendingInputText.Contains('<'))
        {
            // Split with a count of 2 keeps any further '<' inside the second field; an empty part
            // falls back to DynDefaults, so "10<" shows 10 and the default angle.
            var tach = PendingInputText.Split('<', 2);
            var (mdA, mdB) = DynDefaults();
            chuO1 = tach[0].Length > 0 ? tach[0] : mdA;
            var canO2 = tach.Length > 1 ? tach[1] : "";
            chuO2 = canO2.Length > 0 ? canO2 : mdB;
            // For width/height the second field is a length, so no degree sign is added.
            if (!dimWh) chuO2 += "°";
            if (thamChieu) chuO2 = "< " + chuO2;
        }
        else if (goc.HasValue)
        {
            Vec2 vg = goc.Value;
            if (!nhapKichThuoc)
            {
                // With both input kinds off nothing is drawn, not even the prompt.
                if (!nhapDiem) return;
                chuO1 = !HienOToaDo() ? null : dangGo ? PendingInputText : ChuToaDoConTro(vg, dimWh || numeric);
            }
            else if (dimWh)
            {
                Vec2 d = world - vg;
                // Absolute values keep sizes positive when dragging left or down: base (0,0),
                // cursor (-3,4) shows "3 < 4".
                chuO1 = dangGo ? PendingInputText : LuprecCommand.DinhDangDoDai(Math.Abs(d.X), Settings) + " < " + LuprecCommand.DinhDangDoDai(Math.Abs(d.Y), Settings);
            }
            else
            {
                Vec2 d = world - vg;
                string chuDo;
                if (numeric)
                    chuDo = LuprecCommand.DinhDangDoDai(d.Length, Settings);
                else
                {
                    double gocHuong = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
                    if (gocHuong < 0) gocHuong += 360;
                    // MOVE/COPY split distance and angle into two boxes, the angle prefixed with
                    // "< ".
                    if (thamChieu)
                    {
                        chuDo = LuprecCommand.DinhDangDoDai(d.Length, Settings);
                        chuO2 = "< " + LuprecCommand.DinhDangGocDo(gocHuong, Settings) + "°";
                    }
                    else
                        chuDo = LuprecCommand.DinhDangKhoangCachGoc(d.Length, gocHuong, Settings,
                            Settings.Polar && !Settings.Ortho && Settings.AutoTrackTooltip);
                }
                chuO1 = dangGo ? PendingInputText : chuDo;
            }
        }
        else
        {
            if (!nhapDiem) return;
            chuO1 = HienOToaDo()
                ? dangGo ? PendingInputText : ChuToaDoConTro(null, true)
                : null;
        }
        string? chuCauHoi = null;
        bool hoaCauHoi = false;
        // The translated prompt is cut at the first '[' so the option list is hidden and hoaCauHoi
        // marks that options exist; a '[' at index 0 does not count.
        var cauHoi = GalbeLix.Core.NgonNgu.NgonNguLenh.Dich(Commands?.PromptHienThi);
        if (cauHoi is { Length: > 0 })
        {
            int d = cauHoi.IndexOf('[');
            hoaCauHoi = d > 0;
            // Trailing colons, commas and spaces are trimmed so the box ends with the wording
            // itself.
            chuCauHoi = (hoaCauHoi ? cauHoi[..d] : cauHoi).TrimEnd(':', ',', ' ');
        }
        // A polar tracking label takes over the prompt box and drops the options marker.
        if (chuPolarNoi != null) { chuCauHoi = chuPolarNoi; hoaCauHoi = false; }
        // HeSoCo scales every font size, box height and padding below.
        float hs = (float)_kdDong.HeSoCo;
        float o1Cao = 18f * hs, canMem = 6f * hs;
        using var fMemDong = new SKFont { Size = 11f * hs };
        using var fO = new SKFont { Size = 12f * hs };
        if (chuCauHoi == null && chuO1 == null) return;
        float caoHop = DauBatDiem.CaoHop(fMemDong);
        // Prompt width is text width plus 10 px padding, plus 14 px when the options marker is
        // drawn.
        float wHop = chuCauHoi == null ? 0 : fMemDong.MeasureText(chuCauHoi) + 10f + (hoaCauHoi ? 14f : 0f);
        float w1 = chuO1 == null ? 0 : fO.MeasureText(chuO1) + canMem * 2;
        if (chuO2 != null) w1 += 4 + fO.MeasureText(chuO2) + canMem * 2; // ô số thứ hai
        var (cx, cy) = Camera.WorldToScreen(world, w, h);
        // Không có ô số hoặc MOVE/COPY: hộp câu hỏi và các ô xếp ngang cạnh nhau
        bool hopNgang = chuO1 == null || thamChieu;
        // A row with MOVE/COPY needs the sum of both widths; otherwise the wider of the two
        // decides clamping.
        float rongTong = hopNgang && thamChieu ? wHop + 4f + w1 : Math.Max(wHop, w1);
        if (hopNgang)
        {
            var (qx, qy) = ViTriHopCauHoi((float)cx, (float)cy);
            float x = qx;
            // Keeps a 4 px margin at the right edge; if the box would leave the bottom it moves
            // above the cursor by 22 px.
            if (x + rongTong > w - 4) x = Math.Max(4, w - 4 - rongTong);
            float y = qy;
            if (y + caoHop > h - 4) y = Math.Max(4, (float)cy - 22f - caoHop);
            // With no prompt a zero-width rectangle at x stands in, so value boxes start at x + 4.
            var hc = chuCauHoi == null ? new SKRect(x, y, x, y + caoHop) : DauBatDiem.VeHop(canvas, chuCauHoi, x, y, fMemDong, hoaCauHoi, _kdDong);
            if (chuCauHoi != null) HopCauHoiDaVe = hc;
            if (chuO1 == null) return;
            float xx = hc.Right + 4f;
            // A single box is highlighted while typing or when field 0 is active.
            if (chuO2 == null) { DrawDynBox(canvas, xx, y, caoHop, chuO1, dangGo || PendingInputActiveField == 0); return; }
            // DrawDynBox returns the right edge of the first box, which places the second box 4 px
            // further right.
            float xx2 = DrawDynBox(canvas, xx, y, caoHop, chuO1, PendingInputActiveField == 0);
            DrawDynBox(canvas, xx2 + 4f, y, caoHop, chuO2, PendingInputActiveField != 0);
        }
        else
        {
            // Stacked layout: the value box sits 14 px right and 8 px above the cursor, the prompt
            // box above it with a 2 px gap.
            float x0 = (float)cx + 14;
            if (x0 + Math.Max(wHop, w1) > w - 4) x0 = Math.Max(4, w - 4 - Math.Max(wHop, w1));
            float y0 = (float)cy - 8f - o1Cao;
            if (chuCauHoi != null) HopCauHoiDaVe = DauBatDiem.VeHop(canvas, chuCauHoi, x0, y0 - caoHop - 2f, fMemDong, hoaCauHoi, _kdDong);
            if (chuO2 == null) { DrawDynBox(canvas, x0, y0, o1Cao, chuO1, dangGo); return; }
            float x0b = DrawDynBox(canvas, x0, y0, o1Cao, chuO1, PendingInputActiveField == 0);
            DrawDynBox(canvas, x0b + 4f, y0, o1Cao, chuO2, PendingInputActiveField != 0);
        }
    }

    // Kích thước tạm ngoài lệnh: khi kéo grip và khi kéo tham số khoảng cách của khối động.
    private void VeKichThuocTamNgoaiLenh(SKCanvas canvas, int w, int h)
    {
        if (_activeGrip is { } g && _gripEntity is { } thucThe && _cursorWorld is { } conTro)
        {
            // For a line's endpoint grips the dragged point is taken from the line's matching end
            // (index 1 = End, 0 = Start) instead of the raw cursor.
            Vec2 tayKeo = thucThe is CadLine ldk && g.Index is 0 or 1
                ? (g.Index == 1 ? ldk.End : ldk.Start) : conTro;
            VeNetGocKhiKeoGrip(canvas, w, h);
            // DYNDIVIS is clamped to 0..2: 0 hides the rubber-band box and keeps only the first
            // dimension, 1 drops rotation-angle dimensions, 2 keeps everything.
            int aD = Math.Clamp(Settings.DyndivisCount, 0, 2);
            VeNetDichChuyenGrip(canvas, g.Position, tayKeo, w, h, veOSo: aD >= 1);
            var gripKT = KichThuocTamDong.KhiKeoGrip(thucThe, g.Index, tayKeo, Camera.Scale, Settings).ToList();
            if (aD < 2) gripKT.RemoveAll(k => k.Loai == LoaiKichThuocTam.GocXoay);
            if (aD == 0 && gripKT.Count > 1) gripKT.RemoveRange(1, gripKT.Count - 1);
            VeKichThuocTam(canvas, gripKT, w, h, kieuO: KieuOSo.Xam);
            // Câu nhắc kéo giãn / kéo dài; với đoạn thẳng thêm gợi ý nhấn Ctrl để chuyển
            if (Settings.DynPrompt != 0)
            {
                string? goiY = GalbeLix.Core.NgonNgu.NgonNguLenh.Dich(
                    _keoLengthen ? "Chỉ điểm kéo dài hoặc" : "Chỉ điểm kéo giãn hoặc");
                if (goiY is { Length: > 0 })
                {
                    // The Ctrl hint for switching between stretch and lengthen is only added for
                    // line endpoint grips.
                    string hienThi = thucThe is CadLine && g.Index is 0 or 1
                        ? goiY + "\n" + GalbeLix.Core.NgonNgu.NgonNguLenh.Dich("Nhấn Ctrl để chuyển giữa:") + "\n  " + GalbeLix.Core.NgonNgu.NgonNguLenh.Dich("- Kéo giãn") + "\n  " + GalbeLix.Core.NgonNgu.NgonNguLenh.Dich("- Kéo dài")
                        : goiY;
                    var (cxw, cyw) = Camera.WorldToScreen(conTro, w, h);
                    var (qx, qy) = ViTriHopCauHoi((float)cxw, (float)cyw);
                    using var fc = new SKFont { Size = 11f * (float)_kdDong.HeSoCo };
                    // Box width follows the widest line of the multi-line text; x is pulled left
                    // so width plus 10 px padding stays inside the canvas.
                    float wHop = hienThi.Split('\n').Max(d => fc.MeasureText(d));
                    float x = Math.Min(qx, Math.Max(4f, w - 4 - wHop - 10f));
                    HopCauHoiGripDaVe = DauBatDiem.VeHop(canvas, hienThi, x, qy, fc, false, _kdDong);
                    CauHoiKeoGripDaVe = hienThi;
                }
            }
            // A grip drag excludes the block-parameter dimension below.
            return;
        }
        // Only distance-type parameters of an insert whose block definition exists are drawn.
        if (_kdChen is { } ch && _kdThamSo is { Kind: BlockParamKind.LinearDistance or BlockParamKind.Distance }
            && Document.Blocks.TryGetValue(ch.BlockName, out var dd))
        {
            Vec2 tamDent = ch.RaToaDoBanVe(GocTayCamHienTai(dd, ch, _kdThamSo));
            Vec2 mustTaiHienTai = ch.RaToaDoBanVe(TayCamHienTai(dd, ch, _kdThamSo));
            // A LinearDistance measured from the middle is mirrored through the base: base (0,0),
            // handle (5,0) gives (-5,0), so the dimension spans the full length 10.
            Vec2 mustVePhai = _kdThamSo.Kind == BlockParamKind.LinearDistance && _kdThamSo.DoTuGiua
                ? tamDent - (mustTaiHienTai - tamDent) : tamDent;
            // The printed value is the parameter's current value, not the drawn length chieuDai.
            double chan = _kdThamSo.Kind == BlockParamKind.LinearDistance
                ? KhoiDong.KhoangCachHienTai(KhoiDong.ChenHieuLuc(dd, ch), _kdThamSo)
                : KhoiDong.CucHienTai(KhoiDong.ChenHieuLuc(dd, ch), _kdThamSo).Item1;
            double chieuDai = Vec2.Distance(mustVePhai, mustTaiHienTai);
            // Skips zero-length or non-finite cases; the negated comparison also rejects NaN
            // lengths.
            if (!(chieuDai > 1e-9) || !double.IsFinite(chan)) return;
            // The unit direction rotated by 90° gives the side the dimension line is offset to, 50
            // px away.
            Vec2 phap = (mustTaiHienTai - mustVePhai) * (1.0 / chieuDai);
            Vec2 tt = new(-phap.Y, phap.X);
            VeKichThuocTam(canvas, new[] { KichThuocTamDong.ThangLech(
                mustVePhai, mustTaiHienTai, tt, 50.0 * Camera.Scale, chan,
                LuprecCommand.DinhDangDoDai(chan, Settings), 0) }, w, h);
        }
    }

    /// <summary>Vẽ nét đứt hình dạng đối tượng trước khi kéo grip.</summary>
    private void VeNetGocKhiKeoGrip(SKCanvas canvas, int w, int h)
    {
        // Without a snapshot of the entity before dragging there is nothing to outline.
        if (_gripBefore is null) return;
        using var nhoAo = new SKPaint
        {
            Color = new SKColor(180, 180, 180), StrokeWidth = 1, Style = SKPaintStyle.Stroke,
            IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f),
        };
        switch (_gripBefore)
        {
            case CadLine dl:     DrawSeg(canvas, dl.Start, dl.End, w, h, nhoAo); break;
            case CadPolyline cpl:
            {
                int n = cpl.Vertices.Count;
                for (int i = 0; i < n; i++)
                {
                    int k = i + 1;
                    // Closed polylines wrap from the last vertex back to the first; open ones stop
                    // at the last vertex.
                    if (k >= n) { if (!cpl.IsClosed) break; k = 0; }
                    // Only straight segments are outlined; bulged arc segments are skipped.
                    if (BulgeArc.IsStraight(cpl.BulgeAt(i))) DrawSeg(canvas, cpl.Vertices[i], cpl.Vertices[k], w, h, nhoAo);
                }
                break;
            }
            case CadCircle cir:
                var (tx, ty) = Camera.WorldToScreen(cir.Center, w, h);
                // Radius divided by Camera.Scale gives pixels, so Scale is world units per pixel.
                canvas.DrawCircle((float)tx, (float)ty, (float)(cir.Radius / Camera.Scale), nhoAo); break;
            default: break;
        }
    }

    /// <summary>Vẽ đường dây thun từ grip tới điểm kéo, kèm ô số khoảng cách khi <paramref name="veOSo"/>.</summary>
    private void VeNetDichChuyenGrip(SKCanvas canvas, Vec2 tu, Vec2 den, int w, int h, bool veOSo = true)
    {
        Vec2 dich = den - tu;
        double dai = dich.Length;
        // Rubber bands shorter than 4 pixels, or with non-finite length, are not drawn.
        if (dai <= 4.0 * Camera.Scale || !double.IsFinite(dai)) return;
        using var thang = new SKPaint
        {
            Color = MauDayThun, StrokeWidth = 1.2f, Style = SKPaintStyle.Stroke, IsAntialias = true,
            PathEffect = SKPathEffect.CreateDash(new[] { 8f, 4f }, 0f),
        };
        DrawSeg(canvas, tu, den, w, h, thang);
        if (!veOSo) return;
        Vec2 don = dich * (1.0 / dai);
        VeKichThuocTam(canvas, new[] { KichThuocTamDong.ThangLech(
            tu, den, new Vec2(-don.Y, don.X), 50.0 * Camera.Scale, dai,
            LuprecCommand.DinhDangDoDai(dai, Settings), 2) }, w, h, KieuOSo.Trang);
    }

    /// <summary>Vẽ các kích thước tạm (đoạn thẳng hoặc cung góc) kèm ô số.</summary>
    private void VeKichThuocTam(SKCanvas canvas, IReadOnlyList<KichThuocTam> ds, int w, int h, KieuOSo? kieuO = null)
    {
        if (ds.Count == 0) return;
        var mau = new SKColor(0xB8, 0xB8, 0xB8, 0xE8);
        using var mem = new SKPaint { Color = mau, StrokeWidth = 1, Style = SKPaintStyle.Stroke, IsAntialias = true, PathEffect = SKPathEffect.CreateDash(new[] { 2f, 3f }, 0f) };
        using var pham = new SKPaint { Color = mau, Style = SKPaintStyle.Fill, IsAntialias = true };
        string? chu1 = null, chu2 = null;
        // Typed text replaces values only when no fixed box style is given; it splits at the first
        // '<': "12<45" gives 12 and 45, "<45" leaves the first null, "12<" the second.
        if (!kieuO.HasValue && !string.IsNullOrEmpty(PendingInputText))
        {
            var tach = PendingInputText.IndexOf('<');
            if (tach < 0) chu1 = PendingInputText;
            else
            {
                chu1 = tach > 0 ? PendingInputText[..tach] : null;
                chu2 = tach < PendingInputText.Length - 1 ? PendingInputText[(tach + 1)..] : null;
            }
        }
        foreach (var k in ds)
        {
            if (k.Loai == LoaiKichThuocTam.DoanDuoi)
            {
                var (tax, tay) = Camera.WorldToScreen(k.DiemA, w, h);
                var (tbx, tby) = Camera.WorldToScreen(k.DiemB, w, h);
                var (axk, ayk) = Camera.WorldToScreen(k.DuongA, w, h);
                var (axm, aym) = Camera.WorldToScreen(k.DuongB, w, h);
                // Đường gióng chỉ vẽ khi đường kích thước lệch khỏi điểm đo
                if (Math.Abs(axk - tax) + Math.Abs(ayk - tay) > 0.5)
                {
                    canvas.DrawLine((float)tax, (float)tay, (float)axk, (float)ayk, mem);
                    canvas.DrawLine((float)tbx, (float)tby, (float)axm, (float)aym, mem);
                }
                canvas.DrawLine((float)axk, (float)ayk, (float)axm, (float)aym, mem);
                canvas.DrawCircle((float)axk, (float)ayk, 2.2f, pham);
                canvas.DrawCircle((float)axm, (float)aym, 2.2f, pham);
            }
            else
            {
                // Angle dimensions draw a reference line to the right of the centre; angles are
                // negated because screen y grows downward.
                var (cx, cy) = Camera.WorldToScreen(k.Tam, w, h);
                float r = (float)(k.BanKinh / Camera.Scale);
                canvas.DrawLine((float)cx, (float)cy, (float)cx + r, (float)cy, mem);
                using var cung = new SKPath();
                cung.AddArc(new SkiaRect((float)cx - r, (float)cy - r, (float)cx + r, (float)cy + r),
                    (float)-k.GocDauDo, (float)-k.GocQuetDo);
                canvas.DrawPath(cung, mem);
                canvas.DrawCircle((float)cx + r, (float)cy, 2.2f, pham);
                // End of the sweep in radians, negated for the same screen-y reason, places the
                // second end marker.
                double ccc = -(k.GocDauDo + k.GocQuetDo) * Math.PI / 180;
                canvas.DrawCircle((float)(cx + r * Math.Cos(ccc)), (float)(cy + r * Math.Sin(ccc)), 2.2f, pham);
            }
            // Chữ đang gõ thay cho giá trị của ô tương ứng
            var gx = k.O == 0 ? chu1 : chu2;
            // Typed text for a rotation dimension gets a degree sign; empty typed text keeps the
            // computed value.
            string chu = gx is { Length: > 0 } ? (k.Loai == LoaiKichThuocTam.GocXoay ? gx + "°" : gx) : k.Chu;
            var (vx, vy) = Camera.WorldToScreen(k.ViTriO, w, h);
            float hs = (float)_kdDong.HeSoCo;
            using var fo = new SKFont { Size = 12f * hs };
            float oCao = 18f * hs, canMem = 6f * hs, olx = fo.MeasureText(chu) + canMem * 2;
            // The box is centred on ViTriO; a given style wins, otherwise the box of the active
            // field is yellow and the rest grey.
            VeOSo(canvas, (float)vx - olx / 2f, (float)vy - oCao / 2f, oCao, chu,
                kieuO ?? (PendingInputActiveField == k.O ? KieuOSo.Vang : KieuOSo.Xam));
        }
    }
}
