/*
 * Plots the active level of a project document onto a page, either as an SVG file or through any
 * IPlotSink. The SVG export writes the SVG header under the invariant culture and hands the page
 * to ComposePage. ComposePage draws, in order, the heading text, an optional padding group, the
 * background grid or a clipping viewport, the entities, its warnings and the title block.
 * WriteEntities builds its lookup maps once, then picks a drawing branch by entity type, using
 * local functions that share a current sink and the transparency inherited from enclosing
 * entities. Model points map to the page by subtracting minX and flipping Y against maxY. Problems
 * are reported as text in doc.ExportWarnings, which WriteEntities clears before it starts.
 */
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Standards;
using GalbeLix.Core.Text;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Stateless static class: everything a plot needs lives in the plan, the settings and the locals
/// of WriteEntities, so calls do not share state except through the document they are given.
/// </summary>
public static class PlotService
{
    /// <summary>
    /// Major grid spacing in model millimetres, five minor steps. WriteEntities also uses it as the
    /// spacing asked of railing.GetPostPoints.
    /// </summary>
    private const double GridStepMm = 1000.0;
    /// <summary>
    /// Minor grid spacing in model millimetres. ComposePage compares WriteGrid's result with it to
    /// detect a stretched grid. Many MEP and device labels also use it, times textFactor, as their
    /// text height.
    /// </summary>
    private const double GridMinorStepMm = 200.0;
    /// <summary>
    /// Handed to PlotStyleResolver.Create together with pen when the style resolver is built for
    /// one entity pass.
    /// </summary>
    private const double SheetUnitMm = 0.125;
    /// <summary>
    /// Depth limit for block references, xrefs and arrays. Top-level entities are drawn at depth 0
    /// and each expansion adds one, so a container reached at depth 8 is not expanded and is
    /// counted as skipped.
    /// </summary>
    private const int MaxBlockNestDepth = 8;
    /// <summary>Trần an toàn số nét lưới nền vẽ mỗi lần in.</summary>
    internal const int TranNetLuoiNen = 100_000;

    /// Phép lật chữ chiếu lên chiều cao chữ trên giấy: độ dời lật nhân tỉ số cao chữ giấy/mô hình.
    /// Trả về null khi không có gì để lật.
    private static (double? MirrorLat, double? MirrorMount) TrucLat(TextMirrorMap phep,
        double caoChuMoHinh, double caoChuTrang)
    {
        // Returns no mirror when the map is empty or the model height is not positive; the negated
        // comparison also rejects a NaN height.
        if (phep.Trong || !(caoChuMoHinh > 0))
            return (null, null);
        // Example: model height 2.5 and paper height 10 give uniform 4; an OffsetX of 3 with a
        // negative ScaleX then becomes a lateral shift of 12.
        double uniform = caoChuTrang / caoChuMoHinh;
        double? lat = phep.ScaleX < 0 ? phep.OffsetX * uniform : null;
        // The vertical offset is negated because page Y grows downward while model Y grows upward.
        double? mount = phep.ScaleY < 0 ? -phep.OffsetY * uniform : null;
        return (lat, mount);
    }

    /// <summary>
    /// The PDF path is delegated as is; none of the SVG culture handling or page composition in
    /// this class runs here.
    /// </summary>
    public static void ExportActiveLevelPdf(ProjectDocument doc, string pdfPath)
    {
        PdfPlotService.ExportActiveLevelPdf(doc, pdfPath);
    }

    /// <summary>One SVG sheet per level, named by sheet number. Each sheet carries its
    /// own level's name, elevation and assigned "A-xxx" number; the original active level is
    /// restored afterwards.</summary>
    public static void ExportAllLevelsSvg(ProjectDocument doc, string folder, DraftingSettings? settings = null)
    {
        // CreateDirectory does nothing when the folder already exists, so exporting into an
        // existing folder overwrites sheets with the same names.
        Directory.CreateDirectory(folder);
        // The export changes the document's active level for each sheet, so the caller's level is
        // saved here and put back in finally.
        Guid active = doc.ActiveLevelId;
        try
        {
            for (int i = 0; i < doc.Levels.Count; i++)
            {
                Level level = doc.Levels[i];
                // ExportActiveLevelSvg always renders whatever level is active, so the level has
                // to be switched before each sheet is written.
                doc.SetActiveLevel(level.Id);
                // Sheet numbers follow level order: index 0 gives "A-001" and index 11 gives
                // "A-012". The "000" format only sets a minimum number of digits, so the
                // thousandth level would give "A-1000".
                string sheet = $"A-{i + 1:000}";
                ExportActiveLevelSvg(doc, Path.Combine(folder, sheet + ".svg"), sheetNumber: sheet, settings: settings);
            }
        }
        finally
        {
            // Runs even when a sheet export throws, so a failed batch still leaves the document on
            // its original level.
            doc.SetActiveLevel(active);
        }
    }

    /// <summary>
    /// The margin default of 500 is passed unchanged to PlotPagePlan.Create. A null plotDate and a
    /// null sheetNumber are handed to the plan as they are.
    /// </summary>
    public static void ExportActiveLevelSvg(ProjectDocument doc, string svgPath, double margin = 500.0,
        string? sheetNumber = null, DateTime? plotDate = null, DraftingSettings? settings = null)
    {
        // Invariant culture so CultureInfo.CurrentCulture-relative format specifiers and number parsing
        // always use '.' as decimal separator and never throw on non-US locales.
        CultureInfo origCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            WriteActiveLevelSvg(doc, svgPath, margin, sheetNumber, plotDate, settings);
        }
        finally
        {
            // The culture is restored even when writing throws. The setting is per thread, so
            // other threads are not affected while the export runs.
            CultureInfo.CurrentCulture = origCulture;
        }
    }

    /// <summary>Tách khỏi <see cref="ExportActiveLevelSvg"/> để phần bọc culture luôn chạy,
    /// dù ném ngoại lệ hay không.</summary>
    private static void WriteActiveLevelSvg(ProjectDocument doc, string svgPath, double margin,
        string? sheetNumber, DateTime? plotDate, DraftingSettings? settings)
    {
        // The plan carries every page number used below: page size, content bounds, pen unit,
        // padding, scope and the optional paper page.
        PlotPagePlan plan = PlotPagePlan.Create(doc, margin, sheetNumber, plotDate);

        // StreamWriter(path) creates or overwrites the file and writes UTF-8 without a byte-order
        // mark, which matches the XML declaration written next.
        using var sw = new StreamWriter(svgPath);
        sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        // width/height carry the millimetre size of the paper page when there is one.
        string size = plan.Page is not null
            ? $"width=\"{plan.Page.PageWidthMm:0.###}mm\" height=\"{plan.Page.PageHeightMm:0.###}mm\""
            : $"width=\"{plan.PageW}\" height=\"{plan.PageH}\"";
        // The viewBox is always in plot units. When a paper page gives width and height in
        // millimetres, an SVG viewer scales those units to the paper size.
        sw.WriteLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" {size} viewBox=\"0 0 {plan.PageW} {plan.PageH}\">");
        sw.WriteLine("<rect width=\"100%\" height=\"100%\" fill=\"white\"/>");

        // A 180° sheet orientation is a physical rotation of the whole page.
        bool upsideDown = plan.Page?.UpsideDown == true;
        // The rotation pivots on the page centre. For a 840 × 594 page the group is rotate(180 420
        // 297), which keeps the page in place while turning it over.
        if (upsideDown)
            sw.WriteLine(FormattableString.Invariant($"<g transform=\"rotate(180 {plan.PageW / 2.0:0.###} {plan.PageH / 2.0:0.###})\">"));
        // Page content is produced through the sink contract, so the same composition can feed
        // other sink types besides SVG.
        ComposePage(new SvgPlotSink(sw), doc, plan, settings);
        if (upsideDown)
            sw.WriteLine("</g>");
        sw.WriteLine("</svg>");
    }

    /// <summary>Compose one paper page through the neutral sink contract.</summary>
    public static void ComposePage(IPlotSink sink, ProjectDocument doc, PlotPagePlan plan,
        DraftingSettings? settings = null)
    {
        // Plan.Pen is the unit for all page furniture here: the heading sits at 20 × 30 pen and is
        // 24 pen high.
        double pen = plan.Pen;
        // A missing active level yields an empty name, because concatenating a null string adds
        // nothing.
        sink.Text(new Vec2(20 * pen, 30 * pen), "ZalleTia — " + doc.ActiveLevel?.Name + " — Sheet Plan",
            new PlotTextStyle(24 * pen, null, PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                PlotTextAnchor.Start, null, 1, 0, null, null, 0, null, false, false));

        // The padding group shifts only the grid and entities. The title block is written after
        // EndGroup, so it stays anchored to the real page corners.
        bool hasPadding = plan.PadX != 0 || plan.PadY != 0;
        if (hasPadding)
            sink.BeginGroup("plot-content", new Vec2(plan.PadX, plan.PadY));

        // The grid is drawn only when there is no paper page. With a page, steppedMinor is set to
        // the nominal step so the grid warning further down cannot fire.
        double steppedMinor = plan.Page is null ? WriteGrid(sink, plan) : GridMinorStepMm;
        // Clipping applies only on paper pages whose plot area does not allow a margin. The
        // viewport then spans exactly the content width and height from the page origin.
        bool clip = plan.Page is not null && !PlotAreaGeometry.AllowsMargin(plan.Scope.Applied);
        if (clip)
            sink.BeginViewport(Vec2.Zero, plan.MaxX - plan.MinX, plan.MaxY - plan.MinY, Vec2.Zero, 1.0, Vec2.Zero);
        // WriteEntities clears doc.ExportWarnings when it starts, so every warning ComposePage
        // adds has to come after this call, as the following checks do.
        WriteEntities(sink, doc, pen, plan.MinX, plan.MaxY, plan.TextFactor, settings);
        if (clip)
            sink.EndViewport();
        if (hasPadding)
            sink.EndGroup();

        // Khung in lệch khỏi mọi nét thì tờ in ra chỉ có khung tên; báo để thấy ngay lý do.
        if (!PlotAreaGeometry.CoNetTrong(doc, plan.Scope.Rect))
        {
            // The message names plot-area scope Applied, so the user can see which plot area
            // missed the drawing.
            doc.ExportWarnings.Add($"Vùng in {plan.Scope.Applied} không có nét nào — tờ in ra chỉ có khung "
                + "tên. Chỉ lại khung in quanh bản vẽ.");
        }

        // Only grid plots are checked. steppedMinor is 200 when the grid was not stretched and no
        // warning is needed, larger when WriteGrid widened it, and 0 when the bounds were not
        // finite.
        if (plan.Page is null && steppedMinor != GridMinorStepMm)
        {
            // Extents are in millimetres, so dividing by 1e6 gives kilometres. A stretched minor
            // step of 2000 is reported as 2 m after dividing by GridStepMm.
            doc.ExportWarnings.Add(steppedMinor > 0
                ? FormattableString.Invariant($"Khung in {plan.Scope.Applied} rộng {(plan.MaxX - plan.MinX) / 1e6:0.#} km × {(plan.MaxY - plan.MinY) / 1e6:0.#} km — ")
                    + FormattableString.Invariant($"có vật nằm rất xa bản vẽ chính. Lưới nền đã giãn từ 0,2 m lên {steppedMinor / GridStepMm:0.###} m để tệp không phình hàng GB; ")
                    + "in theo Display/Window hoặc xoá vật lạc để có lại lưới 0,2 m."
                : $"Khung in {plan.Scope.Applied} không hữu hạn (toạ độ tràn số) — bỏ lưới nền; "
                    + "kiểm tra vật có toạ độ hỏng.");
        }

        // Written last, so it paints over any content that reaches the lower right corner.
        WriteTitleBlock(sink, doc, plan);
    }

    /// <summary>
    /// Convenience overload for callers that hold an SVG StreamWriter: it wraps the writer in an
    /// SvgPlotSink and forwards every argument.
    /// </summary>
    public static void WriteEntitiesRaw(StreamWriter sw, ProjectDocument doc, double pen, double minX = 0, double maxY = 0, double textFactor = 1, DraftingSettings? settings = null)
        => WriteEntities(new SvgPlotSink(sw), doc, pen, minX, maxY, textFactor, settings);

    /// <summary>
    /// chiVe, when given, filters entities silently without counting them. An explicit entities
    /// list replaces the model source and also turns off comparison colouring. Without it, the
    /// source is the model entities plus what OngDungQuaTang.BongTrenTangDangMo returns. ToList
    /// takes the snapshot once, so the maps below and the drawing loop all see the same set.
    /// </summary>
    public static void WriteEntities(IPlotSink sink, ProjectDocument doc, double pen, double minX = 0, double maxY = 0, double textFactor = 1, DraftingSettings? settings = null, Func<Entity, bool>? chiVe = null, IEnumerable<Entity>? entities = null)
    {
        // Snapshot nguồn một lần trước khi vẽ.
        List<Entity> nguon = entities?.ToList()
            ?? doc.ModelEntities.Concat(OngDungQuaTang.BongTrenTangDangMo(doc)).ToList();

        // sinkGoc is the base that each entity's transparency wrapper is built on. VeVoiMau swaps
        // it for a colouring sink while one entity is drawn.
        IPlotSink sinkGoc = sink;

        // Độ trong suốt kế thừa từ cấp bao ngoài; cấp gốc là 0.
        int trongSuotPhuXuong = 0;

        // Build lookup maps once instead of LINQ scan per entity
        var lopTheoId = new Dictionary<Guid, Layer>();
        // TryAdd keeps the first layer when two layers share an Id, instead of throwing.
        foreach (Layer lay in doc.Layers) lopTheoId.TryAdd(lay.Id, lay);
        // One style resolver serves the whole pass. It turns each entity's layer and colour
        // settings into pens and fills scaled by pen and SheetUnitMm.
        PlotStyleResolver style = PlotStyleResolver.Create(doc, pen, SheetUnitMm, settings);
        // Built only from the snapshot. A door, window or opening whose host wall is not in this
        // set is skipped and counted. ToDictionary requires the wall Ids to be unique.
        Dictionary<Guid, AecWall> walls = nguon.OfType<AecWall>().ToDictionary(w => w.Id);
        Dictionary<Guid, AecElectricalCircuit>? machTheoId = null; // dựng chậm: chỉ nhãn tuyến mới cần bản đồ mạch
        BanDoNhayVuot? nhayVuot = null; // dựng chậm: chỉ tuyến ống/dây mới cần bản đồ nhảy vượt
        // Built once over all walls so each wall outline can be joined with its neighbours and cut
        // at its openings without searching the list again per wall.
        WallMiter.JointIndex wallJoints = WallMiter.JointIndex.Build(walls.Values);
        WallPlanGeometry.OpeningIndex wallOpenings = WallPlanGeometry.OpeningIndex.Build(nguon);
        // A single list reused as the output buffer of WallPlanGeometry.Outline for every wall, so
        // no new list is allocated per wall.
        var wallPlanSegments = new List<(Vec2 A, Vec2 B)>(8);
        // Cột/dầm theo Id, và đai đầu tiên của mỗi cấu kiện — nguồn cho mặt cắt thép.
        var cauKienChiuLuc = new Dictionary<Guid, Entity>();
        var daiTheoCauKien = new Dictionary<Guid, AecStirrup>();
        // A later column or beam with the same Id replaces an earlier one, while for stirrups the
        // first one seen for each host is kept.
        foreach (Entity item in nguon)
        {
            if (item is AecColumn or AecBeam) cauKienChiuLuc[item.Id] = item;
            else if (item is AecStirrup st && !daiTheoCauKien.ContainsKey(st.HostMemberId)) daiTheoCauKien[st.HostMemberId] = st;
        }

        // Clears warnings from any earlier export of this document. Anything added to
        // ExportWarnings before this call in the same export is lost too.
        doc.ExportWarnings.Clear();
        // Tỉ lệ chú giải: lấy từ thiết lập nếu hợp lệ, không thì từ tỉ lệ in của bản vẽ, mặc định 1.
        double annoScale = settings is { AnnotationScale: > 0 and var chon } && double.IsFinite(chon)
            ? chon : (doc.PlotAnnotationScale > 0 ? doc.PlotAnnotationScale : 1.0);
        // Counts skipped entities by key, usually the runtime type name, with ordinal comparison
        // so keys that differ only by case stay apart.
        var boQua = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts entities that PlotVisibility rejects, such as those on hidden, frozen or
        // non-plotting layers; they get their own warning.
        int conLai = 0;
        int hoaTietBiCat = 0;
        // Without settings, fills are on and leader arrows use a scale of 1.
        bool fillMode = settings?.FillMode ?? true;
        double heSoDuongDan = settings?.EffectiveMLeaderScale ?? 1;
        // A comparison session is used only when the whole document is drawn. An explicit entity
        // list means the caller wants plain output.
        PhienSoSanh? soSanh = entities is null ? doc.PhienSoSanh : null; // Vẽ một tập vật cho sẵn thì không so sánh.
        // Gives the comparison options their default values when no settings were passed.
        DraftingSettings cdSo = settings ?? new DraftingSettings();
        IPlotSink sinkThat = sinkGoc;
        // With CompareFront equal to 0, the HinhChiBanKia geometry is drawn before the document
        // entities so they paint over it; otherwise it is drawn after them, just below.
        if (soSanh is not null && cdSo.CompareFront == 0)
            VeHinhChiBanKia();

        // Entities are drawn in snapshot order, and later output paints over earlier output.
        foreach (Entity ent in nguon)
        {
            if (chiVe is not null && !chiVe(ent)) continue;
            if (!PlotVisibility.IsPlottable(doc, ent, settings))
            {
                conLai++;
                continue;
            }
            // An entity found in a comparison group is drawn in that group's colour, or not at all
            // when its group is hidden. Entities in no group go through the normal path.
            if (soSanh is not null && soSanh.KetQua.NhomCua.TryGetValue(ent, out NhomSoSanh nhom))
            {
                // The ChiMot group uses the CompareShow1 and CompareColor1 options; every other
                // group uses the common options. Each branch also gives MauAci its own second
                // argument.
                bool hien = nhom == NhomSoSanh.ChiMot ? cdSo.CompareShow1 : cdSo.CompareShowCommon;
                int aci = SoSanhHinhHoc.MauAci(nhom == NhomSoSanh.ChiMot ? cdSo.CompareColor1 : cdSo.CompareColorCommon,
                    nhom == NhomSoSanh.ChiMot ? 82 : 253);
                if (hien) VeVoiMau(ent, aci);
            }
            else WriteEntity(ent, 0);
        }
        if (soSanh is not null)
        {
            if (cdSo.CompareFront != 0)
                VeHinhChiBanKia();
            // Changed regions are outlined with palette colour 40 at 1.2 pen and no fill. At this
            // point sink is back to the root sink, because every swap is undone in finally.
            if (cdSo.CompareShowRc)
            {
                (byte r, byte g, byte b) = AciPalette.Rgb(40);
                var rc = new PlotPen(PlotColor.FromRgb(new PlotRgb(r, g, b)), 1.2 * pen);
                foreach (ChoKhac c in soSanh.KetQua.ChoKhac)
                    sink.Polygon([.. c.May.Flatten().Select(map)], rc, PlotFill.None);
            }
        }

        // Keys are listed by descending count. For example CadHatch ×1 and AecDoor ×3 give
        // "AecDoor×3, CadHatch×1" with a total of 4.
        if (boQua.Count > 0)
        {
            string chiTiet = string.Join(", ", boQua.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}×{kv.Value}"));
            doc.ExportWarnings.Add($"Bản xuất bỏ qua {boQua.Values.Sum()} đối tượng chưa vẽ được: {chiTiet}.");
        }

        if (conLai > 0)
        {
            doc.ExportWarnings.Add(
                $"Bản xuất bỏ qua {conLai} đối tượng do lớp tắt/đóng băng/đặt không in, do đối tượng bị ẩn, hoặc do lọc giai đoạn.");
        }

        // A hatch counts here when its pattern generation reported masking, which WriteHatch
        // passes back as true.
        if (hoaTietBiCat > 0)
        {
            doc.ExportWarnings.Add(
                $"Đã giãn bước hoạ tiết ở {hoaTietBiCat} vùng tô — trên màn hình cũng vậy — để vẽ thưa đều, "
                + "vì mật độ mẫu chạm ngưỡng an toàn; chỉnh tỉ lệ mẫu tô nếu cần đúng mật độ thiết kế.");
        }

        // Translates and flips Y without scaling. With minX 1000 and maxY 5000, the model point
        // (1500, 4200) maps to (500, 800), so a larger model Y sits higher on the page. Radii and
        // lengths therefore need no conversion.
        Vec2 map(Vec2 p) => new(p.X - minX, maxY - p.Y);

        // The jump map is computed on first use from doc.ModelEntities, not from the snapshot, and
        // then reused for every wire and pipe in the pass.
        BanDoNhayVuot BanDoNhay() => nhayVuot ??= NhayVuotTuyen.Tinh(doc.ModelEntities, doc.NhayVuot, doc.Layers);

        // Vật có tỉ lệ chú giải riêng thì chữ theo tỉ lệ in; còn lại giữ nguyên.
        double HeSoChu(Entity ent) => ObjectAnnotationScaleLibrary.GetScales(doc, ent.Id).Count <= 0 ? 1 : annoScale;

        // Vẽ một vật qua sink tô màu so sánh; sinkThat là sink thật bên dưới.
        void VeVoiMau(Entity e, int aci)
        {
            (byte r, byte g, byte b) = AciPalette.Rgb(aci);
            // Both sinkGoc and sink point to the colouring sink, so the transparency wrapper
            // WriteEntity builds also goes through it. finally restores both, even if drawing
            // throws.
            sinkGoc = new MauSoSanhPlotSink(sinkThat, PlotColor.FromRgb(new PlotRgb(r, g, b)));
            IPlotSink sinkTruoc = sink;
            sink = sinkGoc;
            try { WriteEntity(e, 0); }
            finally
            {
                sinkGoc = sinkThat;
                sink = sinkTruoc;
            }
        }

        // Hình chiếu của bản kia (chỉ có ở bản so sánh) tô bằng màu riêng.
        void VeHinhChiBanKia()
        {
            // Does nothing outside a comparison or when CompareShow2 is off, so both call sites
            // can call it unconditionally.
            if (soSanh is null || !cdSo.CompareShow2)
                return;
            int aci = SoSanhHinhHoc.MauAci(cdSo.CompareColor2, 1);
            foreach (Entity e in soSanh.KetQua.HinhChiBanKia)
            {
                // The chiVe filter also applies to these projections, just as it does to document
                // entities.
                if (chiVe is null || chiVe(e))
                    VeVoiMau(e, aci);
            }
        }

        // Draws one arrowhead at mut. HuongDauMutRaNgoai turns the direction that points toward
        // the leader body into the outward direction Build expects.
        void Ghi(Vec2 mut, Vec2 huongVeThanDan, double coMm, PlotPen but,
            DimArrowheadKind kieu = DimArrowheadKind.ClosedFilled)
        {
            foreach (var shape in DimArrowheadGeometry.Shapes(
                DimArrowheadGeometry.Build(kieu, mut, CadLeader.HuongDauMutRaNgoai(huongVeThanDan), coMm), kieu))
            {
                // Open arrow shapes become separate segments, and closed ones become polygons
                // filled with the pen colour when Filled is set.
                if (!shape.Closed)
                {
                    for (int i = 0; i + 1 < shape.Points.Count; i++)
                        sink.Line(map(shape.Points[i]), map(shape.Points[i + 1]), but);
                }
                else
                {
                    sink.Polygon([.. shape.Points.Select(map)], but,
                        shape.Filled ? PlotFill.Solid(but.Color) : PlotFill.None);
                }
            }
        }

        // Every entity, including block children and array members, passes through here, so
        // transparency is computed at every nesting level. The current sink and the inherited
        // value are saved and restored in finally. Children see their parent's transparency, and
        // siblings do not see each other's.
        void WriteEntity(Entity ent, int depth)
        {
            // Độ trong suốt hiệu lực gộp từ cấp bao ngoài và lớp của chính vật.
            IPlotSink sinkTruoc = sink;
            int truocTrong = trongSuotPhuXuong;
            // An entity whose layer Id is not in the map is treated as having 0 percent layer
            // transparency.
            double doMo = lopTheoId.TryGetValue(ent.LayerId, out Layer? lop) ? lop.TransparencyPercent : 0.0;
            int hieuLuc = EntityTransparency.HieuLuc(ent, doMo, trongSuotPhuXuong);
            double doDuc = EntityTransparency.ToOpacity(hieuLuc);
            // The wrapper is always built on sinkGoc, not on the current sink, so at most one
            // transparency wrapper is active. A parent's transparency reaches its children through
            // trongSuotPhuXuong passed to HieuLuc, not through stacked wrappers.
            sink = EntityTransparency.LaDac(hieuLuc) ? sinkGoc : new TransparentPlotSink(sinkGoc, doDuc);
            trongSuotPhuXuong = hieuLuc;
            try { WriteEntityBody(ent, depth); }
            finally { sink = sinkTruoc; trongSuotPhuXuong = truocTrong; }
        }

        // The first matching case wins, so order matters. Full ellipses are caught before partial
        // ones. The IHinhTuKhoi case, with its block guard, comes before the electrical device and
        // plumbing fixture cases, which handle those entities when no block is available.
        void WriteEntityBody(Entity ent, int depth)
        {
            switch (ent)
            {
                case CadLine line:
                    // Straight lines use RoundTrip number formatting, while most AEC geometry
                    // below uses ThreeDecimals.
                    sink.Line(map(line.Start), map(line.End), style.Pen(line, PlotColor.Black, 2.0 * pen), PlotNumberFormat.RoundTrip);
                    break;
                case CadCircle circle:
                    // The radius passes through unchanged, because map only translates and flips.
                    sink.Circle(map(circle.Center), circle.Radius, style.Pen(circle, PlotColor.Black, 1.5 * pen), PlotFill.None);
                    break;
                case CadArc arc:
                    WriteArc(sink, arc, minX, maxY, style.Pen(arc, PlotColor.Black, 1.5 * pen));
                    break;
                case CadEllipse ellipse when ellipse.IsFull:
                    // Ellipses are sampled at 64 points and drawn as a point list, not sent as
                    // axes, so rotation needs no special handling.
                    sink.Ellipse([.. ellipse.SamplePoints(64).Select(map)], style.Pen(ellipse, PlotColor.Black, 1.2 * pen), PlotFill.None);
                    break;
                case CadEllipse ellipseArc:
                    sink.Polyline([.. ellipseArc.SamplePoints(64).Select(map)], style.Pen(ellipseArc, PlotColor.Black, 1.2 * pen));
                    break;
                case CadSpline spline:
                    // When settings exist, the sample count comes from
                    // SplinesegsCommand.ResolveCount; otherwise the spline's default sampling is
                    // used.
                    List<Vec2> pts = settings is not null ? spline.SamplePoints(SplinesegsCommand.ResolveCount(settings)) : spline.SamplePoints();
                    // A spline that yields one point or none draws nothing and is not counted as
                    // skipped.
                    if (pts.Count > 1)
                        sink.Polyline([.. pts.Select(map)], style.Pen(spline, PlotColor.Black, 1.2 * pen));
                    break;
                case CadPoint point:
                    // Points are filled discs 3 pen in radius with no outline pen, so their size
                    // does not depend on model scale.
                    sink.Circle(map(point.Position), 3 * pen, null, PlotFill.Solid(style.Fill(point, PlotColor.Black)));
                    break;
                case CadDimension dim:
                    // The dimension's text factor includes HeSoChu, which is the annotation scale
                    // for entities that have their own annotation scales. nguon is passed so
                    // dimension breaks can see the other entities.
                    WriteDimension(sink, dim, minX, maxY, pen, textFactor * HeSoChu(dim), style,
                        doc.DimStyles, nguon,
                        dimArcsym: settings?.DimArcsym ?? 0);
                    break;
                case CadHatch hatch:
                    // A hatch with fewer than three boundary points cannot enclose an area, so it
                    // is counted as skipped.
                    if (hatch.Boundary.Count < 3)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // Mẫu bị giãn bước vì chạm ngưỡng mật độ thì đếm để báo.
                    if (WriteHatch(sink, hatch, minX, maxY, pen, style, fillMode, ObjectAnnotationScaleLibrary.HatchDisplayFactor(doc, hatch, annoScale)))
                        hoaTietBiCat++;
                    break;
                case CadLeader leader:
                    // A leader needs a tip and at least one more vertex. Shorter leaders are
                    // counted as skipped.
                    if (leader.Vertices.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var butMui = style.Pen(leader, PlotColor.Black, 1.2 * pen);
                    // The arrow size combines the leader's own size with the effective MLeader
                    // scale from settings.
                    double coMui = leader.CoMuiTenHieuLuc(heSoDuongDan);
                    // Thân nét dẫn bắt đầu ở chân mũi tên khi có.
                    Vec2? matDau = leader.DiemDauNetDan(coMui);
                    // With vertices [v0, v1, v2] and a foot point f, the body is [f, v1, v2].
                    // Without a foot point it is [v1, v2].
                    List<Vec2> duongDan = matDau is { } dFirst
                        ? [dFirst, .. leader.Vertices.Skip(1)]
                        : leader.Vertices.Skip(1).ToList();
                    if (duongDan.Count >= 2)
                        sink.Polyline([.. duongDan.Select(map)], butMui);
                    // The arrowhead is drawn at vertex 0 whatever body was built, using the
                    // leader's own arrow kind.
                    Ghi(leader.Vertices[0], leader.ArrowDirection, coMui, butMui, leader.ArrowKind);

                    if (!string.IsNullOrWhiteSpace(leader.Text))
                    {
                        var boTriChu = leader.TinhBoTriChu();
                        // Chữ không nhỏ hơn 10 nét bút.
                        double caoChuDan = Math.Max(10 * pen, leader.TextHeight * textFactor * HeSoChu(leader));
                        // The text anchor and side come from TinhBoTriChu. A right-side layout
                        // anchors each line by its end so the text grows away from the leader.
                        var diemChu = map(boTriChu.Neo);
                        // Lines are split on '\n' only. Empty lines are not drawn but keep their
                        // slot: "A\n\nB" puts B 2 × 1.2 line heights below A.
                        string[] dong = leader.Text.Split('\n');
                        for (int i = 0; i < dong.Length; i++)
                        {
                            if (dong[i].Length == 0) continue;
                            sink.Text(new Vec2(diemChu.X, diemChu.Y + i * 1.2 * caoChuDan), dong[i],
                                new PlotTextStyle(caoChuDan, style.TextFill(leader),
                                    PlotNumberFormat.RoundTrip, PlotNumberFormat.ThreeDecimals,
                                    boTriChu.CanPhai ? PlotTextAnchor.End : PlotTextAnchor.Start));
                        }
                        // The underline segment is drawn only when DoanGachChan returns a pair for
                        // the text width.
                        if (leader.DoanGachChan(leader.BeRongChu()) is var (chanA, chanB))
                            sink.Line(map(chanA), map(chanB), butMui);
                    }
                    break;
                // Three outcomes. A fully faded image that can be loaded draws nothing. An image
                // the sink can draw and that loads is placed as a raster. Anything else gets a
                // dashed frame with the file name.
                case CadImageReference imageRef:
                    // Ảnh mờ hẳn: không vẽ gì.
                    if (sink.VeDuocAnh
                        && AnhRasterHienThi.TryVung(imageRef, out _)
                        && AnhRasterHienThi.DoDuc(imageRef.Fade) <= 0d
                        && AnhRasterBoNho.Lay(imageRef.ResolvedPath(doc.FilePath)) is not null)
                        break;

                    if (sink.VeDuocAnh
                        && AnhRasterHienThi.TryVung(imageRef, out var vung)
                        && AnhRasterBoNho.Lay(imageRef.ResolvedPath(doc.FilePath)) is not null)
                    {
                        // Page position is the clip rectangle's left edge and its top edge after
                        // the Y flip. U0..V1 pass the visible part of the image, then opacity,
                        // brightness and contrast follow.
                        sink.Anh(new PlotAnh(imageRef.ResolvedPath(doc.FilePath),
                            new Vec2(vung.Min.X - minX, maxY - vung.Max.Y),
                            vung.Max.X - vung.Min.X, vung.Max.Y - vung.Min.Y,
                            vung.U0, vung.V0, vung.U1, vung.V1,
                            AnhRasterHienThi.DoDuc(imageRef.Fade),
                            imageRef.Brightness, imageRef.Contrast));
                        break;
                    }
                    // Không vẽ được ảnh: khung vị trí kèm tên tệp.
                    double px = imageRef.Insertion.X - minX;
                    // The frame's page top is the insertion's Y plus its height, flipped. With
                    // maxY 5000, insertion Y 1000 and height 300, py is 3700.
                    double py = maxY - imageRef.Insertion.Y - imageRef.EffectiveHeight;
                    var gray = PlotColor.FromHex("#666666");
                    sink.Rect(new Vec2(px, py), imageRef.EffectiveWidth, imageRef.EffectiveHeight,
                        style.Pen(imageRef, gray, null, PlotDash.OnOff(6 * pen, 4 * pen)), PlotFill.None);
                    // The label is placed 4 pen right and 16 pen down from the frame corner and
                    // shows only the file name, not the full path.
                    sink.Text(new Vec2(px + 4 * pen, py + 16 * pen), Path.GetFileName(imageRef.Path),
                        new PlotTextStyle(12 * pen, style.TextFill(imageRef, gray),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null, 1, 0, null, null));
                    break;
                case AecWall wall:
                    var wallLinePen = style.Pen(wall, PlotColor.Black, 2.0 * pen);
                    // Outline fills wallPlanSegments with this wall's plan edges, already joined
                    // to neighbouring walls and cut at openings, and the loop draws them one by
                    // one.
                    WallPlanGeometry.Outline(wall, wallJoints, wallOpenings, wallPlanSegments);
                    foreach (var (a, b) in wallPlanSegments)
                        sink.Line(map(a), map(b), wallLinePen);
                    break;
                case CadPolyline poly:
                    // A polyline with one vertex or none is dropped without being counted as
                    // skipped.
                    if (poly.Vertices.Count <= 1)
                        break;
                    // Polyline có bề rộng: tô từng mảnh rồi vẽ nét mảnh.
                    if (DaiDaTuyen.CoBeRong(poly))
                    {
                        // Polylines with width are filled black piece by piece, then their thin
                        // outlines are drawn with the same pen.
                        var nenBe = style.Pen(poly, PlotColor.Black, 1.5 * pen);
                        foreach (var manh in DaiDaTuyen.Manh(poly))
                            sink.Polygon([.. manh.Select(map)],
                                nenBe, new PlotFill(PlotColor.Black, null));
                        foreach (var manh in DaiDaTuyen.NetManh(poly))
                            sink.Polyline([.. manh.Select(map)], nenBe);
                        break;
                    }
                    // Bulge arcs are flattened into points only when the polyline has arcs.
                    // Otherwise the vertices are used directly.
                    var diem2D = poly.HasArcs ? poly.Flatten() : poly.Vertices;
                    // Closing repeats the first point so the continuous path returns to its start.
                    if (poly.IsClosed)
                        diem2D = [.. diem2D, diem2D[0]];
                    var but = style.Pen(poly, PlotColor.Black, 1.5 * pen);
                    // A dashed pen without LinetypeGen draws each segment separately, so each
                    // segment starts its own dash pattern. Otherwise one polyline carries the
                    // pattern through the vertices.
                    if (but.Dash is not null && !poly.LinetypeGen)
                    {
                        // Nét đứt vẽ từng đoạn để mẫu nét bắt đầu lại ở mỗi đỉnh.
                        foreach (var (a, b, nhup) in poly.Segments())
                        {
                            // Straight segments become single lines. Curved ones become a polyline
                            // that starts at a and continues with the points from BulgeArc.Sample.
                            if (BulgeArc.IsStraight(nhup))
                            {
                                sink.Line(map(a), map(b), but);
                            }
                            else
                            {
                                var curvePoints = new List<Vec2> { map(a) };
                                curvePoints.AddRange(BulgeArc.Sample(a, b, nhup).Select(map));
                                sink.Polyline(curvePoints, but);
                            }
                        }
                    }
                    else
                    {
                        // Only this branch uses diem2D. The per-segment branch depends on Segments
                        // to include the closing segment.
                        sink.Polyline([.. diem2D.Select(map)], but);
                    }
                    break;
                case CadText text:
                    // Paper height is the model height times textFactor and, for entities with
                    // their own annotation scales, the annotation scale.
                    double scaledHt = text.Height * textFactor * HeSoChu(text);
                    // Phép lật chữ (TEXT_MIRROR) chiếu lên chiều cao chữ trên giấy.
                    var (mirroredLat, mirroredMount) = TrucLat(text.PhepLat, text.Height, scaledHt);
                    // One base style holds the width factor, rotation, obliquing and mirror shifts
                    // for every line of every column of this text.
                    var drawnText = new PlotTextStyle(scaledHt, style.TextFill(text),
                        PlotNumberFormat.RoundTrip, default, PlotTextAnchor.Start, null,
                        text.WidthFactor, text.RotationDeg, mirroredLat, mirroredMount, text.ObliqueDeg);
                    // Each column block is drawn from its own position. Underline and overline for
                    // single-line text are drawn once per column at the end.
                    foreach (var cot in text.ColumnBlocks())
                    {
                        var textPoint = map(cot.Position);
                        // Chữ lật dọc thì dòng sau đi ngược chiều.
                        double lineAdvanceUp = scaledHt * text.LineStep * (mirroredMount.HasValue ? -1 : 1);
                        // A null column content counts as one empty line.
                        string[] lines = (cot.Content ?? "").Split('\n');
                        List<List<MTextRun>>? doanTheoDong = text.IsMultiline && !mirroredLat.HasValue && !mirroredMount.HasValue
                            ? text.StyledLines() : null;
                        // Per-line justification offsets are read only when styled runs will be
                        // drawn, that is for multiline text without mirroring.
                        double[]? leDong = doanTheoDong is not null ? text.LeDongMm() : null;
                        for (int i = 0; i < lines.Length; i++)
                        {
                            // Later lines move by whole line steps in page Y. Page Y grows
                            // downward, so a positive step moves down, and a vertical mirror turns
                            // the step upward.
                            var linePoint = i == 0 ? textPoint : new Vec2(textPoint.X, textPoint.Y + i * lineAdvanceUp);
                            // dongSo counts lines across all columns, so the styled-line and
                            // offset lists are indexed by position in the whole text, not in the
                            // column.
                            int dongSo = cot.FirstLine + i;
                            // The offset is converted from model to paper units. With an offset of
                            // 6, text height 2.5 and paper height 10, the result is DoiNgang
                            // applied to 6, times 4.
                            double leGiay = leDong is not null && dongSo < leDong.Length && text.Height > 0
                                ? MTextBoTri.DoiNgang(text.Justify, leDong[dongSo]) * scaledHt / text.Height
                                : 0;
                            // The styled path is used only when a styled line exists for this
                            // index. Otherwise the plain line text is drawn with the shared style.
                            if (doanTheoDong is not null && dongSo < doanTheoDong.Count)
                                ChuTheoDoanRaGiay(sink, text, doanTheoDong[dongSo], linePoint, scaledHt, drawnText,
                                    style, style.Pen(text, PlotColor.Black, pen), leGiay);
                            else
                                sink.Text(linePoint, lines[i], drawnText);
                        }
                        GachChanGachTrenChuMotDong(sink, text, cot.Position, scaledHt, map,
                            style.Pen(text, PlotColor.Black, pen));
                    }
                    break;
                case AecColumn column:
                    var clPen = style.Pen(column, PlotColor.Black, 1.5 * pen);
                    // Loops with fewer than three points are skipped silently, so a column can
                    // come out with only some of its loops.
                    foreach (var loop in column.GetPlanLoops())
                        if (loop.Count >= 3)
                            sink.Polygon([.. loop.Select(map)], clPen, PlotFill.None);
                    break;
                case AecBeam beam:
                    var bmPen = style.Pen(beam, PlotColor.Black, 3.0 * pen);
                    // The plan outline is drawn, then the beam's start-to-end line on top of it,
                    // both with the 3-pen beam pen.
                    foreach (var (a, b) in beam.GetPlanOutline())
                        sink.Line(map(a), map(b), bmPen, PlotNumberFormat.RoundTrip);
                    sink.Line(map(beam.Start), map(beam.End), bmPen, PlotNumberFormat.RoundTrip);
                    break;
                case AecDoor door:
                    // The host wall must be in the snapshot's wall map. A missing host is counted
                    // as skipped, because the door's segments are computed from the wall.
                    if (!walls.TryGetValue(door.HostWallId, out AecWall? hostWall))
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var doorPen = style.Pen(door, PlotColor.Blue, 1.5 * pen);
                    // The expression reads as (ShowDoorSwing ?? true) ? all segments : first
                    // segment, because ?? binds tighter than ?:. Without settings the swing is
                    // shown.
                    IEnumerable<(Vec2 A, Vec2 B)> doorSegments = door.GetPlanSegments(hostWall);
                    // Tắt hiện cánh mở thì chỉ vẽ đoạn đầu.
                    WriteOpeningSegments(sink, settings?.Display.Plan.ShowDoorSwing ?? true ? doorSegments : doorSegments.Take(1),
                        minX, maxY, doorPen);
                    break;
                case AecWindow win:
                    if (!walls.TryGetValue(win.HostWallId, out AecWall? winWall))
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // Windows need their host wall the same way doors do, and use a teal default
                    // pen.
                    WriteOpeningSegments(sink, win.GetPlanSegments(winWall), minX, maxY, style.Pen(win, PlotColor.Teal, 1.5 * pen));
                    break;
                case CadBlockReference blockRef:
                    // Reaching the depth limit counts the reference as skipped instead of
                    // expanding it.
                    if (depth >= MaxBlockNestDepth)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // A missing definition gets a message key with the block name, so each missing
                    // name is counted separately in the warning.
                    if (!doc.Blocks.TryGetValue(blockRef.BlockName, out var blockDef))
                    {
                        Dem(boQua, $"BLOCK thiếu định nghĩa '{blockRef.BlockName}'");
                        break;
                    }

                    // A blank CadAttributeDef is tested against AttdispMode to decide whether
                    // definitions are shown at all for this plot. Without settings they are shown.
                    bool inTextAttrDef = settings is null || AttdispCommand.ShouldShowAttributeDef(
                        new CadAttributeDef(), settings.AttdispMode);
                    foreach (var child in KhoiDong.ApThamSo(blockDef, blockRef))
                    {
                        if (!inTextAttrDef && child is CadAttributeDef) continue;
                        // Attribute definitions are replaced by this insert's attribute values.
                        // Other children are cloned, so the Transform below never changes the
                        // shared block definition.
                        Entity instance = child is CadAttributeDef ad
                            ? blockRef.ThuocTinhTheoBanChen(ad) : child.CloneEntity();
                        // The actual instance is checked again against AttdispMode, because its
                        // own properties can decide whether it is shown.
                        if (settings is not null && instance is CadAttributeDef ad2
                            && !AttdispCommand.ShouldShowAttributeDef(ad2, settings.AttdispMode))
                            continue;
                        // The transform to drawing coordinates comes first. Text is then
                        // reoriented for the insert, with MirrText deciding whether mirrored text
                        // stays mirrored.
                        instance.Transform(blockRef.RaToaDoBanVe);
                        blockRef.DuaChuTheoBanChen(instance, settings?.MirrText ?? false);
                        // A hatch clone takes its pattern data from the source hatch under the
                        // same transform, so the pattern follows the insert.
                        if (child is CadHatch cloneHatch && instance is CadHatch instHatch)
                        {
                            instHatch.NhanNetTuNguon(cloneHatch, blockRef.RaToaDoBanVe);
                        }
                        // Children recurse through WriteEntity, not WriteEntityBody, so they
                        // inherit the insert's transparency and get depth + 1.
                        WriteEntity(instance, depth + 1);
                    }
                    break;
                case CadMLeader mleader:
                    var lederPen = style.Pen(mleader, PlotColor.Black, 2.0 * pen);
                    // Each leader path is drawn as consecutive segments, then an arrowhead 100 ×
                    // the MLeader scale at its first point.
                    for (int p = 0; p < mleader.LeaderCount; p++)
                    {
                        var path = mleader.LeaderPath(p);
                        for (int i = 0; i < path.Count - 1; i++)
                            sink.Line(map(path[i]), map(path[i + 1]), lederPen);
                        Ghi(path[0], mleader.ArrowDirectionOf(path[0]), 100.0 * heSoDuongDan, lederPen);
                    }

                    // A multileader without text ends after its leader paths.
                    if (string.IsNullOrEmpty(mleader.Text))
                        break;
                    sink.Text(map(mleader.TextPosition), mleader.Text,
                        new PlotTextStyle(mleader.TextHeight * textFactor * HeSoChu(mleader), style.TextFill(mleader),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    break;
                case CadXref xref:
                    // An xref without content, or one reached at the depth limit, is counted as
                    // skipped.
                    if (!xref.HasContent || depth >= MaxBlockNestDepth)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // Vật con của tệp tham chiếu in khi nằm trên lớp 0 hoặc tự nó in được.
                    foreach (var con in xref.Content)
                        if (LopThamChieu.NamTrenLop0(doc, con)
                            || PlotVisibility.IsPlottable(doc, con, settings))
                            WriteEntity(con, depth + 1);
                    break;
                // A slab draws its dashed grey boundary, its solid opening edges, a cross through
                // each opening, then its label when DropLabel is present.
                case AecSlab slab:
                    if (slab.Boundary.Count < 3)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var slabPen = style.Pen(slab, PlotColor.FromHex("#999999"), pen,
                        PlotDash.OnOff(10 * pen, 5 * pen));
                    foreach (var (a, b) in slab.GetBoundarySegments())
                        sink.Line(map(a), map(b), slabPen, PlotNumberFormat.ThreeDecimals);
                    var slabCut = style.Pen(slab, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in slab.GetOpeningSegments())
                        sink.Line(map(a), map(b), slabCut, PlotNumberFormat.ThreeDecimals);
                    // Dấu chéo qua mỗi lỗ mở.
                    foreach (var (a, b) in slab.GetOpeningCrossMarks())
                        sink.Line(map(a), map(b), slabCut, PlotNumberFormat.ThreeDecimals);
                    if (slab.DropLabel is { } slabLabel)
                        sink.Text(map(slab.Centroid), slabLabel,
                            new PlotTextStyle(250 * textFactor, style.TextFill(slab, PlotColor.FromHex("#666666")),
                                PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                                PlotTextAnchor.Start, null));
                    break;
                case AecFoundation foundation:
                    // A foundation with an empty path is counted as skipped. With a path, an
                    // outline under three points draws no polygon but the marks and labels still
                    // print.
                    if (foundation.Path.Count <= 0)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var foundationOutline = foundation.GetOutline();
                    if (foundationOutline.Count >= 3)
                        sink.Polygon([.. foundationOutline.Select(map)], style.Pen(foundation, PlotColor.Black, 1.5 * pen), PlotFill.None);
                    var foundationMarks = style.Pen(foundation, PlotColor.Black, pen,
                        new PlotDash([14 * pen, 4 * pen, 2 * pen, 4 * pen]));
                    foreach (var (a, b) in foundation.GetCenterMarks())
                        sink.Line(map(a), map(b), foundationMarks, PlotNumberFormat.ThreeDecimals);
                    Vec2 foundationCentroid = foundation.Centroid;
                    var foundationAnnoColor = style.TextFill(foundation, PlotColor.FromHex("#666666"));
                    // Size + base-level annotation at the centre of the outline.
                    sink.Text(map(foundationCentroid), foundation.SizeLabel,
                        new PlotTextStyle(250 * textFactor, foundationAnnoColor,
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    // The base-level label sits 300 × textFactor model units below the centroid,
                    // under the size label.
                    sink.Text(map(new Vec2(foundationCentroid.X, foundationCentroid.Y - 300 * textFactor)), foundation.BaseLevelLabel,
                        new PlotTextStyle(250 * textFactor, foundationAnnoColor,
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    break;
                // Ceilings draw like slabs but without cross marks, and always print DropLabel.
                case AecCeiling ceiling:
                    if (ceiling.Boundary.Count < 3)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var ceilingPen = style.Pen(ceiling, PlotColor.FromHex("#999999"), pen,
                        PlotDash.OnOff(10 * pen, 5 * pen));
                    foreach (var (a, b) in ceiling.GetBoundarySegments())
                        sink.Line(map(a), map(b), ceilingPen, PlotNumberFormat.ThreeDecimals);
                    var ceilingCut = style.Pen(ceiling, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in ceiling.GetOpeningSegments())
                        sink.Line(map(a), map(b), ceilingCut, PlotNumberFormat.ThreeDecimals);
                    sink.Text(map(ceiling.Centroid), ceiling.DropLabel,
                        new PlotTextStyle(250 * textFactor, style.TextFill(ceiling, PlotColor.FromHex("#666666")),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    break;
                // The negated test also treats a NaN run length as zero length.
                case AecRamp ramp:
                    // Zero-length ramp has nothing to render.
                    if (!(ramp.RunLengthMm > 1e-9))
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var rampFloor = ramp.GetOutline();
                    if (rampFloor.Count >= 3)
                        sink.Polygon([.. rampFloor.Select(map)],
                            style.Pen(ramp, PlotColor.Black, 1.5 * pen), PlotFill.None);
                    var rampArrowPen = style.Pen(ramp, PlotColor.Black, pen);
                    foreach (var (a, b) in ramp.GetArrowLines())
                        sink.Line(map(a), map(b), rampArrowPen, PlotNumberFormat.ThreeDecimals);
                    sink.Text(map(ramp.Midpoint), ramp.SlopeLabel,
                        new PlotTextStyle(250 * textFactor, style.TextFill(ramp, PlotColor.FromHex("#666666")),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    break;
                case AecRebar rebar:
                    // Rebar is drawn as a section through its host column or beam. If the host is
                    // missing or cannot be described, it is counted under "AecRebar".
                    if (!cauKienChiuLuc.TryGetValue(rebar.HostMemberId, out Entity? rebarHost)
                        || !RebarHost.TryDescribe(rebarHost, out RebarHost.MemberShape rebarShape))
                    {
                        Dem(boQua, "AecRebar");
                        break;
                    }
                    // The section uses this one bar and the first stirrup recorded for the host,
                    // which may be null when the host has none.
                    var rebarSection = RebarSection.Build(rebarShape, [rebar], daiTheoCauKien.GetValueOrDefault(rebar.HostMemberId), rebar.Marker);
                    var rebarPen = style.Pen(rebar, PlotColor.Black, 1.5 * pen);
                    // Mặt cắt: đường bao cấu kiện và chấm thép.
                    foreach (var (a, b) in rebarSection.Outline)
                        sink.Line(map(a), map(b), rebarPen, PlotNumberFormat.ThreeDecimals);
                    var rebarFill = PlotFill.Solid(style.Fill(rebar, PlotColor.Black));
                    foreach (var dot in rebarSection.Bars)
                        sink.Circle(map(dot.Center), dot.DiameterMm / 2.0, rebarPen, rebarFill);
                    // The label is centred below the section: half the member depth plus 300 ×
                    // textFactor under the marker.
                    sink.Text(map(new Vec2(rebar.Marker.X, rebar.Marker.Y - rebarShape.DepthMm / 2.0 - 300 * textFactor)), rebar.Label,
                        new PlotTextStyle(250 * textFactor, style.TextFill(rebar, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecStirrup stirrup:
                    if (!cauKienChiuLuc.TryGetValue(stirrup.HostMemberId, out Entity? stirrupHost)
                        || !RebarHost.TryDescribe(stirrupHost, out RebarHost.MemberShape stirrupShape))
                    {
                        Dem(boQua, "AecStirrup");
                        break;
                    }
                    // A stirrup section has no bars. Its label sits 600 × textFactor below,
                    // farther down than a rebar label at the same marker.
                    var stirrupSection = RebarSection.Build(stirrupShape, [], stirrup, stirrup.Marker);
                    var stirrupPen = style.Pen(stirrup, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in stirrupSection.Outline)
                        sink.Line(map(a), map(b), stirrupPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (a, b) in stirrupSection.Stirrup)
                        sink.Line(map(a), map(b), stirrupPen, PlotNumberFormat.ThreeDecimals);
                    sink.Text(map(new Vec2(stirrup.Marker.X, stirrup.Marker.Y - stirrupShape.DepthMm / 2.0 - 600 * textFactor)), stirrup.Label,
                        new PlotTextStyle(250 * textFactor, style.TextFill(stirrup, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                // A BIM element prints through its symbolic block when that block exists;
                // otherwise it falls through to its own 2D symbol below.
                case IHinhTuKhoi hostedGeometry when hostedGeometry.BanChenHinh() is { } plotHost
                        && doc.Blocks.ContainsKey(plotHost.BlockName):
                    WriteEntity(plotHost, depth + 1);
                    // The symbolic block has just been drawn one level deeper. Only electrical
                    // devices and plumbing fixtures get a tag label here; other IHinhTuKhoi
                    // entities get an empty tag and no label.
                    string tag;
                    Vec2 labelAt;
                    switch (ent)
                    {
                        case AecElectricalDevice thietBiDien: (tag, labelAt) = (thietBiDien.Tag, thietBiDien.LabelAnchor); break;
                        case AecPlumbingFixture thietBiVeSinh: (tag, labelAt) = (thietBiVeSinh.Tag, thietBiVeSinh.LabelAnchor); break;
                        default: (tag, labelAt) = ("", new Vec2(0, 0)); break;
                    }

                    if (!string.IsNullOrWhiteSpace(tag))
                        sink.Text(map(labelAt), tag,
                            new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(ent, PlotColor.FromHex("#666666")),
                                PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                                PlotTextAnchor.Middle, null));
                    break;
                case AecElectricalDevice elec:
                    var elecPen = style.Pen(elec, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in elec.GetPlanSegments())
                        sink.Line(map(a), map(b), elecPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (c, r) in elec.GetPlanCircles())
                        sink.Circle(map(c), r, elecPen, PlotFill.None);
                    foreach (var (c, r, a1, sw) in elec.GetPlanArcs())
                        WriteArc(sink, CungTron(c, r, a1, sw), minX, maxY, elecPen);
                    // Floor-mounted devices show the mount label, preceded by the tag when there
                    // is one: tag T with mount label M gives "T M". Other devices show only the
                    // tag.
                    string elecLabel = elec.MountReference == ElectricalMountReference.Floor
                        ? string.IsNullOrWhiteSpace(elec.Tag) ? elec.MountLabel : elec.Tag + " " + elec.MountLabel
                        : elec.Tag;
                    if (!string.IsNullOrWhiteSpace(elecLabel))
                        sink.Text(map(elec.LabelAnchor), elecLabel,
                            new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(elec, PlotColor.FromHex("#666666")),
                                PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                                PlotTextAnchor.Middle, null));
                    break;
                case AecElectricalCircuit electCirc:
                    var circPen = style.Pen(electCirc, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in electCirc.GetPlanSegments())
                        sink.Line(map(a), map(b), circPen, PlotNumberFormat.ThreeDecimals);
                    sink.Text(map(electCirc.LabelAnchor), electCirc.PlanLabel,
                        new PlotTextStyle(250 * textFactor, style.TextFill(electCirc, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecWireRun wire:
                    if (wire.Path.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var wirePen = style.Pen(wire, PlotColor.Black, pen);
                    // The wire body goes through the jump map, so crossings marked there are drawn
                    // as arcs, not as straight segments.
                    GhiThanTuyen(sink, BanDoNhay(), wire.Id, wire.Path, map, minX, maxY, wirePen);
                    foreach (var (a, b) in wire.GetConductorTicks())
                        sink.Line(map(a), map(b), wirePen, PlotNumberFormat.ThreeDecimals);
                    // Run labels are drawn only when CoNhan accepts the label spacing. The circuit
                    // map is built once, on first need, from doc.ModelEntities.
                    if (!NhanDocTuyen.CoNhan(wire.LabelSpacingMm)) break;
                    machTheoId ??= NhanDocTuyen.ChiMucMach(doc.ModelEntities);
                    // A wire whose circuit Id is not in the map passes null to GetRunLabels.
                    GhiNhanDocTuyen(sink, wire.GetRunLabels(machTheoId.GetValueOrDefault(wire.CircuitId)),
                        map, textFactor, style.TextFill(wire, PlotColor.Black));
                    break;
                case AecCableTray tray:
                    if (tray.Path.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var trayPen = style.Pen(tray, PlotColor.Black, pen);
                    foreach (var (a, b) in tray.GetPlanSegments())
                        sink.Line(map(a), map(b), trayPen, PlotNumberFormat.ThreeDecimals);
                    GhiNhanDocTuyen(sink, tray.GetRunLabels(), map, textFactor, style.TextFill(tray, PlotColor.Black));
                    break;
                case AecPlumbingFixture pf:
                    var pfPen = style.Pen(pf, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in pf.GetPlanSegments())
                        sink.Line(map(a), map(b), pfPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (c, r) in pf.GetPlanCircles())
                        sink.Circle(map(c), r, pfPen, PlotFill.None);
                    foreach (var (c, r, a1, sw) in pf.GetPlanArcs())
                        WriteArc(sink, CungTron(c, r, a1, sw), minX, maxY, pfPen);
                    string pfLabel = string.IsNullOrWhiteSpace(pf.Tag) ? pf.MountLabel : pf.Tag + " " + pf.MountLabel;
                    sink.Text(map(pf.LabelAnchor), pfLabel,
                        new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(pf, PlotColor.FromHex("#666666")),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecPipeRun pipe:
                    if (pipe.Path.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var pipePen = style.Pen(pipe, PlotColor.Black, 1.5 * pen);
                    // A riser is drawn only as a circle with its label. The run body, flow arrows
                    // and run labels are all left out.
                    if (pipe.GetRiserCircle() is var (ringC, ringR))
                    {
                        // Ống đứng: chỉ vòng tròn và nhãn.
                        sink.Circle(map(ringC), ringR, pipePen, PlotFill.None);
                        sink.Text(map(pipe.RiserLabelAnchor), pipe.RiserLabelText,
                            new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(pipe, PlotColor.Black),
                                PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                                PlotTextAnchor.Middle, null));
                        break;
                    }
                    GhiThanTuyen(sink, BanDoNhay(), pipe.Id, pipe.Path, map, minX, maxY, pipePen);
                    foreach (var (a, b) in pipe.GetFlowArrows())
                        sink.Line(map(a), map(b), pipePen, PlotNumberFormat.ThreeDecimals);
                    // Pipes without a legacy label use run labels along the path; legacy pipes
                    // print a single plan label instead.
                    if (!pipe.HasLegacyLabel)
                    {
                        GhiNhanDocTuyen(sink, pipe.GetRunLabels(), map, textFactor, style.TextFill(pipe, PlotColor.Black));
                        break;
                    }
                    sink.Text(map(pipe.LabelAnchor), pipe.PlanLabel,
                        new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(pipe, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecDuctRun duct:
                    if (duct.Path.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var ductPen = style.Pen(duct, PlotColor.Black, pen);
                    foreach (var (a, b) in duct.GetPlanSegments())
                        sink.Line(map(a), map(b), ductPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (a, b) in duct.GetPlanOutline())
                        sink.Line(map(a), map(b), ductPen, PlotNumberFormat.ThreeDecimals);
                    // The tag comes first when present. Otherwise only the size label is shown.
                    string ductLabel = string.IsNullOrWhiteSpace(duct.Tag) ? duct.SizeLabel : duct.Tag + " " + duct.SizeLabel;
                    sink.Text(map(duct.LabelAnchor), ductLabel,
                        new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(duct, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecAirTerminal term:
                    var termPen = style.Pen(term, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in term.GetPlanSegments())
                        sink.Line(map(a), map(b), termPen, PlotNumberFormat.ThreeDecimals);
                    string termLabel = string.IsNullOrWhiteSpace(term.Tag) ? term.SizeLabel : term.Tag + " " + term.SizeLabel;
                    sink.Text(map(term.LabelAnchor), termLabel,
                        new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(term, PlotColor.FromHex("#666666")),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecDuctFitting fitting:
                    var fittingPen = style.Pen(fitting, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in fitting.GetPlanSegments())
                        sink.Line(map(a), map(b), fittingPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (c, r, a1, sw) in fitting.GetPlanArcs())
                        WriteArc(sink, CungTron(c, r, a1, sw), minX, maxY, fittingPen);
                    break;
                case AecAcUnit ac:
                    var acPen = style.Pen(ac, PlotColor.Black, 1.5 * pen);
                    foreach (var (a, b) in ac.GetPlanSegments())
                        sink.Line(map(a), map(b), acPen, PlotNumberFormat.ThreeDecimals);
                    sink.Text(map(ac.LabelAnchor), ac.PlanLabel,
                        new PlotTextStyle(GridMinorStepMm * textFactor, style.TextFill(ac, PlotColor.Black),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Middle, null));
                    break;
                case AecAxisGrid grid:
                    var gridPen = style.Pen(grid, PlotColor.Black, pen,
                        new PlotDash([14 * pen, 4 * pen, 2 * pen, 4 * pen]));
                    // Đường trục trước, rồi bóng trục ở hai đầu.
                    var runs = grid.Runs().ToList();
                    foreach (var run in runs)
                        sink.Line(map(run.Start), map(run.End), gridPen, PlotNumberFormat.ThreeDecimals);
                    // Bubbles are drawn only when the radius is positive. The axis lines above are
                    // drawn either way.
                    double banKinhBong = grid.BubbleRadiusMm;
                    if (banKinhBong <= 0) break;
                    var bongPen = style.Pen(grid, PlotColor.Black, pen);
                    // The text height is 0.45 of the bubble diameter. The baseline is 0.36 of that
                    // height below the centre, so middle-anchored text sits roughly centred in the
                    // circle.
                    double caoChuBong = grid.BubbleDiameterMm * 0.45;
                    var mauChu = style.TextFill(grid);
                    void Bong(Vec2 tam, string nhan)
                    {
                        sink.Circle(map(tam), banKinhBong, bongPen, PlotFill.None);
                        sink.Text(map(new Vec2(tam.X, tam.Y - caoChuBong * 0.36)), nhan,
                            new PlotTextStyle(caoChuBong, mauChu, PlotNumberFormat.ThreeDecimals,
                                PlotNumberFormat.ThreeDecimals, PlotTextAnchor.Middle, null));
                    }
                    // Each run gets a bubble with the same label at both ends.
                    foreach (var run in runs)
                    {
                        Bong(run.BubbleStart, run.Label);
                        Bong(run.BubbleEnd, run.Label);
                    }
                    break;
                case AecStair stair:
                    // A stair with fewer than two run points is counted as skipped. Otherwise the
                    // walking line, stringers and risers are drawn in that order.
                    if (stair.Run.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var stairPen = style.Pen(stair, PlotColor.Black, 1.5 * pen);
                    sink.Polyline([.. stair.Run.Select(map)], stairPen);
                    foreach (var (a, b) in stair.GetStringerLines())
                        sink.Line(map(a), map(b), stairPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (a, b) in stair.GetRiserLines())
                        sink.Line(map(a), map(b), stairPen, PlotNumberFormat.ThreeDecimals);
                    break;
                case AecRoof roof:
                    if (roof.Boundary.Count < 3)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var roofPen = style.Pen(roof, PlotColor.Black, 1.5 * pen);
                    sink.Polygon([.. roof.GetEaveBoundary().Select(map)], roofPen, PlotFill.None);
                    foreach (var (a, b) in roof.GetRidgeHints())
                        sink.Line(map(a), map(b), roofPen, PlotNumberFormat.ThreeDecimals);
                    break;
                case AecRailing railing:
                    if (railing.Path.Count < 2)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var railPen = style.Pen(railing, PlotColor.Black, 1.2 * pen);
                    sink.Polyline([.. railing.Path.Select(map)], railPen);
                    foreach (var (a, b) in railing.GetFaceLines())
                        sink.Line(map(a), map(b), railPen, PlotNumberFormat.ThreeDecimals);
                    // Post positions are requested at GridStepMm spacing. Each post is a small
                    // open circle 3 pen in radius.
                    foreach (var post in railing.GetPostPoints(GridStepMm))
                        sink.Circle(map(post), 3 * pen, railPen, PlotFill.None);
                    break;
                case AecCurtainWall cw:
                    var cwPen = style.Pen(cw, PlotColor.Teal, 1.5 * pen);
                    sink.Line(map(cw.Start), map(cw.End), cwPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (a, b) in cw.GetFaceLines())
                        sink.Line(map(a), map(b), cwPen, PlotNumberFormat.ThreeDecimals);
                    foreach (var (a, b) in cw.GetMullionLines())
                        sink.Line(map(a), map(b), cwPen, PlotNumberFormat.ThreeDecimals);
                    break;
                case AecOpening opening:
                    if (!walls.TryGetValue(opening.HostWallId, out AecWall? openingWall))
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    WriteOpeningSegments(sink, opening.GetPlanJambSegments(openingWall), minX, maxY,
                        style.Pen(opening, PlotColor.Black, 1.5 * pen));
                    break;
                case CadTable table:
                    // A table with no rows or no columns is counted as skipped.
                    if (table.Rows < 1 || table.Cols < 1)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    var tablePen = style.Pen(table, PlotColor.Black, pen);
                    var layout = TableLayout.Build(table, doc.TableStyles);
                    foreach (var f in layout.Fills)
                    {
                        // Cell fills are drawn first, as rectangles from the top-left and
                        // bottom-right corners with a zero-width pen, so grid lines and text paint
                        // over them.
                        var c = PlotAciPalette.ToPaperColor(f.ColorIndex);
                        var p0 = f.TopLeft;
                        var p1 = f.BottomRight;
                        sink.Polygon([map(p0), map(new Vec2(p1.X, p0.Y)), map(p1), map(new Vec2(p0.X, p1.Y))],
                            new PlotPen(c, 0), PlotFill.Solid(c));
                    }
                    foreach (var l in layout.Lines)
                    {
                        var cp = tablePen;
                        // 0 (BYBLOCK) and 256 (BYLAYER) both mean "use default."
                        if (l.ColorIndex is not 0 and not 256)
                            cp = cp with { Color = PlotAciPalette.ToPaperColor(l.ColorIndex) };
                        // A positive cell line weight in millimetres is converted to the plot's
                        // width units; otherwise the table pen's width is kept.
                        if (l.LineWeightMm > 0) cp = cp with { Width = style.ToWidthUnits(l.LineWeightMm) };
                        sink.Line(map(l.A), map(l.B), cp, PlotNumberFormat.ThreeDecimals);
                    }
                    var tableDefaultFill = style.TextFill(table);
                    foreach (var t in layout.Texts)
                    {
                        // Colour 0 and 256 take the table's resolved text fill. Any other index is
                        // converted directly to a paper colour.
                        bool snapDefault = t.ColorIndex is 0 or 256;
                        PlotColor? fill = snapDefault ? tableDefaultFill : PlotAciPalette.ToPaperColor(t.ColorIndex);
                        // Justification maps Center to Middle and Right to End. Anything else is
                        // anchored at the start.
                        sink.Text(map(t.Position), t.Content, new PlotTextStyle(
                            t.HeightMm, fill, PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            t.Justify switch { TextJustify.Center => PlotTextAnchor.Middle, TextJustify.Right => PlotTextAnchor.End, _ => PlotTextAnchor.Start },
                            null, 1, t.RotationDeg));
                    }
                    break;
                case CadArray array:
                    if (depth >= MaxBlockNestDepth)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // Array members recurse through WriteEntity with depth + 1, so nested arrays
                    // and blocks inside them share the depth limit.
                    foreach (var mem in array.Members())
                        WriteEntity(mem, depth + 1);
                    break;
                case CadTolerance tol:
                    var tolPen = style.Pen(tol, PlotColor.Black, 1.2 * pen);
                    var fa = tol.FrameMin;
                    var fb = tol.FrameMax;
                    // The frame is a closed rectangle from FrameMin and FrameMax with no fill.
                    // Text is added only when there is content to show.
                    sink.Polygon([map(fa), map(new Vec2(fb.X, fa.Y)), map(fb), map(new Vec2(fa.X, fb.Y))], tolPen, PlotFill.None);
                    if (string.IsNullOrEmpty(tol.DisplayContent)) break;
                    sink.Text(map(tol.TextPosition), tol.DisplayContent, new PlotTextStyle(
                        tol.TextHeight, style.TextFill(tol),
                        PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                        PlotTextAnchor.Start, null));
                    break;
                case AecSpace space:
                    if (space.Boundary.Count < 3)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    sink.Polygon([.. space.GetBoundaryLoop().Select(map)],
                        style.Pen(space, PlotColor.FromHex("#888888"), pen, PlotDash.OnOff(6 * pen, 4 * pen)), PlotFill.None);
                    // Room labels come from AecSpaceLabel.Text with the Strict charset and are
                    // anchored by their start at the centroid.
                    sink.Text(map(space.Centroid),
                        AecSpaceLabel.Text(space, AecSpaceLabelCharset.Strict),
                        new PlotTextStyle(250 * textFactor, style.TextFill(space, PlotColor.FromHex("#666666")),
                            PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                            PlotTextAnchor.Start, null));
                    break;
                case CadAttributeDef attDef:
                    // Attribute definitions follow the same height and mirror rules as single-line
                    // text, but use a fixed line step of 1.2 heights.
                    double scaledAttHt = attDef.Height * textFactor * HeSoChu(attDef);
                    // Định nghĩa thuộc tính in như chữ một kiểu, cùng phép lật với CadText.
                    var (attLat, attMount) = TrucLat(attDef.PhepLat, attDef.Height, scaledAttHt);
                    var attStyle = new PlotTextStyle(scaledAttHt, style.TextFill(attDef),
                        PlotNumberFormat.RoundTrip, default, PlotTextAnchor.Start, null,
                        attDef.WidthFactor, attDef.RotationDeg, attLat, attMount, attDef.ObliqueDeg);
                    var attOrigin = map(attDef.BaselineOrigin);
                    // The step is reversed under a vertical mirror, matching the way CadText lines
                    // run.
                    double attAdvance = scaledAttHt * 1.2 * (attMount.HasValue ? -1 : 1);
                    string[] attLines = (attDef.DisplayText ?? "").Split('\n');
                    for (int i = 0; i < attLines.Length; i++)
                    {
                        // Empty lines are not drawn but keep their slot, so later lines stay at
                        // their step positions.
                        if (attLines[i].Length <= 0)
                            continue;
                        var attLinePt = i == 0
                            ? attOrigin
                            : new Vec2(attOrigin.X, attOrigin.Y + i * attAdvance);
                        sink.Text(attLinePt, attLines[i], attStyle);
                    }
                    break;
                case CadField field:
                    // Fields are evaluated with the current clock when plotting, so a date field
                    // shows the time of the export.
                    sink.Text(map(field.Position), field.DisplayText(doc, DateTime.Now), new PlotTextStyle(
                        field.Height * textFactor * HeSoChu(field), style.TextFill(field),
                        PlotNumberFormat.RoundTrip, default,
                        PlotTextAnchor.Start, null));
                    break;
                case CadMline mline:
                    if (mline.Vertices.Count <= 1)
                    {
                        Dem(boQua, ent.GetType().Name);
                        break;
                    }
                    // When the offset polylines cannot be built, nothing is drawn and the entity
                    // is not counted as skipped.
                    if (!mline.TryGetOffsetPolylines(out var rungA, out var rungB))
                        break;
                    var mlPen = style.Pen(mline, PlotColor.Black, 1.5 * pen);
                    sink.Polyline([.. rungA.Select(map)], mlPen);
                    sink.Polyline([.. rungB.Select(map)], mlPen);
                    break;
                // The label joins the type prefix, the file name and TrangSo's page suffix, for
                // example "PDF:plan.pdf p3".
                case CadPdfUnderlay pdf:
                    // Khung vị trí kèm tên tệp (và trang) của tệp nền.
                    WriteUnderlayFrame(sink, style, pdf, pdf.Insertion, pdf.EffectiveWidth, pdf.EffectiveHeight,
                        "PDF:" + Path.GetFileName(pdf.Path) + TrangSo(pdf.Page),
                        minX, maxY, pen);
                    break;
                case CadDwfUnderlay dwf:
                    WriteUnderlayFrame(sink, style, dwf, dwf.Insertion, dwf.EffectiveWidth, dwf.EffectiveHeight,
                        "DWF:" + Path.GetFileName(dwf.Path) + TrangSo(dwf.Page),
                        minX, maxY, pen);
                    break;
                case CadDgnUnderlay dgn:
                    WriteUnderlayFrame(sink, style, dgn, dgn.Insertion, dgn.EffectiveWidth, dgn.EffectiveHeight,
                        "DGN:" + Path.GetFileName(dgn.Path),
                        minX, maxY, pen);
                    break;
                default:
                    // Types with no case here are counted by runtime type name and listed in the
                    // skipped-object warning.
                    Dem(boQua, ent.GetType().Name);
                    break;
            }
        }
    }

    /// <summary>
    /// Increments the count for key, starting at 1: the first "CadHatch" stores 1 and the second
    /// stores 2.
    /// </summary>
    private static void Dem(Dictionary<string, int> map, string key) => map[key] = map.TryGetValue(key, out var c) ? c + 1 : 1;

    // Trang đơn thì ghi số trang; không có trang thì để trống.
    private static string TrangSo(int? page) => page is null ? "" : $" p{page}";

    // Khung vị trí tệp nền: nét đứt xám, nhãn chữ xám.
    private static void WriteUnderlayFrame(IPlotSink sink, PlotStyleResolver style, Entity ent, Vec2 insertion,
        double width, double height, string label, double minX, double maxY, double pen)
    {
        // Gives the page's top-left corner of the frame: the insertion is the model's lower-left
        // corner, so its height is added before flipping.
        double x = insertion.X - minX, y = maxY - insertion.Y - height;
        PlotColor grey = PlotColor.FromHex("#666666");
        sink.Rect(new Vec2(x, y), width, height,
            style.Pen(ent, grey, null, PlotDash.OnOff(6 * pen, 4 * pen)), PlotFill.None);
        sink.Text(new Vec2(x + 4 * pen, y + 16 * pen), label,
            new PlotTextStyle(12 * pen, style.TextFill(ent, grey), PlotNumberFormat.ThreeDecimals,
                PlotNumberFormat.ThreeDecimals, PlotTextAnchor.Start, null, 1, 0, null, null));
    }

    /// <summary>Vẽ vùng tô; trả về true khi mẫu tô bị giãn bước.</summary>
    private static bool WriteHatch(IPlotSink sink, CadHatch hatch,
            double minX, double maxY, double pen, PlotStyleResolver style, bool fillMode,
            double heSoChuGiai = 1)
    {
        // Same translate-and-flip as the map in WriteEntities, repeated because this is a separate
        // static method.
        Vec2 Map(Vec2 p) => new(p.X - minX, maxY - p.Y);
        List<Vec2> boundary = hatch.Boundary.Select(Map).ToList();

        // Gradients take their own path and never report a stretched pattern. Wipeouts never take
        // it, even when flagged as gradients.
        if (!hatch.IsWipeout && hatch.IsGradientFill)
        {
            if (fillMode)
            {
                // Both gradient colours are read through the paper palette, so they match the
                // other paper colours.
                var (darkRgb, lightRgb) = HatchDisplay.HaiMauChuyenSac(
                    hatch, aci =>
                    {
                        var rgb = PlotAciPalette.ToPaperRgb(aci);
                        return (rgb.R, rgb.G, rgb.B);
                    });
                // The gradient axis is computed on the model boundary and its end points mapped
                // afterward, keeping the direction consistent with the flipped page.
                var (firstPoint, secondPoint) = HatchDisplay.TrucChuyenSac(
                    hatch.Boundary, hatch.GradientAngleDeg, hatch.GradientCentered);
                // GradientStyle 1 sets the sink's boolean gradient flag. Explicit transparency
                // gives opacity FillOpacity / 255, so 204 gives 0.8; otherwise the gradient is
                // opaque.
                sink.Gradient(boundary,
                    style.Pen(hatch, PlotColor.Black, 0.8 * pen, null),
                    new PlotGradient(
                        PlotColor.FromRgb(new PlotRgb(darkRgb.Item1, darkRgb.Item2, darkRgb.Item3)),
                        PlotColor.FromRgb(new PlotRgb(lightRgb.Item1, lightRgb.Item2, lightRgb.Item3)),
                        hatch.GradientStyle == 1,
                        hatch.TransparencyMode == TransparencyMode.Explicit ? hatch.FillOpacity / 255.0 : 1,
                        Map(firstPoint), Map(secondPoint)));
                return false;
            }

            // Tắt tô: chỉ vẽ đường bao của vùng chuyển sắc.
            sink.Polygon(boundary, style.Pen(hatch, PlotColor.Black, 0.8 * pen, null), PlotFill.None);
            return false;
        }

        // Fill stays null for pattern hatches and whenever fill mode is off. Only wipeouts and
        // solid fills get a colour.
        PlotColor? fill = null;
        if (fillMode)
        {
            if (hatch.IsWipeout)
                fill = PlotColor.White; // erase what is below
            else if (hatch.IsSolidFill)
                fill = PlotColor.FromHex("#cccccc");
        }
        PlotColor edge = hatch.IsWipeout ? PlotColor.FromHex("#999999") : PlotColor.Black;

        var pen1 = style.Pen(hatch, edge, 0.8 * pen, null);
        // A hatch with a background colour gets an opaque polygon in that colour before its
        // pattern lines.
        if (fillMode && HatchDisplay.NenMauDuoiHoaTiet(hatch) is { } barNen)
        {
            sink.Polygon(boundary, pen1, new PlotFill(PlotAciPalette.ToPaperColor(barNen), 1.0));
            return WritePatternSegments(sink, hatch, minX, maxY, pen1, fillMode, heSoChuGiai);
        }
        // With explicit transparency, FillOpacity 128 maps to 0.35 and any other value to
        // FillOpacity / 255, so 51 gives 0.2. Otherwise the fill is opaque.
        double alpha = hatch.TransparencyMode != TransparencyMode.Explicit
            ? 1.0
            : (hatch.FillOpacity == 128 ? 0.35 : hatch.FillOpacity / 255.0);
        sink.Polygon(boundary, pen1, new PlotFill(fill, alpha));
        return WritePatternSegments(sink, hatch, minX, maxY, pen1, fillMode, heSoChuGiai);
    }

    private static bool WritePatternSegments(IPlotSink sink, CadHatch hatch,
            double minX, double maxY, PlotPen pen, bool fillMode, double heSoChuGiai = 1)
    {
        Vec2 Map(Vec2 p) => new(p.X - minX, maxY - p.Y);
        // Wipeouts, fill mode off and hatches without pattern lines produce no pattern and are
        // never reported as stretched.
        if (hatch.IsWipeout || !fillMode || !hatch.HasPatternLines) return false;
        // masked comes from the generator and is the value returned to the caller for the warning
        // count.
        var segments = hatch.GeneratePatternSegments(out bool masked, heSoChuGiai);
        foreach (var (a, b) in segments)
            sink.Line(Map(a), Map(b), pen);
        return masked;
    }

    // Khung tên ở góc dưới phải trang.
    private static void WriteTitleBlock(IPlotSink sink, ProjectDocument doc, PlotPagePlan plan)
    {
        // All title block sizes are multiples of plan.Pen measured from the page's lower right
        // corner.
        double pw = plan.PageW, ph = plan.PageH, pen = plan.Pen;
        var penBlack = new PlotPen(PlotColor.Black);
        var raw = PlotNumberFormat.RoundTrip;
        PlotTextStyle Style(double size) => new(size, null, raw, raw, PlotTextAnchor.Start, null, 1, 0, null, null);
        sink.BeginGroup("title-block");
        // The frame is 400 × 160 pen with its right and bottom edges 20 pen inside the page: x =
        // pw − 420 pen plus a width of 400 pen ends at pw − 20 pen.
        sink.Rect(new Vec2(pw - 420 * pen, ph - 180 * pen), 400 * pen, 160 * pen, penBlack, PlotFill.None, raw);
        // Text rows go down the frame at 30-pen and 20-pen intervals, from ph − 145 pen to ph − 15
        // pen.
        sink.Text(new Vec2(pw - 400 * pen, ph - 145 * pen), "Project: " + doc.Name, Style(16 * pen));
        sink.Text(new Vec2(pw - 400 * pen, ph - 115 * pen), "Sheet: " + plan.Sheet, Style(16 * pen));
        sink.Text(new Vec2(pw - 400 * pen, ph - 85 * pen), "Date: " + plan.Date, Style(14 * pen));
        Level? activeLevel = doc.ActiveLevel;
        sink.Text(new Vec2(pw - 400 * pen, ph - 55 * pen), "Level: " + activeLevel?.Name, Style(14 * pen));
        // The elevation row is written only when a level is active. The level row above always
        // prints, with an empty name if there is none.
        if (activeLevel is not null)
            sink.Text(new Vec2(pw - 400 * pen, ph - 35 * pen), $"Elevation: {activeLevel.ElevationMm:0.###} {doc.Units}", Style(12 * pen));
        sink.Text(new Vec2(pw - 400 * pen, ph - 15 * pen), "ZalleTia " + doc.Version, Style(12 * pen));
        if (plan.Page is not null)
            sink.Text(new Vec2(pw - 400 * pen, ph - 165 * pen), "Plot: " + plan.Page.Describe() + " — " + plan.Scope.Applied, Style(12 * pen));
        sink.EndGroup();
    }

    // Cung tròn từ tâm, bán kính, góc đầu và góc quét (radian).
    private static CadArc CungTron(Vec2 tam, double banKinh, double gocDauRad, double gocQuetRad)
    {
        // Point on the circle at an angle in radians, measured counter-clockwise from the +X axis
        // in model space.
        Vec2 Tren(double goc) => tam + new Vec2(banKinh * Math.Cos(goc), banKinh * Math.Sin(goc));
        // Builds the three-point arc WriteArc expects. The middle point sits at half the sweep, so
        // a start of 0 with a sweep of π/2 puts Mid at π/4.
        return new CadArc
        {
            Start = Tren(gocDauRad),
            Mid = Tren(gocDauRad + gocQuetRad / 2),
            End = Tren(gocDauRad + gocQuetRad),
        };
    }

    // Gạch chân / gạch trên của chữ một dòng có định dạng theo đoạn.
    private static void GachChanGachTrenChuMotDong(IPlotSink sink, CadText t, Vec2 goc, double caoChu,
        Func<Vec2, Vec2> map, PlotPen but)
    {
        // Applies only to single-line text whose styled runs form exactly one line. Multiline text
        // draws its rules inside ChuTheoDoanRaGiay instead.
        if (t.IsMultiline || t.StyledLines() is not { Count: 1 } dong)
            return;
        var hang = dong[0];

        // Directions are built in model space, where Y is up, and each end point goes through map
        // afterward.
        double r = t.RotationDeg * Math.PI / 180;
        var u = new Vec2(Math.Cos(r), Math.Sin(r));     // theo dòng
        var upBase = new Vec2(-u.Y, u.X);               // vuông góc, hướng lên
        double k = t.WidthFactor > 0 ? t.WidthFactor : 1;

        double dx = 0;
        foreach (var tt in hang)
        {
            // Each run's width comes from TextMetrics for the text style at paper height, times
            // the width factor, and the run's rules span that width.
            double w = TextMetrics.DoBeRong(tt.Text, t.StyleName, caoChu) * k;
            // Underlines sit 0.2 heights below the baseline and overlines 1.2 heights above it,
            // measured perpendicular to the rotated baseline.
            if (tt.Style.Underline)
                sink.Line(map(goc + u * dx + upBase * (-0.2 * caoChu)),
                    map(goc + u * (dx + w) + upBase * (-0.2 * caoChu)), but);
            if (tt.Style.Overline)
                sink.Line(map(goc + u * dx + upBase * (1.2 * caoChu)),
                    map(goc + u * (dx + w) + upBase * (1.2 * caoChu)), but);
            dx += w;
        }
    }

    private static void ChuTheoDoanRaGiay(IPlotSink sink, CadText t, List<MTextRun> doan, Vec2 diemDong,
        double caoChuTrang, PlotTextStyle kieuGoc, PlotStyleResolver style, PlotPen butKe, double leGiay = 0)
    {
        // These vectors are already in page space, where Y is down. At zero rotation rotU is (1,
        // 0) and rotV is (0, −1), so a positive Dy moves up the page.
        double r = t.RotationDeg * Math.PI / 180;
        var rotU = new Vec2(Math.Cos(r), -Math.Sin(r));
        var rotV = new Vec2(-Math.Sin(r), -Math.Cos(r));
        double k = t.WidthFactor > 0 ? t.WidthFactor : 1;
        // Starts at the line's justification offset, so every run of a justified line shifts
        // together.
        double dx = leGiay;
        foreach (var tt in doan)
        {
            if (string.IsNullOrEmpty(tt.Text))
                continue;
            // A run with its own height scales against the text height: text height 2.5 with a run
            // height of 5 gives tyLe 2 and twice the paper height.
            double tyLe = t.Height > 0 && tt.Style.HeightMm is { } cao ? cao / t.Height : 1;
            double heSoTran = caoChuTrang * tyLe;
            PlotColor? mau = kieuGoc.Fill;
            // Colour overrides go through a clone of the text carrying the run's ACI or RGB, so
            // the style resolver applies its usual rules. A null result falls back to the base
            // fill.
            if (tt.Style.Aci is not null || tt.Style.Rgb is not null)
            {
                var doi = (CadText)t.CloneEntity();
                if (tt.Style.Aci is { } aci) doi.ColorIndex = aci; else doi.TrueColorRgb = tt.Style.Rgb;
                mau = style.TextFill(doi) ?? kieuGoc.Fill;
            }
            MTextRunStyle k4 = tt.Style;
            // Layout is measured with the run's font, bold and italic, and gives positioned
            // pieces, extra line segments and a total width.
            var boTri = MTextBoTri.Dung(tt, heSoTran, (chu, co) => TextMetrics.DoBeRongTheoPhong(
                chu, t.StyleName, co, k4.Font, k4.Bold, k4.Italic));
            var kieu = kieuGoc with
            {
                Fill = mau,
                WidthFactor = kieuGoc.WidthFactor * (k4.Width > 0 ? k4.Width : 1),
                ObliqueDeg = k4.ObliqueDeg,
                FontFamily = k4.Font, Bold = k4.Bold, Italic = k4.Italic,
            };
            // Horizontal offsets are multiplied by the width factor k and vertical ones are not.
            // Each piece keeps its own font size.
            foreach (var manh in boTri.Manh)
                sink.Text(diemDong + rotU * ((dx + manh.Dx) * k) + rotV * manh.Dy, manh.Chu,
                    kieu with { FontSize = manh.Co });
            foreach (var doanNet in boTri.Net)
                sink.Line(diemDong + rotU * ((dx + doanNet.X0) * k) + rotV * doanNet.Y0,
                    diemDong + rotU * ((dx + doanNet.X1) * k) + rotV * doanNet.Y1, butKe);
            // Underline, overline and strike-through sit at −0.2, 1.2 and 0.35 of the run's paper
            // height.
            double beRong = boTri.Rong * k;
            if (k4.Underline)
                sink.Line(diemDong + rotU * (dx * k) + rotV * (-0.2 * heSoTran),
                    diemDong + rotU * (dx * k + beRong) + rotV * (-0.2 * heSoTran), butKe);
            if (k4.Overline)
                sink.Line(diemDong + rotU * (dx * k) + rotV * (1.2 * heSoTran),
                    diemDong + rotU * (dx * k + beRong) + rotV * (1.2 * heSoTran), butKe);
            if (k4.Strike)
                sink.Line(diemDong + rotU * (dx * k) + rotV * (0.35 * heSoTran),
                    diemDong + rotU * (dx * k + beRong) + rotV * (0.35 * heSoTran), butKe);
            // The unscaled width is added, because every use of dx multiplies by k.
            dx += boTri.Rong;
        }
    }

    /// <summary>Ghi nhãn dọc tuyến. Kích thước trên giấy qua
    /// <paramref name="textFactor"/>.</summary>
    private static void GhiNhanDocTuyen(IPlotSink sink, IReadOnlyList<NhanTuyen> nhan,
        Func<Vec2, Vec2> map, double textFactor, PlotColor? mau)
    {
        // Label heights are in model millimetres times textFactor, centred on their position and
        // rotated by the label's own angle.
        foreach (var n in nhan)
            sink.Text(map(n.Position), n.Text, new PlotTextStyle(
                n.HeightMm * textFactor, mau,
                PlotNumberFormat.ThreeDecimals, PlotNumberFormat.ThreeDecimals,
                PlotTextAnchor.Middle, null, 1, n.RotationDeg));
    }

    /// <summary>Thân tuyến: nối thẳng các đỉnh, hoặc theo hình nhảy vượt khi tuyến có chỗ nhảy.</summary>
    private static void GhiThanTuyen(IPlotSink sink, BanDoNhayVuot nhay, Guid id, IReadOnlyList<Vec2> path,
        Func<Vec2, Vec2> map, double minX, double maxY, PlotPen net)
    {
        // A run with no jumps is drawn as straight segments between consecutive vertices.
        if (!nhay.CoNhay(id))
        {
            for (int i = 1; i < path.Count; i++)
                sink.Line(map(path[i - 1]), map(path[i]), net);
            return;
        }
        // With jumps, HinhCua supplies straight pieces and arc bridges. The arcs are rebuilt as
        // three-point arcs and drawn with WriteArc.
        HinhTuyenNhay hinh = nhay.HinhCua(id, path);
        foreach (var (a, b) in hinh.Doan)
            sink.Line(map(a), map(b), net);
        foreach (var (tam, banKinh, gocDau, gocQuet) in hinh.Cung)
            WriteArc(sink, CungTron(tam, banKinh, gocDau, gocQuet), minX, maxY, net);
    }

    // An arc through three points (circumcircle); falls back to a polyline if (near-)collinear
    private static void WriteArc(IPlotSink sink, CadArc arc, double minX, double maxY, PlotPen pen)
    {
        // Collinear or degenerate points fall back to a two-segment polyline through start, mid
        // and end.
        if (!TryCircumcircle(arc.Start, arc.Mid, arc.End, out var center, out double radius))
        {
            sink.Polyline([
                new Vec2(arc.Start.X - minX, maxY - arc.Start.Y),
                new Vec2(arc.Mid.X - minX, maxY - arc.Mid.Y),
                new Vec2(arc.End.X - minX, maxY - arc.End.Y)], pen);
            return;
        }

        // The angles are in model space. Mid tells which way the arc runs: if it lies within the
        // counter-clockwise sweep from start to end, the arc is counter-clockwise.
        double startAngle = Math.Atan2(arc.Start.Y - center.Y, arc.Start.X - center.X);
        double endAngle = Math.Atan2(arc.End.Y - center.Y, arc.End.X - center.X);
        double midAngle = Math.Atan2(arc.Mid.Y - center.Y, arc.Mid.X - center.X);
        double sweepCcw = NormalizePositive(endAngle - startAngle);
        double midCcw = NormalizePositive(midAngle - startAngle);

        // Example: start 0, mid π/2, end π gives sweepCcw π and midCcw π/2, so clockwise is 0. A
        // mid at −π/2 normalises to 3π/2 > π, so clockwise is 1.
        int clockwise = midCcw <= sweepCcw + 1e-9 ? 0 : 1;
        // The large-arc flag tests the actual arc length: the counter-clockwise sweep, or 2π minus
        // it for a clockwise arc, against π.
        int large = (midCcw <= sweepCcw + 1e-9 ? sweepCcw : Math.PI * 2 - sweepCcw) > Math.PI ? 1 : 0;

        // Trục y của trang hướng xuống.
        double startX = arc.Start.X - minX;
        double startY = maxY - arc.Start.Y;
        double endX = arc.End.X - minX;
        double endY = maxY - arc.End.Y;

        // The sink gets the mapped end points, the radius and the two flags; the centre itself is
        // not passed.
        sink.Arc(new Vec2(startX, startY), new Vec2(endX, endY), radius, large == 1, clockwise == 1, pen);
    }

    private static void WriteDimension(IPlotSink sink, CadDimension dim,
            double minX, double maxY, double pen, double textFactor, PlotStyleResolver style,
            DimStyleLibrary dimStyles, IEnumerable<Entity>? others = null,
            int dimArcsym = 0)
    {
        // All dimension geometry shares one pen and the local Line helper, which does the same
        // translate-and-flip as map.
        var linePen = style.Pen(dim, PlotColor.FromHex("#333333"), 1.0 * pen);
        void Line(Vec2 a, Vec2 b)
            => sink.Line(new Vec2(a.X - minX, maxY - a.Y), new Vec2(b.X - minX, maxY - b.Y), linePen);

        // Linear dimensions draw extension lines, text leader segments, dimension-line pieces with
        // break and text gaps removed, then arrowheads shaped by the style's arrow kind.
        if (dim.IsLinear)
        {
            foreach (var (a, b) in dim.ExtensionLineSegments(dimStyles))
                Line(a, b);
            foreach (var (a, b) in DimInspectGeometry.DoanDuongDanChu(dim, dimStyles))
                Line(a, b);
            // Breaks are computed only when they are enabled and other entities are given;
            // otherwise the whole dimension line is used.
            List<DimBreakSpan>? dimStack = dim.DimBreakEnabled && others is not null
                ? DimBreakGeometry.Compute(dim, others) : null;
            foreach (var (a, b) in DimInspectGeometry.TruHoQuanhChu(
                dim, dimStyles, DimBreakGeometry.VisibleDimLineSegments(dim, dimStack)))
                Line(a, b);
            DimArrowheadKind kind = DimArrowheadGeometry.KindOf(dimStyles, dim.StyleName);
            foreach (var shape in DimArrowheadGeometry.Shapes(dim.ArrowheadSegments(dimStyles), kind))
            {
                if (!shape.Closed)
                {
                    for (int i = 0; i + 1 < shape.Points.Count; i++)
                        Line(shape.Points[i], shape.Points[i + 1]);
                }
                else
                {
                    sink.Polygon([.. shape.Points.Select(p => new Vec2(p.X - minX, maxY - p.Y))], linePen,
                        shape.Filled ? PlotFill.Solid(linePen.Color) : PlotFill.None);
                }
            }
        }
        else if (dim.IsArcLength && dim.ArcDimensionArcPoints() is var (cungA, cungB, cungC))
        {
            // Arc-length dimensions join Start and End to the outer points of the three-point arc
            // and run the arc as two straight chords, A–B and B–C.
            Line(dim.Start, cungA);
            Line(cungA, cungB);
            Line(cungB, cungC);
            Line(dim.End, cungC);
            // The leader line and its arrowheads are added only when ArcLeaderLine returns a pair.
            if (dim.ArcLeaderLine() is var (tail, head))
            {
                Line(tail, head);
                DimArrowheadKind kind = DimArrowheadGeometry.KindOf(dimStyles, dim.StyleName);
                foreach (var shape in DimArrowheadGeometry.Shapes(dim.ArcLeaderArrowheadSegments(dimStyles),
                             kind))
                {
                    if (!shape.Closed)
                    {
                        for (int i = 0; i + 1 < shape.Points.Count; i++)
                            Line(shape.Points[i], shape.Points[i + 1]);
                    }
                    else
                    {
                        sink.Polygon([.. shape.Points.Select(p => new Vec2(p.X - minX, maxY - p.Y))], linePen,
                            shape.Filled ? PlotFill.Solid(linePen.Color) : PlotFill.None);
                    }
                }
            }
        }
        else if (dim.IsAngular)
        {
            Line(dim.Start, dim.End);   // two dimension arm lines
            Line(dim.Start, dim.DimLinePoint);
            // The arc is drawn only when exactly two points come back, used as its end points.
            // Sweeps above π set the large flag and a negative sweep sets the other flag.
            var arc = dim.AngularArcPoints(64);
            if (arc.Count == 2)
            {
                double sweep = dim.AngularSweepRad();
                sink.Arc(
                    new Vec2(arc[0].X - minX, maxY - arc[0].Y),
                    new Vec2(arc[1].X - minX, maxY - arc[1].Y),
                    dim.AngularArcRadius(), System.Math.Abs(sweep) > System.Math.PI, sweep < 0, linePen);
            }
        }
        else if (dim.IsRadius)
        {
            // Radius dimensions draw only their leader segments.
            foreach (var (a, b) in dim.RadiusLeaderSegments())
                Line(a, b);
        }
        else
        {
            // Any other kind draws Start–End and End–DimLinePoint.
            Line(dim.Start, dim.End);
            Line(dim.End, dim.DimLinePoint);
        }

        string label = DimInspectGeometry.LabelText(dim, dimStyles, dimArcsym);
        Vec2 drawPt = dim.EffectiveTextPosition();
        // Paper text height is the dimension's height times textFactor when positive, otherwise a
        // fixed 12 pen.
        double h = dim.TextHeightMm > 0 ? dim.TextHeightMm * textFactor : 12 * pen;
        double labelRot = 0;
        // maskH is where the label is drawn. For non-linear kinds it stays at the effective text
        // position, anchored at the start with no rotation.
        Vec2 drawTextPt = drawPt, maskH = drawPt;
        double maskHeight = h;
        PlotTextAnchor labelAnchor = PlotTextAnchor.Start;
        if (dim.IsLinear)
        {
            // Chữ kích thước thẳng đặt giữa theo đường kích thước, xoay theo nó.
            double cao = textFactor > 0 ? h / textFactor : dim.EffectiveTextHeightMm(dimStyles);
            // cao converts back to model height, h / textFactor, which equals TextHeightMm when
            // that is positive. EffectiveTextHeightMm is used when textFactor is not positive.
            var (ctr, rot) = DimInspectGeometry.BoTriChuThang(dim, dimStyles, cao, label);
            maskH = ctr; labelRot = rot;
            double a = rot * Math.PI / 180;
            // The point passed to the mask is half a text height off the label centre,
            // perpendicular to the text direction. At rotation 0 it is (0, cao / 2) above the
            // centre.
            drawTextPt = maskH + new Vec2(-Math.Sin(a), Math.Cos(a)) * (cao * 0.5);
            maskHeight = cao; labelAnchor = PlotTextAnchor.Middle;
        }

        var nenLot = dim.IsLinear
            ? DimInspectGeometry.NenLotChu(dim, dimStyles, dimArcsym, drawTextPt, maskHeight, labelRot)
            : DimInspectGeometry.NenLotChu(dim, dimStyles, dimArcsym, drawPt, h, 0);

        // A mask is drawn only when NenLotChu returns two corners; its rectangle goes in before
        // the label so the text sits on top.
        if (nenLot is var (lot0, lot1))
        {
            var kieuLot = DimStyleLibrary.KieuCua(dimStyles, dim);
            // Text fill mode 2 takes the style's fill colour index. Any other mode masks in white.
            PlotColor lotMau = kieuLot.TextFillMode == 2
                ? PlotAciPalette.ToPaperColor(kieuLot.TextFillColorIndex) : PlotColor.White;
            // The page top-left is lot0.X with the flipped lot1.Y, and the size is the corner
            // difference, so the rectangle matches the model box.
            sink.Rect(new Vec2(lot0.X - minX, maxY - lot1.Y), lot1.X - lot0.X, lot1.Y - lot0.Y,
                new PlotPen(lotMau, 0), PlotFill.Solid(lotMau));
        }
        // Linear labels are centred on the dimension line and rotated with it; other kinds start
        // at their text position.
        sink.Text(new Vec2(maskH.X - minX, maxY - maskH.Y), label,
            new PlotTextStyle(h, style.TextFill(dim),
                PlotNumberFormat.RoundTrip, PlotNumberFormat.ThreeDecimals,
                labelAnchor, null, 1, labelRot));
    }

    private static bool TryCircumcircle(Vec2 a, Vec2 b, Vec2 c, out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        // d is twice the triangle's doubled signed area. For (0,0), (1,1), (2,0) it is −4; values
        // close to zero mean the points are collinear.
        double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12)
            return false;

        // Worked through for (0,0), (1,1), (2,0): the squared lengths are 0, 2 and 4, which give
        // centre (1, 0) and radius 1.
        double a2 = a.X * a.X + a.Y * a.Y;
        double b2 = b.X * b.X + b.Y * b.Y;
        double c2 = c.X * c.X + c.Y * c.Y;
        center = new Vec2(
            (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
            (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
        radius = Vec2.Distance(center, a);
        // A near-zero radius is also rejected, so callers fall back to the polyline.
        return radius > 1e-9;
    }

    private static double NormalizePositive(double radians)
    {
        // % keeps the sign of its operand, so negatives get 2π added: −π/2 becomes 3π/2, while 5π
        // reduces to π.
        double value = radians % (Math.PI * 2);
        if (value < 0)
            value += Math.PI * 2;
        return value;
    }

    /// <summary>Vẽ lưới nền và trả về bước lưới phụ thực vẽ (lưới chính = 5 bước phụ). Bước 0,2 m được
    /// giãn gấp 10 mỗi lần cho tới khi số nét không vượt <see cref="TranNetLuoiNen"/>; trả 0 (không vẽ)
    /// khi khung in không hữu hạn.</summary>
    private static double WriteGrid(IPlotSink sink, PlotPagePlan plan)
    {
        // Counts vertical plus horizontal lines at a step. X from 0 to 10000 at step 200 gives 51
        // and Y from 0 to 5000 gives 26, 77 lines in all.
        double SoNet(double buoc) => Math.Floor(plan.MaxX / buoc) - Math.Floor(plan.MinX / buoc) + 1
            + Math.Floor(plan.MaxY / buoc) - Math.Floor(plan.MinY / buoc) + 1;
        double pen = plan.Pen;

        var gridThinPen = new PlotPen(PlotColor.FromHex("#e8e8e8"), 0.5 * pen);
        var gridMajorPen = new PlotPen(PlotColor.FromHex("#bdbdbd"), 1.0 * pen);

        // Bounds that are infinite or NaN return 0 before the widening loop, which ComposePage
        // reports as a non-finite plot area.
        double W = plan.MaxX - plan.MinX;
        double Hh = plan.MaxY - plan.MinY;
        // Một khung in toạ độ ±∞ (hoặc NaN) sẽ làm vòng giãn bước không bao giờ dừng.
        if (!double.IsFinite(W) || !double.IsFinite(Hh) || !double.IsFinite(plan.MinX) || !double.IsFinite(plan.MinY))
            return 0;

        double buocMep = GridMinorStepMm;
        double buocChinh = GridStepMm;
        // Each pass multiplies both steps by 10, so the minor step goes 200, 2000, 20000 and the
        // major step stays five minor steps.
        while (SoNet(buocMep) > TranNetLuoiNen)
        {
            buocMep *= 10;
            buocChinh *= 10;
        }

        // The group carries its own default pen, but each line below passes its own minor or major
        // pen.
        sink.BeginGroup("grid", default, new PlotPen(PlotColor.FromHex("#e0e0e0"), 0.5 * pen));
        // Indices run from the floor of the first line to the floor of the last, so lines fall on
        // whole multiples of the step, including negative coordinates.
        for (double gx = Math.Floor(plan.MinX / buocMep); gx <= Math.Floor(plan.MaxX / buocMep); gx++)
        {
            double x = gx * buocMep;
            double sx = x - plan.MinX;
            // The modulo keeps its sign for negative coordinates, hence Abs. −2000 counts as major
            // and −1400 does not; the small tolerance absorbs rounding.
            bool chinh = Math.Abs(x % buocChinh) < 0.001;
            var netPen = chinh ? gridMajorPen : gridThinPen;
            // Vertical lines are shifted by MinX and span the full content height from the top of
            // the content.
            sink.Line(new Vec2(sx, 0), new Vec2(sx, plan.ContentH), netPen, PlotNumberFormat.ThreeDecimals);
        }

        for (double gy = Math.Floor(plan.MinY / buocMep); gy <= Math.Floor(plan.MaxY / buocMep); gy++)
        {
            double y = gy * buocMep;
            // Horizontal lines are flipped against MaxY, just like entity coordinates, and span
            // the full content width.
            double sy = plan.MaxY - y;
            bool chinh = Math.Abs(y % buocChinh) < 0.001;
            var netPen = chinh ? gridMajorPen : gridThinPen;
            sink.Line(new Vec2(0, sy), new Vec2(plan.ContentW, sy), netPen, PlotNumberFormat.ThreeDecimals);
        }
        sink.EndGroup();
        // Returns the minor step actually used, so ComposePage can tell whether it was widened.
        return buocMep;
    }

    private static void WriteOpeningSegments(IPlotSink sink, IEnumerable<(Vec2 A, Vec2 B)> segments, double minX, double maxY, PlotPen pen)
    {
        // Same translate-and-flip as map, written out here because this is a separate static
        // method.
        foreach (var (a, b) in segments)
            sink.Line(new Vec2(a.X - minX, maxY - a.Y), new Vec2(b.X - minX, maxY - b.Y), pen);
    }
}
