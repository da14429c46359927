/*
 * Renders the CAD canvas in two passes. VeMoHinh draws the scene: background, then grid or paper
 * sheet, then model entities clipped to the model boundary (with the comparison design layered
 * in), paper viewports and entities, and finally grips. VeLopPhu draws the interactive overlay on
 * top: hover highlight, selection boxes, command previews, rubber band, guides, dynamic input,
 * crosshair, aperture, snap marker and blips. Both passes read shared fields such as _cursorWorld,
 * _hoverEntity and _lastSnapMode. VeLopPhu resets the per-frame tooltip rectangles and the
 * collected list before drawing, and publishes CacOSoDaVe afterwards. Throughout,
 * Settings.TileMode == 0 is treated as paper layout.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using SkiaSharp;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas
{
    /// <summary>
    /// Each call increments SoLanVeMoHinh and zeroes SoBanSaoKhoiKhungTruoc. Drawing order decides
    /// stacking: grips come last so they sit above model and paper content.
    /// </summary>
    private void VeMoHinh(SKCanvas canvas, int w, int h)
    {
        SoLanVeMoHinh++;
        SoBanSaoKhoiKhungTruoc = 0;
        canvas.Clear(ResolveBackgroundColor());

        // TileMode 0 means paper layout here. The grid, clipping, model entities and constraint
        // bars are drawn only outside it.
        var inPaper = Settings.TileMode == 0;
        if (!inPaper)
            DrawGrid(canvas, w, h);
        else
            DrawPaperSheet(canvas, w, h);

        if (!inPaper)
        {
            // This Save is paired with the Restore below, so the model clip limits only model
            // content. The clip outline and later overlays are drawn unclipped.
            canvas.Save();

            // A null path leaves the whole canvas drawable; the clip outline is skipped in that
            // case too.
            using var clip = DuongCatMoHinh(w, h);
            if (clip is not null)
                canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);

            // The elevation representation replaces the entity loop completely, so no comparison
            // design and no VeBongOngDung output are drawn in that mode.
            if (Settings.Display.Active == DisplayRep.Elevation)
            {
                DrawElevation(canvas, w, h);
            }
            else
            {
                var soSanh = Document.PhienSoSanh;

                // When the comparison is set to put the other design in front, it is drawn after
                // the active entities so it paints over them, further down; otherwise it is drawn
                // before them so they paint over it.
                if (soSanh is not null && Settings.CompareFront != FrontOrder.KiaFront)
                    VeBanKiaSoSanh(canvas, soSanh, w, h);

                // Hidden or out-of-view entities are skipped. An entity that belongs to a
                // comparison group is drawn only by VeTheoNhomSoSanh; the continue keeps it from
                // being drawn a second time in its normal style.
                foreach (var e in Document.ActiveEntities)
                {
                    if (!ShouldDrawEntity(e) || !InView(e)) continue;

                    if (soSanh is not null
                        && soSanh.KetQua.NhomCua.TryGetValue(e, out var nhom))
                    {
                        VeTheoNhomSoSanh(canvas, e, nhom, w, h);
                        continue;
                    }

                    DrawEntity(canvas, e, LayerOf(e), w, h);
                }

                // With KiaFront, the other design is drawn here, after the active entities, so it
                // covers them. VeMaySoSanh always comes after both designs.
                if (soSanh is not null)
                {
                    if (Settings.CompareFront == FrontOrder.KiaFront)
                        VeBanKiaSoSanh(canvas, soSanh, w, h);

                    VeMaySoSanh(canvas, soSanh, w, h);
                }

                VeBongOngDung(canvas, w, h);
            }

            canvas.Restore();

            if (clip is not null)
                DrawClipOutline(canvas, clip, active: true);
        }

        // Display overlays run in both model and paper modes, after the model clip has been
        // restored.
        DrawDisplayOverlays(canvas, w, h);

        if (!inPaper)
        {
            DrawConstraintBars(canvas, w, h);
            DrawDimensionalConstraints(canvas, w, h);
        }

        if (inPaper)
        {
            // Paper entities are drawn after the viewports so they paint over the viewport
            // contents.
            DrawPaperViewports(canvas, w, h);
            foreach (var e in Document.PaperEntities)
            {
                if (!ShouldDrawEntity(e) || !InView(e)) continue;
                DrawEntity(canvas, e, LayerOf(e), w, h);
            }
        }

        // Grips appear only while the selection size stays within the grip object limit.
        if (GripDangHienChoTapChon())
        {
            foreach (var e in Document.SelectedEntities())
            {
                // In Block2 mode block references get no grips at all. In Block1 mode without
                // GripBlock, only their block-parameter grips are drawn: chiTayCamKhoiDong swaps
                // the ordinary grip list for an empty array.
                if (Settings.Grips == GripsMode.Block2 && e is CadBlockReference) continue;

                if (Settings.Grips == GripsMode.Block1 && !Settings.GripBlock
                    && e is CadBlockReference)
                {
                    DrawGrips(canvas, e, w, h, chiTayCamKhoiDong: true);
                    continue;
                }

                DrawGrips(canvas, e, w, h);
            }
        }
    }

    /// <summary>
    /// Returns false when grips are off. The limit is at least 1 even if the setting is 0 or
    /// negative. Counting stops as soon as the limit is passed. Example: with a limit of 3, the
    /// fourth selected entity returns false without enumerating the rest. An empty selection
    /// returns true, which draws nothing.
    /// </summary>
    private bool GripDangHienChoTapChon()
    {
        if (Settings.Grips == GripsMode.Off) return false;
        var gioiHan = Math.Max(1, Settings.GripobjlimitCount);
        var soThuc = 0;
        foreach (var _ in Document.SelectedEntities())
        {
            if (++soThuc > gioiHan) return false;
        }

        return true;
    }

    /// <summary>
    /// Converts the resolved "MODEL" clip boundary into a screen-space path. Both the scene pass
    /// and the hover highlight use it, so the two are clipped identically.
    /// </summary>
    private SKPath? DuongCatMoHinh(int w, int h)
    {
        var bien = ViewportClipOverrides.ResolveBoundary(Document, "MODEL");
        return WorldPolygonToScreenPath(bien, w, h);
    }

    /// <summary>
    /// Clears the rectangles recorded by the previous frame so stale tooltip and grip-prompt boxes
    /// are not reused. It then builds the tooltip styles for dynamic input (dong: true) and for
    /// drawing. The finally publishes CacOSoDaVe even if drawing throws.
    /// </summary>
    private void VeLopPhu(SKCanvas canvas, int w, int h)
    {
        _osoDangVe.Clear();
        HopCauHoiDaVe = null;
        HopTenBatDiemDaVe = null;
        CauHoiKeoGripDaVe = null;
        HopCauHoiGripDaVe = null;
        _kdDong = KieuTooltip.Tu(Settings, dong: true);
        _kdVe = KieuTooltip.Tu(Settings, dong: false);
        try
        {
            VeLopPhuChinh(canvas, w, h);
        }
        finally
        {
            CacOSoDaVe = _osoDangVe.ToArray();
        }
    }

    /// <summary>
    /// Later calls paint over earlier ones. The crosshair, aperture box, snap marker and hover tip
    /// come near the end so they stay above previews and guides.
    /// </summary>
    private void VeLopPhuChinh(SKCanvas canvas, int w, int h)
    {
        var inPaper = Settings.TileMode == 0;

        NhanPolar = null;
        VeToSangHover(canvas, w, h);

        if (_lassoSelecting && _lassoPoints.Count >= 2)
        {
            // Dragging rightwards from the start point gives a window selection, and leftwards a
            // crossing selection; the same flag styles both the lasso and the box.
            DrawLasso(canvas, _lassoPoints, _boxCurrentScreenX >= _boxStartScreenX, w, h);
        }

        if (_boxSelecting && _boxStart.HasValue && _boxCurrent.HasValue)
        {
            DrawSelectionBox(canvas, _boxStart.Value, _boxCurrent.Value,
                _boxCurrentScreenX >= _boxStartScreenX, w, h);
        }

        DrawDayChonDangGom(canvas, w, h);

        DrawKhungEpDangCho(canvas, w, h);

        // When the active command supplies an implicit selection corner, a box is drawn from it to
        // the cursor, and the rubber band below is suppressed.
        var goc = Commands?.GocKhungChonNgam;
        if (goc is { } gocVe && _cursorWorld is { } duiChuot)
            DrawSelectionBox(canvas, gocVe, duiChuot, duiChuot.X >= gocVe.X, w, h);

        var activeCmd = Commands?.Active;
        if (activeCmd is not null && _cursorWorld is { } curPrev && Context is not null)
        {
            // Previews are drawn into one layer composited with the paint's alpha. The whole
            // preview therefore fades uniformly instead of overlapping parts darkening each other.
            var phd = activeCmd.PreviewAt(curPrev, Context);

            if (phd.Count > 0)
            {
                using var paintPrev = new SKPaint
                {
                    Color = SKColors.White.WithAlpha(PreviewDisplay.Alpha(Settings)),
                };
                canvas.SaveLayer(paintPrev);
                foreach (var e in phd)
                    DrawEntity(canvas, e, LayerOf(e), w, h);
                canvas.Restore();
            }
        }

        if (_hoverTrimRemoved is { } trimHover)
            DrawTrimHoverRemoved(canvas, trimHover.Item1, trimHover.Item2, w, h);

        if (goc is null && Commands?.Active?.RubberBandFrom is { } rbFrom
            && _cursorWorld is { } rbTo)
        {
            // The rubber band ends at the point returned by DiemTheoChuDangGo rather than at the
            // raw cursor.
            DrawRubber(canvas, rbFrom, DiemTheoChuDangGo(rbFrom, rbTo), w, h);
        }

        // At least two points are needed to form one segment; each consecutive pair is drawn as a
        // dashed orange line.
        if (_keoTuDoDangVe && _keoTuDo is { Count: > 1 } syncPath)
        {
            using var syncPaint = new SKPaint
            {
                Color = new SKColor(255, 128, 64),
                StrokeWidth = 1.5f,
                PathEffect = SKPathEffect.CreateDash(new[] { 5f, 3f }, 0f),
                IsAntialias = true,
            };
            for (var i = 0; i + 1 < syncPath.Count; i++)
                DrawSeg(canvas, syncPath[i], syncPath[i + 1], w, h, syncPaint);
        }

        if (Settings.Otrack)
            DrawOtrackGuides(canvas, w, h);

        DrawPolarGuide(canvas, w, h);

        // Dynamic input is skipped only while a grip is active with no command running and DynMode
        // bit 2 set. Example: DynMode 2 while dragging a grip outside a command skips it, and the
        // block below draws VeKichThuocTamNgoaiLenh instead.
        if (Settings.Dyn && Settings.DynPrompt != 0 && _cursorWorld is { } dynPt)
        {
            if (_activeGrip is null
                || (Commands?.Active is not null || (Settings.DynMode & 2) == 0))
                DrawDyn(canvas, dynPt, w, h);
        }

        if (Settings.Dyn && (Settings.DynMode & 2) != 0)
        {
            if (Commands?.Active is null)
                VeKichThuocTamNgoaiLenh(canvas, w, h);
        }

        DrawKetQuaDo(canvas, w, h);

        DrawCrosshair(canvas, w, h);
        DrawApBox(canvas, w, h);
        DrawAutosnapMarker(canvas, w, h);
        VeHoverTip(canvas, w, h);
        if (!inPaper)
            DrawUcsIcon(canvas, w, h);

        // Blips accumulate only for display. When BlipMode is off they are discarded, so
        // re-enabling it does not show old marks.
        if (Settings.BlipMode && _blips.Count > 0)
            DrawBlips(canvas, w, h);
        else if (!Settings.BlipMode && _blips.Count > 0)
            _blips.Clear();
    }

    /// <summary>
    /// A background whose RGB sum is at least 384 (average 128 or more) counts as light. Example:
    /// white (765) gets a translucent blue halo and a dark blue core; black (0) gets a translucent
    /// white halo and a light grey core.
    /// </summary>
    private SKColor MauHover(HoverVong vong)
    {
        var nen = ResolveBackgroundColor();
        var troi = nen.Red + nen.Green + nen.Blue >= 384;
        if (vong == HoverVong.Quang)
            return troi ? new SKColor(0x1F, 0x6F, 0xD0, 80) : new SKColor(255, 255, 255, 70);
        return troi ? new SKColor(0x1F, 0x4F, 0x9A) : new SKColor(236, 239, 242);
    }

    /// <summary>
    /// Highlights only an unselected, visible, in-view active entity, in model mode and outside
    /// elevation display. The entity is drawn twice, first as the halo and then as the core. The
    /// finally clears _dangToSangHover and restores the canvas even if drawing throws.
    /// </summary>
    private void VeToSangHover(SKCanvas canvas, int w, int h)
    {
        var digest = _hoverEntity;
        if (digest is null || digest.IsSelected) return;
        if (Settings.TileMode == 0) return;
        if (Settings.Display.Active == DisplayRep.Elevation) return;
        if (!ShouldDrawEntity(digest) || !InView(digest)) return;
        if (!Document.ActiveEntities.Contains(digest)) return;

        canvas.Save();
        using var clip = DuongCatMoHinh(w, h);
        if (clip is not null)
            canvas.ClipPath(clip, SKClipOperation.Intersect, antialias: true);
        _dangToSangHover = true;
        try
        {
            _hoverVong = HoverVong.Quang;
            DrawEntity(canvas, digest, LayerOf(digest), w, h);
            _hoverVong = HoverVong.Loi;
            DrawEntity(canvas, digest, LayerOf(digest), w, h);
        }
        finally
        {
            _dangToSangHover = false;
            canvas.Restore();
        }
    }

    /// <summary>
    /// Arm half-length is min(w, h) × percent / 200, so 100% spans the shorter side. Example: at
    /// 800×600 with CursorSize 5, halfLen = 600 × 5 / 200 = 15 px, and a gap of 20% leaves the
    /// middle 3 px of each arm empty. The half-length never drops below 4 px. A gap reaching the
    /// full arm falls back to 35% of it.
    /// </summary>
    private void DrawCrosshair(SKCanvas canvas, int w, int h)
    {
        if (_cursorWorld is null) return;
        if (CrosshairCommand.ResolveCount(Settings) == 0) return;

        var (scx, scy) = Camera.WorldToScreen(_cursorWorld.Value, w, h);
        var cursorPct = Math.Clamp(Settings.CursorSize, 1, 100);

        var halfLen = Math.Min(w, h) * cursorPct / 200.0;
        if (halfLen < 4) halfLen = 4;

        var gapPct = Math.Clamp(CrosshairgapCommand.ResolveCount(Settings), 0, 100);
        var gap = halfLen * gapPct / 100.0;
        if (gap >= halfLen) gap = halfLen * 0.35;

        using var paint = new SKPaint
        {
            Color = Settings.CrosshairRgb is { } rgb
                ? SkMau(rgb)
                : CrosshaircolorCommand.ResolveEnabled(Settings) == 1
                    ? new SKColor(0, 255, 255)
                    : new SKColor(204, 204, 204),
            StrokeWidth = 1f,
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
        };

        var gx = (float)scx;
        var gy = (float)scy;
        float g = (float)gap;
        float L = (float)halfLen;

        canvas.DrawLine(gx - L, gy, gx - g, gy, paint);

        canvas.DrawLine(gx + g, gy, gx + L, gy, paint);

        canvas.DrawLine(gx, gy - L, gx, gy - g, paint);

        canvas.DrawLine(gx, gy + g, gx, gy + L, paint);

        // The pickbox square is centred on the cursor and drawn with the same paint as the arms.
        var p = PickboxHalfPx(Settings);
        canvas.DrawRect(gx - p, gy - p, p * 2, p * 2, paint);
    }

    /// <summary>
    /// Half-size of the pickbox in pixels, kept between 1 and 50.
    /// </summary>
    private static float PickboxHalfPx(DraftingSettings settings)
        => Math.Clamp(settings.PickBox, 1, 50);

    private void DrawBlips(SKCanvas canvas, int w, int h)
    {
        using var paint = new SKPaint
        {
            Color = SKColors.White,
            StrokeWidth = 1.2f,
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
        };
        // Each blip is a 6 px cross at its world point, reprojected every frame so it follows pans
        // and zooms.
        foreach (var p in _blips)
        {
            var (scx, scy) = Camera.WorldToScreen(p, w, h);
            var sx = (float)scx;
            var sy = (float)scy;
            canvas.DrawLine(sx - 3, sy, sx + 3, sy, paint);
            canvas.DrawLine(sx, sy - 3, sx, sy + 3, paint);
        }
    }

    private void DrawAutosnapMarker(SKCanvas canvas, int w, int h)
    {
        if (_cursorWorld is null) return;
        // The marker sits on the snapped point when one is stored, otherwise on the cursor.
        var viTriHienTai = _diemDauBatDiem ?? _cursorWorld.Value;
        if (!Settings.EffectiveOsnapEnabled) return;
        if ((Settings.AutoSnap & OsnapAutoFlags.Marker) == 0) return;
        if (_lastSnapMode == OsnapMode.None) return;

        var (cx, cy) = Camera.WorldToScreen(viTriHienTai, w, h);
        float half = Math.Clamp(AutosnapmarkersizeCommand.ResolveCount(Settings), 1, SoDoanCungToiDa);

        using var paint = new SKPaint
        {
            Color = SkMau(Settings.AutoSnapMarkerRgb),
            StrokeWidth = 1.5f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true,
        };

        float px = (float)cx, py = (float)cy;

        DauBatDiem.Ve(canvas, _lastSnapMode, px, py, half, paint);

        if (TenBatDiemDangHien() is string ten)
        {
            using var tipFont = new SKFont { Size = 11f * (float)_kdVe.HeSoCo };
            var (tx, ty) = ViTriHopTenBatDiem(px, py, half);
            var tipW = tipFont.MeasureText(ten) + 10f;
            var tipH = DauBatDiem.CaoHop(tipFont);
            // The name box normally sits right of and below the marker. If it would come within 4
            // px of the right or bottom edge, it flips to the left or above, never closer than 4
            // px to the left or top edge. Example: w = 800, px = 780, half = 5, tipW = 60 gives tx
            // = 804, which overflows, so tx = 780 − 5 − 14 − 60 = 701.
            if (tx + tipW > w - 4) tx = Math.Max(4f, px - half - 14f - tipW);
            if (ty + tipH > h - 4) ty = Math.Max(4f, py - half - 12f - tipH);
            HopTenBatDiemDaVe = DauBatDiem.VeHop(canvas, ten, tx, ty, tipFont, dam: false, _kdVe);
        }
    }

    /// <summary>
    /// Uses the same conditions as the marker plus the tooltip setting. ViTriHopCauHoi relies on it
    /// to stack the prompt box below the snap name.
    /// </summary>
    private string? TenBatDiemDangHien()
    {
        if (_cursorWorld is null) return null;
        if (!Settings.EffectiveOsnapEnabled) return null;
        if ((Settings.AutoSnap & OsnapAutoFlags.Marker) == 0) return null;
        if (_lastSnapMode == OsnapMode.None) return null;
        if (!Settings.AutoSnapTooltip) return null;
        return SnapEngine.TooltipName(_lastSnapMode);
    }

    /// <summary>
    /// The offset grows with the marker but is never below (24, 22). Example: half = 20 gives (34,
    /// 32).
    /// </summary>
    private static (float x, float y) ViTriHopTenBatDiem(float x, float y, float half)
        => (x + Math.Max(24f, half + 14f), y + Math.Max(22f, half + 12f));

    /// <summary>
    /// With no snap name shown, the prompt takes the default offset. Otherwise it sits below the
    /// name box with a 3 px gap, using the same font scale so the heights line up.
    /// </summary>
    private (float x, float y) ViTriHopCauHoi(float x, float y)
    {
        if (TenBatDiemDangHien() is null) return (x + 24f, y + 22f);
        float half = Math.Clamp(AutosnapmarkersizeCommand.ResolveCount(Settings), 1, SoDoanCungToiDa);
        var (_, yTen) = ViTriHopTenBatDiem(x, y, half);
        using var mFont = new SKFont { Size = 11f * (float)_kdVe.HeSoCo };
        return (x + Math.Max(24f, half + 14f), yTen + DauBatDiem.CaoHop(mFont) + 3f);
    }

    private void DrawApBox(SKCanvas canvas, int w, int h)
    {
        if (_cursorWorld is not { } world) return;
        if (Settings.ApBox == 0) return;

        var (scx, scy) = Camera.WorldToScreen(world, w, h);
        // The aperture half-side comes from KhauDoBatDiem, which is given the camera scale.
        var nuaCanh = (float)KhauDoBatDiem.NuaCanhOApBoxPx(Settings, Camera.Scale);

        using var paint = new SKPaint
        {
            Color = new SKColor(0x88, 0x88, 0x88),
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
            IsAntialias = false,
        };

        canvas.DrawRect((float)scx - nuaCanh, (float)scy - nuaCanh, nuaCanh * 2, nuaCanh * 2, paint);
    }

    /// <summary>
    /// Every grip is filled with the grip colour, then outlined 1 px in the hot colour. Directional
    /// grips become triangles: the tip lies 1.8 half-sizes ahead, the base one half-size behind,
    /// and the base spans ±1.3 half-sizes.
    /// </summary>
    private void DrawGrips(SKCanvas canvas, Entity ent, int w, int h,
        bool chiTayCamKhoiDong = false)
    {
        var normal = ColorFromIndex(Settings.GripColor, false);
        var hot = ColorFromIndex(Settings.GripHot, false);

        using var fillNormal = new SKPaint { Color = normal, Style = SKPaintStyle.Fill };
        using var fillHot = new SKPaint { Color = hot, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };

        float halfSize = Math.Max(1, Settings.GripSize);

        var dsTay = chiTayCamKhoiDong
            ? Array.Empty<Grip>()
            : ent.GetGrips();
        foreach (var g in dsTay)
        {
            var (scx, scy) = Camera.WorldToScreen(g.Position, w, h);

            if (g.Huong is { } huong)
            {
                // The direction is found by projecting Position + huong to the screen, so the
                // triangle follows camera rotation and scale. A zero-length result falls back to
                // pointing along screen +X.
                var (eyeX, eyeY) = Camera.WorldToScreen(g.Position + huong, w, h);
                var dx = (float)(eyeX - scx);
                var dy = (float)(eyeY - scy);
                var len = MathF.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6f) { dx = 1; dy = 0; len = 1; }
                dx /= len; dy /= len;

                float perpX = -dy, perpY = dx;
                using var tri = new SKPath();
                tri.MoveTo((float)scx + dx * halfSize * 1.8f,         (float)scy + dy * halfSize * 1.8f);
                tri.LineTo((float)scx - dx * halfSize + perpX * halfSize * 1.3f,
                           (float)scy - dy * halfSize + perpY * halfSize * 1.3f);
                tri.LineTo((float)scx - dx * halfSize - perpX * halfSize * 1.3f,
                           (float)scy - dy * halfSize - perpY * halfSize * 1.3f);
                tri.Close();
                canvas.DrawPath(tri, fillNormal);
                canvas.DrawPath(tri, fillHot);
            }
            else
            {
                canvas.DrawRect((float)scx - halfSize, (float)scy - halfSize,
                    halfSize * 2, halfSize * 2, fillNormal);
                canvas.DrawRect((float)scx - halfSize, (float)scy - halfSize,
                    halfSize * 2, halfSize * 2, fillHot);
            }
        }

        // Block-parameter grips pick their shape from the parameter kind. Flip gives two triangles
        // meeting at the point. Visibility buttons give a diamond, and visibility parameters give
        // a downward triangle. All other kinds give an arrow pointing from d toward the grip and
        // beyond it.
        foreach (var (br, pm, d, pv) in TayCamKhoiDong(ent))
        {
            var (scx, scy) = Camera.WorldToScreen(pv, w, h);
            using var path = new SKPath();

            if (pm.Kind == BlockParamKind.Flip)
            {
                path.MoveTo((float)scx - halfSize * 1.6f, (float)scy - halfSize);
                path.LineTo((float)scx, (float)scy);
                path.LineTo((float)scx - halfSize * 1.6f, (float)scy + halfSize);
                path.Close();
                path.MoveTo((float)scx + halfSize * 1.6f, (float)scy - halfSize);
                path.LineTo((float)scx, (float)scy);
                path.LineTo((float)scx + halfSize * 1.6f, (float)scy + halfSize);
                path.Close();
            }
            else if (pm.Kind is BlockParamKind.VisibilityButton
                     or BlockParamKind.VisibilityButtonTwoState)
            {
                path.MoveTo((float)scx, (float)scy - halfSize * 1.5f);
                path.LineTo((float)scx + halfSize * 1.5f, (float)scy);
                path.LineTo((float)scx, (float)scy + halfSize * 1.5f);
                path.LineTo((float)scx - halfSize * 1.5f, (float)scy);
                path.Close();
            }
            else if (pm.Kind is BlockParamKind.Visibility or BlockParamKind.VisibilityGrip)
            {
                path.MoveTo((float)scx - halfSize * 1.4f, (float)scy - halfSize);
                path.LineTo((float)scx + halfSize * 1.4f, (float)scy - halfSize);
                path.LineTo((float)scx, (float)scy + halfSize * 1.2f);
                path.Close();
            }
            else
            {
                var (scTam, syTam) = Camera.WorldToScreen(d, w, h);
                var dx = (float)(scx - scTam);
                var dy = (float)(scy - syTam);
                var len = MathF.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6f) { dx = 1; dy = 0; len = 1; }
                dx /= len; dy /= len;

                float perpX = -dy, perpY = dx;
                path.MoveTo((float)scx + dx * halfSize * 1.8f,         (float)scy + dy * halfSize * 1.8f);
                path.LineTo((float)scx - dx * halfSize + perpX * halfSize * 1.3f,
                            (float)scy - dy * halfSize + perpY * halfSize * 1.3f);
                path.LineTo((float)scx - dx * halfSize - perpX * halfSize * 1.3f,
                            (float)scy - dy * halfSize - perpY * halfSize * 1.3f);
                path.Close();
            }

            canvas.DrawPath(path, fillNormal);
            canvas.DrawPath(path, fillHot);
        }
    }

    /// <summary>
    /// Reads path[0] without a check, so the list must not be empty; the caller passes at least two
    /// points. A window selection draws a translucent blue fill with a solid outline, and a
    /// crossing selection draws green with a dashed outline. The path is closed back to its first
    /// point.
    /// </summary>
    private void DrawLasso(SKCanvas canvas, IReadOnlyList<Vec2> path, bool window, int w, int h)
    {
        using var fillPaint = new SKPaint
        {
            Color = window
                ? new SKColor(0, 120, 215, 70)
                : new SKColor(0, 200, 0, 50),
            Style = SKPaintStyle.Fill,
            IsAntialias = true,
        };
        using var strokePaint = new SKPaint
        {
            Color = window ? new SKColor(0, 120, 215) : new SKColor(0, 200, 0),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
            PathEffect = window ? null : SKPathEffect.CreateDash(new[] { 6f, 4f }, 0),
        };

        using var sepath = new SKPath();
        var (sx0, sy0) = Camera.WorldToScreen(path[0], w, h);
        sepath.MoveTo((float)sx0, (float)sy0);
        for (var i = 1; i < path.Count; i++)
        {
            var (sx, sy) = Camera.WorldToScreen(path[i], w, h);
            sepath.LineTo((float)sx, (float)sy);
        }
        sepath.Close();

        canvas.DrawPath(sepath, fillPaint);
        canvas.DrawPath(sepath, strokePaint);
    }
}
