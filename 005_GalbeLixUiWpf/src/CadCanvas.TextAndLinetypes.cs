/*
 * Draws text, line patterns and comparison overlays for the drawing canvas, and decides which
 * entities fall inside the view. Dimension text gets an optional filled background box and then
 * goes through DrawText. DrawText draws each line of text on a translated and rotated canvas, or
 * only an outline box when QText is on. MTEXT with formatting is laid out run by run: each line is
 * measured first, then drawn with justification. Dash path effects are cached by linetype scale
 * and camera scale. Comparison overlays set _mauEpSoSanh only around DrawEntity calls. Block
 * bounds are cached in _hopBaoKhoi, which LamMoiBangHopBaoNeuCan clears when the document or undo
 * state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.Core.Standards;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    public double LastFrameMs { get; private set; }

    public long SoLanVeMoHinh { get; private set; }

    public int SoBanSaoKhoiKhungTruoc { get; private set; }

    public bool IsDegraded => _degradation.IsDegraded;

    /// <summary>
    /// Antialiasing follows the LineSmoothing setting, but it is turned off while rendering is
    /// degraded.
    /// </summary>
    private bool EntityAntialias => Settings.LineSmoothing && !_degradation.IsDegraded;

    /// <summary>Chữ của kích thước, có nền lót khi kiểu kích thước yêu cầu.</summary>
    private void VeChuKichThuoc(SKCanvas canvas, CadDimension dim, Vec2 at, string label, double heightMm, int w, int h, SKPaint paint)
    {
        // Non-linear dimensions keep the given position, a zero angle and left justification. Only
        // linear ones are placed again below.
        double gocDeg = 0;
        var canh = TextJustify.Left;
        Vec2 tamNen = at;
        if (dim.IsLinear)
        {
            (at, gocDeg) = DimInspectGeometry.BoTriChuThang(dim, Document.DimStyles, heightMm, label);
            canh = TextJustify.Center;
            // (-sin, cos) is the left normal of the text direction, so the background centre moves
            // half a text height off the baseline. At 0° it moves up by heightMm/2; at 90° it
            // moves left by the same amount.
            double rad = gocDeg * Math.PI / 180.0;
            tamNen = at + new Vec2(-Math.Sin(rad), Math.Cos(rad)) * (heightMm * 0.5);
        }
        // A null result means no background is wanted, and only the text is drawn.
        var nen = DimInspectGeometry.NenLotChu(dim, Document.DimStyles, Settings.DimArcsym, tamNen, heightMm, gocDeg);
        if (nen is { } hopNen)
        {
            var kieu = DimStyleLibrary.KieuCua(Document.DimStyles, dim);
            // Fill mode 2 uses the style's own colour index; any other mode uses the canvas
            // background colour.
            SKColor mauNen = kieu.TextFillMode == 2 ? ColorFromIndex(kieu.TextFillColorIndex, false) : ResolveBackgroundColor();
            // Both corners are projected to the screen and then sorted with min and abs, because
            // screen Y can reverse their order. This keeps the rectangle's width and height
            // non-negative.
            var (x0, y0) = Camera.WorldToScreen(hopNen.Item1, w, h);
            var (x1, y1) = Camera.WorldToScreen(hopNen.Item2, w, h);
            using var butNen = new SKPaint { Color = mauNen, Style = SKPaintStyle.Fill, IsAntialias = true };
            canvas.DrawRect(SKRect.Create((float)Math.Min(x0, x1), (float)Math.Min(y0, y1), (float)Math.Abs(x1 - x0), (float)Math.Abs(y1 - y0)), butNen);
        }
        DrawText(canvas, at, label, heightMm, w, h, paint, canh, gocDeg);
    }

    private void DrawText(SKCanvas canvas, Vec2 pos, string text, double height, int w, int h, SKPaint stroke,
        TextJustify justify = TextJustify.Left, double rotationDeg = 0, double lineStep = 1.2, double widthFactor = 1,
        TextMirrorMap phepLat = default, double obliqueDeg = 0)
    {
        var (sx, sy) = Camera.WorldToScreen(pos, w, h);
        // Dividing by Camera.Scale turns a world height into pixels. For example, height 2.5 at
        // scale 0.05 gives 50 px.
        double scrH = height / Camera.Scale;
        // Stretching applies only when the factor is positive and differs from 1. A zero or
        // negative factor draws at normal width.
        bool coGian = widthFactor > 0 && Math.Abs(widthFactor - 1) > 1e-9;
        if (Settings.QText)
        {
            // QTEXT: chỉ vẽ khung chữ nhật thay cho chữ.
            string[] cacDong = (text ?? "").Split('\n');
            // The box spans every line at lineStep spacing and is never shorter than 8 px. For
            // example, 3 lines at scrH 10 and step 1.2 give 36 px.
            float cao = Math.Max(8f, (float)(scrH * Math.Max(1, cacDong.Length) * lineStep));
            int daiNhat = 1;
            foreach (var dong in cacDong)
                daiNhat = Math.Max(daiNhat, dong.Length);
            // Width is estimated as 0.55·scrH per character of the longest line, and is at least
            // 0.6 of the box height. For example, 10 characters at scrH 10 give 55 px.
            float rong = Math.Max(cao * 0.6f, (float)(daiNhat * scrH * 0.55 * (coGian ? widthFactor : 1)));
            float trai = justify switch
            {
                TextJustify.Center => (float)sx - rong * 0.5f,
                TextJustify.Right => (float)sx - rong,
                _ => (float)sx,
            };
            using var butKhung = new SKPaint { Color = stroke.Color, Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, IsAntialias = true };
            canvas.Save();
            // The canvas is rotated about the insertion point first and the justification shift is
            // applied afterwards, so the box turns around the anchor. The angle is negated for the
            // Y-down screen.
            canvas.Translate((float)sx, (float)sy);
            if (Math.Abs(rotationDeg) > 1e-9)
                canvas.RotateDegrees((float)-rotationDeg);
            canvas.Translate(trai - (float)sx, 0f);
            // The box top sits 0.85 of its height above the baseline, which leaves 15% below for
            // descenders.
            canvas.DrawRect(0f, -cao * 0.85f, rong, cao, butKhung);
            canvas.Restore();
            return;
        }

        bool toDac = TextDisplay.IsFilled(Settings);
        // When no screen size comes back, nothing is drawn.
        if (TextDisplay.CoChuManHinh(scrH) is not float coChu) return;
        // The paint and font are reused across calls, so every property is set again here to clear
        // values left by earlier calls.
        var but = _butChu ??= new SKPaint();
        but.Color = stroke.Color;
        but.IsAntialias = true;
        but.Style = toDac ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
        but.StrokeWidth = toDac ? 0f : 1f;
        var phong = _phongChu ??= new SKFont(SkiaTextMetrics.PhongManHinh, 12f, 1f, 0f);
        phong.Typeface = SkiaTextMetrics.PhongManHinh;
        phong.Size = coChu;
        var align = justify switch
        {
            TextJustify.Center => SKTextAlign.Center,
            TextJustify.Right => SKTextAlign.Right,
            _ => SKTextAlign.Left,
        };
        // Each '\n' starts a new line, drawn i·scrH·lineStep below the first line's baseline at
        // the anchor.
        string[] dongs = text.Split('\n');
        canvas.Save();
        canvas.Translate((float)sx, (float)sy);
        if (Math.Abs(rotationDeg) > 1e-9)
            canvas.RotateDegrees((float)-rotationDeg);
        // Scaling after the rotation stretches the text along its own direction.
        if (coGian)
            canvas.Scale((float)widthFactor, 1f);
        if (phepLat.ScaleX < 0 || phepLat.ScaleY < 0)
        {
            // heSo is pixels per world unit of text height, and it converts the mirror offset into
            // font space. For example, Size 20 and height 2 give 10, so an offset of 1.5 becomes
            // 15 px. Y is negated for the screen.
            double heSo = height > 0 ? phong.Size / height : 0;
            canvas.Translate((float)(phepLat.OffsetX * heSo), (float)(-phepLat.OffsetY * heSo));
            canvas.Scale(phepLat.ScaleX < 0 ? -1f : 1f, phepLat.ScaleY < 0 ? -1f : 1f);
        }
        bool coXien = Math.Abs(obliqueDeg) > 1e-9;
        // The slant is set on the shared font and reset after drawing, so later text is not
        // slanted.
        if (coXien)
            phong.SkewX = (float)-MTextBoTri.HeSoXien(obliqueDeg);
        for (int i = 0; i < dongs.Length; i++)
            canvas.DrawText(dongs[i], 0f, (float)(i * scrH * lineStep), align, phong, but);
        if (coXien)
            phong.SkewX = 0f;
        canvas.Restore();
    }

    /// <summary>Chữ MTEXT có định dạng theo từng đoạn (màu, phông, gạch chân/trên/ngang).</summary>
    private void VeChuCoDinhDang(SKCanvas canvas, CadText.ColumnBlock khoi, List<List<MTextRun>> kieuDong, CadText text, int w, int h, SKPaint stroke)
    {
        var (sx, sy) = Camera.WorldToScreen(khoi.Position, w, h);
        double scrH = text.Height / Camera.Scale;
        if (TextDisplay.CoChuManHinh(scrH) is not float coKhoi) return;
        // Lines are counted from this column block, and FirstLine maps them to the global index in
        // kieuDong. The loop stops early if kieuDong has fewer lines.
        int soDong = (khoi.Content ?? "").Split('\n').Length;
        double[] leDong = text.LeDongMm();
        bool toDac = TextDisplay.IsFilled(Settings);
        using var butChu = new SKPaint
        {
            IsAntialias = true,
            Style = toDac ? SKPaintStyle.Fill : SKPaintStyle.Stroke,
            StrokeWidth = toDac ? 0f : 1f,
        };
        using var butNet = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var font = new SKFont();
        canvas.Save();
        canvas.Translate((float)sx, (float)sy);
        if (Math.Abs(text.RotationDeg) > 1e-9)
            canvas.RotateDegrees((float)-text.RotationDeg);
        if (text.WidthFactor > 0 && Math.Abs(text.WidthFactor - 1) > 1e-9)
            canvas.Scale((float)text.WidthFactor, 1f);
        // Each line takes two passes: all its runs are measured to get the total width for
        // justification, and then they are drawn from left to right.
        for (int i = 0; i < soDong; i++)
        {
            int chiSo = khoi.FirstLine + i;
            if (chiSo >= kieuDong.Count) break;
            var cacDoan = kieuDong[chiSo];
            var boTri = new List<MTextBoTriDoan>(cacDoan.Count);
            float rongDong = 0f;
            foreach (var doan in cacDoan)
            {
                var bt = BoTriDoan(doan, text, coKhoi, font);
                boTri.Add(bt);
                rongDong += (float)bt.Rong;
            }
            // Centred text starts half the line width left of the anchor. A 120 px line starts at
            // -60.
            float x = text.Justify switch
            {
                TextJustify.Center => -rongDong / 2f,
                TextJustify.Right => -rongDong,
                _ => 0f,
            };
            // The per-line value, when present, becomes a horizontal shift through DoiNgang,
            // scaled to pixels by Camera.Scale.
            if (leDong != null && chiSo < leDong.Length)
                x += (float)(MTextBoTri.DoiNgang(text.Justify, leDong[chiSo]) / Camera.Scale);
            float y = (float)(i * scrH * text.LineStep);
            for (int j = 0; j < cacDoan.Count; j++)
            {
                var doan = cacDoan[j];
                var bt = boTri[j];
                // Selected text is drawn in the selection colour, whatever colour each run has.
                butChu.Color = text.IsSelected ? stroke.Color : MauDoan(doan.Style, stroke.Color);
                font.Typeface = PhongDoan(doan.Style);
                font.ScaleX = (float)(doan.Style.Width > 0 ? doan.Style.Width : 1);
                font.SkewX = (float)-MTextBoTri.HeSoXien(doan.Style.ObliqueDeg);
                // A run can split into pieces, each with its own size and offsets. Dy is
                // subtracted because up in the text is negative screen Y.
                foreach (var manh in bt.Manh)
                {
                    font.Size = (float)manh.Co;
                    canvas.DrawText(manh.Chu, x + (float)manh.Dx, y - (float)manh.Dy, SKTextAlign.Left, font, butChu);
                }
                // Width and slant are reset so the shared font carries no run-specific setting
                // into the next run.
                font.ScaleX = 1f;
                font.SkewX = 0f;
                float rong = (float)bt.Rong;
                float co = (float)CoChuDoan(doan.Style, text, coKhoi);
                butNet.Color = butChu.Color;
                // Decoration lines are 6% of the run's size, at least 1 px. A 30 px run gives 1.8
                // px.
                butNet.StrokeWidth = Math.Max(1f, co * 0.06f);
                foreach (var net in bt.Net)
                    canvas.DrawLine(x + (float)net.X0, y - (float)net.Y0, x + (float)net.X1, y - (float)net.Y1, butNet);
                // Underline sits 0.12 of the run size below the baseline. Overline sits 0.92 above
                // it, and strike-through 0.32 above.
                if (doan.Style.Underline)
                    canvas.DrawLine(x, y + co * 0.12f, x + rong, y + co * 0.12f, butNet);
                if (doan.Style.Overline)
                    canvas.DrawLine(x, y - co * 0.92f, x + rong, y - co * 0.92f, butNet);
                if (doan.Style.Strike)
                    canvas.DrawLine(x, y - co * 0.32f, x + rong, y - co * 0.32f, butNet);
                // The next run starts where this one ends.
                x += rong;
            }
        }
        canvas.Restore();
    }

    private static SKColor MauDoan(MTextRunStyle kieu, SKColor macDinh)
    {
        // An ACI index takes precedence over an RGB value. The default colour is used only when
        // neither is set.
        if (kieu.Aci is int aci)
        {
            var (r, g, b) = AciPalette.Rgb(aci);
            return new SKColor(r, g, b);
        }
        if (kieu.Rgb is int rgb)
            return new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        return macDinh;
    }

    private static SKTypeface PhongDoan(MTextRunStyle kieu) =>
        SkiaTextMetrics.PhongDoan(kieu.Font, kieu.Bold, kieu.Italic);

    /// <summary>Cỡ chữ màn hình (px) của một đoạn: cao riêng của đoạn theo tỉ lệ với cao chữ của khối.</summary>
    private static double CoChuDoan(MTextRunStyle kieu, CadText text, float coKhoi) =>
        coKhoi * (text.Height > 0 && kieu.HeightMm is { } cao ? cao / text.Height : 1);

    /// <summary>Bố trí một đoạn ở cỡ màn hình, đo bằng phông của đoạn.</summary>
    private static MTextBoTriDoan BoTriDoan(MTextRun doan, CadText text, float coKhoi, SKFont font)
    {
        // The callback sets the size before each measurement, because MTextBoTri.Dung may measure
        // text at different sizes. The font is left changed, and the drawing loop sets it again.
        font.Typeface = PhongDoan(doan.Style);
        return MTextBoTri.Dung(doan, CoChuDoan(doan.Style, text, coKhoi), (chu, co) =>
        {
            font.Size = (float)co;
            return font.MeasureText(chu);
        });
    }

    private void EnsureDashCache(double ltScale)
    {
        // The three effects are rebuilt only when the scale changes or one of them is missing. The
        // old effects are disposed first.
        if (Math.Abs(ltScale - _dashScale) < 1e-9 && _dashDemo != null && _dashDashed != null && _dashCenter != null)
            return;
        _dashDemo?.Dispose();
        _dashDashed?.Dispose();
        _dashCenter?.Dispose();
        // The fixed demolition pattern is 8 on and 6 off, times the scale. A scale of 2 gives 16
        // and 12.
        _dashDemo = SKPathEffect.CreateDash(new[] { (float)(8 * ltScale), (float)(6 * ltScale) }, 0f);
        _dashDashed = SKPathEffect.CreateDash(NhipTheoThang(KieuNet.Dashed, ltScale), 0f);
        _dashCenter = SKPathEffect.CreateDash(NhipTheoThang(KieuNet.Center, ltScale), 0f);
        _dashScale = ltScale;
    }

    private static float[] NhipTheoThang(KieuNet kieu, double ltScale) =>
        LinetypeDisplay.MauManHinh(kieu).Select(v => (float)(v * ltScale)).ToArray();

    /// <summary>Nhịp nét của kiểu đường định nghĩa, lưu đệm theo tỉ lệ camera hiện tại.</summary>
    private SKPathEffect NhipDinhNghia(LinetypeDefinition dn, double ltScale)
    {
        double scale = Camera.Scale;
        // Patterns are built in screen units, so a change in camera scale clears the cache
        // (relative tolerance 1e-12). Because the test is a negated <=, a NaN stored scale also
        // clears it.
        if (!(Math.Abs(scale - _dashDinhNghiaCam) <= 1e-12 * Math.Max(1, Math.Abs(scale))))
        {
            foreach (var hieuUng in _dashDinhNghia.Values)
                hieuUng?.Dispose();
            _dashDinhNghia.Clear();
            _dashDinhNghiaCam = scale;
        }
        // The key uses the definition's reference identity, the scale, the cycle length and the
        // count of lengths. A definition edited in place gets a new entry when its cycle or count
        // changes.
        string khoa = $"{RuntimeHelpers.GetHashCode(dn)}|{ltScale:R}|{dn.ChuKy():R}|{dn.DoDai().Count}";
        if (_dashDinhNghia.TryGetValue(khoa, out var coSan))
            return coSan;
        // ltScale/scale turns the pattern lengths into pixels. A non-positive camera scale passes
        // 0. A null result is cached too, so it is not computed again.
        float[] nhip = LinetypeGeometry.NhipOnOff(dn.DoDai(), scale > 0 ? ltScale / scale : 0);
        var hieuUngMoi = nhip == null ? null : SKPathEffect.CreateDash(nhip, 0f);
        _dashDinhNghia[khoa] = hieuUngMoi;
        return hieuUngMoi;
    }

    /// <summary>Chữ nhúng trong kiểu đường (vd "GAS") đặt dọc theo nét.</summary>
    private void VeChuNhungTrenNet(SKCanvas canvas, Entity ent, Layer layer, IReadOnlyList<Vec2> diem, bool khep, int w, int h, SKPaint paint)
    {
        var dn = LinetypeDisplay.DinhNghiaThucDung(ent.LinetypeName, layer?.Linetype, Document.Linetypes);
        // Only a resolved definition that carries text produces embedded labels.
        if (dn == null || !dn.CoChu) return;
        double ltScale = LinetypeDisplay.DashScale(ent, Settings);
        foreach (var chu in LinetypeGeometry.ViTriChu(diem, khep, dn, ltScale))
            DrawText(canvas, chu.ViTri, chu.Chu, chu.CaoDonVi, w, h, paint, TextJustify.Left, chu.GocRad * 180.0 / Math.PI);
    }

    private SKPathEffect ResolveDashEffect(Entity ent, Layer layer)
    {
        double ltScale = LinetypeDisplay.DashScale(ent, Settings);
        // The cache is refreshed before any branch, so the fixed effects returned here match the
        // current scale.
        EnsureDashCache(ltScale);
        // Unselected demolition-phase entities use the demolition pattern whatever their linetype.
        // Selected ones fall through to their normal linetype.
        if (string.Equals(ent.PhaseName, nameof(EntityPhase.Demolition), StringComparison.OrdinalIgnoreCase) && !ent.IsSelected)
            return _dashDemo;
        var dn = LinetypeDisplay.DinhNghiaThucDung(ent.LinetypeName, layer?.Linetype, Document.Linetypes);
        // A resolved linetype definition takes precedence over the built-in Dashed/Center
        // classification.
        if (dn != null)
            return NhipDinhNghia(dn, ltScale);
        return LinetypeDisplay.PhanLoaiThucDung(ent.LinetypeName, layer?.Linetype) switch
        {
            KieuNet.Dashed => _dashDashed,
            KieuNet.Center => _dashCenter,
            _ => null,
        };
    }

    private Layer LayerOf(Entity ent)
    {
        // The dictionary lookup is tried first; otherwise the layer list is scanned. The result is
        // null when no layer matches.
        if (_layerById != null && _layerById.TryGetValue(ent.LayerId, out var layer))
            return layer;
        return Document.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
    }

    private SKColor MauAciSoSanh(string giaTri, int macDinh)
    {
        var (r, g, b) = AciPalette.Rgb(SoSanhHinhHoc.MauAci(giaTri, macDinh));
        return new SKColor(r, g, b);
    }

    private void VeTheoNhomSoSanh(SKCanvas canvas, Entity ent, NhomSoSanh nhom, int w, int h)
    {
        bool hien;
        SKColor mau;
        // Every group except ChiBan1 uses the common visibility and colour settings.
        if (nhom != NhomSoSanh.ChiBan1)
        {
            hien = Settings.CompareShowCommon;
            mau = MauAciSoSanh(Settings.CompareColorCommon, 253);
        }
        else
        {
            hien = Settings.CompareShow1;
            mau = MauAciSoSanh(Settings.CompareColor1, 82);
        }
        if (!hien) return;
        // The override colour lasts only for this DrawEntity call. The finally block clears it, so
        // an exception cannot recolour later entities.
        _mauEpSoSanh = mau;
        try
        {
            DrawEntity(canvas, ent, LayerOf(ent), w, h, 0);
        }
        finally
        {
            _mauEpSoSanh = null;
        }
    }

    private void VeBanKiaSoSanh(SKCanvas canvas, PhienSoSanh ps, int w, int h)
    {
        if (!Settings.CompareShow2) return;
        _mauEpSoSanh = MauAciSoSanh(Settings.CompareColor2, 1);
        try
        {
            foreach (var ent in ps.KetQua.HinhChiBanKia)
            {
                // Second-version entities are culled to the view and drawn without a layer.
                if (InView(ent))
                    DrawEntity(canvas, ent, null, w, h, 0);
            }
        }
        finally
        {
            _mauEpSoSanh = null;
        }
    }

    private void VeMaySoSanh(SKCanvas canvas, PhienSoSanh ps, int w, int h)
    {
        if (!Settings.CompareShowRc) return;
        var (r, g, b) = AciPalette.Rgb(MauMaySoSanh);
        _mauEpSoSanh = new SKColor(r, g, b);
        try
        {
            // Difference markers are drawn with no view culling.
            foreach (var cho in ps.KetQua.ChoKhac)
                DrawEntity(canvas, cho.May, null, w, h, 0);
        }
        finally
        {
            _mauEpSoSanh = null;
        }
    }

    private bool InView(Entity ent)
    {
        Vec2 min, max;
        // Block-based shapes whose block exists are bounded like inserts. When bounds cannot be
        // found, the entity counts as visible instead of being dropped.
        if (ent is IHinhTuKhoi hinh && hinh.BanChenHinh() is { } chenHinh && Document.Blocks.ContainsKey(chenHinh.BlockName))
        {
            if (!HopBaoBanChen(chenHinh, 0, out min, out max)) return true;
        }
        else if (ent is CadBlockReference chen)
        {
            if (!HopBaoBanChen(chen, 0, out min, out max)) return true;
        }
        else if (!ent.TryGetBounds(out min, out max))
        {
            return true;
        }
        // An inclusive overlap test against the cull rectangle, so touching an edge counts as
        // visible.
        return max.X >= _cullMin.X && min.X <= _cullMax.X && max.Y >= _cullMin.Y && min.Y <= _cullMax.Y;
    }

    /// <summary>Xoá bảng hộp bao khối khi tài liệu, undo hoặc phiên sửa khối thay đổi.</summary>
    private void LamMoiBangHopBaoNeuCan()
    {
        var doc = Document;
        var undo = Context?.Undo;
        var khoa = new KhoaBangHopBao(doc, doc?.Blocks, doc?.Blocks.Count ?? 0,
            undo?.Depth ?? 0, undo?.RedoDepth ?? 0, undo?.PendingGroupCount ?? 0,
            doc?.BlockEditActive ?? false, doc?.RefEditActive ?? false, doc?.ArrayEditActive ?? false);
        // Any change in the document, block table identity or count, or undo/redo depth clears the
        // cache. So does an active block, reference or array edit session, on every call. A
        // 20000-entry cap limits growth.
        if (khoa.PhienBedit || khoa.PhienRefedit || khoa.PhienArrayedit || khoa != _khoaBangHopBao || _hopBaoKhoi.Count > 20000)
            _hopBaoKhoi.Clear();
        _khoaBangHopBao = khoa;
    }

    /// <summary>Hộp bao của một bản chèn trong toạ độ bản vẽ; tối đa 8 cấp lồng.</summary>
    private bool HopBaoBanChen(CadBlockReference chen, int sau, out Vec2 min, out Vec2 max)
    {
        min = default;
        max = default;
        // Nesting deeper than 8 yields no bounds. HopBaoCucBo then skips that insert, and at the
        // top level InView treats it as visible.
        if (sau > 8) return false;
        if (!Document.Blocks.TryGetValue(chen.BlockName, out var def)) return false;
        // Inserts of the same block with different parameters get separate entries.
        var khoa = (def, KhoaThamSo(chen));
        // A cached entry is reused only while the block still holds the same entity list object
        // with the same count.
        if (!_hopBaoKhoi.TryGetValue(khoa, out var muc) || !ReferenceEquals(muc.DanhSach, def.Entities) || muc.SoVat != (def.Entities?.Count ?? 0))
        {
            muc = new MucHopBao(HopBaoCucBo(def, chen, sau), def.Entities, def.Entities?.Count ?? 0);
            _hopBaoKhoi[khoa] = muc;
        }
        // Hop is null when nothing in the block had bounds.
        if (muc.Hop is not { } hop) return false;
        var (lo, hi) = hop;
        // All four corners are transformed because rotation can tilt the box. The axis-aligned
        // result encloses them: a unit square rotated 45° about its corner spans x from -0.707 to
        // 0.707.
        var p1 = chen.RaToaDoBanVe(new Vec2(lo.X, lo.Y));
        var p2 = chen.RaToaDoBanVe(new Vec2(hi.X, lo.Y));
        var p3 = chen.RaToaDoBanVe(new Vec2(lo.X, hi.Y));
        var p4 = chen.RaToaDoBanVe(new Vec2(hi.X, hi.Y));
        min = new Vec2(Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X)), Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y)));
        max = new Vec2(Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X)), Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y)));
        return true;
    }

    /// <summary>Hộp bao cục bộ của một block (toạ độ block), sau khi áp tham số của bản chèn.</summary>
    private (Vec2, Vec2)? HopBaoCucBo(BlockDefinition def, CadBlockReference chen, int sau)
    {
        // Counts every time block-local bounds are computed.
        _soLanTinhHopBaoCucBo++;
        bool coHop = false;
        Vec2 min = new(double.MaxValue, double.MaxValue), max = new(double.MinValue, double.MinValue);
        // ApThamSo gives the block's entities with this insert's parameters applied.
        foreach (var e in KhoiDong.ApThamSo(def, chen))
        {
            if (e is CadBlockReference chenCon)
            {
                // Nested inserts recurse one level deeper, and ones without bounds are skipped.
                if (!HopBaoBanChen(chenCon, sau + 1, out var mn, out var mx))
                    continue;
                coHop = true; min = new Vec2(Math.Min(min.X, mn.X), Math.Min(min.Y, mn.Y)); max = new Vec2(Math.Max(max.X, mx.X), Math.Max(max.Y, mx.Y));
                continue;
            }
            Vec2 a, b;
            if (!e.TryGetBounds(out a, out b)) continue;
            coHop = true; min = new Vec2(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y)); max = new Vec2(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y));
        }
        // The MaxValue/MinValue start values are never returned; null is returned instead when no
        // entity had bounds.
        return coHop ? ((Vec2 Min, Vec2 Max)?)(min, max) : null;
    }
}
