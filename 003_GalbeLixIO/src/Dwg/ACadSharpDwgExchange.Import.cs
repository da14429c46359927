/*
 * Reads a DXF or DWG file through ACadSharp into an open ProjectDocument and returns the
 * external-reference entities it created. The main import method clears the document's warnings
 * and merges linetypes, layers, text, dimension and table styles. It then walks model space: xref
 * inserts become CadXref, tables are converted, and other entities go through MapAcEntity. Any
 * entity whose geometry fingerprint matches one listed in the side-car beside the drawing is
 * dropped, and the side-car's objects are applied to the document instead. Block definitions,
 * attributes and dynamic blocks are handled after the entity walk and before the collected
 * entities are added to the document. Anything not imported is reported as a text line in
 * doc.ImportWarnings.
 */
using System.IO.Compression;
using System.Text.Json;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>
    /// The order is significant. Dependent linetypes are renamed before the layer loop, and the
    /// layer loop passes linetype names through the same TenPhuThuocTuTep, so layers point at the
    /// renamed linetypes. Entities are collected in a local list and only added to the document
    /// after block definitions and ChuyenKhoiDong have run.
    /// </summary>
    private List<CadXref> NhapVaoCauKienDangMo(ProjectDocument doc, string path, StyleLibrary? styles)
    {
        // Warnings left from an earlier import into the same document are dropped, so the list
        // describes only this file.
        doc.ImportWarnings.Clear();
            // This is kept in an instance field before any layer name is translated, so later
            // steps of this call can use it. It is null when no side-car is found.
            _tenLopGocLucNhap = AecSideCar.TryLoadBesideDwg(path)?.TenLopGoc;
        var dwgExt = Path.GetExtension(path).ToLowerInvariant();
        // DXF: đọc từ bản sao trung gian đã giải mã ký tự ngoài BMP; side-car vẫn đọc từ `path` gốc.
        string? dxfReadPath = dwgExt == ".dxf" ? GiaiMaKyTuNgoaiBmpTrongDxf(path) : null;
        // For DXF, a temporary copy may be read instead of the original file. The finally block
        // deletes that copy even when the reader throws. If no copy was made, the original path is
        // read.
        CadDocument acDoc;
        try
        {
            acDoc = dwgExt == ".dxf"
                ? DxfReader.Read(dxfReadPath ?? path)
                : DwgReader.Read(path);
        }
        finally
        {
            if (dxfReadPath != null && File.Exists(dxfReadPath))
                File.Delete(dxfReadPath);
        }
        // This is true for every extension other than ".dxf", not only ".dwg". It is passed on to
        // MapAcEntity and to the block steps.
        bool dongNhapDwg = dwgExt != ".dxf";
            // This is read from the original DXF path, not from the temporary copy, which has
            // already been deleted at this point.
            _kieuDaoDxfLucNhap = dwgExt == ".dxf" ? DocKieuDaoDxf(path) : null;

        var layerColorById = System.Linq.Enumerable.ToDictionary(ProjectDocument.CreateDefaultLayers(), l => l.Name, l => l.ColorIndex, System.StringComparer.OrdinalIgnoreCase);
        var xrefTrongTep = DocXrefTrongTep(acDoc);
        NhapKieuNet(doc, acDoc);
        DoiTenKieuNetPhuThuoc(doc, acDoc, xrefTrongTep);
        foreach (var layer in acDoc.Layers)
        {
            string tenLop = TenPhuThuocTuTep(TenLopTuTep(layer.Name), xrefTrongTep);
            var existing = System.Linq.Enumerable.FirstOrDefault(doc.Layers, l => string.Equals(l.Name, tenLop, StringComparison.OrdinalIgnoreCase));
            // acGoc is true for a layer that does not exist yet, or for an existing default-named
            // layer whose colour is still the default. For example, an existing "0" layer whose
            // colour was changed gives false, so the file's linetype, colour and state are not
            // applied to it. An existing layer outside the default list also gives false. The
            // lineweight is still applied in every case, provided it is positive.
            bool acGoc = existing is null || (layerColorById.TryGetValue(existing.Name, out int mauMd) && existing.ColorIndex == mauMd);
            var x = doc.GetOrCreateLayer(tenLop);
            double lwArch = FromAcLineweightMm(layer.LineWeight);
            if (lwArch > 0) x.LineweightMm = lwArch;
            if (acGoc) // bảng màu/kiểu nét chỉ hỏi khi lớp chưa đổi (xem DocTrangThaiLop)
            {
                if (!string.IsNullOrWhiteSpace(layer.LineType?.Name)) x.Linetype = TenPhuThuocTuTep(layer.LineType!.Name, xrefTrongTep);
                // A plain (non-true-colour) index from −255 to −1 is negated before conversion, so
                // −5 is read as colour 5.
                int fa = FromAcColor(layer.Color.Index < 0 && !layer.Color.IsTrueColor && layer.Color.Index > -256 ? new Color((short)(-layer.Color.Index)) : layer.Color);
                // Only a converted index from 1 to ToiDaChuoiXData replaces the layer colour; any
                // other value leaves the layer's colour as it was.
                if (fa >= 1 && fa <= ToiDaChuoiXData) x.ColorIndex = fa;
                if (layer.Color.IsTrueColor) x.TrueColorRgb = RgbCua(layer.Color);
                DocTrangThaiLop(layer, x);
            }
        }
        ImportTextStyles(doc, acDoc);
        ImportDimStyles(doc, acDoc);
        NhapKieuBang(doc, acDoc, doc.ImportWarnings);
        // ngonVanTay counts each normalised fingerprint. A line listed twice in the side-car
        // therefore lets two matching DXF lines be dropped, and a third identical line is kept.
        var side = AecSideCar.TryLoadBesideDwg(path);
        var ngonVanTay = new Dictionary<string, int>(StringComparer.Ordinal); // side-car
        foreach (string fp in side?.GeometryFingerprints ?? new List<string>())
        {
            string ck = ChuanAmKhong(fp); ngonVanTay[ck] = ngonVanTay.TryGetValue(ck, out int dd) ? dd + 1 : 1;
        }

        var ents = new List<GalbeLix.Core.Entities.Entity>();
        var ke = new Dictionary<string, int>(StringComparer.Ordinal);
        int goDoiCho = 0; // side-car
        var insetAn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var khoiChiCuaBong = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var dsXrefGoc = new List<CadXref>();
        foreach (ACadSharp.Entities.Entity ent in acDoc.Entities)
        {
            // Only an insert whose block is an xref and which is listed in the file's xref table
            // becomes a CadXref. Any other insert falls through to the ordinary mapping.
            if (ent is ACadSharp.Entities.Insert ins && ins.Block is ACadSharp.Tables.BlockRecord blk && LaKhoiXref(blk) && xrefTrongTep.TryGetValue(blk.Name, out var xr)) // tham chiếu ngoài
            {
                var lay = doc.GetOrCreateLayer(TenLopTuTep(ins.Layer?.Name));
                CadXref xrefNhap = MapXrefInsert(ins, xr, lay.Id, doc.ActiveLevelId, doc);
                ents.Add(xrefNhap);
                dsXrefGoc.Add(xrefNhap);
                    continue;
            }
            if (ngonVanTay.Count > 0)
            {
                // Each match uses up one count, through the decrement below. Entities that have no
                // fingerprint (null) are never dropped here.
                string? fp = Fingerprint(ent);
                if (fp != null && ngonVanTay.TryGetValue(fp, out int df) && df > 0)
                {
                    ngonVanTay[fp] = df - 1; goDoiCho++;
                    // Dropped inserts of prefixed blocks are remembered, so KhoiChiCuaBong can
                    // decide which of their definitions to skip.
                    if (ent is ACadSharp.Entities.Insert dup && dup.Block?.Name is string { } balaMau
                        && balaMau.StartsWith(TienToKhoiCoDien, StringComparison.Ordinal))
                        khoiChiCuaBong.Add(balaMau);
                    continue;
                }
            }
            // Shapes that LaHinhPhuCuaBang claims for a table are skipped silently and are not
            // counted as unread.
            if (LaHinhPhuCuaBang(ent)) continue;
            var layer = doc.GetOrCreateLayer(TenLopTuTep(ent.Layer?.Name));
            // NhapBang is tried first. The NhapBangKhach fallback applies only to a TableEntity.
            var eleTable = NhapBang(ent, acDoc, layer.Id, doc.ActiveLevelId, doc.ImportWarnings) ?? (ent is TableEntity te ? NhapBangKhach(te, layer.Id, doc.ActiveLevelId) : null);
            if (eleTable is not null)
            {
                if (ent is TableEntity { Block: { } kb } && kb.Name is { } kn) insetAn.Add(kn);
                ents.Add(eleTable);
                    continue;
            }
            var e = MapAcEntity(ent, layer.Id, doc.ActiveLevelId, dongNhapDwg);
            // Anything MapAcEntity returns null for is counted per kind name for the summary
            // warning near the end.
            if (e != null) ents.Add(e); else { var kind = AcEntityKindName(ent); ke[kind] = ke.TryGetValue(kind, out int dk) ? dk + 1 : 1; }
        }
        // KhoiChiCuaBong may return null. The case-insensitive set is only created when there are
        // table blocks to add.
        var khoiBoQua = KhoiChiCuaBong(acDoc, khoiChiCuaBong, ents);
        if (insetAn.Count > 0) (khoiBoQua ??= new(StringComparer.OrdinalIgnoreCase)).UnionWith(insetAn);
        ImportBlockDefinitions(doc, acDoc, ke, dongNhapDwg, khoiBoQua);
        // The counter is reset so the warning below counts only the attributes NhapThuocTinh
        // processes in this import.
        _soTheTrung = 0;
        int theKhong = NhapThuocTinh(doc);
        if (_soTheTrung > 0) doc.ImportWarnings.Add($"{_soTheTrung} thuộc tính trùng thẻ với thuộc tính khác trên cùng bản chèn — giữ dưới tên \"THẺ#2\"… " +
            "để ghi lại tệp không mất, nhưng chưa vẽ ra màn hình.");
        if (theKhong > 0) doc.ImportWarnings.Add($"{theKhong} giá trị thuộc tính không có khai báo cùng thẻ trong định nghĩa khối — đã giữ giá trị " +
            "(xem được bằng lệnh sửa thuộc tính) nhưng chưa vẽ ra được vì không có vị trí mẫu.");
        ChuyenKhoiDong(doc, acDoc, ents, dongNhapDwg);
        // Nhớ đơn vị chèn của bản vẽ nguồn (trả lại khi ghi, xem TraLaiDonViNguon).
        doc.DonViChenNguon = acDoc.Header?.InsUnits is { } _dvn ? (int?)Convert.ToInt32(_dvn) : null;
        // Only a warning is produced and no coordinates are scaled. For example, InsUnits = Meters
        // gives 1000, and the message suggests SCALE 1000; Inches gives 25.4.
        double tiLeDon = UnitScaleToMm(acDoc, out string tenDon);
        if (Math.Abs(tiLeDon - 1.0) > 1e-9)
            doc.ImportWarnings.Add($"Bản vẽ ghi đơn vị {tenDon} — giữ NGUYÊN số đo như tệp gốc, không quy đổi. " +
                $"Nếu bản vẽ thật sự vẽ bằng {tenDon} và bạn muốn làm việc theo mm thì chọn hết rồi " +
                $"SCALE với hệ số {tiLeDon.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)}.");
        foreach (var k in ents)
            doc.AddEntity(k);
        ApTiLeChuGiaiLucNhap(doc);
        // Runs after every entity has been added, so dimensions can find the geometry they refer
        // to.
        DimAssociation.Refresh(doc);
        // Xref visibility and path handling run only when the file declares at least one xref.
        if (xrefTrongTep.Count > 0)
        {
            doc.VisRetain = acDoc.Header?.RetainXRefDependentVisibilitySettings ?? doc.VisRetain;
            GocDuongDanXref(doc, path, dsXrefGoc); // chính bản vẽ được mở/nhập
        }
        doc.KhungNhinLuu = DocKhungNhinLuu(acDoc);
        // Uses the caller's styles when given; otherwise it falls back to the session styles,
        // which may add warnings.
        side?.ApplyToDocument(doc, styles ?? AecSideCar.TrySessionStyles(doc.ImportWarnings));
        if (ke.Count > 0)
        {
            // Sorted by count, largest first. For example, ke = {SPLINE:3, OLE2FRAME:1} gives "Bỏ
            // qua 4 …: SPLINE×3, OLE2FRAME×1".
            string tomTat = string.Join(", ", ke.OrderByDescending((KeyValuePair<string, int> kv) => kv.Value).Select(kv => $"{kv.Key}×{kv.Value}"));
            doc.ImportWarnings.Add($"Bỏ qua {ke.Values.Sum()} đối tượng chưa đọc được: {tomTat}.");
        }
        CanhBaoHinhNamTrongLayout(doc, acDoc);
        if (goDoiCho > 0) doc.ImportWarnings.Add($"Gộp {goDoiCho} nét hình học trùng với đối tượng AEC trong side-car (không nhân đôi).");
        // The xrefs are already in the document either way. The caller gets them back only when
        // NapThamChieuNgoai is set; otherwise it gets an empty list.
        return NapThamChieuNgoai ? dsXrefGoc : new List<CadXref>();
    }

    private static void CanhBaoHinhNamTrongLayout(ProjectDocument doc, CadDocument cad)
    {
        // Đếm đối tượng nằm trong từng layout (bỏ qua model space) để cảnh báo phần chưa nhập.
        var noiCo = new List<(string Ten, int So)>();
        foreach (var layout in cad.Layouts)
        {
            var block = layout.AssociatedBlock;
            // Model space is recognised either by object reference or by its block name, so
            // neither form is counted as a layout.
            if (block is null || block == cad.ModelSpace
                || string.Equals(block.Name, "*Model_Space", StringComparison.OrdinalIgnoreCase)) continue;
            int so = block.Entities.Count(e => e is not ACadSharp.Entities.Viewport); // viewport = ống kính, mọi bản vẽ đều có: không tính
            // A layout containing only viewports is not reported. For example, two paper layouts
            // holding 5 and 0 other entities produce "'A1'×5".
            if (so > 0) noiCo.Add((layout.Name, so));
        }
        if (noiCo.Count == 0) return;
        string tom = string.Join(", ", noiCo.OrderByDescending(x => x.So).Select(x => $"'{x.Ten}'×{x.So}"));
        doc.ImportWarnings.Add($"Tệp còn {noiCo.Sum(x => x.So)} đối tượng nằm trong layout ({tom}) — ZalleTia " +
            "hiện chỉ nhập phần model space, nên phần trong layout chưa mang về được. Muốn lấy thì mở tệp " +
            "bằng phần mềm gốc, chép hình sang model space rồi lưu lại.");
    }

    // Tên loại hiển thị/lưu cho thực thể bị bỏ qua: tên ObjectName đầy đủ nếu có, không thì rút gọn tên kiểu CLR (ACadSharp.Entities.Ole2Frame → Ole2Frame)
    private static string AcEntityKindName(ACadSharp.Entities.Entity ent)
    {
        // Falls back to the CLR type name when the entity has no ObjectName.
        if (!string.IsNullOrWhiteSpace(ent.ObjectName)) return ent.ObjectName;
        return ent.GetType().Name;
    }

    // Đối tượng dựng bằng tiện ích AEC GalbeLix (tường/cửa/cột/tầng…) — đường round-trip riêng.
    private static bool IsAecEntity(GalbeLix.Core.Entities.Entity ent) => ent is AecWall or AecDoor or AecWindow or AecOpening or AecSpace or AecFoundation or AecCeiling or AecRamp or AecRebar or AecStirrup or AecElectricalDevice or AecElectricalCircuit or AecWireRun or AecPlumbingFixture or AecPipeRun or AecDuctRun or AecAirTerminal or AecDuctFitting or AecAcUnit or AecCableTray or AecColumn or AecBeam or AecSlab or AecStair or AecRoof or AecRailing or AecCurtainWall or AecAxisGrid;

    // Chuẩn hóa "-0" → "0" trong vân tay; phần chữ sau ';' của vân tay TX giữ nguyên.
    internal static string ChuanAmKhong(string print) =>
        print.StartsWith("TX:", StringComparison.Ordinal) && print.IndexOf(';') is { } cat && cat >= 0
            ? AmKhong.Replace(print[..cat], "0") + print[cat..]
            : AmKhong.Replace(print, "0");

    // Vân tay hình học để khớp với side-car (chống nhân đôi). null = loại không lập vân tay.
    private static string? Fingerprint(ACadSharp.Entities.Entity ent)
    {
        // Only X and Y go into each fingerprint, so Z is ignored. Lengths pass through So3Le and
        // angles through Goc4Le, so the strings compare equal when the values round to the same
        // text.
        switch (ent)
        {
            case LwPolyline p: return "PL:" + string.Join(";", p.Vertices.Select(v => So3Le(v.Location.X) + "," + So3Le(v.Location.Y)));
            case ACadSharp.Entities.Line l: return $"LN:{So3Le(l.StartPoint.X)},{So3Le(l.StartPoint.Y)};{So3Le(l.EndPoint.X)},{So3Le(l.EndPoint.Y)}";
            case ACadSharp.Entities.TextEntity t: return $"TX:{So3Le(t.InsertPoint.X)},{So3Le(t.InsertPoint.Y)};{t.Value}";
            // The sweep is normalised to a positive value, so an arc whose end angle is
            // numerically below its start still records the start, middle and end angles in
            // drawing order.
            case ACadSharp.Entities.Arc a: { double end = NormalizePositive(a.EndAngle - a.StartAngle); return "AR:" + So3Le(a.Center.X) + "," + So3Le(a.Center.Y) + ";" + So3Le(a.Radius) + ";" + Goc4Le(a.StartAngle) + ";" + Goc4Le(a.StartAngle + end / 2) + ";" + Goc4Le(a.StartAngle + end); }
            case ACadSharp.Entities.Circle c: return $"CI:{So3Le(c.Center.X)},{So3Le(c.Center.Y)};{So3Le(c.Radius)}";
            case ACadSharp.Entities.Point p: return "PT:" + So3Le(p.Location.X) + "," + So3Le(p.Location.Y);
            case ACadSharp.Entities.Insert i:
                string? bUV = i.Block?.Name;
                // For blocks with this prefix, rotation and scale are left out, so a copy that
                // differs only in those still matches.
                if (bUV != null && bUV.StartsWith(TienToKhoiCoDien, StringComparison.Ordinal)) // khối RENNOBEX_: chỉ tên + điểm chèn
                    return $"IN:{bUV};{So3Le(i.InsertPoint.X)},{So3Le(i.InsertPoint.Y)}";
                // Rotation is converted from radians to degrees before formatting. For example,
                // π/2 is written as 90.
                return $"IN:{i.Block?.Name};{So3Le(i.InsertPoint.X)},{So3Le(i.InsertPoint.Y)};{So3Le(i.Rotation * 180.0 / Math.PI)};{So3Le(i.XScale)},{So3Le(i.YScale)}";
            default: return null; // hình dạng không lập vân tay (Spline, OLE2, …)
        }
    }

    // Trả lại đơn vị chèn của bản vẽ nguồn vào header khi ghi.
    private static void TraLaiDonViNguon(CadDocument cad, ProjectDocument doc)
    {
        // Does nothing when no source unit was recorded at import or when the header is missing.
        if (doc.DonViChenNguon is not int don || cad.Header is null) return;
        cad.Header.InsUnits = (ACadSharp.Types.Units.UnitsType)(short)don;
    }

    // Hệ số đổi đơn vị bản vẽ sang mm
    private static double UnitScaleToMm(CadDocument cad, out string unitName)
    {
        var units = cad.Header?.InsUnits;
        unitName = units?.ToString() ?? "Unitless";
        // A missing InsUnits counts as Unitless and gives 1.0, so no unit warning is raised.
        return Convert.ToInt32(units ?? ACadSharp.Types.Units.UnitsType.Unitless) switch
        {
            1 => 25.4,           // Inches
            2 => 304.8,          // Feet
            3 => 1609344.0,      // Miles
            4 => 1.0,            // Millimeters
            5 => 10.0,           // Centimeters
            6 => 1000.0,         // Meters
            7 => 1000000.0,      // Kilometers
            8 => 0.0000254,      // Microinches
            9 => 0.0254,         // Mils
            10 => 914.4,         // Yards
            _ => 1.0             // Unitless/Angstroms/… → giữ nguyên
        };
    }

    // Thực thể ACadSharp → thực thể GalbeLix (null nếu chưa hỗ trợ)
    internal static GalbeLix.Core.Entities.Entity? MapAcEntity(ACadSharp.Entities.Entity ent, Guid layerId, Guid levelId, bool kieuDaoDocDuoc = false)
    {
        // The core mapping sets the geometry and colour. This method then adds lineweight,
        // linetype, transparency and the mirror for a reversed normal to every mapped entity.
        var mapped = MapAcEntityCore(ent, layerId, levelId, kieuDaoDocDuoc);
        if (mapped != null)
        {
            mapped.LineweightMm = FromAcLineweightMm(ent.LineWeight);
            // Kiểu nét + tỉ lệ nét ghi trên vật.
            mapped.LinetypeName = TenKieuNetCuaVat(ent);
            // A scale that is not finite, or is zero or negative, leaves the entity's default
            // linetype scale unchanged.
            if (double.IsFinite(ent.LineTypeScale) && ent.LineTypeScale > 0) mapped.LinetypeScale = ent.LineTypeScale;
            mapped.Transparency = FromAcTransparency(ent.Transparency);
            // ByBlock transparency gets value 0 plus ByBlock mode. ByLayer also gives 0, but the
            // mode is left untouched.
            if (ent.Transparency.IsByBlock) mapped.TransparencyMode = TransparencyMode.ByBlock;
            // Pháp tuyến ngược trục Z: lật hình qua trục Y (x → −x).
            if (PhapTuyenAm(ent))
                mapped.Transform(p => new Vec2(-p.X, p.Y));
        }
        return mapped;
    }

    private static bool PhapTuyenAm(ACadSharp.Entities.Entity ent)
    {
        // Only circles, lightweight and 2D polylines, inserts and hatches have their normal read
        // here; every other type is treated as +Z.
        XYZ pt = ent switch { ACadSharp.Entities.Circle c => c.Normal, LwPolyline lw => lw.Normal, Polyline2D pl => pl.Normal,
            ACadSharp.Entities.Insert ins => ins.Normal, ACadSharp.Entities.Hatch h => h.Normal, _ => new XYZ(0, 0, 1) };
        // True only for a normal pointing almost exactly along −Z. For example, (0, 0, −1) gives
        // true, while a tilted (0.1, 0, −0.99) gives false and is left unmirrored.
        return pt.Z < 0 && Math.Abs(pt.X) < 1e-6 && Math.Abs(pt.Y) < 1e-6;
    }

    // Độ trong suốt GALBELIX → ACadSharp
    private static ACadSharp.Transparency ToAcTransparency(GalbeLix.Core.Entities.Entity e) => e.TransparencyMode switch
    {
        TransparencyMode.ByLayer => ACadSharp.Transparency.ByLayer,
        TransparencyMode.ByBlock => ACadSharp.Transparency.ByBlock,
        _ => ToAcTransparency(e.Transparency)
    };

    // 0 = đục; còn lại kẹp vào 1–90 (%).
    private static ACadSharp.Transparency ToAcTransparency(int phanTram) =>
        phanTram <= 0 ? ACadSharp.Transparency.Opaque
        : new ACadSharp.Transparency((short)Math.Clamp(phanTram, 1, 90));

    // ByLayer/ByBlock → 0; còn lại kẹp vào 0–90.
    private static int FromAcTransparency(ACadSharp.Transparency t) =>
        t.IsByLayer || t.IsByBlock ? 0 : Math.Clamp((int)t.Value, 0, 90);

    private static GalbeLix.Core.Entities.Entity? MapAcEntityCore(ACadSharp.Entities.Entity ent, Guid layerId, Guid levelId, bool kieuDaoDocDuoc)
    {
        GalbeLix.Core.Entities.Entity? mapped = MapAcEntityByType(ent, layerId, levelId, kieuDaoDocDuoc);
        if (mapped != null)
        {
            // The index is always set. A true colour is also kept as RGB, and the index stays
            // alongside it.
            mapped.ColorIndex = FromAcColor(ent.Color);
            if (ent.Color.IsTrueColor) mapped.TrueColorRgb = RgbCua(ent.Color);
        }
        return mapped;
    }
}
