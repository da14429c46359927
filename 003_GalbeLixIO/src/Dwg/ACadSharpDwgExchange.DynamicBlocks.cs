using System.Reflection;
using ACadSharp.Objects.Evaluations;
using ACadSharp.XData;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using AcBlockRecord = ACadSharp.Tables.BlockRecord;
using AcEntity = ACadSharp.Entities.Entity;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.IO.Dwg;

// Khối động: ghi đồ thị ACAD_ENHANCEDBLOCK cho khối tham số, đọc khối động của tệp thành khối tham số.
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>Tên đồ thị đánh giá của khối động trong từ điển mở rộng của bản ghi khối.</summary>
    private const string TenDoThiKhoiDong = "ACAD_ENHANCEDBLOCK";

    /// <summary>
    /// Ghi đồ thị khối động cho mọi khối tham số ghi được (xem <see cref="BiLoaiKhoiDongGhi"/>); khối không ghi
    /// được thành khối tĩnh kèm cảnh báo. Trả số khối đã có đồ thị.
    /// </summary>
    private static int GanDoThiKhoiDong(ProjectDocument doc, ACadSharp.CadDocument cad)
    {
        int dem = 0;
        MethodInfo[]? datNut = null;
        foreach (var def in doc.Blocks.Values)
        {
            if (!def.LaKhoiDong) continue;
            string? lyDo = BiLoaiKhoiDongGhi(def, cad, out AcBlockRecord ghi);
            if (lyDo != null)
            {
                doc.ExportWarnings.Add($"Khối động '{def.Name}' ghi ra tệp như khối tĩnh ({lyDo}).");
                continue;
            }
            // Bốn chỉ số cạnh của nút (vào đầu, vào cuối, ra đầu, ra cuối) chỉ đặt được qua setter không công khai.
            datNut ??= new[] { "Data1", "Data2", "Data3", "Data4" }
                .Select(ten => typeof(EvaluationGraph.Node).GetProperty(ten, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!
                    .GetSetMethod(true)!)
                .ToArray();
            DungDoThi(def, ghi, datNut);
            dem++;
        }
        return dem;
    }

    /// <summary>
    /// Khối động của tệp (bản ghi có đồ thị ACAD_ENHANCEDBLOCK) dựng lại thành khối tham số (tham số cực và XY
    /// cùng hành động của chúng); bản chèn trỏ bản thể ẩn danh ("*U…") hoặc bản thể theo giá trị ("TÊN$K…")
    /// được trỏ lại khối nguồn với giá trị tham số đoán được (xem <see cref="XuLyChenDong"/>).
    /// </summary>
    private static void ChuyenKhoiDong(ProjectDocument doc, ACadSharp.CadDocument cad, List<Entity> ents, bool kieuDaoDocDuoc)
    {
        var dong = new Dictionary<string, BlockDefinition>(StringComparer.OrdinalIgnoreCase);
        var nguonTheoTen = new Dictionary<string, KhoiDongNguon>(StringComparer.OrdinalIgnoreCase);
        var boQua = new List<string>();
        foreach (AcBlockRecord ghi in cad.BlockRecords)
        {
            if (ghi.XDictionary is null || !ghi.XDictionary.TryGetEntry<EvaluationGraph>(TenDoThiKhoiDong, out var doThi)) continue;
            var nguon = new KhoiDongNguon { Ten = ghi.Name };
            var chiSo = new Dictionary<AcEntity, int>(ReferenceEqualityComparer.Instance);
            Vec2 goc = DiemGocKhoi(ghi);
            foreach (AcEntity e in ghi.Entities)
            {
                var lop = doc.GetOrCreateLayer(TenLopTuTep(e.Layer?.Name));
                var v = MapAcEntity(e, lop.Id, doc.ActiveLevelId, kieuDaoDocDuoc);
                v?.Transform(p => p - goc);
                chiSo[e] = nguon.Vat.Count;
                nguon.Vat.Add(v!);
                nguon.AnSan.Add(e.IsInvisible);
            }
            IEnumerable<int> ChiSoCua(IEnumerable<AcEntity> ds) => ds.Where(chiSo.ContainsKey).Select(x => chiSo[x]);
            DocCuc(ghi.Name, doThi, nguon, ChiSoCua, boQua);
            DocXy(ghi.Name, doThi, nguon, ChiSoCua, boQua);
            var lyDo = new List<string>();
            var def = KhoiDongNgoai.DungDinhNghia(nguon, lyDo);
            boQua.AddRange(lyDo.Select(l => ghi.Name + ": " + l));
            if (def is null) continue;
            def.BasePoint = goc;
            doc.Blocks[ghi.Name] = def;
            dong[ghi.Name] = def;
            nguonTheoTen[ghi.Name] = nguon;
        }
        foreach (var l in boQua) doc.ImportWarnings.Add("Khối động " + l + " — phần này nhập như khối tĩnh.");
        if (dong.Count == 0) return;

        var nguonCuaAnDanh = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (AcBlockRecord ghi in cad.BlockRecords)
        {
            string ten = ghi.Name;
            // Bản thể theo giá trị do ZalleTia ghi (xem TenBanThe): "TÊN$K" + 8 chữ số hex.
            int k = ten.LastIndexOf("$K", StringComparison.Ordinal);
            if (k > 0 && dong.ContainsKey(ten[..k]))
            {
                nguonCuaAnDanh[ten] = ten[..k];
                continue;
            }
            // Bản thể ẩn danh của khối động: X-Data AcDbBlockRepBTag mang tay cầm bản ghi nguồn.
            if (ten.StartsWith('*') && ghi.ExtendedData != null && ghi.ExtendedData.TryGet("AcDbBlockRepBTag", out var rep)
                && rep.Records.OfType<ExtendedDataHandle>().FirstOrDefault() is { } h
                && cad.BlockRecords.FirstOrDefault(b => b.Handle == h.Value) is { } src && dong.ContainsKey(src.Name))
                nguonCuaAnDanh[ten] = src.Name;
        }
        if (nguonCuaAnDanh.Count == 0) return;

        var a = new CtxNap
        {
            cad = cad,
            doc = doc,
            kieuDaoDocDuoc = kieuDaoDocDuoc,
            vatBanThe = new(StringComparer.OrdinalIgnoreCase),
            rieng = new(StringComparer.OrdinalIgnoreCase),
            nguonTheoTen = nguonTheoTen,
            nguonCuaAnDanh = nguonCuaAnDanh,
            doan = new(StringComparer.OrdinalIgnoreCase),
            dong = dong,
            latDuongCua = new(StringComparer.OrdinalIgnoreCase),
            doiTrongKhoi = new(StringComparer.OrdinalIgnoreCase),
        };
        foreach (var chen in ents.OfType<CadBlockReference>())
            XuLyChenDong(chen, ref a);
        foreach (var def in doc.Blocks.Values.ToList())
            foreach (var chen in def.Entities.OfType<CadBlockReference>())
                XuLyChenDong(chen, ref a);
        if (a.khoiRieng + a.deTinh > 0)
            doc.ImportWarnings.Add($"Khối động: {a.giuDuoc} bản chèn giữ được tham số, {a.khoiRieng} bản chèn thành khối riêng, "
                + $"{a.deTinh} bản chèn để tĩnh (không đoán được giá trị tham số).");
    }

    private static bool OwnsPolarParam(EvalConnection? noi, int id) => noi != null && noi.Id == id;

    private static bool XyOwns(EvalConnection? noi, int id) => noi != null && noi.Id == id;

    /// <summary>Tập giá trị có bước tăng (cùng cờ như tham số cực, xem DocCuc).</summary>
    private static bool LaDayCoQuanTamXy(ParameterValueSet? v) => v != null && (v.Type & ValueSetType.ValueList) != 0;

    /// <summary>Hệ số theo điểm nối của hành động: "End…" là 1, "Base…" là 0.</summary>
    private static double? HeSoXy(string? ten) => HeSoDiem(ten);

    /// <summary>Tên hành động khối động để báo: tên phần tử, không có thì theo loại.</summary>
    private static string TenHanhDong(ACadSharp.Objects.Evaluations.BlockAction action) =>
        !string.IsNullOrWhiteSpace(action.ElementName) ? action.ElementName! : action.GetType().Name switch
        {
            "BlockPolarStretchAction" => "kéo cực",
            "BlockMoveAction" => "dời",
            "BlockStretchAction" => "kéo giãn",
            "BlockScaleAction" => "co giãn",
            "BlockRotationAction" => "xoay",
            "BlockFlipAction" => "lật",
            "BlockArrayAction" => "mảng",
            "BlockLookupAction" => "bảng tra",
            var ten => ten,
        };
}
