using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Nhập/xuất DWG bằng ACadSharp.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // =================================================================
    // Chuyển kiểu: ACadSharp → GalbeLix.Core
    // =================================================================

    /// <summary>
    /// Đa tuyến 2D. Giữ bulge + độ rộng từng đoạn (StartWidths/EndWidths); nếu không đỉnh nào
    /// mang độ rộng > 0 thì dùng độ rộng chung của đa tuyến cho mọi đỉnh. Điểm khung của
    /// đa tuyến spline được loại qua <see cref="DinhHienThi{T}"/>.
    /// </summary>
    private static CadPolyline MapPolyline2D(ACadSharp.Entities.Polyline2D pl, Guid layerId, Guid levelId)
    {
        var verts = DinhHienThi(pl.Flags, pl.Vertices);
        var pts = verts.Select(v => new Vec2(v.Location.X, v.Location.Y)).ToList();
        // A null result means the entity is skipped. Fewer than 2 points cannot form a polyline.
        if (pts.Count < 2) return null!;

        var wIv = verts.Select(v => (v.StartWidth, v.EndWidth)).ToList();
        // Per-vertex widths take precedence. The polyline's own widths are copied to every vertex
        // only when no vertex carries a positive width.
        if (!wIv.Any(w => BeRongHopLe(w.Item1) > 0 || BeRongHopLe(w.Item2) > 0))
            if (BeRongHopLe(pl.StartWidth) > 0 || BeRongHopLe(pl.EndWidth) > 0)
                wIv = wIv.Select(_ => (pl.StartWidth, pl.EndWidth)).ToList();

        var cp = new CadPolyline { IsClosed = pl.IsClosed, Vertices = pts };
        cp.Bulges = DocBulge(verts.Select(v => v.Bulge));
        cp.LinetypeGen = pl.Flags.HasFlag(ACadSharp.Entities.PolylineFlags.ContinuousLinetypePattern);
        cp.LayerId = layerId;
        cp.LevelId = levelId;

        // The common width is passed as 0 because any usable polyline width has already been
        // copied into the pairs above.
        return DocBeRong(cp, 0, wIv);
    }

    /// <summary>
    /// Đỉnh hiển thị của đa tuyến. Với đa tuyến spline, bỏ các điểm khung điều khiển
    /// (<c>SplineFrameControlPoint</c>). Nếu việc bỏ đi còn dưới 2 đỉnh thì giữ tất.
    /// </summary>
    private static List<T> DinhHienThi<T>(ACadSharp.Entities.PolylineFlags co,
        IEnumerable<T> dinh) where T : ACadSharp.Entities.Vertex
    {
        var all = dinh.ToList();
        if (!co.HasFlag(ACadSharp.Entities.PolylineFlags.SplineFit)) return all;
        var hien = all.Where(v => !v.Flags.HasFlag(ACadSharp.Entities.VertexFlags.SplineFrameControlPoint)).ToList();
        // Below 2 shown vertices the frame points are kept, so a spline polyline with only frame
        // points still produces a line.
        return hien.Count >= 2 ? hien : all;
    }

    /// <summary>Độ rộng hợp lệ — dương hữu hạn; nhiễu (âm/NaN) về 0.</summary>
    private static double BeRongHopLe(double w) => double.IsFinite(w) && w > 0 ? w : 0;

    /// <summary>Lấy độ rộng từ cặp giá trị từng đoạn: mọi đoạn bằng nhau → Width đồng nhất;
    /// khác nhau → StartWidths/EndWidths; mọi giá trị 0 → Width chung. <paramref name="dinh"/>
    /// là độ rộng (đầu, cuối) từng đỉnh — mỗi trị được đưa về độ rộng hợp lệ.</summary>
    private static CadPolyline DocBeRong(CadPolyline pl, double chung,
        IReadOnlyList<(double dau, double cuoi)> dinh)
    {
        var dau = dinh.Select(w => BeRongHopLe(w.dau)).ToList();
        var cuoi = dinh.Select(w => BeRongHopLe(w.cuoi)).ToList();
        if (!dau.Any(w => w > 0) && !cuoi.Any(w => w > 0))
        {
            pl.Width = BeRongHopLe(chung);
            return pl;
        }
        // An open polyline's last vertex begins no segment, so its widths are ignored here but
        // still kept in the lists below.
        var dem = pl.IsClosed ? dinh.Count : dinh.Count - 1;
        // The polyline counts as uniform only if every segment's start and end equal the first
        // start width. A taper on any segment, even one the same everywhere, keeps the per-vertex
        // lists.
        if (dem > 0 && Enumerable.Range(0, dem)
            .All(i => Math.Abs(dau[i] - dau[0]) < 1e-12 && Math.Abs(cuoi[i] - dau[0]) < 1e-12))
        {
            pl.Width = dau[0];
            return pl;
        }
        pl.Width = 0;
        pl.StartWidths = dau;
        pl.EndWidths = cuoi;
        return pl;
    }

    /// <summary>Bulge không hữu hạn (NaN/vô hạn) coi là thẳng; mảng toàn thẳng thì không
    /// lưu (trả rỗng).</summary>
    private static List<double> DocBulge(IEnumerable<double> bulge)
    {
        var b = bulge.Select(b => double.IsFinite(b) ? b : 0).ToList();
        // An empty list means "all straight"; consumers must treat it as zero bulge for every
        // segment.
        return b.Any(b => !BulgeArc.IsStraight(b)) ? b : [];
    }

    /// <summary>Đa tuyến 3D chiếu xuống mặt phẳng XY. Điểm khung của đa tuyến spline loại
    /// như đa tuyến 2D — nếu việc bỏ đi còn dưới 2 đỉnh thì giữ tất.</summary>
    private static CadPolyline MapPolyline3D(ACadSharp.Entities.Polyline3D pl, Guid layerId, Guid levelId)
    {
        var verts = DinhHienThi(pl.Flags, pl.Vertices);
        var pts = verts.Select(v => new Vec2(v.Location.X, v.Location.Y)).ToList();
        // Z is dropped; only X and Y survive the projection.
        if (pts.Count < 2) return null!;
        return new CadPolyline { IsClosed = pl.IsClosed, Vertices = pts, LayerId = layerId, LevelId = levelId };
    }

    private static CadHatch MapSolid(ACadSharp.Entities.Solid solid, Guid layerId, Guid levelId)
    {
        var pts = new List<Vec2>
        {
            new(solid.FirstCorner.X, solid.FirstCorner.Y),
            new(solid.SecondCorner.X, solid.SecondCorner.Y),
            new(solid.FourthCorner.X, solid.FourthCorner.Y),
            new(solid.ThirdCorner.X, solid.ThirdCorner.Y)
        };
        // SOLID 3 đỉnh lặp lại đỉnh cuối; CadHatch.Boundary là vòng khép nên bỏ đỉnh lặp.
        while (pts.Count > 3 && Vec2.Distance(pts[^1], pts[^2]) < 1e-9)
            pts.RemoveAt(pts.Count - 1);
        // The corners are taken in boundary order: first, second, fourth, third.
        var h = new CadHatch { Boundary = pts, Pattern = "SOLID", FillOpacity = 255 };
        h.LayerId = layerId; h.LevelId = levelId;
        return h;
    }

    private static CadPolyline MapFace3D(ACadSharp.Entities.Face3D face, Guid layerId, Guid levelId)
    {
        var pts = new List<Vec2>
        {
            new(face.FirstCorner.X, face.FirstCorner.Y),
            new(face.SecondCorner.X, face.SecondCorner.Y),
            new(face.ThirdCorner.X, face.ThirdCorner.Y),
            new(face.FourthCorner.X, face.FourthCorner.Y)
        };
        // 3DFACE 3 đỉnh: corner thứ tư = thứ ba → đỉnh lặp gần nhau; bỏ để vòng 3DFACE = CadPolyline 3 đỉnh.
        while (pts.Count > 3 && Vec2.Distance(pts[^1], pts[^2]) < 1e-9)
            pts.RemoveAt(pts.Count - 1);
        // <3 đỉnh sau khi bỏ đỉnh lặp = 3DFACE suy biến, không dựng nét
        if (pts.Count < 3) return null!;
        var cp = new CadPolyline { IsClosed = true, Vertices = pts };
        cp.LayerId = layerId; cp.LevelId = levelId;
        return cp;
    }

    private static CadAttributeDef MapAttributeDefinition(ACadSharp.Entities.AttributeDefinition attdef, Guid layerId, Guid levelId)
    {
        // Canh lề ngang/dọc và điểm đặt chữ
        var (canhNgang, canhDung, diem) = DocCanhLe(
            attdef.HorizontalAlignment, attdef.VerticalAlignment,
            attdef.InsertPoint, attdef.AlignmentPoint);
        // Đổi canh lề theo cờ lật của chữ
        var (canhLat, canhLatDoc) = DoiCanhTheoCoLat(
            DocCoLat(attdef.Mirror), canhNgang, canhDung);
        var canh = new CadAttributeDef
        {
            Position = diem, Justify = canhLat, VerticalJustify = canhLatDoc,
            Tag = attdef.Tag ?? "",
            Prompt = DichMaCuNeuCanThiet(MaUnicodeChu.GiaiChu(attdef.Prompt), attdef.Style),
            DefaultValue = GiaTriThuocTinh(attdef),
            Height = attdef.Height > 0 ? attdef.Height : CaoChuKetCau,
            RotationDeg = attdef.Rotation * 180 / Math.PI, StyleName = attdef.Style?.Name ?? "",
            // Tỉ lệ ngang + nghiêng + lật của chữ
            WidthFactor = attdef.WidthFactor > 0 ? attdef.WidthFactor : 1,
            Mirror = DocCoLat(attdef.Mirror),
            ObliqueDeg = DocGocNghieng(attdef.ObliqueAngle),
            // Cờ thuộc tính: ẩn/hằng/kiểm tra/đặt sẵn
            Invisible = attdef.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Hidden),
            Constant = attdef.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Constant),
            Verify = attdef.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Verify),
            Preset = attdef.Flags.HasFlag(ACadSharp.Entities.AttributeFlags.Preset),
            MultipleLines = attdef.AttributeType is
                ACadSharp.Entities.AttributeType.MultiLine or ACadSharp.Entities.AttributeType.ConstantMultiLine,
            LayerId = layerId, LevelId = levelId
        };
        return canh;
    }

    private static CadBlockReference MapInsert(ACadSharp.Entities.Insert insert, Guid layerId, Guid levelId)
    {
        // Chèn không có tên khối thì bỏ qua
        var tenBan = insert.Block?.Name;
        // A null return tells the caller to skip this insert.
        if (string.IsNullOrWhiteSpace(tenBan)) return null!;
        // Tỉ lệ lấy trị tuyệt đối; tỉ lệ Y âm → cộng π vào góc xoay
        var tyX = insert.XScale;
        var tyY = insert.YScale;
        var tyLe = Math.Abs(tyX);
        var tyLeY = 1.0;
        // When X is zero, |Y| becomes the uniform scale and TiLeY stays 1.
        if (tyLe < 1e-12) tyLe = Math.Abs(tyY);
        else if (Math.Abs(tyY) > 1e-12) tyLeY = Math.Abs(tyY) / tyLe;   // giữ méo khác-tỉ-lệ ngang X-Y
        var phanChieu = (tyX < 0) != (tyY < 0);   // soi gương khi hai tỉ lệ XY khác dấu
        // A negative Y is expressed as a half turn. Together with the sign test on the line above,
        // this reproduces the same placement using only positive scales.
        var xoay = insert.Rotation + (tyY < 0 ? Math.PI : 0);
        // Méo Z (tỉ lệ chiều cao ≠ ngang); trị Z không hợp lệ → 1.
        var zScaleAc = insert.ZScale;
        // Z scale is stored relative to the absolute X scale. For example, XScale 2 and ZScale 4
        // give TiLeZ 2. A zero, infinite or NaN Z, or a zero base scale, gives 1.
        var tyLeZ = !(tyLe >= 1e-12) || Math.Abs(zScaleAc) <= 1e-12 || !double.IsFinite(zScaleAc) ? 1.0 : zScaleAc / tyLe;
        var chen = new CadBlockReference
        {
            BlockName = tenBan, Insertion = new Vec2(insert.InsertPoint.X, insert.InsertPoint.Y),
            Scale = tyLe, TiLeY = tyLeY, TiLeZ = tyLeZ, RotationRad = xoay, SoiGuong = phanChieu,
            LayerId = layerId, LevelId = levelId
        };
        GhiNhanThuocTinh(chen, insert);
        return chen;
    }

    /// <summary>
    /// Thêm block record cho các khối của bản vẽ chưa có trong tệp DWG trước khi ghi:
    /// • khối thường: một record theo tên khối, thân nạp từ định nghĩa;
    /// • khối khởi dựng: mỗi bộ tham số của chèn có một record riêng (tên theo giá trị tham số,
    ///   xem <see cref="TenBanThe"/>), thân dựng theo tham số đó.
    /// Thân khối được dời thêm gốc khối qua <see cref="VeToaDoGocTep"/>.
    /// </summary>
    private static void EnsureBlockRecords(ACadSharp.CadDocument cad, ProjectDocument doc)
    {
        // Chỉ mục dùng khi chuyển thực thể — dựng một lần cho cả lần xuất.
        var chiSo = AecPlanIndex.Build(doc);

        // Khối thường: tạo record trước, nạp thân sau.
        var thuongThemVao = new List<(ACadSharp.Tables.BlockRecord ghi, BlockDefinition def)>();
        foreach (var (ten, def) in doc.Blocks)
        {
            // A record already present in the file is left untouched, and its body is not
            // rewritten.
            if (cad.BlockRecords.Contains(ten)) continue;  // đã có (từ file gốc)
            var ghiMoi = new ACadSharp.Tables.BlockRecord(ten);
            ghiMoi.BlockEntity.BasePoint = new CSMath.XYZ(def.BasePoint.X, def.BasePoint.Y, 0);
            cad.BlockRecords.Add(ghiMoi);
            thuongThemVao.Add((ghiMoi, def));
        }

        // Khối khởi dựng: mỗi bộ tham số của chèn một record riêng; bỏ qua tên đã có.
        var khoiKhoiDong = new List<(ACadSharp.Tables.BlockRecord ghi, BlockDefinition def, CadBlockReference chen)>();
        foreach (var chen in MoiBanChen(doc))
        {
            if (!doc.Blocks.TryGetValue(chen.BlockName, out var def0) || !def0.LaKhoiDong) continue;
            var ten = TenBanThe(def0, chen);
            // Inserts with identical parameter values map to one name, so only the first creates a
            // record.
            if (cad.BlockRecords.Contains(ten)) continue;  // đã nạp cùng chữ ký
            var ghi = new ACadSharp.Tables.BlockRecord(ten);
            cad.BlockRecords.Add(ghi);
            khoiKhoiDong.Add((ghi, def0, chen));
        }

        // Nạp thân khối thường.
        foreach (var (ghi, def) in thuongThemVao)
        {
            foreach (var veDong in VeToaDoGocTep(def.Entities, def.BasePoint))
                foreach (var ent in ToAcEntities(veDong, doc, cad, chiSo))
                    ghi.Entities.Add(ent);
        }

        // Nạp thân khối khởi dựng theo tham số của chèn.
        foreach (var (ghi, def, chen) in khoiKhoiDong)
        {
            var acBlock2 = ghi.BlockEntity;
            // The base point is set here for parametric records; regular records get it when they
            // are created.
            acBlock2.BasePoint = new CSMath.XYZ(def.BasePoint.X, def.BasePoint.Y, 0);
            // The body is built from this insert's parameter values, so it is correct for every
            // insert that shares the same name.
            foreach (var veDong in VeToaDoGocTep(KhoiDong.ApThamSo(def, chen), def.BasePoint))
                foreach (var ent in ToAcEntities(veDong, doc, cad, chiSo))
                    ghi.Entities.Add(ent);
        }
    }

    /// <summary>Trả bản sao thực thể dời thêm gốc khối; gốc (0,0) thì trả nguyên thực thể.</summary>
    private static IEnumerable<Entity> VeToaDoGocTep(IEnumerable<Entity> vat, Vec2 goc)
    {
        // With a zero origin the original entities are returned rather than copies, so callers
        // must not modify them.
        if (goc.X == 0 && goc.Y == 0) { foreach (var v in vat) yield return v; yield break; }
        foreach (var ve in vat)
        {
            // The entity is cloned so that shifting it does not move the block definition held in
            // the project model.
            var vn = ve.CloneEntity();          // gốc độc lập đối tượng model
            vn.Transform(p => p + goc);   // cộng gốc khối
            yield return vn;
        }
    }

    /// <summary>Dời tại chỗ các thực thể về toạ độ tương đối gốc khối.</summary>
    private static void DoiVeGocKhoi(IEnumerable<Entity> vat, Vec2 goc)
    {
        // The entities are modified in place, and null entries are skipped.
        if (goc.X == 0 && goc.Y == 0) return;
        foreach (var ve in vat)
            ve?.Transform(p => p - goc);  // trừ gốc chung
    }

    /// <summary>Gốc khối đọc từ BasePoint; không hữu hạn thì về (0,0).</summary>
    private static Vec2 DiemGocKhoi(ACadSharp.Tables.BlockRecord ghi)
    {
        var bp = ghi.BlockEntity?.BasePoint ?? CSMath.XYZ.Zero;
        // A base point that is not finite is treated as (0,0) rather than shifting every entity by
        // NaN.
        if (!double.IsFinite(bp.X) || !double.IsFinite(bp.Y)) return default;
        return new Vec2(bp.X, bp.Y);
    }

    #region Hỗ trợ khối — tên theo giá trị, nạp, tham chiếu

    /// <summary>
    /// Tên block theo GIÁ TRỊ tham số — cùng tham số thì cùng tên, tham số đổi → tên đổi.
    /// </summary>
    private static string TenBanThe(BlockDefinition def, CadBlockReference chen)
    {
        var sb = new StringBuilder();
        foreach (var th in def.Parameters)
        {
            // A missing or blank value falls back to the default, so such an insert shares a
            // record with one that states the default explicitly.
            var gt = chen.ParameterValues.TryGetValue(th.Name, out var s) && !string.IsNullOrWhiteSpace(s)
                ? s : th.DefaultValue;
            // The unit separator keeps "a=1" + "b=2" from hashing the same as a value that itself
            // contains "=" or the next name.
            sb.Append(th.Name).Append('=').Append(gt).Append('\u001f');
        }
        var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // The name is the block name, "$K", then the first 4 bytes of a SHA-256 of the parameter
        // text as 8 hex digits. Equal parameter values always give the same name. Parameters are
        // hashed in def.Parameters order, so reordering them renames every record.
        return def.Name + "$K" + Convert.ToHexString(hash, 0, 4);
    }

    /// <summary>Tên ghi của chèn đã ghi (khởi dựng → tên theo giá trị).</summary>
    private static string? TenBanGhiCuaChen(ACadSharp.CadDocument cad, ProjectDocument doc, CadBlockReference chen)
    {
        if (doc.Blocks.TryGetValue(chen.BlockName, out var def) && def.LaKhoiDong)
        {
            var k = TenBanThe(def, chen);
            // If no value-based record was written, the lookup falls back to the plain block name.
            if (cad.BlockRecords.Contains(k)) return k;
        }
        // Null means neither the value-based record nor the plain-name record exists.
        return cad.BlockRecords.Contains(chen.BlockName) ? chen.BlockName : null;
    }

    /// <summary>Mọi chèn trong model space + mọi khối (lồng qua Array).</summary>
    private static IEnumerable<CadBlockReference> MoiBanChen(ProjectDocument doc)
    {
        foreach (var ent in doc.ModelEntities)
            foreach (var c in BanChenTrong(ent)) yield return c;
        foreach (var def in doc.Blocks.Values)
            foreach (var ent in def.Entities)
                foreach (var c in BanChenTrong(ent)) yield return c;
    }

    private static IEnumerable<CadBlockReference> BanChenTrong(Entity ent)
    {
        switch (ent)
        {
            case CadBlockReference c:
                yield return c;
                yield break;
            case CadArray mang:
                // Array members are searched recursively, so inserts nested in arrays are found
                // too. Other entity types yield nothing.
                foreach (var con in mang.Members())
                    foreach (var c in BanChenTrong(con)) yield return c;
                yield break;
        }
    }

    /// <summary>Từ các khối ứng viên, loại những khối còn được tham chiếu bởi chèn đã giữ hoặc
    /// bởi INSERT trong block record ngoài model space; trả phần còn lại, rỗng thì null.</summary>
    private static HashSet<string>? KhoiChiCuaBong(ACadSharp.CadDocument cad,
        HashSet<string> khoiCuaBong, List<Entity> daGiu)
    {
        // An empty candidate set returns at once without scanning the records.
        if (khoiCuaBong.Count == 0) return null;
        var giu = new HashSet<string>(daGiu.OfType<CadBlockReference>().Select(c => c.BlockName),
            StringComparer.OrdinalIgnoreCase);
        foreach (var record in cad.BlockRecords)
        {
            // Model-space inserts are skipped; only references from other block records, and from
            // inserts already kept, protect a block.
            if (string.Equals(record.Name, ACadSharp.Tables.BlockRecord.ModelSpaceName,
                    StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var ent in record.Entities.OfType<ACadSharp.Entities.Insert>())
            {
                var tham = ent.Block?.Name;
                if (tham != null) giu.Add(tham);
            }
        }
        // The passed-in set is modified and returned, not copied.
        khoiCuaBong.ExceptWith(giu);
        // Null, not an empty set, signals that nothing is left to remove.
        return khoiCuaBong.Count == 0 ? null : khoiCuaBong;
    }

    #endregion
}
