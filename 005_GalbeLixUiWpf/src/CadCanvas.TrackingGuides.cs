using System;
using System.Collections.Generic;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.NgonNgu;
using SkiaSharp;
using SkiaSharp.Views.WPF;
using Vec2 = GalbeLix.Core.Geometry.Vec2;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Canvas CAD cốt lõi: render 2D bằng SkiaSharp trong WPF.
/// </summary>
public sealed partial class CadCanvas : SKElement
{
    /// <summary>Kết quả từ lệnh đo chọn đối tượng (DIST/AREA khi không có lệnh đang chạy).</summary>
    private void DrawKetQuaDo(SKCanvas canvas, int w, int h)
    {
        // The last measurement result is only shown while no command runs, so it never competes
        // with the dynamic input boxes.
        if (Commands?.Active != null) return;
        string? s = Settings.KetQuaDoGanNhat;
        if (string.IsNullOrEmpty(s) || !_cursorWorld.HasValue) return;
        var (cx, cy) = Camera.WorldToScreen(_cursorWorld.Value, w, h);
        using var f = new SKFont { Size = 12 };
        var tm = f.Metrics;
        float txtW = f.MeasureText(s) + 12f;
        float boxH = (tm.Descent - tm.Ascent) + 6f;
        float bx = (float)cx + 14f, by = (float)cy + 16f;
        // Flips the box to stay inside a 4 px margin: at the right edge it is pushed left, at the
        // bottom it moves above the cursor, and Math.Max keeps it from going past the top or left
        // edge.
        if (bx + txtW > w - 4) bx = Math.Max(4f, w - 4 - txtW);
        if (by + boxH > h - 4) by = Math.Max(4f, (float)cy - 16f - boxH);
        using var bg = new SKPaint { Color = new SKColor(30, 58, 47, 240), Style = SKPaintStyle.Fill, IsAntialias = true };
        using var bd = new SKPaint { Color = new SKColor(90, 200, 138), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };
        var rect = new SKRect(bx, by, bx + txtW, by + boxH);
        canvas.DrawRect(rect, bg);
        canvas.DrawRect(rect, bd);
        using var tp = new SKPaint { Color = new SKColor(216, 245, 228), IsAntialias = true };
        // The baseline is the top plus 3 px padding minus Ascent; Ascent is negative in Skia, so
        // this moves the text down by its full ascender height.
        canvas.DrawText(s, bx + 6f, by + 3f - tm.Ascent, SKTextAlign.Left, f, tp);
    }
    /// <summary>Vẽ ô dữ liệu kiểu AutoCAD (xám + viền) — trả về cạnh phải ô.</summary>
    private float DrawDynBox(SKCanvas canvas, float x, float yTop, float boxH, string text, bool editing)
        => VeOSo(canvas, x, yTop, boxH, text, editing ? KieuOSo.DangSua : KieuOSo.Trong);

    private float VeOSo(SKCanvas canvas, float x, float yTop, float boxH, string text, KieuOSo kieu)
    {
        // Every box drawn this frame records its text in _osoDangVe, including boxes drawn in the
        // selected style.
        _osoDangVe.Add(text);
        float heSo = (float)_kdDong.HeSoCo;
        // Font size, padding and baseline offset all scale by HeSoCo, so at HeSoCo 1.5 the font is
        // 18 and the padding is 9 on each side.
        using var font = new SKFont { Size = 12 * heSo };
        float txtW = font.MeasureText(text);
        float pad = 6 * heSo;
        using var bg = new SKPaint
        {
            Color = kieu == KieuOSo.Trong ? DauBatDiem.MauNenHop(_kdDong) : new SKColor(248, 248, 248),
            Style = SKPaintStyle.Fill,
        };
        // Kiểu CAD: vuông, viền rõ, không bóng (ô có nền + khung mảnh).
        bg.IsAntialias = false;
        using var bd = new SKPaint
        {
            Color = new SKColor(80, 80, 80), Style = SKPaintStyle.Stroke, StrokeWidth = 1,
            IsAntialias = false,
        };
        float boxW = txtW + pad * 2;
        var rect = new SKRect(x, yTop, x + boxW, yTop + boxH);
        canvas.DrawRect(rect, bg);
        canvas.DrawRect(rect, bd);
        SKColor textColor = DauBatDiem.MauChuHop(_kdDong);
        if (kieu == KieuOSo.DangChon)
        {
            using var sel = new SKPaint { Color = new SKColor(0, 120, 215), Style = SKPaintStyle.Fill, IsAntialias = false };
            // The selection fill is inset 2 px so the 1 px border drawn before it stays visible
            // around the blue.
            canvas.DrawRect(new SKRect(x + 2, yTop + 2, x + boxW - 2, yTop + boxH - 2), sel);
            textColor = SKColors.White;
        }
        using var textPaint = new SKPaint { Color = textColor, IsAntialias = true };
        canvas.DrawText(text, x + pad, yTop + boxH - 5 * heSo, SKTextAlign.Left, font, textPaint);
        return x + boxW;
    }
    /// <summary>Góc polar (°) — đồng bộ SnapEngine (lệnh đang chạy giữ riêng).</summary>
    private double HuongPolarGoc() => SnapEngine.GocGocPolar(Settings, Commands?.Active);

    /// <summary>Nhãn góc tuyến polar (hiển thị ở trạng thái / tooltip tùy chọn).</summary>
    public string? NhanPolar { get; private set; }

    /// <summary>Gợi ý hướng góc khi lệnh CHONGOCHUONG chờ điểm (cửa sổ chính đặt).</summary>
    public string? HuongChonGocHuong { get; set; }

    /// <summary>Nhãn đang kéo grip — tooltip tùy chọn nhỏ.</summary>
    public string? CauHoiKeoGripDaVe { get; private set; }

    public SKRect? HopCauHoiGripDaVe { get; private set; }

    /// <summary>Hộp đã vẽ câu hỏi dynamic.</summary>
    public SKRect? HopCauHoiDaVe { get; private set; }

    /// <summary>Hộp đã vẽ text tên bắt điểm.</summary>
    public SKRect? HopTenBatDiemDaVe { get; private set; }

    private void DrawPolarGuide(SKCanvas canvas, int w, int h)
    {
        // Chỉ vẽ khi POLAR bật và ORTHO tắt.
        if (!Settings.Polar || Settings.Ortho) return;
        if (!Settings.AutoTrackPolarVector) return;
        if (Commands?.Active?.RubberBandFrom is not { } rs || _cursorWorld is not { } cw) return;
        // The guide is drawn only once the cursor is actually locked onto a polar angle; the
        // camera scale lets the lock tolerance follow the zoom.
        if (!KhauDoBatDiem.DuongPolarDangKhoa(Settings, rs, cw, Camera.Scale, HuongPolarGoc())) return;

        // rs and cw differ here because the lock check has passed, so normalizing this vector is
        // expected to give a valid direction.
        var dir = (cw - rs).Normalized();
        using var p = new SKPaint
        {
            Color = Settings.TrackVectorRgb is int pv1 ? SkMau(pv1).WithAlpha(160) : new SKColor(0, 200, 80, 160),
            StrokeWidth = 1,
            PathEffect = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0),
            IsAntialias = true,
        };
        // “Full” = kéo dài vô tận cả hai chiều qua gốc; “Partial” gốc→con trỏ.
        if (Settings.AutoTrackFullScreen)
            DrawSeg(canvas, rs - dir * 1e6, rs + dir * 1e6, w, h, p);
        else
            DrawSeg(canvas, rs, cw, w, h, p);
    }
    /// <summary>Đoạn bị cắt xóa (đỏ nét đứt).</summary>
    private void DrawTrimHoverRemoved(SKCanvas canvas, Vec2 a, Vec2 b, int w, int h)
    {
        using var p = new SKPaint
        {
            Color = new SKColor(255, 64, 64),
            StrokeWidth = 3,
            PathEffect = SKPathEffect.CreateDash(new float[] { 4, 4 }, 0),
            IsAntialias = true,
        };
        DrawSeg(canvas, a, b, w, h, p);
    }

    /// <summary>Nhãn góc gióng track đang hiện (AutoCAD "AutoTrack Tooltip").</summary>
    public string? NhanDuongGiong { get; private set; }

    /// <summary>Cập nhật nhãn góc gióng hiển thị quanh con trỏ.</summary>
    private void CapNhatNhanDuongGiong(Vec2 conTro)
    {
        if (!Settings.Otrack || Snap.DuongGiongVuaBam.Count == 0) { NhanDuongGiong = null; return; }
        var parts = new List<string>(2);
        foreach (var (goc, dinh) in Snap.DuongGiongVuaBam)
        {
            var v = conTro - goc;
            // When the cursor sits exactly on the anchor, the angle is taken from the track
            // direction instead of a zero vector.
            if (v.Length < 1e-9) v = dinh;
            double ang = Math.Atan2(v.Y, v.X) * 180 / Math.PI;
            // Atan2 returns −180..180, so this maps the angle to 0..360; the % 360 below turns a
            // rounded 359.6 into 0 instead of 360.
            if (ang < 0) ang += 360;
            parts.Add(FormattableString.Invariant($"<{Math.Round(ang) % 360:0}°"));
        }
        // The whole label is passed through NgonNguLenh.Dich, including the prefix, so it is shown
        // in the current display language.
        NhanDuongGiong = NgonNguLenh.Dich("Gióng: " + string.Join(", ", parts));
    }

    /// <summary>Gióng track tạm thời (dashed) từ mốc OTRACK tới điểm đích hiện tại + nhãn góc.</summary>
    private void DrawOtrackGuides(SKCanvas canvas, int w, int h)
    {
        if (!Settings.Otrack || _cursorWorld is null || !Settings.EffectiveOsnapEnabled) return;
        // Tracking guides only appear while something is being placed: an active command, a
        // dragged grip, or an insert in progress.
        if (Commands?.Active is null && _activeGrip is null && _kdChen is null) return;
        using var p = new SKPaint
        {
            Color = Settings.TrackVectorRgb is int pv2 ? SkMau(pv2).WithAlpha(160) : new SKColor(0, 122, 204, 160),
            StrokeWidth = 1,
            PathEffect = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0),
            IsAntialias = true,
        };
        foreach (var (goc, huong) in Snap.DuongGiongVuaBam)
        {
            if (Settings.AutoTrackFullScreen)
                DrawSeg(canvas, goc - huong * 1e6, goc + huong * 1e6, w, h, p);
            else
                DrawSeg(canvas, goc, _cursorWorld.Value, w, h, p);
        }
        // Nhãn góc gióng — chỉ khi AutoTrackTooltip bật.
        if (NhanDuongGiong is { } nhan && Settings.AutoTrackTooltip)
        {
            var (cx0, cy0) = Camera.WorldToScreen(_cursorWorld.Value, w, h);
            float tx = (float)cx0 + 14, ty = (float)cy0 + 26;
            using var bg = new SKPaint { Color = new SKColor(32, 32, 32, 224) };
            using var tp = new SKPaint { Color = new SKColor(224, 224, 224), IsAntialias = true };
            using var f = new SKFont { Size = 11 };
            float nw = f.MeasureText(nhan);
            // The background rectangle is 11 px above and 4 px below the baseline, with 3 px side
            // padding to fit the 11 px font.
            canvas.DrawRect(tx - 3, ty - 11, nw + 6, 15, bg);
            canvas.DrawText(nhan, tx, ty, SKTextAlign.Left, f, tp);
        }
        // Chữ thập nhỏ tại từng mốc đang track.
        using var cross = new SKPaint { Color = p.Color, StrokeWidth = 1, IsAntialias = true };
        foreach (var o in _otrackAnchors)
        {
            var (ox, oy) = Camera.WorldToScreen(o, w, h);
            float x = (float)ox, y = (float)oy;
            canvas.DrawLine(x - 4, y, x + 4, y, cross);
            canvas.DrawLine(x, y - 4, x, y + 4, cross);
        }
    }

    private SKColor ColorFromIndex(int index, bool selected)
    {
        // The highlight colour replaces the ACI colour only when the Highlight setting is on;
        // otherwise selected entities keep their own colour.
        if (selected && Settings.Highlight) return SKColors.Yellow;
        var (r, g, b) = AciPalette.Rgb(index);
        return new SKColor(r, g, b);
    }
    /// <summary>DYNPIVIS — khi nào PickPoint kéo được bung dynamic + rubber.</summary>
    private bool NenHienDynamic(ref (bool dangGo, Vec2 world) trangThai)
    {
        // Values 0 and 2 match typing-only and always; every other value falls back to showing the
        // boxes while a command prompts for a point rather than picking objects.
        return Settings.DynpivisCount switch
        {
            0 => trangThai.dangGo, // When typing
            2 => true,     // Always
            _ => Commands?.Active is { } && Commands.DangChonDoiTuong == false, // While command prompts
        };
    }

    /// <summary>DYNPICOORDS/DYNPIFORMAT: x,y khi không có điểm gốc hoặc phải giữ XY; ngược lại tọa độ tương đối (x,y hoặc khoảng cách/góc).</summary>
    private string DinhDangToaDoDynamic(Vec2? tu, bool giuToaDoXY, ref (bool dangGo, Vec2 world) trangThai)
    {
        if (!tu.HasValue || giuToaDoXY) return DinhDangXY(trangThai.world, ref trangThai);
        // With DYNPICOORDS 1 the absolute point is formatted even when a base point exists;
        // otherwise the offset from the base is used.
        var q = Settings.DynpicoordsCount == 1 ? trangThai.world : trangThai.world - tu.Value;
        if (Settings.DynpiformatCount == 1) return DinhDangXY(q, ref trangThai);
        double d = Math.Atan2(q.Y, q.X) * 180.0 / Math.PI;
        if (d < 0) d += 360;
        // The last argument is true only when POLAR is on and ORTHO is off.
        return LuprecCommand.DinhDangKhoangCachGoc(q.Length, d, Settings, Settings.Polar && !Settings.Ortho);
    }
    /// <summary>DYNPICOORDS — Cartesian x,y theo UNITMODE/LUPREC.</summary>
    private string DinhDangXY(Vec2 q, ref (bool dangGo, Vec2 world) trangThai) => $"{LuprecCommand.DinhDangDoDai(q.X, Settings)} , {LuprecCommand.DinhDangDoDai(q.Y, Settings)}";

    /// <summary>Khóa ảnh nền: thay đổi bất kỳ thành phần nào thì vẽ lại nền.</summary>
    private readonly partial record struct KhoaAnhNen(
        int W,
        int H,
        SKColorType Kieu,
        SKAlphaType KieuAlpha,
        double TamX,
        double TamY,
        double TiLe,
        double Yaw,
        double Pitch,
        int TileMode,
        ProjectDocument TaiLieu,
        Construct Tang,
        int SoVat,
        int SoLop,
        int SoKhoi,
        long PhienBan,
        int HoanTac,
        int LamLai,
        int NhomHoanTac,
        PhienSoSanh SoSanh);
}
