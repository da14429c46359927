using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using WallEntity = GalbeLix.Aec.Entities.AecWall;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.View;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;


namespace GalbeLix.Ui.Wpf;

/// <summary>Canvas CAD 2D SkiaSharp.</summary>
public sealed partial class CadCanvas : SKElement
{
    /// <summary>Khóa tham số block động: "tên=giá trị" sắp theo tên, nối bằng ';'.</summary>
    private static string KhoaThamSo(CadBlockReference chen)
    {
        // No parameters gives an empty key. Sorting names case-insensitively gives the same key
        // whatever the insertion order: {b=2, A=1} becomes "A=1;b=2".
        if (chen.ParameterValues is null || chen.ParameterValues.Count == 0) return "";
        return string.Join(";", chen.ParameterValues
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => kv.Key + "=" + kv.Value));
    }

    private void UpdateCullRect(int w, int h)
    {
        (Vec2 bl, Vec2 tr) = Camera.VisibleWorldRect(w, h);
        // The cull margin is a fraction of the visible extent, with a floor of 50 world units.
        // Entities slightly off-screen are still kept.
        double mx = Math.Max((tr.X - bl.X) * SaiSoDayCungPx, 50);
        double my = Math.Max((tr.Y - bl.Y) * SaiSoDayCungPx, 50);

        _cullMin = new Vec2(bl.X - mx, bl.Y - my);
        _cullMax = new Vec2(tr.X + mx, tr.Y + my);
    }

    /// <summary>Tra cứu layer O(1) theo Id (khóa =
    /// <see cref="Layer.Id"/>), cache vào Dictionary.</summary>
    private void RebuildLayerLookup()
    {
        // The dictionary is reused across rebuilds. If two layers share an Id, the later one wins.
        _layerById ??= new Dictionary<Guid, Layer>(Document.Layers.Count);
        _layerById.Clear();
        foreach (var l in Document.Layers) _layerById[l.Id] = l;
    }

    /// <summary>Ký hiệu UCS 2D AutoCAD chuẩn (<b>F-UCS-6</b>/<b>F-UCS-9</b>):
    /// ô + trục X/Y/Z theo UCS hiện tại. Trên bố cục có Viewport hiện hành:
    /// ghim tại góc Viewport (WCS) hoặc gốc UCS chiếu lên giấy.
    /// <see cref="UcsIconUiState"/> (ICONON/ORIGIN).</summary>
    private void DrawUcsIcon(SKCanvas canvas, int w, int h)
    {
        // UcsIcon is a bit set, and On must be set for anything to draw.
        if ((Settings.UcsIcon & UcsIconUiState.On) == 0) return;

        Ucs2D ucs = ViewportUcs.Resolve(Document, Settings);
        float ox, oy;
        double rotDeg = ucs.AngleDeg;

        // Paper + Viewport hiện hành (F-UCS-9): WCS → góc Viewport; UCS khác → gốc UCS
        // chiếu lên giấy.
        if (Settings.TileMode == 0 && Document.ActivePaperViewportId is { } apid
            && PaperViewports.Find(Document, apid) is { } vp)
        {
            // In WCS the icon sits 18 px right of and 18 px above the viewport's Min corner on
            // screen, because screen Y grows downward.
            if (ucs.IsWorld)
            {
                (double ppx, double ppy) = Camera.WorldToScreen(vp.Min, w, h);
                ox = (float)ppx + 18;
                oy = (float)ppy - 18;
            }
            else
            {
                var snapPts = ModelSnapPoints();
                (Vec2 modelCenter, double modelZoom) = PaperViewportCamera.Resolve(vp, snapPts);
                Vec2 screenCenter = PaperViewportCamera.ModelToPaper(
                    vp, ucs.Origin, modelCenter, modelZoom);
                (double px, double py) = Camera.WorldToScreen(screenCenter, w, h);
                ox = (float)px;
                oy = (float)py;
            }
        }
        else
        {
            (double wx, double wy) = Camera.WorldToScreen(ucs.Origin, w, h);
            // The icon is placed at the origin only when Origin is set and the origin is on
            // screen. Otherwise it goes to a fixed spot 40 px in from the bottom-left.
            if ((Settings.UcsIcon & UcsIconUiState.Origin) != 0
                && wx >= 0 && wx <= w && wy >= 0 && wy <= h)
            {
                ox = (float)wx;
                oy = (float)wy;
            }
            else
            {
                ox = 40f;
                oy = h - 40f;
                // At the fixed corner a world UCS is always drawn unrotated.
                if (ucs.IsWorld) rotDeg = 0;
            }
        }

        DrawUcsAxes(canvas, ox, oy, rotDeg);
    }

    /// <summary>Ô UCS + trục X (đỏ) / Y (xanh lá) / Z (xanh dương
    /// chéo) theo góc UCS. Vẽ trong không gian màn (Y đảo: trục dương đi lên).
    /// Z chiếu iso cố định — mọi UCS 2D đều phẳng theo XY.</summary>
    private static void DrawUcsAxes(SKCanvas canvas, float ox, float oy, double angleDeg)
    {
        double rad = angleDeg * Math.PI / 180.0;
        float cs = (float)Math.Cos(rad), sn = (float)Math.Sin(rad);
        SKPoint Axis(float lx, float ly)
        {
            // Rotates local icon offsets by the UCS angle.
            float wx = lx * cs - ly * sn;
            float wy = lx * sn + ly * cs;
            // Screen Y is flipped so positive local Y points up.
            return new SKPoint(ox + wx, oy - wy); // màn: +Y đi lên
        }

        // Ô vuông nhỏ tại gốc.
        using var boxPen = new SKPaint { Color = new SKColor(0xC8, 0xC8, 0xC8), Style = SKPaintStyle.Stroke, StrokeWidth = 1.2f, IsAntialias = true };
        using var boxFill = new SKPaint { Color = new SKColor(0x2A, 0x2A, 0x2A, 0xCC), Style = SKPaintStyle.Fill };
        canvas.DrawRect(ox - 4f, oy - 4f, 8f, 8f, boxFill);
        canvas.DrawRect(ox - 4f, oy - 4f, 8f, 8f, boxPen);

        using var xAxis = new SKPaint { Color = new SKColor(0xE8, 0x4A, 0x3A), StrokeWidth = 2.4f, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using var yAxis = new SKPaint { Color = new SKColor(0x3A, 0xC7, 0x5A), StrokeWidth = 2.4f, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using var tagPaint = new SKPaint { Color = new SKColor(0xE8, 0xE8, 0xE8), IsAntialias = true };
        using var tagFont = new SKFont(SKTypeface.FromFamilyName("Consolas"), 11f);

        SKPoint x = Axis(32f, 0f), y = Axis(0f, 32f);
        canvas.DrawLine(ox, oy, x.X, x.Y, xAxis);
        canvas.DrawLine(ox, oy, y.X, y.Y, yAxis);
        // Mũi tên nhỏ ở ngọn mỗi trục.
        SKPoint xa = Axis(26f, 4f), xa2 = Axis(26f, -4f);
        SKPoint ya = Axis(-4f, 26f), ya2 = Axis(4f, 26f);
        canvas.DrawLine(x.X, x.Y, xa.X, xa.Y, xAxis);
        canvas.DrawLine(x.X, x.Y, xa2.X, xa2.Y, xAxis);
        canvas.DrawLine(y.X, y.Y, ya.X, ya.Y, yAxis);
        canvas.DrawLine(y.X, y.Y, ya2.X, ya2.Y, yAxis);
        canvas.DrawText("X", x.X + 2f, x.Y + 4f, SKTextAlign.Left, tagFont, tagPaint);
        canvas.DrawText("Y", y.X - 4f, y.Y - 4f, SKTextAlign.Left, tagFont, tagPaint);

        // Trục Z ảo chéo (iso) — góc UCS 2D không quay trục Z.
        SKPoint z = new(ox - 14f, oy - 22f);
        using var zAxis = new SKPaint { Color = new SKColor(0x4A, 0x8C, 0xE8), StrokeWidth = 2.2f, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        canvas.DrawLine(ox, oy, z.X, z.Y, zAxis);
        canvas.DrawText("Z", z.X - 10f, z.Y - 2f, SKTextAlign.Left, tagFont, tagPaint);
    }
    private void DrawClosedFill(SKCanvas canvas, IReadOnlyList<Vec2> vertices, int w, int h, SKColor color)
    {
        using var path = new SKPath();
        for (int i = 0; i < vertices.Count; i++)
        {
            (double sx, double sy) = Camera.WorldToScreen(vertices[i], w, h);
            // The first vertex starts the path. An empty list gives an empty path and draws
            // nothing.
            if (i == 0) path.MoveTo((float)sx, (float)sy);
            else path.LineTo((float)sx, (float)sy);
        }

        path.Close();
        // Alpha 90 of 255 keeps a fill translucent so geometry underneath stays visible.
        using var fill = new SKPaint { Color = color.WithAlpha(90), Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawPath(path, fill);
    }

    // Drag & drop đặt khối / file→block (F-SC-OLE-4): là DragDrop.Drop bubbling
    // TỪ SkiaSharp.Views.WPF.SKElement nên phải xử lý Handled=true.
    private void OnToolDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for files or text. Any other payload is left unhandled.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            || e.Data.GetDataPresent(DataFormats.StringFormat)
            || e.Data.GetDataPresent(typeof(string)))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
    }

    private void OnToolDrop(object? sender, DragEventArgs e)
    {
        // F-SC-OLE-4: kéo thả file từ Explorer → chuyển danh sách file cho FilesDropped.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] files
            && files.Length > 0)
        {
            // Dropped files win over text, and they are marked handled before the event is raised.
            e.Handled = true;
            FilesDropped?.Invoke(files);
            return;
        }

        string? t = e.Data.GetData(DataFormats.StringFormat) as string
            ?? e.Data.GetData(typeof(string)) as string;
        // Blank text, or no command host or context, leaves the drop unhandled.
        if (string.IsNullOrWhiteSpace(t) || Commands is null || Context is null) return;
        e.Handled = true;
        Focus();
        // At most two parts are made: "INSERT|Door A|x" gives the name "Door A|x".
        string[] parts = t.Split('|', 2, StringSplitOptions.TrimEntries);
        string macro = parts[0];
        // INSERT without a name after '|' goes to the plain start branch with no name sent.
        if (macro.Equals("INSERT", StringComparison.OrdinalIgnoreCase) && parts.Length > 1)
        {
            // Theo tên block trong thư viện: khởi động lệnh rồi đẩy tên như
            // đã gõ tự do.
            Commands.TryStart("INSERT", Context);
            // The block name goes in as if it were typed at the prompt.
            Commands.SubmitText(parts[1], Context);
        }
        else if (macro.Equals("WALL", StringComparison.OrdinalIgnoreCase)
            || macro.Equals("DOOR", StringComparison.OrdinalIgnoreCase)
            || macro.Equals("WINDOW", StringComparison.OrdinalIgnoreCase))
        {
            Commands.TryStart(macro, Context); // lệnh AEC.
        }
        else
        {
            Commands.TryStart(macro, Context);
        }

        // This runs after any start attempt, whether or not the command started.
        DocumentChanged?.Invoke();
        InvalidateCad();
    }



    // ---------- Vẽ ----------
    /// <summary>G-3: đối tượng ẩn / lớp tắt không vẽ.
    /// <see cref="ViewportLayerOverrides"/>: lớp đóng băng ở VP → không vẽ.</summary>
    private bool ShouldDrawEntity(Entity ent, string? viewportKey = null)
    {
        if (ent.IsHidden) return false;
        // Checks run from cheapest to dearest. Any one failing hides the entity.
        if (!PhaseDisplayFilter.IsVisible(ent, Settings)) return false; // lọc pha hiển thị
        Layer? ownerLayer = LayerOf(ent);
        if (ownerLayer is { IsVisible: false }) return false;
        // 2: đóng băng (viewport đang nhìn — <c>VPLAYER</c> trên bố cục).
        if (ownerLayer is not null
            && ViewportLayerOverrides.IsFrozenForDisplay(
                Document, viewportKey ?? ViewportLayerOverrides.ActiveViewportKey(Settings, Document),
                ownerLayer.Name))
            return false;
        // F-SC-OLE-5: ANNOALLVISIBLE TẮT — ẩn đối tượng có tỉ lệ chú thích
        // KHÔNG khớp tỉ lệ chú thích hiện tại (Hatch không chú thích = ngoại lệ).
        if (!Settings.AnnoAllVisible)
        {
            // When ANNOALLVISIBLE is off, a non-annotative hatch stays visible even if it has
            // scales.
            bool plainHatch = ent is CadHatch hatch && !hatch.IsAnnotative;
            if (!plainHatch)
            {
                IReadOnlyCollection<double> scales =
                    ObjectAnnotationScaleLibrary.GetScales(Document, ent.Id);
                // An entity with no stored scales is never hidden by this check.
                if (scales.Count > 0
                    && !AnnoAllVisibleCommand.IsAnnotativeVisible(
                        false, scales, Settings.AnnotationScale))
                    return false;
            }
        }

        return true;
    }

    /// <summary>Viền giấy + nhãn tên bố cục.</summary>
    private void DrawPaperSheet(SKCanvas canvas, int w, int h)
    {
        // Viền giấy (F2): chỉ viền, Paper Background nằm ngoài.
        using var border = new SKPaint { Color = new SKColor(0xA8, 0xA4, 0x9C), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        // The border is clamped to zero size when the canvas is under 16 px.
        canvas.DrawRect(8f, 8f, Math.Max(0, w - 16), Math.Max(0, h - 16), border);

        // Nhãn bố cục.
        using var label = new SKPaint { Color = new SKColor(0x55, 0x55, 0x55), IsAntialias = true };
        using var lbl = new SKFont(SKTypeface.FromFamilyName("Segoe UI"), 14f);
        string layoutName = string.IsNullOrWhiteSpace(Document.CurrentLayoutName) ? "Layout" : Document.CurrentLayoutName;
        canvas.DrawText($"PAPER SPACE — {layoutName}", 16f, 28f, SKTextAlign.Left, lbl, label);
    }
    /// <summary>F-VP: hiển thị Viewport trong bố cục (khung chữ nhật hoặc đường clip).</summary>
    private void DrawPaperViewports(SKCanvas canvas, int w, int h)
    {
        if (Document.PaperViewports.Count == 0) return;

        Guid? activeVp = Document.ActivePaperViewportId;
        int index = 1;
        foreach (PaperViewportStub vp in Document.PaperViewports)
        {
            (double x1, double y1) = Camera.WorldToScreen(vp.Min, w, h);
            (double x2, double y2) = Camera.WorldToScreen(vp.Max, w, h);
            // Min and Abs are used because world-to-screen flips Y, so Max can land above Min on
            // screen.
            float left = (float)Math.Min(x1, x2), top = (float)Math.Min(y1, y2);
            float rw = (float)Math.Abs(x2 - x1), rh = (float)Math.Abs(y2 - y1);

            bool active = activeVp is { } ap && ap == vp.Id;
            // Clip boundary — QA BSNV-05/06.
            // PaperViewportStoreKey (key theo id) — dùng cho clip và lớp của VP.
            string vpKey = ViewportLayerOverrides.PaperViewportStoreKey(vp.Id);
            IReadOnlyList<Vec2> clipPoly = ViewportClipOverrides.ResolveBoundary(Document, vpKey);
            // Null when the boundary has fewer than 3 points. The path is disposed in finally even
            // if drawing throws.
            SKPath? clipScreen = WorldPolygonToScreenPath(clipPoly, w, h);
            try
            {
                DrawModelClippedToViewport(canvas, vp, left, top, rw, rh, w, h, clipScreen);
                using (var frame = new SKPaint
                {
                    Color = active ? new SKColor(0x00, 0x7A, 0xCC) : new SKColor(0x1A, 0x1A, 0x1A),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = active ? 2.2f : 1.5f,
                    IsAntialias = true
                })
                using (var clipFrame = new SKPaint
                {
                    Color = active ? new SKColor(0x1B, 0xA1, 0xE2) : new SKColor(0x2E, 0x75, 0xB6),
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = 1.2f,
                    PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f),
                    IsAntialias = true
                })
                using (var tag = new SKPaint { Color = active ? new SKColor(0x00, 0x7A, 0xCC) : new SKColor(0x2E, 0x75, 0xB6), IsAntialias = true })
                using (var tf = new SKFont(SKTypeface.FromFamilyName("Consolas"), 12f))
                {
                    // A clip polygon replaces the rectangle as the outline. Both paints stroke the
                    // same shape.
                    if (clipScreen is not null)
                    {
                        canvas.DrawPath(clipScreen, frame);
                        canvas.DrawPath(clipScreen, clipFrame);
                    }
                    else
                    {
                        canvas.DrawRect(left, top, rw, rh, frame);
                        canvas.DrawRect(left, top, rw, rh, clipFrame);
                    }

                    string scaleTag = PaperViewportCamera.FormatScale(vp.Scale);
                    string lockTag = vp.Locked ? " L" : "";
                    string prefix = active ? $"VP{index} *" : $"VP{index}";
                    canvas.DrawText($"{prefix} {scaleTag}{lockTag}", left + 4f, top + 14f, SKTextAlign.Left, tf, tag);
                }
            }
            finally
            {
                clipScreen?.Dispose();
            }

            index++;
        }
    }

    /// <summary>QA BSNV-05/06: world polygon → screen path even-odd fill
    /// (<see cref="SKPathFillType.EvenOdd"/>). <c>null</c> / <c>&lt;3</c> đỉnh → rect.</summary>
    private static SKPath? WorldPolygonToScreenPath(IReadOnlyList<Vec2>? poly, int w, int h,
        Camera2D camera)
    {
        // Fewer than 3 vertices cannot enclose an area, so callers fall back to the rectangle.
        if (poly is null || poly.Count < 3) return null;
        // Even-odd filling makes self-crossing boundaries clip as holes.
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        (double x0, double y0) = camera.WorldToScreen(poly[0], w, h);
        path.MoveTo((float)x0, (float)y0);
        for (int i = 1; i < poly.Count; i++)
        {
            (double x, double y) = camera.WorldToScreen(poly[i], w, h);
            path.LineTo((float)x, (float)y);
        }

        path.Close();
        return path;
    }

    private SKPath? WorldPolygonToScreenPath(IReadOnlyList<Vec2>? poly, int w, int h)
        => WorldPolygonToScreenPath(poly, w, h, Camera);

    private static void DrawClipOutline(SKCanvas canvas, SKPath path, bool active)
    {
        using var clipStroke = new SKPaint
        {
            Color = active ? new SKColor(0x00, 0x7A, 0xCC) : new SKColor(0x88, 0x88, 0x88),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = active ? 1.6f : 1.2f,
            PathEffect = SKPathEffect.CreateDash(new[] { 5f, 4f }, 0f),
            IsAntialias = true
        };
        canvas.DrawPath(path, clipStroke);
    }
    /// <summary>Phần MODEL F-VP: vẽ qua pipeline thường, đổi tạm camera + vùng
    /// clip — QA BSNV-05/06.</summary>
    private void DrawModelClippedToViewport(
        SKCanvas canvas, PaperViewportStub vp,
        float left, float top, float rw, float rh,
        int w, int h, SKPath? extraClip)
    {
        string vpKey = ViewportLayerOverrides.PaperViewportStoreKey(vp.Id);
        List<Vec2> pts = DiemKhungNhin.CuaTap(Document,
            Document.ModelEntities.Where(e => ShouldDrawEntity(e, vpKey))).ToList();
        // Nothing is drawn, not even the background, when no entity is visible in this viewport or
        // the viewport is under 2 px on either side.
        if (pts.Count == 0 || rw < 2f || rh < 2f) return;

        (Vec2 modelCenter, double scaleRef) = PaperViewportCamera.Resolve(vp, pts);
        // Paired with Restore below, which runs after the finally block. The clip regions
        // therefore only last for this viewport.
        canvas.Save();
        // The rectangle clip is applied first. An optional polygon clip then narrows it further.
        canvas.ClipRect(new SKRect(left, top, left + rw, top + rh), SKClipOperation.Intersect);
        if (extraClip is not null)
            canvas.ClipPath(extraClip, SKClipOperation.Intersect, antialias: true);
        using (var bg = new SKPaint { Color = CanvasBackground, Style = SKPaintStyle.Fill })
            canvas.DrawRect(left, top, rw, rh, bg);

        Vec2 screenCenter = PaperViewportCamera.ViewportCenter(vp);
        Vec2 savedTarget = Camera.Target;
        double savedScale = Camera.Scale;
        double savedYaw = Camera.OrbitYawDeg;
        double savedPitch = Camera.OrbitPitchDeg;
        // All camera, cull and wall-index state is saved here and put back in finally. Otherwise
        // the outer paper drawing would keep the viewport's model camera, even after an exception.
        Vec2 saveCullMin = _cullMin, saveCullMax = _cullMax;
        WallMiter.JointIndex? prevAecWalls = WallJointIndex;
        WallPlanGeometry.OpeningIndex? prevWallOpenIdx = WallOpeningIndex;
        // A zero or negative scale from Resolve would divide by zero in the target and scale math
        // below, so it falls back to 1.
        double safeScale = scaleRef > 0 ? scaleRef : 1.0;
        try
        {
            // Maps the outer paper camera into model space so this viewport shows model space at
            // its own scale. For example, with paper target (100,50), viewport center (80,40),
            // model center (1000,2000) and scale 50, the target becomes (1000.4, 2000.2) and
            // Camera.Scale becomes savedScale/50.
            Camera.Target = new Vec2(
                modelCenter.X + (savedTarget.X - screenCenter.X) / safeScale,
                modelCenter.Y + (savedTarget.Y - screenCenter.Y) / safeScale);
            Camera.Scale = savedScale / safeScale;
            // Viewport giấy nhìn thẳng: bỏ nghiêng orbit.
            Camera.OrbitYawDeg = 0;
            Camera.OrbitPitchDeg = 0;
            // While the viewport draws, this holds the outer paper scale. It is reset to null
            // afterwards.
            _mmGiayMoiPx = savedScale;
            // Recomputes the cull rect after the camera change so InView tests entities against
            // model-space bounds for this viewport.
            UpdateCullRect(w, h);
            List<WallEntity> aecInner =
                Document.ModelEntities.OfType<WallEntity>().ToList();
            // Wall joint and opening indexes are rebuilt from all model walls for this pass. With
            // no walls they are null.
            WallJointIndex = aecInner.Count > 0
                ? WallMiter.JointIndex.Build(aecInner)
                : null;
            WallOpeningIndex = aecInner.Count > 0
                ? WallPlanGeometry.OpeningIndex.Build(Document.ModelEntities)
                : null;

            foreach (var ent in Document.ModelEntities)
            {
                if (!ShouldDrawEntity(ent, vpKey) || !InView(ent)) continue;
                DrawEntity(canvas, ent, LayerOf(ent), w, h);
            }

            VeBongOngDung(canvas, w, h, vpKey);
        }
        finally
        {
            Camera.Target = savedTarget;
            Camera.Scale = savedScale;
            Camera.OrbitYawDeg = savedYaw;
            Camera.OrbitPitchDeg = savedPitch;
            _mmGiayMoiPx = null;
            _cullMin = saveCullMin;
            _cullMax = saveCullMax;
            WallJointIndex = prevAecWalls;
            WallOpeningIndex = prevWallOpenIdx;
        }

        canvas.Restore();
    }
    // ---------- Màu nền viewport (Options → Display) ----------
    /// <summary>#RRGGBB → SKColor (alpha đầy).</summary>
    private static SKColor SkMau(int rgb) => new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>Màu nền canvas theo <see cref="UiSkinOptions.BackgroundColor"/>:
    /// Paper = trắng; Model = màu đã chọn, mặc định xám AutoCAD.
    /// </summary>
    private SKColor ResolveBackgroundColor()
    {
        // Paper space always uses the paper background, whatever color is set.
        if (Settings.TileMode == 0) return PaperBackground;
        return OptionsForm.GiaiMauNen(Settings.BackgroundColor) is int rgb
            ? SkMau(rgb) : CanvasBackground;
    }

    // ---------- Dynamic Input: typed distance/angle pins the current point ----------
    /// <summary>Typed distance/angle pins the current point and updates the preview while typing,
    /// exactly like AutoCAD's dynamic input. The command consumes the same value on Enter.</summary>
    private Vec2 DiemTheoChuDangGo(Vec2 goc, Vec2 conTro)
    {
        // Uses the invariant culture, so '.' is the decimal separator. NaN and infinity are
        // treated as no value.
        static double? ThuSoGo(string v)
            => double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double r)
               && double.IsFinite(r) ? r : null;

        string pending = PendingInputText;
        if (string.IsNullOrWhiteSpace(pending) || (Settings.DynMode & DynamicInputBits.Input) == 0)
            return conTro;
        var cmd = Commands?.Active;
        // Commands that take plain numbers or width/height input get the raw cursor, so typed text
        // is not read as distance/angle.
        if (cmd is null || cmd.ExpectsNumericText || cmd.WantsWidthHeightDynamicInput) return conTro;

        // Text before '<' is the distance and text after it is the angle in degrees. "10<90" gives
        // distance 10 and angle 90; "<45" gives only an angle.
        int lt = pending.IndexOf('<');
        double? d = ThuSoGo(lt < 0 ? pending : pending[..lt]);
        double? deg = lt >= 0 ? ThuSoGo(pending[(lt + 1)..]) : null;
        if (d is null && deg is null) return conTro;

        var vec = conTro - goc;
        Vec2 dir;
        if (deg is not null)
            dir = new Vec2(Math.Cos(deg.Value * Math.PI / 180.0), Math.Sin(deg.Value * Math.PI / 180.0));
        else if (vec.Length > 1e-9)
            dir = vec * (1.0 / vec.Length);
        else
            return conTro;

        // With no typed distance, the cursor is projected onto the direction and clamped at 0. For
        // anchor (0,0), cursor (3,4) and input "<0", the direction is (1,0) and the point is
        // (3,0). Input "10" alone uses the direction (0.6,0.8) and gives (6,8).
        double dist = d ?? Math.Max(0, Vec2.Dot(vec, dir));
        return goc + dir * dist;
    }

    // Rubber band from anchor to cursor: LINE/PLINE = WHITE thin line, others = dashed ghost.
    private void DrawRubber(SKCanvas canvas, Vec2 from, Vec2 to, int w, int h)
    {
        string? cmdName = Commands?.Active?.Name;
        // F-19: RECT/RREC tự vẽ hình chữ nhật xem trước trong chính lệnh.
        if (cmdName is not null
            && cmdName.StartsWith("RECT", StringComparison.OrdinalIgnoreCase))
            return;

        if (cmdName is "LINE" or "PLINE")
        {
            // LINE/PLINE: đường TRẮNG mảnh.
            using var wire = new SKPaint
                { Color = SKColors.White, StrokeWidth = 1.0f, IsAntialias = true };
            DrawSeg(canvas, from, to, w, h, wire);
            return;
        }

        using var ghost = new SKPaint
        {
            Color = MauDayThun, StrokeWidth = 1.2f,
            PathEffect = SKPathEffect.CreateDash(new[] { 8f, 4f }, 0f)
        };
        DrawSeg(canvas, from, to, w, h, ghost);
    }

    /// <summary>BSNV (<b>F-DA-6</b>): giá trị mặc định cho ô Dynamic Input theo
    /// chế độ câu hỏi đang bật — khoảng cách+góc (LINE/PLINE tức là "Distance &amp;
    /// angle") hoặc width+height (RECTANGLE/STAR). Thiếu điểm neo/con trỏ → bỏ trống.</summary>
    public (string, string) DynDefaults()
    {
        Vec2? anchor = Commands?.Active?.RubberBandFrom;
        // Returns two empty strings when there is no anchor or cursor yet.
        if (anchor is not { } a || _cursorWorld is not { } tip) return ("", "");
        var v = tip - a;
        if (Commands?.Active?.WantsWidthHeightDynamicInput == true)
        {
            // Width/Height dùng giá trị không dấu.
            return (LuprecCommand.DinhDangDoDai(Math.Abs(v.X), Settings),
                    LuprecCommand.DinhDangDoDai(Math.Abs(v.Y), Settings));
        }

        return (LuprecCommand.DinhDangDoDai(v.Length, Settings),
                LuprecCommand.DinhDangGocDo(KichThuocTamDong.GocDo(v), Settings));
    }
}
