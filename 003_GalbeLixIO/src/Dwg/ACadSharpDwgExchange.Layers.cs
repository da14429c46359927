using System.Globalization;
using ACadSharp.XData;
using GalbeLix.Core.Document;
using AcLayer = ACadSharp.Tables.Layer;
using AcLineType = ACadSharp.Tables.LineType;

namespace GalbeLix.IO.Dwg;

// Lớp, kiểu nét, phông mặc định của kiểu chữ và AppId khi ghi/đọc tệp.
public sealed partial class ACadSharpDwgExchange
{
    /// <summary>Ký tự tệp CAD không nhận trong tên lớp/khối.</summary>
    private static readonly char[] KyTuCamTrongTen = ['<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`'];

    /// <summary>Tên lớp ghi ra tệp: ký tự không hợp lệ thay bằng '_'; tên rỗng thành "0".</summary>
    private static string TenLopRaTep(string? ten)
    {
        if (string.IsNullOrWhiteSpace(ten)) return "0";
        var kt = ten.Trim().ToCharArray();
        for (int i = 0; i < kt.Length; i++)
            if (Array.IndexOf(KyTuCamTrongTen, kt[i]) >= 0 || char.IsControl(kt[i])) kt[i] = '_';
        return new string(kt);
    }

    /// <summary>Khai AppId <paramref name="app"/> trong tệp nếu chưa có.</summary>
    private static void DamBaoApp(ACadSharp.CadDocument cad, string app)
    {
        if (!cad.AppIds.Contains(app)) cad.AppIds.Add(new ACadSharp.Tables.AppId(app));
    }

    /// <summary>Lớp của tệp cho tên lớp trong bản vẽ (đổi tên như <see cref="EnsureLayers"/>); tạo nếu chưa có.</summary>
    private static AcLayer GetLayer(ACadSharp.CadDocument cad, string tenLop)
    {
        string ten = TenLopRaTep(tenLop);
        if (cad.Layers.Contains(ten)) return cad.Layers[ten];
        var moi = new AcLayer(ten);
        cad.Layers.Add(moi);
        return moi;
    }

    /// <summary>
    /// Ghi mọi lớp của bản vẽ: màu (cả màu thật), bật/tắt, đóng băng, khóa, in, bề dày, kiểu nét, độ trong suốt
    /// và mô tả (X-Data). Tên phải đổi để tệp nhận được ghi vào <see cref="SoTenLopGocRaTep"/>.
    /// </summary>
    private static void EnsureLayers(ACadSharp.CadDocument cad, ProjectDocument doc)
    {
        var doiTen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var lop in doc.Layers)
        {
            string ten = TenLopRaTep(lop.Name);
            if (!string.Equals(ten, lop.Name, StringComparison.Ordinal)) doiTen.TryAdd(ten, lop.Name);
            var ac = GetLayer(cad, lop.Name);
            ac.Color = ToAcColorThat(Math.Clamp(lop.ColorIndex, 1, 255), lop.TrueColorRgb);
            ac.IsOn = lop.IsOn;
            ac.Flags = lop.IsFrozen ? ac.Flags | ACadSharp.Tables.LayerFlags.Frozen : ac.Flags & ~ACadSharp.Tables.LayerFlags.Frozen;
            ac.Flags = lop.IsLocked ? ac.Flags | ACadSharp.Tables.LayerFlags.Locked : ac.Flags & ~ACadSharp.Tables.LayerFlags.Locked;
            ac.PlotFlag = lop.IsPlottable;
            ac.LineWeight = ToAcLineweightMm(lop.LineweightMm, ACadSharp.LineWeightType.Default);
            if (!string.IsNullOrWhiteSpace(lop.Linetype) && cad.LineTypes.Contains(lop.Linetype))
                ac.LineType = cad.LineTypes[lop.Linetype];
            if (lop.TransparencyPercent > 0)
            {
                DamBaoApp(cad, AppThongSoLop);
                ac.ExtendedData.Add(cad.AppIds[AppThongSoLop], new ExtendedData(new ExtendedDataRecord[]
                {
                    new ExtendedDataString(KhoaTrongSuot + lop.TransparencyPercent.ToString("R", CultureInfo.InvariantCulture)),
                }));
            }
            if (!string.IsNullOrEmpty(lop.Description))
            {
                // Mô tả lớp theo cách AutoCAD lưu: X-Data "AcAecLayerStandard" gồm chuỗi rỗng rồi mô tả.
                DamBaoApp(cad, AppMoTaLop);
                ac.ExtendedData.Add(cad.AppIds[AppMoTaLop], new ExtendedData(new ExtendedDataRecord[]
                {
                    new ExtendedDataString(""), new ExtendedDataString(lop.Description),
                }));
            }
        }
        SoTenLopGocRaTep.AddOrUpdate(cad, doiTen);
    }

    /// <summary>Tên lớp trong bản vẽ cho tên lớp đọc từ tệp: trả lại tên gốc đã ghi trong side-car; rỗng thành "0".</summary>
    private static string TenLopTuTep(string? ten)
    {
        if (string.IsNullOrWhiteSpace(ten)) return "0";
        return _tenLopGocLucNhap != null && _tenLopGocLucNhap.TryGetValue(ten, out var goc) ? goc : ten;
    }

    /// <summary>Trạng thái lớp đọc từ tệp: bật/tắt, đóng băng, khóa, in, độ trong suốt và mô tả.</summary>
    private static void DocTrangThaiLop(AcLayer layer, Layer x)
    {
        x.IsOn = layer.IsOn;
        x.IsFrozen = layer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Frozen);
        x.IsLocked = layer.Flags.HasFlag(ACadSharp.Tables.LayerFlags.Locked);
        x.IsPlottable = layer.PlotFlag;
        if (layer.ExtendedData is null) return;
        if (layer.ExtendedData.TryGet(AppThongSoLop, out var ts))
        {
            foreach (var s in ts.Records.OfType<ExtendedDataString>())
                if (s.Value.StartsWith(KhoaTrongSuot, StringComparison.Ordinal)
                    && double.TryParse(s.Value.AsSpan(KhoaTrongSuot.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double pt))
                    x.TransparencyPercent = Math.Clamp(pt, 0, 90);
        }
        if (layer.ExtendedData.TryGet(AppMoTaLop, out var mt))
        {
            var chuoi = mt.Records.OfType<ExtendedDataString>().ToList();
            if (chuoi.Count > 1) x.Description = chuoi[1].Value;
        }
    }

    /// <summary>Ghi các kiểu nét của bản vẽ (tên, mô tả, độ dài rãnh) còn thiếu trong tệp.</summary>
    private static void GhiKieuNet(ACadSharp.CadDocument cad, ProjectDocument doc)
    {
        foreach (var def in doc.Linetypes.Types.Values)
        {
            if (string.IsNullOrWhiteSpace(def.Name) || cad.LineTypes.Contains(def.Name)
                || LinetypeLibrary.LaByLayer(def.Name) || string.Equals(def.Name, "ByBlock", StringComparison.OrdinalIgnoreCase))
                continue;
            var lt = new AcLineType(def.Name) { Description = def.Description ?? "" };
            foreach (double dai in def.DoDai())
                lt.Segments.Add(new AcLineType.Segment { Length = dai });
            cad.LineTypes.Add(lt);
        }
    }

    /// <summary>Nhận kiểu nét của tệp: thêm kiểu chưa có, hoặc thay kiểu chỉ có tên trong bản vẽ bằng nhịp đọc được.</summary>
    private static void NhapKieuNet(ProjectDocument doc, ACadSharp.CadDocument cad)
    {
        foreach (var lt in cad.LineTypes)
        {
            string ten = lt.Name;
            if (string.IsNullOrWhiteSpace(ten) || LinetypeLibrary.LaByLayer(ten)
                || string.Equals(ten, "ByBlock", StringComparison.OrdinalIgnoreCase))
                continue;
            var nhip = lt.Segments.Select(s => s.Length).ToList();
            if (doc.Linetypes.Types.TryGetValue(ten, out var co) && (co.ChuKy() > 0 || nhip.Count == 0))
                continue;
            doc.Linetypes.Types[ten] = new LinetypeDefinition
            {
                Name = ten,
                Description = lt.Description ?? "",
                Pattern = nhip,
                Elements = nhip.Select(d => new LinetypeElement { Length = d }).ToList(),
            };
        }
    }

    /// <summary>Kiểu nét ghi trên vật đọc từ tệp; không có thì "ByLayer".</summary>
    private static string TenKieuNetCuaVat(ACadSharp.Entities.Entity ent) =>
        ent.LineType?.Name is { Length: > 0 } ten ? ten : LinetypeLibrary.ByLayerName;

    /// <summary>
    /// Kiểu chữ dùng phông chung của ZalleTia (không tên phông, không X-Data phông) ghi ra tệp với
    /// <see cref="PhongMacDinhRaTep"/>, đánh dấu bằng X-Data để khi đọc lại vẫn là phông chung.
    /// </summary>
    private static void GhiPhongMacDinh(ACadSharp.CadDocument cad)
    {
        foreach (var kieu in cad.TextStyles)
        {
            if (!string.IsNullOrWhiteSpace(kieu.Filename)) continue;
            // Kiểu có tên phông riêng trong X-Data ACAD (xem EnsureTextStyles) giữ nguyên.
            if (cad.AppIds.Contains(AppAcad) && kieu.ExtendedData.ContainsKey(cad.AppIds[AppAcad])) continue;
            kieu.Filename = PhongMacDinhRaTep;
            DamBaoApp(cad, AppKieuChu);
            if (!kieu.ExtendedData.ContainsKey(cad.AppIds[AppKieuChu]))
                kieu.ExtendedData.Add(cad.AppIds[AppKieuChu], new ExtendedData(new ExtendedDataRecord[] { new ExtendedDataString(DauPhongMacDinh) }));
        }
    }

    /// <summary>Kiểu chữ mang dấu phông chung của ZalleTia (xem <see cref="GhiPhongMacDinh"/>).</summary>
    private static bool LaPhongMacDinhCuaTa(ACadSharp.Tables.TextStyle kieu) =>
        kieu.ExtendedData != null && kieu.ExtendedData.TryGet(AppKieuChu, out var x)
        && x.Records.OfType<ExtendedDataString>().Any(s => s.Value == DauPhongMacDinh);
}
