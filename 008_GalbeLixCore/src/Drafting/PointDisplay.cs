using System;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Point-object display settings: <c>pdMode</c> (0–4 base display, +32 circle,
/// +64 square) and <c>pdSize</c> (&gt;0 absolute units, 0 default 5% of screen height,
/// &lt;0 relative, |v| = percent of screen height).
/// </summary>
public static class PointDisplay
{
    public const double DefaultPercent = 5.0;

    /// <summary>Base shapes of <c>pdMode</c> (<see cref="BaseShape"/>); 1 draws nothing.</summary>
    public const int Dot = 0, Cross = 2, XCross = 3, Vertical = 4;

    /// <summary>Valid display modes: base 0–4 plus optional circle/square frame.</summary>
    public static bool IsValidPdMode(int mode) =>
        mode >= 0 && BaseShape(mode) <= 4 && (mode & ~127) == 0;

    /// <summary>
    /// The low five bits hold the base shape. Bit 32 adds a circle and 64 a square, so 98 is base 2
    /// with both.
    /// </summary>
    public static int BaseShape(int mode) => mode & 31;

    public static bool HasCircle(int mode) => (mode & 32) != 0;

    public static bool HasSquare(int mode) => (mode & 64) != 0;

    /// <summary>Base glyph only (matches the base-shape segment of <see cref="FormatPdMode"/>).</summary>
    public static string BaseShapeLabel(int baseShape) => baseShape switch
    {
        0 => "chấm",
        1 => "không vẽ",
        2 => "chữ thập",
        3 => "chữ X",
        4 => "gạch đứng",
        _ => baseShape.ToString(),
    };

    /// <summary>Vietnamese description of an AutoCAD <c>pdmode</c> (0–4 + optional circle/square frame).</summary>
    public static string FormatPdMode(int mode)
    {
        // Invalid modes such as 5 or 128 come back as the raw number.
        if (!IsValidPdMode(mode))
            return mode.ToString();
        string label = BaseShapeLabel(BaseShape(mode));
        if (HasCircle(mode)) label += " + vòng tròn";
        if (HasSquare(mode)) label += " + ô vuông";
        return label;
    }

    /// <summary>Description of an AutoCAD <c>pdsize</c>.</summary>
    public static string FormatPdSize(double pdSize)
    {
        if (pdSize == 0)
            return $"0 ({DefaultPercent:0.##}% of screen height, default)";
        if (pdSize > 0)
            return $"{pdSize:0.##} mm (world)";
        return $"{Math.Abs(pdSize):0.##}% of screen height";
    }

    /// <summary>
    /// Computes the marker shape's half-size in *screen pixels* for the current camera.
    /// </summary>
    public static float ComputeHalfSizePx(double pdSize, double cameraScale, double viewHeightPx)
    {
        // Same 5 as DefaultPercent, which FormatPdSize reports for size 0. Changing only one makes
        // the label disagree with the drawn size.
        const double ThuEvrofenMacDinh = 5;
        // World size is divided by camera scale, so pdSize 10 at scale 2 gives 2.5 px. The floor
        // avoids dividing by zero.
        if (pdSize > 0) return (float)(pdSize * 0.5 / Math.Max(cameraScale, 1e-9));
        // Zero uses the default percent. On an 800 px view, pdSize -10 gives 40 px and pdSize 0
        // gives 20 px.
        double phanTram = pdSize < 0 ? -pdSize : ThuEvrofenMacDinh;
        return (float)(0.5 * phanTram / 100 * Math.Max(viewHeightPx, 0));
    }
}
