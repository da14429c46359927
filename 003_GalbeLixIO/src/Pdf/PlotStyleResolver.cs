using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Cách bảng kiểu in (CTB) điều khiển màu, nét và độ dày khi in — thiếu bảng thì in bằng màu và nét riêng
/// của đối tượng, rồi của lớp.
/// </summary>
public sealed class PlotStyleResolver
{
    private readonly ProjectDocument _doc;
    private readonly DraftingSettings _settings;
    private readonly PlotStyleTable? _table;
    private readonly bool _inBeRongNet;
    private readonly double _pen;
    private readonly double _sheetUnitMm;
    private readonly Dictionary<Guid, Layer?> _layerCache = new();

    private PlotStyleResolver(ProjectDocument doc, PlotStyleTable? table, DraftingSettings settings,
        double pen, double sheetUnitMm)
    {
        _doc = doc;
        _table = table;
        // With no plot record the lineweights are printed, so a drawing without page settings
        // still gets real widths when a table is active.
        _inBeRongNet = PlotPageGeometry.ResolveRecord(doc)?.PlotLineweights ?? true;
        _settings = settings;
        _pen = pen;
        _sheetUnitMm = sheetUnitMm;
    }

    public static PlotStyleResolver Create(ProjectDocument doc, double pen, double sheetUnitMm,
        DraftingSettings? settings)
        => new(doc, doc.ActivePlotStyleTable, settings ?? new DraftingSettings(), pen, sheetUnitMm);

    public bool IsActive => _table != null;

    /// <summary>
    /// Bút cho một đối tượng. <paramref name="fallbackColor"/> và <paramref name="fallbackWidth"/> được dùng
    /// khi không có CTB, để mọi hình còn lại vẫn nhìn thấy được bằng nét in cũ.
    /// </summary>
    /// <param name="fallbackDash">Kiểu nét mặc định. Bỏ trống thì lấy theo tên nét của đối tượng hoặc lớp.</param>
    public PlotPen Pen(Entity entity, PlotColor fallbackColor, double? fallbackWidth, PlotDash? fallbackDash = null)
    {
        // The default dash is worked out before the table check because both paths use it when the
        // table gives no linetype.
        var dashMacDinh = fallbackDash ?? NetCuaDoiTuong(entity);
        if (_table == null)
            return new PlotPen(MauKhongBang(entity) ?? fallbackColor, fallbackWidth, dashMacDinh);

        int aci = ResolveAci(entity);
        var color = PlotColor.FromRgb(_table.ResolvePlotColor(aci, MauDoiTuong(entity, aci)));
        // With lineweight printing off the table still sets colour and dash, but the width falls
        // back to the caller's value.
        double? width = _inBeRongNet ? ToWidthUnits(ResolveLineweightMm(entity)) : fallbackWidth;
        var dash = ResolveDash(aci) ?? dashMacDinh;
        return new PlotPen(color, width, dash);
    }

    /// <summary>
    /// Màu riêng của đối tượng (hoặc của lớp); thiếu thì lấy theo bảng ACI khi in.
    /// </summary>
    private PlotRgb MauDoiTuong(Entity entity, int aci)
    {
        // The display colour comes back packed as ARGB; shifting by 16 and 8 and casting to byte
        // keeps red, green and blue and drops alpha, e.g. 0xFF3366CC gives 51, 102, 204.
        if (MauHienThi.Rgb(entity, FindLayer(entity.LayerId)) is { } argb)
            return new PlotRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return PlotAciPalette.ToPaperRgb(aci);
    }

    /// <summary>
    /// Màu khi <b>không có bảng kiểu in</b>: ưu tiên màu của đối tượng hoặc lớp, rồi bảng ACI khi in; không có
    /// thì trả về <c>null</c> để người gọi tự lấy màu dự phòng.
    /// </summary>
    private PlotColor? MauKhongBang(Entity entity)
    {
        // Pure white from the object or layer is handled like no colour at all, so white lines do
        // not vanish on white paper.
        int? argb = MauHienThi.Rgb(entity, FindLayer(entity.LayerId));
        if (argb is { } value)
        {
            var rgb = new PlotRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
            // Trắng tuyệt đối coi như không có màu: người gọi dùng màu dự phòng.
            if (rgb.R != 255 || rgb.G != 255 || rgb.B != 255)
                return PlotColor.FromRgb(rgb);
            return null;
        }
        // Only the indices that have their own entry in the paper palette count as a real colour
        // here; any other index returns null so the caller's fallback is used instead of black.
        int aci = ResolveAci(entity);
        // Chỉ khi có màu thật mới trả về — bằng không trả null để người gọi tự lấy màu dự phòng.
        return aci is 1 or 2 or 3 or 4 or 5 or 6 or 8 or 9 ? PlotAciPalette.ToPaperColor(aci) : null;
    }

    /// <summary>
    /// Màu tô cho chữ và vùng tô theo bảng kiểu in; thiếu bảng thì dùng màu riêng của đối tượng, rồi
    /// <paramref name="fallback"/>.
    /// </summary>
    public PlotColor? TextFill(Entity entity, PlotColor? fallback = null)
    {
        // Without a table this can still return null when the caller passes a null fallback; Fill
        // below relies on that to put in its non-null value.
        if (_table == null) return MauKhongBang(entity) ?? fallback;
        int aci = ResolveAci(entity);
        return PlotColor.FromRgb(_table.ResolvePlotColor(aci, MauDoiTuong(entity, aci)));
    }

    public PlotColor Fill(Entity entity, PlotColor fallback) => TextFill(entity, fallback) ?? fallback;

    public int ResolveAci(Entity entity)
    {
        var layer = FindLayer(entity.LayerId);
        // An object with no layer found resolves against index 7.
        return AciColor.ResolveDisplayIndex(entity.ColorIndex, layer?.ColorIndex ?? 7);
    }

    public double ResolveLineweightMm(Entity entity)
    {
        int aci = ResolveAci(entity);
        double mm = LineweightDisplay.ResolveEntityMm(entity.LineweightMm, FindLayer(entity.LayerId), _settings);
        // The table may override the lineweight for this index; without a table the object or
        // layer weight is used as it stands.
        return _table?.ResolveLineweightMm(aci, mm) ?? mm;
    }

    /// <summary>Đổi một độ dày tính bằng mm sang đơn vị thế giới, theo cùng quy tắc với mọi nét vẽ.</summary>
    public double ToWidthUnits(double lineweightMm)
        => _sheetUnitMm > 0 ? lineweightMm / _sheetUnitMm * _pen : lineweightMm * _pen;

    /// <summary>
    /// Kiểu nét theo <b>tên nét</b> của đối tượng hoặc của lớp: nét đứt hoặc nét chuyền; còn lại là nét liền.
    /// </summary>
    private PlotDash? NetCuaDoiTuong(Entity entity)
    {
        var layer = FindLayer(entity.LayerId);
        var loai = LinetypeDisplay.PhanLoaiThucDung(entity.LinetypeName, layer?.Linetype);
        // Dash lengths are multiples of the pen size so the pattern scales with the stroke: pen 2
        // gives dashes of 12 on and 8 off.
        return loai switch
        {
            KieuNet.NetDut => PlotDash.OnOff(6 * _pen, 4 * _pen),
            KieuNet.NetChuyen => new PlotDash([14 * _pen, 4 * _pen, 2 * _pen, 4 * _pen]),
            _ => null            // nét liền
        };
    }

    /// <summary>
    /// Kiểu nét mà bảng kiểu in gán cho một chỉ mục ACI.
    /// </summary>
    private PlotDash? ResolveDash(int aci)
    {
        var style = _table?.ResolveLinetype(aci, PlotLinetype.UseObject);
        return style switch
        {
            PlotLinetype.Dashed => PlotDash.OnOff(6 * _pen, 4 * _pen),
            PlotLinetype.Dotted => PlotDash.OnOff(_pen, 3 * _pen),
            PlotLinetype.DashDot => new PlotDash([6 * _pen, 3 * _pen, _pen, 3 * _pen]),
            _ => null
        };
    }

    private Layer? FindLayer(Guid layerId)
    {
        if (_layerCache.TryGetValue(layerId, out var cached)) return cached;
        var layer = _doc.Layers.FirstOrDefault(l => l.Id == layerId);
        // A missing layer is cached as null as well, so a layer id that is not found is searched
        // for only once.
        _layerCache[layerId] = layer;
        return layer;
    }
}
