/*
 * Works out, for a PURGE dialog, which named items in a project document can be removed and which
 * are still in use, and then carries out the removal. `Analyze` walks every entity in the drawing
 * and in the block definitions. It counts references by block, layer, text style, dimension style,
 * linetype and group, and sorts each name into a purgeable list or an in-use list with reasons.
 * `BuildPlan` turns the user's selection into a `PurgePlan`, and `ExpandNested` repeatedly
 * re-analyzes with the selected blocks ignored to pick up items they alone kept alive.
 * `ApplyExtras` removes the non-block, non-layer items and sweeps degenerate entities, recording
 * do/undo pairs in an `Extras` result.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// Phân tích dữ liệu cho hộp thoại PURGE: gom Block, Lớp, kiểu chữ/kích thước/bảng/đa tuyến/dẫn nhiều đoạn,
/// kiểu nét và nhóm. Đo thuần trên tài liệu, không đụng giao diện.
/// </summary>
public static class PurgeDialogEngine
{
    /// <summary>
    /// Together with Continuous and ByLayer, this name marks a linetype as a built-in default that
    /// is never purgeable.
    /// </summary>
    private const string ByBlock = "ByBlock";
    /// <summary>
    /// Tolerance for the zero-length tests, applied separately to the X and Y differences.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>So khớp tên không phân biệt chữ hoa chữ thường.</summary>
    private static bool Same(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a `PurgeInventory` in one pass per category, using usage maps computed up front.
    /// Block names in the skip set are neither listed nor counted as users. Anything referenced
    /// only from inside a skipped definition is therefore reported as unused, which is what
    /// `ExpandNested` relies on.
    /// </summary>
    public static PurgeInventory Analyze(ProjectDocument doc, IReadOnlySet<string>? boQuaDinhNghia = null)
    {
        // With no skip set, an empty case-insensitive set is used, so every block definition is
        // analyzed.
        var bo = boQuaDinhNghia
            ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entities placed in the drawing across all constructs; the contents of block definitions
        // are gathered separately below.
        var moi = doc.Constructs.SelectMany(c => c.Entities).ToList();
        /*
         * Ghi chép vật theo tên Block nó dùng. Vật không tham chiếu Block nào thì không ghi.
         */
        void GhiChen(Dictionary<string, List<Entity>> kq, Entity e)
        {
            // A block reference yields its `BlockName`, any other entity implementing
            // `IHinhTuKhoi` yields `KhoiKyHieu`, and anything else yields null.
            var tham = e is CadBlockReference r ? r.BlockName : (e as IHinhTuKhoi)?.KhoiKyHieu;
            // Blank or whitespace names are treated as referencing no block.
            if (string.IsNullOrWhiteSpace(tham)) return;
            if (!kq.TryGetValue(tham, out var dsGhiChen))
                kq[tham] = dsGhiChen = [];
            dsGhiChen.Add(e);
        }

        // Skipped definitions are dropped here, so nothing they contain counts as a use of blocks,
        // layers or styles.
        var khoiCanHoi = doc.Blocks
            .Where(kv => !bo.Contains(kv.Key))
            .ToList();

        // Block nào được chèn trong bản vẽ, Block nào được Block khác tham chiếu.
        var dungKhoi = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in moi) GhiChen(dungKhoi, e);
        var dungChen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Builds a reverse map from each referenced block name to the set of parent definitions
        // that contain it.
        foreach (var (kiLai, dn) in khoiCanHoi)
        {
            var vatTrong = new Dictionary<string, List<Entity>>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in dn.Entities) GhiChen(vatTrong, e);
            // A definition that contains an insert of its own name is not recorded as its own
            // parent, so self-reference alone does not keep a block in use.
            foreach (var t in vatTrong.Keys)
                if (!Same(t, kiLai))
                    (dungChen.TryGetValue(t, out var dung)
                        ? dung
                        : dungChen[t] = new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(kiLai);
        }

        // Vật trong các định nghĩa Block.
        var voiTrong = khoiCanHoi.SelectMany(kv => kv.Value.Entities).ToList();

        var tenLop = doc.Layers.ToDictionary(l => l.Id, l => l.Name);

        // ---- TEXTSTYLE ----
        var chuMoi = CountBy(moi, TextStyleOf);
        // Covers only the definitions left after the skip set is applied.
        var chuTrong = CountBy(voiTrong, TextStyleOf);
        // Attribute ghi đè trên Block cũng dùng kiểu chữ.
        void CongGhiDe(IEnumerable<Entity> vat, Dictionary<string, int> dem)
        {
            // Style names on a block reference's attribute overrides also count as text style
            // usage. Empty names are ignored.
            foreach (var lo in vat.OfType<CadBlockReference>())
                foreach (var n in lo.AttributeOverrides.Values.Select(g => g.StyleName).Where(n => !string.IsNullOrEmpty(n)))
                    dem[n!] = dem.GetValueOrDefault(n!) + 1;
        }
        // Override styles of drawing inserts and nested inserts are added into their separate
        // tallies.
        CongGhiDe(moi, chuMoi);
        CongGhiDe(voiTrong, chuTrong);

        // Dimension style usage merges drawing and definition entities into one count.
        var dungKd = CountBy(moi.Concat(voiTrong), e => e is CadDimension d && d.StyleName.Length > 0 ? d.StyleName : null);

        var nmoi = CountBy(moi, e => e.LinetypeName);
        var ntrong = CountBy(voiTrong, e => e.LinetypeName);
        // Linetypes assigned to layers are tallied apart from entity linetypes, so they can be
        // reported under their own reason.
        var layerNet = CountBy(doc.Layers, l => l.Linetype);
        // Text elements inside linetype patterns name a text style. These counts mark a text style
        // as used by linetypes, and the tally runs over every linetype in the document.
        var patternDung = CountBy(doc.Linetypes.Types.Values.SelectMany(t => t.Elements), el =>
            !el.LaChu ? null : el.Style);

        // Entities with an empty layer id count toward no layer.
        var layerVat = moi.Where(e => e.LayerId != Guid.Empty)
            .GroupBy(e => e.LayerId).ToDictionary(g => g.Key, g => g.Count());
        var layerBlock = voiTrong.Where(e => e.LayerId != Guid.Empty)
            .GroupBy(e => e.LayerId).ToDictionary(g => g.Key, g => g.Count());

        // Ids of live drawing entities, used to tell which group members still exist.
        var tap = moi.Select(e => e.Id).ToHashSet();

        var purgeable = new List<PurgeItem>();
        var inUse = new List<PurgeInUseItem>();

        // An entity whose layer id has no matching layer is reported on layer "0".
        string LayerTen(Entity e) => tenLop.TryGetValue(e.LayerId, out var t) ? t : "0";
        (string, string) Nhom(Entity e) => (LayerTen(e), e.PaperLayout ?? "Model");

        // ===== Block =====
        foreach (var ten in doc.Blocks.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // Skipped blocks appear in neither list.
            if (bo.Contains(ten)) continue;
            var ly = new List<PurgeReason>();
            dungKhoi.TryGetValue(ten, out var voi);
            if (voi is { Count: > 0 }) ly.Add(PurgeReason.InsertedInDrawing);
            if (dungChen.ContainsKey(ten)) ly.Add(PurgeReason.ReferencedByBlock);
            // With 3 drawing inserts and 2 parent definitions, `UsageCount` is 5. `Uses` lists
            // only the 3 inserts as (layer, layout) pairs, with "Model" when the entity has no
            // paper layout.
            if (ly.Count == 0)
                purgeable.Add(new(PurgeCategory.Blocks, ten));
            else
                inUse.Add(new()
                {
                    Category = PurgeCategory.Blocks,
                    Name = ten,
                    Reasons = ly,
                    UsageCount = (voi?.Count ?? 0) + (dungChen.TryGetValue(ten, out var ic) ? ic.Count : 0),
                    Uses = (voi ?? []).Select(Nhom).ToList(),
                });
        }

        // ===== Lớp =====
        foreach (var l in doc.Layers.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var ly = new List<PurgeReason>();
            // Protected layer names, the current layer and layers flagged by `LopThamChieu` as
            // dependent are kept even when empty.
            if (DocumentLayers.ProtectedLayerNames.Contains(l.Name)) ly.Add(PurgeReason.DefaultItem);
            if (l.Id == doc.CurrentLayerId) ly.Add(PurgeReason.CurrentItem);
            if (LopThamChieu.LaLopPhuThuoc(l)) ly.Add(PurgeReason.ExternalReference);
            layerVat.TryGetValue(l.Id, out var n);
            layerBlock.TryGetValue(l.Id, out var nTrong);
            // `UsageCount` is the sum of drawing entities and definition entities on the layer.
            if (n > 0) ly.Add(PurgeReason.UsedByObjects);
            if (nTrong > 0) ly.Add(PurgeReason.UsedInBlockDefinitions);
            if (ly.Count == 0)
                purgeable.Add(new(PurgeCategory.Layers, l.Name));
            else
                inUse.Add(new() { Category = PurgeCategory.Layers, Name = l.Name, Reasons = ly, UsageCount = n + nTrong });
        }

        // ---- kiểu chữ / kích thước / bảng / đa tuyến / dẫn nhiều đoạn ----
        foreach (var ten in doc.TextStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var ly = new List<PurgeReason>();
            // "Standard" is matched case-insensitively and is always kept.
            if (Same(ten, "Standard")) ly.Add(PurgeReason.DefaultItem);
            if (Same(ten, doc.TextStyles.CurrentStyleName)) ly.Add(PurgeReason.CurrentItem);
            // Drawing text, definition text and attribute overrides are summed into one usage
            // count.
            var dung = Get(chuMoi, ten) + Get(chuTrong, ten);
            if (dung > 0) ly.Add(PurgeReason.UsedByObjects);
            // Use by linetype patterns keeps the style but is not added to `UsageCount`.
            if (Get(patternDung, ten) > 0) ly.Add(PurgeReason.UsedByLinetypes);
            Kho(PurgeCategory.TextStyles, ten, ly, dung);
        }
        foreach (var ten in doc.DimStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var ly = new List<PurgeReason>();
            if (Same(ten, "Standard")) ly.Add(PurgeReason.DefaultItem);
            if (Same(ten, doc.DimStyles.CurrentStyleName)) ly.Add(PurgeReason.CurrentItem);
            var n = Get(dungKd, ten);
            if (n > 0) ly.Add(PurgeReason.UsedByObjects);
            Kho(PurgeCategory.DimStyles, ten, ly, n);
        }

        // Bảng dùng kiểu.
        foreach (var ten in doc.TableStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var ly = MacDinhHienHanh(ten, "Standard", doc.TableStyles.CurrentStyleName);
            // Table usage comes from `TableStyleDialogEngine.Tables`, compared case-insensitively
            // by style name.
            var n = TableStyleDialogEngine.Tables(doc).Count(b => Same(b.StyleName, ten));
            if (n > 0) ly.Add(PurgeReason.UsedByObjects);
            Kho(PurgeCategory.TableStyles, ten, ly, n);
        }
        // Multiline and multileader styles are judged only on being the default or current style,
        // with a usage count of 0.
        foreach (var ten in doc.MlStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            Kho(PurgeCategory.MlineStyles, ten, MacDinhHienHanh(ten, "Standard", doc.MlStyles.CurrentStyleName), 0);
        foreach (var ten in doc.MLeaderStyles.Styles.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            Kho(PurgeCategory.MultileaderStyles, ten, MacDinhHienHanh(ten, "Standard", doc.MLeaderStyles.CurrentStyleName), 0);

        // ===== Kiểu nét. =====
        foreach (var ten in doc.Linetypes.Types.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var ly = new List<PurgeReason>();
            if (Same(ten, "Continuous") || Same(ten, "ByLayer") || Same(ten, ByBlock))
                ly.Add(PurgeReason.DefaultItem);
            if (Same(ten, doc.Linetypes.CurrentLinetypeName)) ly.Add(PurgeReason.CurrentItem);
            var dung = Get(nmoi, ten) + Get(ntrong, ten);
            if (dung > 0) ly.Add(PurgeReason.UsedByObjects);
            var layer = Get(layerNet, ten);
            if (layer > 0) ly.Add(PurgeReason.UsedByLayers);
            // `UsageCount` adds entity uses to layer uses; e.g. 4 entities and 1 layer gives 5.
            Kho(PurgeCategory.Linetypes, ten, ly, dung + layer);
        }

        // =================== nhóm ===================
        // Mã vật trong nhóm nhưng không còn trong bản vẽ được đếm là mồ côi.
        var moCoi = 0;
        foreach (var ten in doc.Groups.Names())
        {
            var nhom = doc.Groups.Groups[ten];
            // With member ids [a, b, c] where only a and b still exist, this gives 2 live members
            // and adds 1 to the orphan total. A group with no live members is purgeable.
            var tron = nhom.EntityIds.Count(tap.Contains);
            moCoi += nhom.EntityIds.Count - tron;
            if (tron == 0) purgeable.Add(new(PurgeCategory.Groups, ten));
            else inUse.Add(new()
            {
                Category = PurgeCategory.Groups, Name = ten,
                Reasons = [PurgeReason.GroupHasMembers], UsageCount = tron,
            });
        }

        // Zero-length and empty-text counts look only at drawing entities, not at block definition
        // contents.
        var doDaiKhong = moi.Count(LaDoDaiKhong);
        var rongLoi = moi.Count(e => e is CadText t && string.IsNullOrWhiteSpace(t.Content));

        return new PurgeInventory
        {
            Purgeable = purgeable,
            InUse = inUse,
            ZeroLengthCount = doDaiKhong,
            EmptyTextCount = rongLoi,
            OrphanedCount = moCoi,
        };

        // Local helper that sends a name to the purgeable list when it has no reasons, otherwise
        // to the in-use list with its reasons and count.
        void Kho(PurgeCategory loai, string ten, List<PurgeReason> lyDo, int n)
        {
            if (lyDo.Count == 0)
            {
                purgeable.Add(new(loai, ten));
                return;
            }
            inUse.Add(new() { Category = loai, Name = ten, Reasons = lyDo, UsageCount = n });
        }
    }

    /// <summary>
    /// Returns a fresh reason list holding DefaultItem and/or CurrentItem, compared
    /// case-insensitively, for the caller to extend.
    /// </summary>
    private static List<PurgeReason> MacDinhHienHanh(string? ten, string macDinh, string? hienHanh)
    {
        var ly = new List<PurgeReason>();
        if (Same(ten, macDinh)) ly.Add(PurgeReason.DefaultItem);
        if (Same(ten, hienHanh)) ly.Add(PurgeReason.CurrentItem);
        return ly;
    }

    /// <summary>Kiểu chữ của một vật chữ, hoặc null với vật không phải chữ.</summary>
    private static string? TextStyleOf(Entity e) =>
        e is CadText t && t.StyleName.Length > 0 ? t.StyleName
        : e is CadAttributeDef a && a.StyleName.Length > 0 ? a.StyleName
        : null;

    /// <summary>
    /// Counts keys case-insensitively and skips null or empty keys. For keys "Dash", "DASH" and
    /// null the result is {"Dash": 2}, keeping the casing first seen.
    /// </summary>
    private static Dictionary<string, int> CountBy<T>(IEnumerable<T> src, Func<T, string?> key)
    {
        var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in src)
        {
            var k = key(x);
            if (!string.IsNullOrEmpty(k)) d[k] = d.GetValueOrDefault(k) + 1;
        }
        return d;
    }

    /// <summary>
    /// A missing name reads as 0 uses.
    /// </summary>
    private static int Get(Dictionary<string, int> d, string k) => d.GetValueOrDefault(k);

    /// <summary>
    /// Vật có độ dài 0: đoạn thẳng hai đầu trùng nhau, đa tuyến mọi đỉnh trùng đỉnh đầu.
    /// Loại vật khác không tính.
    /// </summary>
    private static bool LaDoDaiKhong(Entity e) => e switch
    {
        CadLine l => Math.Abs(l.Start.X - l.End.X) < Eps && Math.Abs(l.Start.Y - l.End.Y) < Eps,
        CadPolyline p => p.Vertices.Count > 0 && p.Vertices.All(v =>
            Math.Abs(v.X - p.Vertices[0].X) < Eps && Math.Abs(v.Y - p.Vertices[0].Y) < Eps),
        _ => false,
    };

    // ====================== dựng kế hoạch / dọn thêm ======================
    /// <summary>
    /// Dựng kế hoạch từ danh sách mục người dùng chọn: Block theo tên, Lớp tra theo tên,
    /// các loại còn lại giữ nguyên.
    /// </summary>
    public static PurgePlan BuildPlan(ProjectDocument doc,
        IEnumerable<PurgeItem> chon, bool khongDai = false, bool chuRong = false,
        bool moCoi = false, bool nested = false)
    {
        // The selection is materialized once so it can be filtered three times. Duplicate picks
        // are not removed.
        var ds = chon.ToList();
        var tenKhoi = ds.Where(i => i.Category == PurgeCategory.Blocks).Select(i => i.Name).ToList();
        // Layer picks are resolved to layer objects by case-insensitive name, and names with no
        // matching layer are dropped.
        var lop = ds.Where(i => i.Category == PurgeCategory.Layers)
            .Select(i => doc.Layers.FirstOrDefault(l => Same(l.Name, i.Name)))
            .Where(l => l != null).Select(l => l!).ToList();
        // Every other category passes through unchanged as `OtherItems`.
        var khac = ds.Where(i => i.Category
            is not (PurgeCategory.Blocks or PurgeCategory.Layers)).ToList();
        return new PurgePlan(tenKhoi, lop)
        {
            OtherItems = khac,
            ZeroLength = khongDai,
            EmptyText = chuRong,
            Orphaned = moCoi,
            Nested = nested,
        };
    }

    /// <summary>
    /// Mở rộng lồng nhau: phân tích lại, bỏ qua các Block đã chọn, và thêm những mục cùng loại
    /// trở nên dọn được, cho đến khi không còn mục mới.
    /// </summary>
    public static PurgePlan ExpandNested(ProjectDocument doc, PurgePlan plan)
    {
        // Only categories the user picked from are expanded; a category with no picks gains
        // nothing.
        var loaiCanDoan = plan.OtherItems.Select(i => i.Category).ToHashSet();
        if (plan.UnusedBlockNames.Count > 0) loaiCanDoan.Add(PurgeCategory.Blocks);
        if (plan.UnusedLayers.Count > 0) loaiCanDoan.Add(PurgeCategory.Layers);

        // Selected block names serve both as the growing result and as the skip set for each
        // re-analysis.
        var khoiDanh = new HashSet<string>(plan.UnusedBlockNames, StringComparer.OrdinalIgnoreCase);
        var khac = plan.OtherItems.ToList();
        var lopDanh = plan.UnusedLayers.ToList();

        // Keys are upper-cased so repeated passes do not add the same name twice under different
        // casing.
        var khacDanh = new HashSet<(PurgeCategory Loai, string Ten)>(
            [.. khac.Select(i => (i.Category, i.Name.ToUpperInvariant()))]);

        // Caps the number of passes at 64 even if new items keep appearing.
        const int Tran = 64;
        for (var buoc = 0; buoc < Tran; buoc++)
        {
            // The document is not changed here; each pass differs from the last only through the
            // block names added to the skip set.
            var hien = Analyze(doc, boQuaDinhNghia: khoiDanh);
            var them = false;
            foreach (var m in hien.Purgeable)
            {
                // Every purgeable item in a picked category is added, including ones that were
                // purgeable before but were not picked.
                if (!loaiCanDoan.Contains(m.Category)) continue;
                switch (m.Category)
                {
                    case PurgeCategory.Blocks:
                        // A new block name both widens the skip set and forces another pass. For
                        // example, if A holds the only insert of B and A is picked, pass 1 adds B,
                        // pass 2 adds whatever only B used, and the first pass that adds nothing
                        // ends the loop.
                        them |= khoiDanh.Add(m.Name);
                        break;
                    case PurgeCategory.Layers:
                        var lop = doc.Layers.FirstOrDefault(l => Same(l.Name, m.Name));
                        // Layers are never removed from the document, so the same layer shows up
                        // as purgeable on every pass and is deduplicated by id.
                        if (lop == null || lopDanh.Any(x => x.Id == lop.Id)) break;
                        lopDanh.Add(lop);
                        them = true;
                        break;
                    default:
                        if (khacDanh.Add((m.Category, m.Name.ToUpperInvariant())))
                        {
                            khac.Add(m);
                            them = true;
                        }
                        break;
                }
            }
            // Stops at the first pass that added nothing new in any category.
            if (!them) break; // không còn gì dọn thêm được
        }
        // The expanded plan is marked non-nested so it is not expanded again.
        return new PurgePlan(khoiDanh.ToList(), lopDanh)
        {
            OtherItems = khac,
            ZeroLength = plan.ZeroLength,
            EmptyText = plan.EmptyText,
            Orphaned = plan.Orphaned,
            Nested = false,
        };
    }


    /// <summary>
    /// Removes style, linetype and group items from `OtherItems`, then runs the zero-length,
    /// empty-text and orphan sweeps the plan enables. Each step is recorded as a do/undo pair. The
    /// document is re-analyzed without a skip set, so an item still in use at this point is left
    /// alone.
    /// </summary>
    public static Extras ApplyExtras(CommandContext ctx, PurgePlan plan)
    {
        var doc = ctx.Document;
        var kq = new Extras();
        /*
         * Chỉ dọn những mục mà phân tích hiện tại vẫn coi là dọn được.
         */
        var duocDon = Analyze(doc).Purgeable
            .Select(i => (i.Category, Ten: i.Name.ToUpperInvariant()))
            .ToHashSet();
        foreach (var m in plan.OtherItems)
        {
            // Matching ignores case, because keys are upper-cased on both sides.
            if (!duocDon.Contains((m.Category, m.Name.ToUpperInvariant()))) continue;
            switch (m.Category)
            {
                case PurgeCategory.TextStyles:
                    Xao(doc.TextStyles.Styles, m.Name, "kiểu chữ");
                    kq.StyleCount++; break;
                case PurgeCategory.DimStyles:
                    Xao(doc.DimStyles.Styles, m.Name, "kiểu kích thước");
                    kq.StyleCount++; break;
                case PurgeCategory.TableStyles:
                    Xao(doc.TableStyles.Styles, m.Name, "kiểu bảng");
                    kq.StyleCount++; break;
                case PurgeCategory.MlineStyles:
                    Xao(doc.MlStyles.Styles, m.Name, "kiểu đa tuyến");
                    kq.StyleCount++; break;
                case PurgeCategory.MultileaderStyles:
                    Xao(doc.MLeaderStyles.Styles, m.Name, "kiểu dẫn nhiều đoạn");
                    kq.StyleCount++; break;
                case PurgeCategory.Linetypes:
                    Xao(doc.Linetypes.Types, m.Name, "kiểu nét");
                    kq.LinetypeCount++; break;
                case PurgeCategory.Groups:
                    Xao(doc.Groups.Groups, m.Name, "nhóm");
                    kq.GroupCount++; break;
            }
        }

        // Xoa cac vat thoa dieu kien theo tung tap, ghi thao tac hoan tac va lam moi chi muc khong gian.
        void Quet(Func<Entity, bool> dieuKien, ref int dem, string nhan)
        {
            // Matches are copied out before anything is removed, so no construct's entity list is
            // modified while it is being enumerated.
            var danhSach = new List<(Construct Tap, Entity E)>();
            foreach (var tap in doc.Constructs)
                foreach (var e in tap.Entities.Where(dieuKien).ToList())
                    danhSach.Add((tap, e));
            // When nothing matches, no operation or message is recorded.
            if (danhSach.Count == 0) return;

            // Removal is batched per construct, one call for each construct that has matches.
            foreach (var tapCon in danhSach.GroupBy(x => x.Tap))
            {
                var list = tapCon.Select(x => x.E).ToList();
                doc.RemoveEntitiesIn(tapCon.Key, list, true);
            }
            // `dem` is passed by ref, which is why the `Extras` counters are fields rather than
            // properties.
            dem += danhSach.Count;
            // The redo action repeats the removal and the undo action restores the same entities
            // to their constructs, each refreshing the spatial index.
            kq.Ops.Add((
                () => { foreach (var g in danhSach.GroupBy(x => x.Tap)) doc.RemoveEntitiesIn(g.Key, g.Select(x => x.E).ToList(), true); doc.InvalidateSpatialIndex(); },
                () => { foreach (var g in danhSach.GroupBy(x => x.Tap)) doc.RestoreEntities(g.Key, g.Select(x => x.E).ToList()); doc.InvalidateSpatialIndex(); }));
            kq.Messages.Add($"Dọn {danhSach.Count} {nhan}.");
            doc.InvalidateSpatialIndex();
        }

        // The entity sweeps run before the orphan sweep, so members they just deleted count as
        // missing from their groups.
        if (plan.ZeroLength) Quet(e => LaDoDaiKhong(e), ref kq.ZeroLengthCount, "vật độ dài 0");
        if (plan.EmptyText) Quet(e => e is CadText t && string.IsNullOrWhiteSpace(t.Content),
            ref kq.EmptyTextCount, "chữ rỗng");
        if (plan.Orphaned)
        {
            // Live ids are gathered after the sweeps above have run.
            var tap = doc.Constructs.SelectMany(c => c.Entities).Select(e => e.Id).ToHashSet();
            foreach (var nhom in doc.Groups.Groups.Values)
            {
                var truoc = nhom.EntityIds.ToList();
                var sau = truoc.Where(tap.Contains).ToList();
                // Groups with no missing members are left untouched and get no operation.
                if (sau.Count == truoc.Count) continue;
                var nhom0 = nhom;
                kq.OrphanedCount += truoc.Count - sau.Count;
                // The group keeps only its surviving ids, in their original order.
                nhom.EntityIds = sau;
                // Both actions assign fresh copies, so a later change to one list does not alter
                // the saved states.
                kq.Ops.Add((() => nhom0.EntityIds = [.. sau], () => nhom0.EntityIds = [.. truoc]));
                kq.Messages.Add($"Dọn dữ liệu mồ côi trong nhóm \"{nhom.Name}\".");
            }
        }
        return kq;

        // Removes one entry from a style, linetype or group table and records how to remove it
        // again and how to put it back.
        void Xao<T>(Dictionary<string, T> kho, string ten, string nhan)
        {
            // A name that is no longer present is skipped without recording an operation.
            if (!kho.TryGetValue(ten, out var gt)) return;
            // Tra khóa theo dạng lưu thật để hoàn tác giữ nguyên chữ thường chữ hoa.
            var khoa = kho.Keys.First(k => Same(k, ten));
            // Removal uses the stored key, so undo restores the entry under its original casing
            // together with its original value.
            kho.Remove(khoa);
            kq.Ops.Add((() => kho.Remove(khoa), () => kho[khoa] = gt));
            kq.Messages.Add($"Dọn {nhan} \"{khoa}\".");
        }
    }

    /// <summary>Thứ đã dọn được từ danh mục. <see cref="Undo"/> chạy <see cref="Ops"/> theo thứ tự ngược.</summary>
    public sealed class Extras
    {
        /// <summary>
        /// Public fields so `ApplyExtras` can pass them by ref into its sweep helper.
        /// </summary>
        public int StyleCount, GroupCount, LinetypeCount,
                   ZeroLengthCount, EmptyTextCount, OrphanedCount;

        /// <summary>
        /// Emptiness is judged by recorded operations, not by the counters.
        /// </summary>
        public bool IsEmpty => Ops.Count == 0;

        public string Summary
        {
            get
            {
                var d = new List<string>();
                if (StyleCount > 0) d.Add($"{StyleCount} style");
                if (LinetypeCount > 0) d.Add($"{LinetypeCount} linetype");
                if (GroupCount > 0) d.Add($"{GroupCount} group");
                if (ZeroLengthCount > 0) d.Add($"{ZeroLengthCount} zero-length");
                if (EmptyTextCount > 0) d.Add($"{EmptyTextCount} empty text");
                if (OrphanedCount > 0) d.Add($"{OrphanedCount} orphaned");
                // Returns "" when nothing was done, otherwise a leading ", " list for appending to
                // another summary. For example, 2 styles and 1 group give ", 2 style, 1 group".
                return d.Count == 0 ? "" : ", " + string.Join(", ", d);
            }
        }

        /// <summary>
        /// Operations are appended after each change has already been made, so `Do` only repeats a
        /// change after `Undo`.
        /// </summary>
        public List<(Action Do, Action Undo)> Ops { get; } = [];
        public List<string> Messages { get; } = [];

        public void Undo()
        {
            // Runs undos from last to first, so later steps are reversed before the steps they
            // came after.
            for (var i = Ops.Count - 1; i >= 0; i--) Ops[i].Undo();
        }

        public void Redo()
        {
            // Replays in recording order, matching the order of the original changes.
            foreach (var o in Ops) o.Do();
        }
    }
}
