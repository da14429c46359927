using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Standards;

/// <summary>
/// Đối soát bản vẽ. So hai phiên bản của MỘT bản vẽ và liệt kê đúng gì
/// được thêm, bớt, đổi.
/// </summary>
/// <remarks>
/// <para><b>Hai bậc ghép</b>:
/// (1) <c>Id</c> còn đấy → ghép ngay, không suy luận;
/// (2) còn lại, vân tay hình học <b>y nguyên</b> → ghép theo nghĩa đen.
/// Cái nào rơi cả 2 → Thêm / Bớt.</para>
/// <para>Lớp và tầng là một phần thuộc tính so sánh của mỗi hình.</para>
/// </remarks>
public static class DrawingComparer
{
    // ------------------------------------------------------------------ ảnh chụp
    private sealed record Snapshot(
        Entity Entity,
        string ConstructName,
        string LayerName,
        string Geometry,
        IReadOnlyList<(string Label, string Value)> Attributes);

    // ------------------------------------------------------------------ build

    /// <summary>So hai bản vẽ. <paramref name="cu"/> là gốc, <paramref name="moi"/> là sau chỉnh.</summary>
    public static DrawingDiff Compare(ProjectDocument cu, ProjectDocument moi)
    {
        // Both documents are flattened into snapshots once, with fingerprints and attributes
        // computed up front for both matching stages.
        var truoc = Chup(cu);
        var sau = Chup(moi);
        var diff = new DrawingDiff();

        var poolTruoc = truoc.Select(s => s).ToList();
        var poolSau = sau.Select(s => s).ToList();

        // bậc 1: còn danh tính thì nó chính là nó.
        var idCu = new Dictionary<Guid, Snapshot>();
        foreach (var s in poolSau)
            idCu.TryAdd(s.Entity.Id, s);

        var daGhepPhai = new HashSet<Guid>();
        var chuaGhepTruoc = new List<Snapshot>();
        foreach (var goc in poolTruoc)
        {
            // Pairs by Id only if that new snapshot is still free. When several new entities share
            // an Id, TryAdd keeps only the first, and a repeated old Id falls through to the
            // geometry stage.
            if (idCu.TryGetValue(goc.Entity.Id, out var ung) && daGhepPhai.Add(ung.Entity.Id))
            {
                diff.MatchedByIdentity++;
                GhiCap(diff, goc, ung, MatchBasis.Identity);
                continue;
            }
            chuaGhepTruoc.Add(goc);
        }

        // hình gc còn lại → pool tạm sau bậc 1.
        var poolGoc = chuaGhepTruoc;

        // hình dm còn lại; lọc id đã ghép khỏi poolSau.
        var poolSauCon = poolSau.Where(s => !daGhepPhai.Contains(s.Entity.Id)).ToList();

        // bậc 2: vân tay hình học y nguyên.
        var fpSau = new Dictionary<string, Queue<Snapshot>>(StringComparer.Ordinal);
        foreach (var s in poolSauCon)
        {
            // Snapshots with identical fingerprints wait in a queue, so duplicates pair one-to-one
            // in document order instead of all landing on one match.
            if (!fpSau.TryGetValue(s.Geometry, out var q)) fpSau[s.Geometry] = q = new Queue<Snapshot>();
            q.Enqueue(s);
        }

        var chuaGhepGoc = new List<Snapshot>();
        var daGhepPhai2 = new HashSet<Guid>();
        foreach (var goc in poolGoc)
        {
            // An empty queue means every new shape with this fingerprint is already taken, so the
            // old shape is reported as removed.
            if (fpSau.TryGetValue(goc.Geometry, out var q) && q.Count > 0)
            {
                var ung = q.Dequeue();
                daGhepPhai2.Add(ung.Entity.Id);
                diff.MatchedByGeometry++;
                GhiCap(diff, goc, ung, MatchBasis.Geometry);
            }
            else chuaGhepGoc.Add(goc);
        }

        // phần goc không được ghép: bớt.
        foreach (var goc in chuaGhepGoc)
            diff.Removed.Add(new DrawingDiffItem(
                DiffKind.Removed, goc.Entity.EntityType, goc.LayerName, goc.ConstructName,
                NewId: Guid.Empty, OldId: goc.Entity.Id,
                MatchBasis.None, Array.Empty<string>()));

        foreach (var ung in poolSauCon)
        {
            // Only shapes taken in stage 2 are skipped. Stage-1 matches were already filtered out
            // of poolSauCon.
            if (daGhepPhai2.Contains(ung.Entity.Id)) continue;
            diff.Added.Add(new DrawingDiffItem(
                DiffKind.Added, ung.Entity.EntityType, ung.LayerName, ung.ConstructName,
                NewId: ung.Entity.Id, OldId: Guid.Empty,
                MatchBasis.None, Array.Empty<string>()));
        }

        SoDinhNghiaKhoi(cu, moi, diff);

        return diff;
    }

    // ------------------------------------------------------------------ định nghĩa khối

    /// <summary>
    /// Đối soát ĐỊNH NGHĨA khối: so <see cref="ProjectDocument.Blocks"/>
    /// của hai bản vẽ — khối mới, khối đã mất, hoặc ruột khối đã đổi.
    /// </summary>
    private static void SoDinhNghiaKhoi(ProjectDocument cu, ProjectDocument moi, DrawingDiff diff)
    {
        // Fingerprints are sorted before joining, so reordering a block's entities does not count
        // as a change. Only geometry is compared; attributes inside the block are not.
        static string Dau(Entities.BlockDefinition g)
            => string.Join("|", g.Entities.Where(h => h != null).Select(EntityFingerprint.Geometry).OrderBy(s => s, StringComparer.Ordinal));

        // Block names are merged case-insensitively, so a name differing only in case is checked
        // once.
        foreach (var ten in cu.Blocks.Keys.Concat(moi.Blocks.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var maCu = cu.Blocks.TryGetValue(ten, out var g1);
            var maMoi = moi.Blocks.TryGetValue(ten, out var g2);
            switch (maCu, maMoi)
            {
                case (false, true):
                    diff.BlockDefinitionChanges.Add((ten, $"định nghĩa mới ({g2!.Entities.Count} hình)"));
                    break;
                case (true, false):
                    diff.BlockDefinitionChanges.Add((ten, $"định nghĩa đã mất ({g1!.Entities.Count} hình)"));
                    break;
                // Both sides are present, but it is reported only when the geometry signature
                // differs. An unchanged definition adds nothing.
                case (true, true) when !string.Equals(Dau(g1!), Dau(g2!), StringComparison.Ordinal):
                    diff.BlockDefinitionChanges.Add((ten, $"ruột khối đã đổi ({g1!.Entities.Count} → {g2!.Entities.Count} hình)"));
                    break;
            }
        }
    }

    private static void GhiCap(DrawingDiff diff, Snapshot goc, Snapshot ung, MatchBasis basis)
    {
        var dong = new List<string>();

        // A geometry match always has equal fingerprints, so this line appears only for identity
        // matches whose shape moved or was redrawn.
        if (!string.Equals(goc.Geometry, ung.Geometry, StringComparison.Ordinal))
            dong.Add("hình học đổi");

        // Labels are unique within one Attributes list, so ToDictionary cannot hit a duplicate key
        // here.
        var attrGoc = goc.Attributes.ToDictionary(a => a.Label, a => a.Value);
        foreach (var (label, giaTri) in ung.Attributes)
        {
            if (!attrGoc.TryGetValue(label, out var cu))           { dong.Add($"{label}: (không có) → {giaTri}"); continue; }
            if (!string.Equals(cu, giaTri, StringComparison.Ordinal)) dong.Add($"{label}: {cu} → {giaTri}");
        }
        // This second pass catches labels present before but missing now, such as a width or
        // mirror entry that only appears for non-default values.
        foreach (var (label, _) in goc.Attributes)
            if (!ung.Attributes.Any(a => a.Label == label)) dong.Add($"{label}: {attrGoc[label]} → (không có)");

        // Pairs whose geometry and every attribute are equal are only counted, not listed, so
        // Changed holds just real edits.
        if (dong.Count == 0)
        {
            diff.UnchangedCount++;
            return;
        }

        diff.Changed.Add(new DrawingDiffItem(
            DiffKind.Changed, ung.Entity.EntityType, ung.LayerName, ung.ConstructName,
            NewId: ung.Entity.Id, OldId: goc.Entity.Id, basis, dong));
    }

    private static List<Snapshot> Chup(ProjectDocument doc)
    {
        var ds = new List<Snapshot>();
        foreach (var construct in doc.Constructs)
            foreach (var e in construct.Entities)
            {
                // Null entries are skipped, so they are never reported as added or removed.
                if (e is null) continue;
                // A missing layer gets a fixed placeholder name, so snapshots are still built and
                // compared.
                var tenLop = EntityFingerprint.LayerNameOf(doc, e.LayerId);
                var thuocTinh = EntityFingerprint.Attributes(e, tenLop, construct.Name);
                ds.Add(new Snapshot(e, construct.Name, tenLop, EntityFingerprint.Geometry(e), thuocTinh));
            }
        return ds;
    }
}

/// <summary>
/// Chữ ký của một thực thể — dùng để ghép giữa hai phiên bản và so thuộc tính.
/// </summary>
/// <remarks>
/// Dùng kiểu + tọa độ (đỉnh + bán kính), tọa độ làm tròn
/// <see cref="SoLeToaDo"/> chữ số.
/// </remarks>
public static class EntityFingerprint
{
    /// <summary>Chữ số giữ lại khi làm tròn tọa độ.</summary>
    public const int SoLeToaDo = 2;

    /// <summary>Chuỗi đã làm tròn — bỏ chữ số 0 vô nghĩa, `0` thay `0,0`.</summary>
    public static string Num(double value)
    {
        // Rounds to SoLeToaDo places, then trims trailing zeros. For example, 2.346 gives "2.35",
        // 3.10 gives "3.1" and -0.004 gives "0". Invariant culture keeps the dot separator
        // whatever the machine locale.
        var tran = System.Math.Round(value, SoLeToaDo, System.MidpointRounding.AwayFromZero);
        // Without this, a tiny negative value would print as "-0" and fail to match "0".
        if (tran == 0) tran = 0; // bỏ dấu -0 sinh ra do làm tròn
        return tran.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string P(Vec2 v) => Num(v.X) + "," + Num(v.Y);

    /// <summary>Vân tay hình học: hình + vị trí.</summary>
    public static string Geometry(Entity e) => e switch
    {
        CadLine l       => "LN:" + P(l.Start) + ";" + P(l.End),
        CadArc a        => $"AR:{P(a.Start)};{P(a.Mid)};{P(a.End)}",
        CadCircle c     => "CI:" + P(c.Center) + ";" + Num(c.Radius),
        CadPoint pt     => "PT:" + P(pt.Position),
        CadPolyline pl  => "PL:" + (pl.IsClosed ? "k;" : "h;")
                           + string.Join(";", pl.Vertices.Select(P))
                           + "|" + string.Join(";", pl.Bulges.Select(b => System.Math.Round(b, 6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture))),
        CadEllipse el   => el.IsFull
            ? $"EL:{P(el.Center)};{P(el.MajorAxisEnd)};{Num(el.MinorRadius)}"
            : $"EL:{P(el.Center)};{P(el.MajorAxisEnd)};{Num(el.MinorRadius)};{Num(CadEllipse.ChuanHoaThamSo(el.StartParam))};{Num(el.Sweep)}",
        CadText t       => "TX:" + P(t.Position),
        _               => Fallback(e),
    };

    private static string Fallback(Entity e)
    {
        var snaps = e.GetSnapPoints().ToList();
        // Snap points are joined in the order the entity returns them, so the same points in
        // another order give a different fingerprint.
        if (snaps.Count > 0)
            return e.EntityType + ":" + string.Join(";", snaps.Select(P));
        if (e.TryGetBounds(out var lo, out var hi))
            return $"{e.EntityType}#{P(lo)};{P(hi)}";
        // With neither snap points nor bounds, every entity of this type gets the same fingerprint
        // and pairs in queue order.
        return e.EntityType + "#";
    }

    /// <summary>
    /// Thuộc tính trông thấy có thể đổi mà hình học vẫn y nguyên.
    /// </summary>
    public static IReadOnlyList<(string Label, string Value)> Attributes(Entity e, string layerName, string constructName)
    {
        var dong = new List<(string Label, string Value)>
        {
            ("lớp", layerName),
            ("tầng", constructName),
            ("màu", e.ColorIndex == 256 ? "theo lớp" : e.ColorIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("kiểu nét", string.IsNullOrEmpty(e.LinetypeName) ? "Continuous" : e.LinetypeName),
            ("bề dày nét", Num(e.LineweightMm)),
            ("độ trong", e.Transparency.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("giai đoạn", e.PhaseName),
            ("ẩn", e.IsHidden ? "có" : "không"),
        };
        if (e.TransparencyMode != TransparencyMode.Legacy)
            dong.Add(("kiểu trong suốt", e.TransparencyMode.ToString()));

        if (e is CadBlockReference kh)
        {
            dong.Add(("khối", kh.BlockName));
            dong.Add(("tỉ lệ khối", Num(kh.Scale)));
            // Y and Z scales are listed only when they differ from 1, so entries for ordinary
            // uniform blocks stay the same.
            if (System.Math.Abs(kh.TiLeY - 1.0) > 1e-12) dong.Add(("tỉ lệ Y khối", Num(kh.TiLeY)));
            if (System.Math.Abs(kh.TiLeZ - 1.0) > 1e-12) dong.Add(("tỉ lệ Z khối", Num(kh.TiLeZ)));
            dong.Add(("góc khối", Num(kh.RotationRad)));
        }

        if (e is CadText ch)
        {
            dong.Add(("nội dung", ch.Content));
            dong.Add(("cao chữ", Num(ch.Height)));
            dong.Add(("kiểu chữ", string.IsNullOrEmpty(ch.StyleName) ? "(mặc định)" : ch.StyleName));
            dong.Add(("góc chữ", Num(ch.RotationDeg)));
            dong.Add(("canh lề", TextJustifyCode.Of(ch.Justify, ch.VerticalJustify)));
            // The width factor is omitted at its default of 1, within 1e-9.
            if (System.Math.Abs(ch.WidthFactor - 1.0) > 1e-9) dong.Add(("hệ số rộng", Num(ch.WidthFactor)));
            if (ch.Mirror != TextMirror.None) dong.Add(("lật chữ", ch.Mirror.ToString()));
        }

        if (e is CadHatch to)
        {
            dong.Add(("mẫu tô", to.Pattern));
            dong.Add(("tỉ lệ mẫu", Num(to.PatternScale)));
            dong.Add(("góc mẫu", Num(to.PatternAngleDeg)));
        }

        if (e is CadPolyline plg)
        {
            if (plg.LinetypeGen) dong.Add(("nét qua đỉnh", "bật"));
        }

        if (e is CadPolyline pw)
        {
            // Width entries appear only for polylines that have a nonzero width or per-segment
            // widths.
            if (System.Math.Abs(pw.Width) > 1e-9 || pw.StartWidths.Count > 0 || pw.EndWidths.Count > 0)
            {
                dong.Add(("bề rộng", Num(pw.Width)));
                if (pw.StartWidths.Count > 0 || pw.EndWidths.Count > 0)
                {
                    // A shorter width list is padded with the global Width. For example, two start
                    // widths, three end widths and Width 0.5 give three segments, the third
                    // starting at "0.5".
                    var soDoan = System.Math.Max(pw.StartWidths.Count, pw.EndWidths.Count);
                    dong.Add(("bề rộng từng đoạn", string.Join(";", Enumerable.Range(0, soDoan).Select(i =>
                        Num(i < pw.StartWidths.Count ? pw.StartWidths[i] : pw.Width) + "→"
                        + Num(i < pw.EndWidths.Count ? pw.EndWidths[i] : pw.Width)))));
                }
            }
        }

        if (e is CadDimension ld)
        {
            dong.Add(("chữ đè", ld.TextOverride ?? "(không)"));
            dong.Add(("kiểu kích thước", string.IsNullOrEmpty(ld.StyleName) ? "(mặc định)" : ld.StyleName));
            if (ld.IsAngular)
                dong.Add(("góc bù", ld.IsReflex ? "có" : "không"));
        }

        return dong;
    }

    /// <summary>Khoá ghép: tên thuộc tính + giá trị.</summary>
    public static string AttributeKey(IReadOnlyList<(string Label, string Value)> attrs)
        => string.Join("|", attrs.Select(a => a.Label + "=" + a.Value));

    public static string LayerNameOf(ProjectDocument doc, Guid layerId)
        => doc.Layers.FirstOrDefault(l => l.Id == layerId)?.Name ?? "(không rõ lớp)";
}
