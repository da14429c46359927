using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>Plot thiết kế theo occurrence <b>Layout</b>: tờ giấy + khung nhìn (<c>VIEW</c>) chiếu model.</summary>
public static class LayoutPlotService
{
    /// <summary>Tờ mặc định (A3 ngang) khi occurrence <b>Layout</b> không mang plot settings — chỉ dùng cho layout
    /// chưa có <c>PlotPageLayout</c>.</summary>
    public const double DefaultPageWidthMm = 420;
    /// <summary>
    /// A3 landscape is the fallback page size; ResolvePaperMm uses these only when the current
    /// layout resolves no page settings.
    /// </summary>
    public const double DefaultPageHeightMm = 297;

    /// <summary>Plot TOÀN BỘ occurrence <b>Layout</b>, mỗi tờ một file SVG riêng vào <paramref name="folder"/>.
    /// Trả về danh sách file đã ghi (tên file theo tên Layout). Bỏ qua chính occurrence <b>Model</b> — Model là
    /// không gian vẽ, không phải tờ; dữ liệu của nó CŨNG nằm trong từng tờ qua khung nhìn gắn nó.</summary>
    public static IReadOnlyList<string> ExportAllLayoutsSvg(ProjectDocument doc, string folder)
    {
        // The folder is created up front so every sheet can be written into it; an existing folder
        // is left as is.
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        ForEachLayout(doc, name =>
        {
            // Invalid file-name characters become '_', so two layout names differing only in such
            // characters map to the same path and the later sheet overwrites the earlier one.
            var path = Path.Combine(folder, SafeFileName(name) + ".svg");
            ExportLayoutSvg(doc, path, name);
            files.Add(path);
        });
        return files;
    }

    /// <summary>Plot MỘT tờ. <paramref name="sheetName"/> chỉ để ghi chú LÊN trang (không còn vai trò kỹ thuật);
    /// trang lấy từ thiết lập tờ của chính tờ đó — caller chọn tờ bằng <c>CurrentLayoutName</c>.</summary>
    public static void ExportLayoutSvg(ProjectDocument doc, string svgPath, string? sheetName = null)
    {
        // SVG attributes are formatted through the current culture, so it is switched to invariant
        // to keep '.' as the decimal separator, and restored even if writing throws.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Write(doc, svgPath, sheetName ?? doc.CurrentLayoutName ?? "Layout"); }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>Plot MỘT occurrence <b>Layout</b> CỤ THỂ ra file (đuôi <c>.pdf</c> → PDF, còn lại → SVG) — CLI
    /// <c>--layout &lt;tên&gt; --output</c>. Layout không tồn tại → ném lỗi.</summary>
    public static void ExportOneLayout(ProjectDocument doc, string layoutName, string path)
    {
        // The Model occurrence is drawing space, not a sheet, so asking for it by name is rejected
        // before any lookup.
        if (NamedLayoutLibrary.IsModelLayout(layoutName))
            throw new ArgumentException("Model không phải tờ layout.", nameof(layoutName));
        // Matching is case-insensitive, but the stored key's own spelling is what gets activated
        // and printed on the page.
        var name = doc.NamedLayouts.Keys.FirstOrDefault(k => k.Equals(layoutName, StringComparison.OrdinalIgnoreCase))
                   ?? throw new ArgumentException($"Không có layout '{layoutName}'.", nameof(layoutName));
        // Only a ".pdf" extension (any case) selects PDF; every other extension, or none, produces
        // SVG.
        var pdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        TrenTo(doc, name, () =>
        {
            if (pdf) PdfPlotService.ExportCurrentLayoutPdf(doc, path, name);
            else ExportLayoutSvg(doc, path, name);
        });
    }

    /// <summary>Chạy <paramref name="xuLy"/> trên occurrence <b>Layout</b> có tên <paramref name="ten"/> rồi KHÔI PHỤC
    /// occurrence đang mở + danh sách khung nhìn tờ của nó. <b>Dùng chung cho VẼ (plot) và XUẤT RIÊNG từng tờ theo tên</b>:
    /// tài liệu có thể được dùng lại cho lệnh sau. Tên không tồn tại → ném
    /// <see cref="ArgumentException"/>.</summary>
    public static void TrenTo(ProjectDocument doc, string ten, Action xuLy)
    {
        var modelBefore = doc.CurrentLayoutName;
        // Viewports are copied rather than referenced because switching layouts below replaces the
        // contents of PaperViewports.
        var vpBefore = doc.PaperViewports.Select(v => v.Copy()).ToList();
        try
        {
            // The open layout is committed before switching so its unsaved edits are not lost when
            // Set loads another layout.
            NamedLayoutLibrary.CommitCurrent(doc);
            if (!NamedLayoutLibrary.Set(doc, ten, out _))
                throw new ArgumentException($"Không có layout '{ten}'.", nameof(ten));
            xuLy();
        }
        finally
        {
            // Restoration runs even when the name is unknown or the action throws, so the document
            // can be reused by the next command.
            doc.CurrentLayoutName = modelBefore;
            doc.PaperViewports.Clear();
            foreach (var v in vpBefore) doc.PaperViewports.Add(v);
        }
    }

    /// <summary>Duyệt MỌI occurrence <b>Layout</b> (khác <b>Model</b> — đó là không gian vẽ, không phải tờ), gọi <paramref name="xuLy"/>
    /// trên từng tờ rồi PHỤC HỒI occurrence gốc. SVG/PDF đa tờ dùng chung một nhịp.</summary>
    public static void ForEachLayout(ProjectDocument doc, Action<string> xuLy)
    {
        var modelBefore = doc.CurrentLayoutName;
        var vpBefore = doc.PaperViewports.Select(v => v.Copy()).ToList();
        try
        {
            NamedLayoutLibrary.CommitCurrent(doc);
            // Keys are snapshotted with ToList so the dictionary can change during Set or
            // CommitCurrent without breaking the enumeration.
            foreach (var name in doc.NamedLayouts.Keys.ToList())
            {
                if (NamedLayoutLibrary.IsModelLayout(name)) continue;
                // A layout that fails to activate is skipped silently, unlike TrenTo, which
                // throws.
                if (!NamedLayoutLibrary.Set(doc, name, out _)) continue;
                xuLy(name);
            }
        }
        finally
        {
            doc.CurrentLayoutName = modelBefore;
            doc.PaperViewports.Clear();
            foreach (var v in vpBefore) doc.PaperViewports.Add(v);
        }
    }

    /// <summary>Kích thước tờ (mm) của occurrence đang mở: plot settings của layout nếu có, không thì A3 ngang.</summary>
    public static (double w, double h) ResolvePaperMm(ProjectDocument doc)
    {
        // The plot area rectangle is resolved first because page geometry is derived from it.
        var rect = PlotAreaGeometry.Resolve(doc).Rect;
        var page = PlotPageGeometry.Resolve(doc, rect);
        return (page?.PageWidthMm ?? DefaultPageWidthMm, page?.PageHeightMm ?? DefaultPageHeightMm);
    }

    private static void Write(ProjectDocument doc, string svgPath, string sheetName)
    {
        var (pageW, pageH) = ResolvePaperMm(doc);

        using var sw = new StreamWriter(svgPath);
        sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sw.WriteLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{pageW:0.###}mm\" height=\"{pageH:0.###}mm\" viewBox=\"0 0 {pageW:0.###} {pageH:0.###}\">");
        sw.WriteLine("<rect width=\"100%\" height=\"100%\" fill=\"white\"/>");
        // Hướng vẽ 180° của tờ: cùng thuật toán mọi backend.
        var upsideDown = UpsideDown(doc);
        // The centre is half the page in mm, e.g. an A3 landscape page rotates about (210, 148.5).
        if (upsideDown) sw.WriteLine(FormattableString.Invariant($"<g transform=\"rotate(180 {pageW / 2:0.###} {pageH / 2:0.###})\">"));
        ComposeLayout(new SvgPlotSink(sw), doc, sheetName, pageW, pageH);
        if (upsideDown) sw.WriteLine("</g>");
        sw.WriteLine("</svg>");
    }

    /// <summary>Hướng vẽ 180° của tờ hiện tại theo thiết lập tờ. Một nguồn cho SVG/PDF.</summary>
    public static bool UpsideDown(ProjectDocument doc)
        => PlotPageGeometry.ResolveRecord(doc)?.UpsideDown ?? false;

    /// <summary>Vẽ toàn trang: viền tờ + từng khung nhìn + đối tượng giấy + khung tên. Backend-agnostic — SVG và PDF share.</summary>
    public static void ComposeLayout(IPlotSink sink, ProjectDocument doc, string sheetName, double pageW, double pageH)
    {
        // The border is inset 5 mm on every side, so its width and height are each 10 mm smaller
        // than the page.
        sink.Rect(new Vec2(5, 5), pageW - 10, pageH - 10, new PlotPen(PlotColor.Black, 0.5), PlotFill.None);

        var vps = doc.PaperViewports.ToList();
        if (vps.Count == 0)
            sink.Text(new Vec2(12, 20), sheetName + " — chưa có khung nhìn nào trên tờ này", new PlotTextStyle(5, PlotColor.FromHex("#999999")));

        for (int i = 0; i < vps.Count; i++) WriteViewport(sink, doc, vps[i], i + 1, pageH);

        // Paper-space entities are drawn at page scale 1 with Y flipped by pageH, after the
        // viewports, so they sit on top of them.
        PlotService.WriteEntities(sink, doc, 0.125, 0, pageH, 1, entities: doc.PaperEntities);
        sink.Text(new Vec2(12, pageH - 10), $"{sheetName} — {doc.Name} — {DateTime.Now:yyyy-MM-dd}", new PlotTextStyle(4));
    }

    private static void WriteViewport(IPlotSink sink, ProjectDocument doc, PaperViewportStub vp, int index, double pageH)
    {
        var w = vp.Max.X - vp.Min.X;
        var h = vp.Max.Y - vp.Min.Y;
        // A degenerate or inverted viewport is skipped entirely, with no frame or label, though it
        // still takes up an index number.
        if (w <= 0 || h <= 0) return;

        var pageX = vp.Min.X;
        // Viewport corners are stored Y-up while the page is Y-down, so the top edge Max.Y becomes
        // the page Y of the upper-left corner.
        var pageY = pageH - vp.Max.Y;

        var (viewCenter, scale) = ResolveCamera(doc, vp, w, h);
        sink.BeginViewport(new Vec2(pageX, pageY), w, h,
            new Vec2(pageX + w / 2, pageY + h / 2), scale, viewCenter);
        WriteModelGeometry(sink, doc, scale, vp);
        sink.EndViewport();

        sink.Rect(new Vec2(pageX, pageY), w, h, new PlotPen(PlotColor.FromHex("#2E75B6"), 0.3), PlotFill.None);
        sink.Text(new Vec2(pageX + 1, pageY + 4), $"VP{index} {FormatScale(scale)}",
            new PlotTextStyle(3, PlotColor.FromHex("#2E75B6")));
    }

    /// <summary>Camera của khung nhìn: Scale=0 → khớp model vào khung (zoom extents).</summary>
    private static (Vec2 viewCenter, double scale) ResolveCamera(ProjectDocument doc, PaperViewportStub vp, double w, double h)
    {
        var rect = PlotAreaGeometry.Resolve(doc).Rect;
        var fallbackCenter = new Vec2((rect.Min.X + rect.Max.X) / 2, (rect.Min.Y + rect.Max.Y) / 2);
        var viewCenter = vp.ViewCenter ?? fallbackCenter;
        // A positive stored scale wins; zero or a negative value falls through to fitting the
        // model into the frame.
        if (vp.Scale > 0) return (viewCenter, vp.Scale);

        // Model extents are clamped to at least 1 to avoid dividing by zero on an empty or flat
        // model.
        var mw = Math.Max(rect.Width, 1);
        var mh = Math.Max(rect.Height, 1);
        // A 5% margin is left, e.g. a 200×100 frame on a 1000×400 model gives min(0.2, 0.25)·0.95
        // = 0.19.
        var fit = Math.Min(w / mw, h / mh) * 0.95;
        // 0.001 keeps the scale positive for the sink if the fit comes out zero or negative.
        return (viewCenter, fit > 0 ? fit : 0.001);
    }

    private static void WriteModelGeometry(IPlotSink sink, ProjectDocument doc, double scale, PaperViewportStub vp)
    {
        // 0.25 divided by the scale gives a model-space tolerance, e.g. 0.25/0.01 = 25 model units
        // at 1:100.
        var dv = scale > 0 ? 0.25 / scale : 0.25;
        // Ghi đè theo khung nhìn: lớp bị đóng băng trong khung nhìn này thì không vẽ.
        var storeKey = ViewportLayerOverrides.PaperViewportStoreKey(vp.Id);
        // Overrides are keyed by layer name while entities carry a layer id, so ids are mapped to
        // names once per viewport.
        var layerName = doc.Layers.ToDictionary(l => l.Id, l => l.Name);
        // An entity whose layer id is not found is still drawn; only layers frozen in this
        // viewport are hidden.
        PlotService.WriteEntities(sink, doc, dv, 0, 0, 1,
            chiVe: e => !layerName.TryGetValue(e.LayerId, out var ln)
                               || !ViewportLayerOverrides.IsFrozenForDisplay(doc, storeKey, ln));
    }

    private static string FormatScale(double scale)
    {
        if (scale <= 0) return "";
        var model = 1.0 / scale;
        // Enlargements print as "2:1"; reductions print as "1:x", e.g. scale 0.01 gives "1:100".
        return model < 1 ? $"{scale:0.##}:1" : $"1:{model:0.##}";
    }

    internal static string SafeFileName(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }
}
