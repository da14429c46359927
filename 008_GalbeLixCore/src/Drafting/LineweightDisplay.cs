namespace GalbeLix.Core.Drafting;

using System.Globalization;
using GalbeLix.Core.Document;

/// <summary>Hiển thị/parse bề dày nét — AutoCAD <c>LWUNITS</c>, <c>CELWEIGHT</c>, <c>DIMLWD</c>.</summary>
public static class LineweightDisplay
{
    /// <summary>Bề dày mặc định nội bộ khi <c>LWDEFAULT = 0</c>.</summary>
    public const double DefaultLwMm = 0.25;

    /// <summary>Sentinel <c>CELWEIGHT</c> BYLAYER.</summary>
    public const int CeLweightByLayer = -1;

    /// <summary>Sentinel <c>CELWEIGHT</c> BYBLOCK.</summary>
    public const int CeLweightByBlock = -2;

    /// <summary><c>LWUNITS</c> inch.</summary>
    public const int LwUnitsInch = 0;

    /// <summary><c>LWUNITS</c> millimeter.</summary>
    public const int LwUnitsMillimeter = 1;

    /// <summary>1 inch = 25.4 mm.</summary>
    public const double MmPerInch = 25.4;

    /// <summary><c>DIMLWD</c> sentinel BYLAYER.</summary>
    public const int DimLwByLayer = -3;

    /// <summary><c>DIMLWD</c> sentinel BYBLOCK.</summary>
    public const int DimLwByBlock = -2;

    /// <summary><c>DIMLWD</c> sentinel DEFAULT.</summary>
    public const int DimLwDefault = -1;

    /// <summary><c>DIMLWD</c> minimum value.</summary>
    public const int DimLwMin = -3;

    /// <summary><c>DIMLWD</c> maximum value, tính bằng hundredths of mm.</summary>
    public const int DimLwMax = 211;

    /// <summary>Tập bề dày chuẩn tính bằng phần trăm mm (mm × 100), 23 giá trị.</summary>
    public static readonly IReadOnlyList<int> BacChuanPhanTramMm =
    [
        5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211,
    ];

    /// <summary>Kiểm tra giá trị <c>CELWEIGHT</c> theo hundredths-of-mm có thuộc bảng chuẩn hay không.</summary>
    public static bool LaBacChuan(int phanTramMm) => BacChuanPhanTramMm.Contains(phanTramMm);

    /// <summary>Làm tròn về giá trị bậc chuẩn gần nhất; khi cách đều thì chọn bậc thấp hơn.</summary>
    public static double LamTronVeBacChuanMm(double mm)
    {
        // Zero and negative values (sentinels or "no weight") come back unchanged rather than
        // snapping to the smallest step. NaN fails this comparison, so it reaches the next check.
        if (mm <= 0)
        {
            return mm;
        }

        // NaN maps to 0 so it never reaches the distance loop.
        if (double.IsNaN(mm))
        {
            return 0;
        }

        // Work in hundredths of mm to match the table, e.g. 0.27 mm gives 27.
        var target = mm * 100.0;
        int best = BacChuanPhanTramMm[0];
        // Start above any real distance so the first candidate always replaces it.
        var bestDistance = double.MaxValue;
        foreach (var candidate in BacChuanPhanTramMm)
        {
            var distance = Math.Abs(candidate - target);
            // A candidate must be smaller by more than 1e-9 to win. Because the table is
            // ascending, a tie keeps the lower step. Example: 0.225 mm gives 22.5, equally far
            // from 20 and 25, so 20 wins and 0.2 mm is returned. Values above 2.11 mm end at 211.
            if (distance < bestDistance - 1e-9)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        // Back to mm, e.g. 25 gives 0.25.
        return best / 100.0;
    }

    /// <summary>Chuyển bề dày nội bộ (mm) sang đơn vị hiển thị theo <c>LWUNITS</c>. <c>0</c> = inch, còn lại = mm.</summary>
    public static double ToDisplayUnits(double mm, int lwUnits)
        => lwUnits == LwUnitsInch ? mm / MmPerInch : mm;

    /// <summary>Chuyển giá trị người dùng nhập (theo <c>LWUNITS</c>) về bề dày nội bộ mm. Nghịch đảo của <see cref="ToDisplayUnits"/>.</summary>
    public static double FromDisplayUnits(double value, int lwUnits)
        => lwUnits == LwUnitsInch ? value * MmPerInch : value;

    /// <summary>Nhãn đơn vị hiển thị cho <c>LWUNITS</c> hiện hành: <c>"in"</c>/<c>"mm"</c>.</summary>
    public static string UnitLabel(int lwUnits)
        => lwUnits == LwUnitsInch ? "in" : "mm";

    /// <summary>Định dạng bề dày theo đơn vị hiển thị hiện tại của <c>LWUNITS</c> (<c>"0.####"</c> + <c>" mm"</c>/<c>" in"</c>).</summary>
    public static string FormatMm(double mm, int lwUnits)
        => $"{ToDisplayUnits(mm, lwUnits).ToString("0.####", CultureInfo.InvariantCulture)} {UnitLabel(lwUnits)}";

    /// <summary>Định dạng bề dày mặc định (đơn vị mm) — tiện lợi cho caller chưa biết <c>LWUNITS</c>.</summary>
    public static string FormatLwDefault(double lwDefault)
        => lwDefault == 0 ? $"0 (default {DefaultLwMm:0.##} mm)" : $"{lwDefault:0.##} mm";

    /// <summary>Như <see cref="FormatLwDefault(double)"/> nhưng hiển thị theo đơn vị hiển thị <c>LWUNITS</c> (bề dày gốc vẫn mm).</summary>
    public static string FormatLwDefault(double lwDefault, int lwUnits)
        => lwUnits == LwUnitsMillimeter
            ? FormatLwDefault(lwDefault)
            : lwDefault == 0 ? $"0 (default {FormatMm(DefaultLwMm, lwUnits)})" : FormatMm(lwDefault, lwUnits);

    /// <summary>In <c>LWEIGHT</c> status.</summary>
    public static string FormatCurrent(double currentLineweight, double lwDefault)
        => currentLineweight > 0
            ? $"{currentLineweight:0.##} mm"
            : $"DEFAULT ({FormatLwDefault(lwDefault)})";

    /// <summary>Như <see cref="FormatCurrent(double, double)"/> nhưng bề dày hiển thị theo đơn vị <c>LWUNITS</c> (bề dày gốc vẫn mm).</summary>
    public static string FormatCurrent(double currentLineweight, double lwDefault, int lwUnits)
        => lwUnits == LwUnitsMillimeter
            ? FormatCurrent(currentLineweight, lwDefault)
            : currentLineweight > 0
                ? FormatMm(currentLineweight, lwUnits)
                : $"DEFAULT ({FormatLwDefault(lwDefault, lwUnits)})";

    /// <summary>
    /// An LWDEFAULT of 0 or below means the built-in 0.25 mm, so the result is never zero or
    /// negative.
    /// </summary>
    public static double ResolveEffectiveMm(double lwDefault) => lwDefault > 0 ? lwDefault : DefaultLwMm;

    /// <summary>
    /// The chain is CurrentLineweight if positive, else LwDefault if positive, else 0.25 mm.
    /// </summary>
    public static double ResolveEffectiveCurrentMm(DraftingSettings settings)
        => settings.CurrentLineweight > 0 ? settings.CurrentLineweight : ResolveEffectiveMm(settings.LwDefault);

    /// <summary>Entity không có layer ref (tool draw, flat entity): <c>0</c> rơi về <c>CurrentLineweight</c>/<c>LwDefault</c>.</summary>
    public static double ResolveEntityMm(double entityLineweightMm, DraftingSettings settings)
        => entityLineweightMm > 0 ? entityLineweightMm : ResolveEffectiveCurrentMm(settings);

    /// <summary>Resolve theo chuỗi ưu tiên Entity → Layer → Default cho entity gắn layer.</summary>
    public static double ResolveEntityMm(double entityLineweightMm, Layer? layer, DraftingSettings settings)
    {
        // Only a positive entity weight wins; 0 and negative values fall through to the layer.
        if (entityLineweightMm > 0)
        {
            return entityLineweightMm;
        }

        // Unlike the overload without a layer, CurrentLineweight is not consulted here. The chain
        // goes on to the layer, then LwDefault.
        return ResolveLayerMm(layer, settings);
    }

    /// <summary>Resolve bề dày layer: <c>Layer.LineweightMm</c> nếu &gt; 0; ngược lại (kể cả giá trị âm) rơi về <c>LwDefault</c>. Âm không bao giờ lọt vào stroke width.</summary>
    public static double ResolveLayerMm(Layer? layer, DraftingSettings settings)
        => layer is not null && layer.LineweightMm > 0 ? layer.LineweightMm : ResolveEffectiveMm(settings.LwDefault);

    /// <summary>Chuyển giá trị <c>CELWEIGHT</c> (hundredths of mm) sang bề dày mm. <c>0</c> và sentinel âm trả về <c>0</c>.</summary>
    public static double CeLweightToMm(int ceLweight)
        => ceLweight <= 0 ? 0.0 : ceLweight / 100.0;

    /// <summary>Chuyển bề dày mm sang giá trị <c>CELWEIGHT</c> (hundredths of mm). mm không dương → sentinel <see cref="CeLweightByLayer"/>.</summary>
    public static int CeLweightFromMm(double mm)
        => !(mm > 0) ? CeLweightByLayer : (int)Math.Round(mm * 100.0, MidpointRounding.AwayFromZero);

    /// <summary>Format giá trị <c>CELWEIGHT</c> thành chuỗi hiển thị.</summary>
    public static string FormatCeLweight(int ceLweight)
        => ceLweight switch
        {
            CeLweightByBlock => "BYBLOCK",
            CeLweightByLayer => "BYLAYER",
            _ => ceLweight.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>Parse input người dùng cho <c>CELWEIGHT</c> (case-insensitive).</summary>
    public static bool TryParseCeLweight(string input, out int ceLweight, out string? error)
    {
        // Assigned before any return so the out parameter is set on every path. A failed
        // int.TryParse below overwrites it with 0.
        ceLweight = CeLweightByLayer;
        error = null;

        // input must not be null, because Trim is called on it directly.
        var trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            error = "CELWEIGHT: giá trị rỗng.";
            return false;
        }

        // Keywords are matched before the numeric parse and ignore case, so "bylayer" is accepted.
        if (trimmed.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            ceLweight = CeLweightByLayer;
            return true;
        }

        if (trimmed.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            ceLweight = CeLweightByBlock;
            return true;
        }

        // NumberStyles.Integer accepts a leading sign, so "-1" and "-2" parse and are handled as
        // sentinels below.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out ceLweight))
        {
            error = $"CELWEIGHT: không hợp lệ '{input}'. Dùng BYLAYER (-1), BYBLOCK (-2), hoặc hundredths-of-mm (>0).";
            return false;
        }

        if (ceLweight is CeLweightByBlock or CeLweightByLayer)
        {
            return true;
        }

        // A positive number must be one of the 23 standard steps; 27, for example, is refused.
        if (ceLweight > 0)
        {
            if (LaBacChuan(ceLweight))
            {
                return true;
            }

            error = $"CELWEIGHT: không hợp lệ '{input}'. Chỉ nhận BYLAYER, BYBLOCK hoặc một bậc bề dày chuẩn (5, 9, 13, 15, 18, 20, 25, 30, 35, 40, 50, 53, 60, 70, 80, 90, 100, 106, 120, 140, 158, 200, 211).";
            return false;
        }

        // Reached for 0 and for negatives other than -1 and -2.
        error = $"CELWEIGHT: không hợp lệ '{input}'. Dùng BYLAYER (-1), BYBLOCK (-2), hoặc hundredths-of-mm (>0).";
        return false;
    }

    // ---- DIMLWD ----

    /// <summary>Định dạng <c>DIMLWD</c> thành chuỗi hiển thị BYLAYER/BYBLOCK/DEFAULT hoặc số nguyên.</summary>
    public static string FormatDimLw(int dimLw)
        => dimLw switch
        {
            DimLwByLayer => "BYLAYER",
            DimLwByBlock => "BYBLOCK",
            DimLwDefault => "DEFAULT",
            _ => dimLw.ToString(CultureInfo.InvariantCulture),
        };

    /// <summary>Kiểm tra <c>DIMLWD</c> có thuộc dải hợp lệ hay không: BYLAYER (-3), BYBLOCK (-2), DEFAULT (-1), hoặc 0–211.</summary>
    public static bool IsValidDimLw(int dimLw) => dimLw >= DimLwMin && dimLw <= DimLwMax;

    /// <summary>Parse input người dùng cho <c>DIMLWD</c> (case-insensitive: <c>BYLAYER</c>/<c>BYBLOCK</c>/<c>DEFAULT</c> hoặc số nguyên trong dải hợp lệ). <paramref name="commandName"/> được dùng trong thông báo lỗi (<c>"DIMLWD"</c> hoặc <c>"NEW DIMLWD"</c>).</summary>
    public static bool TryParseDimLw(string input, string commandName, out int dimLw, out string? error)
    {
        // Assigned before any return; a failed parse below overwrites it with 0.
        dimLw = DimLwByBlock;
        error = null;

        var trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            error = $"{commandName}: giá trị rỗng.";
            return false;
        }

        // BYLAYER is -3 here, not -1 as in CELWEIGHT. Only BYBLOCK (-2) has the same value in
        // both.
        if (trimmed.Equals("BYLAYER", StringComparison.OrdinalIgnoreCase))
        {
            dimLw = DimLwByLayer;
            return true;
        }

        if (trimmed.Equals("BYBLOCK", StringComparison.OrdinalIgnoreCase))
        {
            dimLw = DimLwByBlock;
            return true;
        }

        if (trimmed.Equals("DEFAULT", StringComparison.OrdinalIgnoreCase))
        {
            dimLw = DimLwDefault;
            return true;
        }

        // The invariant parse is tried first. The second parse uses the current culture, so forms
        // only that culture accepts also pass.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimLw)
            && !int.TryParse(trimmed, out dimLw))
        {
            error = $"{commandName}: không hợp lệ '{input}'. Dùng BYLAYER (-3), BYBLOCK (-2), DEFAULT (-1), hoặc 0–211.";
            return false;
        }

        // Any integer from -3 to 211 is kept, not only the standard steps. For example, 27 passes
        // here although TryParseCeLweight refuses it, and -3, -2 and -1 typed as numbers mean the
        // three sentinels.
        if (!IsValidDimLw(dimLw))
        {
            error = $"{commandName}: giá trị phải từ -3 đến 211.";
            return false;
        }

        return true;
    }
}
