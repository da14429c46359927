using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Phân tích nhập tọa độ từ khóa trên dòng lệnh theo quy ước AutoCAD, để lệnh vẽ/sửa nhận
/// điểm tuyệt đối hoặc điểm tương đối mà không cần trỏ chuột: "10,5" (X=10, Y=5), "@10,5" (tương
/// đối so với điểm vừa vẽ), "@10&lt;30" (độ dài 10, góc 30° so trục +X), "10&lt;30" (cực tính từ gốc
/// UCS) và một con số trần (khoảng cách kèm hướng từ điểm neo sang chuột).
///
/// Cú pháp XYZ "x,y,z" chỉ được nhận khi bật <c>chapNhanXyz</c>; thành phần Z bị bỏ qua.
/// </summary>
/// <remarks>
/// Điểm trả về luôn ở hệ thế giới. Tọa độ tuyệt đối (không có <c>#</c>) và cực tuyệt đối hiểu
/// là tọa độ trong UCS: quay theo góc UCS rồi cộng gốc UCS. Tiền tố <c>#</c> là tọa độ thế giới.
/// Tọa độ tương đối (<c>@</c> và <c>@độDài&lt;độ</c>) chỉ quay theo góc UCS, không cộng gốc.
/// </remarks>
public static partial class CoordinateParser
{
    /// <summary>Tuyệt đối XY: "x,y" hoặc "#x,y" (tọa độ thế giới).</summary>
    private static readonly Regex AbsoluteXy = AbsoluteXyRegex();

    /// <summary>Tương đối XY: "@x,y" tính từ điểm vừa vẽ.</summary>
    private static readonly Regex RelativeXy = RelativeXyRegex();

    /// <summary>Tuyệt đối XYZ: "x,y,z" hoặc "#x,y,z".</summary>
    private static readonly Regex AbsoluteXyz = AbsoluteXyzRegex();

    /// <summary>Tương đối XYZ: "@x,y,z" hoặc "@x;y;z" tính từ điểm vừa vẽ.</summary>
    private static readonly Regex RelativeXyz = RelativeXyzRegex();

    /// <summary>Cực: "@dài&lt;độ" hoặc "dài&lt;độ".</summary>
    private static readonly Regex Polar = PolarRegex();

    /// <summary>Một con số trần: khoảng cách.</summary>
    private static readonly Regex DistanceOnly = DistanceOnlyRegex();

    /// <summary>
    /// The Z group is matched and parsed for LooksLikeCoordinate, but TryParse keeps only X and Y.
    /// Unlike the XY patterns, numbers here take only a dot for decimals, since a comma would be
    /// ambiguous with three separators.
    /// </summary>
    [GeneratedRegex(@"^(#)?\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex AbsoluteXyzRegex();

    /// <summary>
    /// Same number form as the absolute XYZ pattern; group 3 (Z) is read only to check it parses.
    /// </summary>
    [GeneratedRegex(@"^@\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex RelativeXyzRegex();

    /// <summary>
    /// XY tuyệt đối, có thể kèm tiền tố <c>#</c> (tọa độ thế giới). Phần lẻ của số viết bằng dấu
    /// chấm hoặc dấu phẩy; hai số ngăn bằng dấu phẩy hoặc dấu chấm phẩy.
    /// </summary>
    [GeneratedRegex(@"^(#)?\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex AbsoluteXyRegex();

    /// <summary>XY tương đối: "@dx,dy".</summary>
    [GeneratedRegex(@"^@\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*[,;]\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex RelativeXyRegex();

    /// <summary>@độDài&lt;độ, với "độ" so trục +X (theo quy ước toán học sang quay ngược chiều kim đồng hồ).</summary>
    [GeneratedRegex(@"^(@)?\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*<\s*([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex PolarRegex();

    /// <summary>
    /// Chỉ nhận một con số (không dấu phẩy, không dấu <c>@</c>, không dấu <c>&lt;</c>): khoảng cách
    /// tính từ điểm neo, theo hướng từ chính điểm đó sang chuột hiện hành.
    /// </summary>
    [GeneratedRegex(@"^([+-]?(?:\d+(?:\.\d*|,\d+)?(?:[eE][+-]?\d+)?|\.\d+(?:[eE][+-]?\d+)?))\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex DistanceOnlyRegex();

    /// <summary>Phân tích <paramref name="text"/> thành điểm của CAD. Trả <c>false</c> nếu không phải dạng tọa độ hoặc thiếu điểm neo cần thiết.</summary>
    public static bool TryParse(string text, Vec2? lastPoint, Vec2? directionHint, out Vec2 point)
        => TryParse(text, lastPoint, lastPoint, directionHint, out point);

    /// <summary>
    /// Phân tích <paramref name="text"/> thành điểm của CAD, cho phép chọn riêng "điểm vừa vẽ"
    /// (neo của cú pháp tương đối <c>@…</c>) và "điểm bắt đầu" (neo của khoảng cách trần, không
    /// dấu) cho lệnh mà hai neo này khác nhau.
    /// </summary>
    /// <remarks>
    /// <paramref name="ucsGoc"/> là gốc UCS và <paramref name="ucsGocXoayDo"/> là góc xoay UCS
    /// quanh trục Z (độ); mặc định là UCS thế giới (gốc 0, góc 0). Tọa độ tuyệt đối và cực
    /// tuyệt đối được quay theo UCS rồi cộng gốc UCS; tọa độ tương đối chỉ được quay theo UCS.
    /// </remarks>
    public static bool TryParse(string text, Vec2? lastPoint, Vec2? distanceFrom, Vec2? directionHint, out Vec2 point, bool chapNhanXyz = false, Vec2 ucsGoc = default, double ucsGocXoayDo = 0.0)
    {
        // Set first so every false return leaves point as default.
        point = default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Trim lets the patterns anchor with ^ and $ without leading or trailing spaces failing
        // the match.
        var s = text.Trim();

        // Tuyệt đối: "x,y" là tọa độ trong UCS, "#x,y" là tọa độ thế giới.
        var m = AbsoluteXy.Match(s);
        // AbsoluteXy is tried before DistanceOnly and Polar because "10,5" would otherwise be read
        // by the comma-decimal rule of DistanceOnly as the single number 10,5. A match whose
        // numbers do not parse falls through to later patterns instead of failing.
        if (m.Success && !(chapNhanXyz && AbsoluteXyz.IsMatch(s))
            && TryDouble(m.Groups[2].Value, out var ax) && TryDouble(m.Groups[3].Value, out var ay))
        {
            // Group 1 is the '#' prefix: with it the point is already in world coordinates and the
            // UCS is ignored.
            point = m.Groups[1].Success ? new Vec2(ax, ay) : VeHeGoc(new Vec2(ax, ay), ucsGoc, ucsGocXoayDo);
            return true;
        }

        // XYZ is checked after XY; when XYZ is enabled, a string matching the XYZ form is skipped
        // by the XY branch above, so "1,2,3" is read here.
        if (chapNhanXyz)
        {
            m = AbsoluteXyz.Match(s);
            if (m.Success && TryDouble(m.Groups[2].Value, out var ax3) && TryDouble(m.Groups[3].Value, out var ay3))
            {
                point = m.Groups[1].Success ? new Vec2(ax3, ay3) : VeHeGoc(new Vec2(ax3, ay3), ucsGoc, ucsGocXoayDo);
                return true;
            }
        }

        // Tương đối xy: "@dx,dy" theo UCS (không cộng gốc, chỉ quay theo góc UCS).
        m = RelativeXy.Match(s);
        // With no last point, "@dx,dy" is not rejected here but falls through; no later pattern
        // accepts a leading '@' without '<', so the result is false.
        if (m.Success && !(chapNhanXyz && RelativeXyz.IsMatch(s)) && lastPoint is { } last1
            && TryDouble(m.Groups[1].Value, out var dxR) && TryDouble(m.Groups[2].Value, out var dyR))
        {
            // Relative offsets are rotated but not shifted by the UCS origin: an offset is a
            // direction, not a position. Example: UCS angle 90, "@10,0" moves 10 along world +Y
            // from the last point.
            point = last1 + XoayTheoUcs(new Vec2(dxR, dyR), ucsGocXoayDo);
            return true;
        }

        if (chapNhanXyz)
        {
            m = RelativeXyz.Match(s);
            if (m.Success && lastPoint is { } last3
                && TryDouble(m.Groups[1].Value, out var dxR3) && TryDouble(m.Groups[2].Value, out var dyR3))
            {
                point = last3 + XoayTheoUcs(new Vec2(dxR3, dyR3), ucsGocXoayDo);
                return true;
            }
        }

        // Cực: "@dài<độ" tính từ điểm vừa vẽ; không có '@' thì tính từ gốc UCS. Góc đo so trục +X của UCS.
        m = Polar.Match(s);
        if (m.Success)
        {
            // Group 1 is '@'; without it the polar point is measured from the UCS origin, not from
            // world 0,0.
            var relative = m.Groups[1].Success;
            if (relative && lastPoint is null)
                return false; // cực tương đối nhưng không có điểm vừa vẽ làm neo

            // Parse failure here returns false immediately instead of falling through, unlike the
            // XY branches.
            if (!TryDouble(m.Groups[2].Value, out var dist) || !TryDouble(m.Groups[3].Value, out var ang))
                return false;

            // Degrees to radians, counterclockwise from UCS +X. Example: "@10<90" with UCS angle 0
            // gives lastPoint + (0, 10), up to floating-point error in cos.
            var theta = Math.PI * ang / 180.0;
            var basis = XoayTheoUcs(new Vec2(Math.Cos(theta), Math.Sin(theta)) * dist, ucsGocXoayDo);
            // Absolute polar adds ucsGoc; the rotation is already in basis, so this equals
            // VeHeGoc.
            point = relative ? lastPoint.Value + basis : ucsGoc + basis;
            return true;
        }

        // Nhập CHỈ một con số: khoảng cách tính từ neo <paramref name="distanceFrom"/> theo
        // HƯỚNG từ neo sang chuột hiện hành (<paramref name="directionHint"/>; mặc định +X khi
        // không có hướng). Chuột trùng neo thì không xác định được hướng → trả false.
        m = DistanceOnly.Match(s);
        if (m.Success)
        {
            // The bare distance anchors on distanceFrom, which the short overload sets equal to
            // lastPoint.
            if (distanceFrom is not { } from)
                return false;

            if (!TryDouble(m.Groups[1].Value, out var d1))
                return false;

            Vec2 dir;
            if (directionHint is { } hint0)
            {
                var h = hint0 - from;
                // Cursor on the anchor gives no direction; normalizing a near-zero vector would
                // blow up, so the input is rejected.
                if (h.Length < 1e-12)
                    return false;
                dir = h.Normalized();
            }
            else dir = new Vec2(1.0, 0.0);

            // Negative distances are allowed and place the point on the side opposite the cursor.
            point = from + dir * d1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Có nên đưa <paramref name="text"/> cho <see cref="TryParse(string, Vec2?, Vec2?, Vec2?, out Vec2, bool, Vec2, double)"/>
    /// không: đúng khi văn bản khớp một trong các dạng tọa độ và mọi số trong đó đọc được (không
    /// xét điểm neo).
    /// </summary>
    public static bool LooksLikeCoordinate(string text, bool chapNhanXyz = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var s = text.Trim();
        // Same order as TryParse so a string counts as a coordinate under the same pattern that
        // would parse it; anchors are not required here.
        return KhopVaDocDuocSo(AbsoluteXy, s, 2, 3)
            || (chapNhanXyz && KhopVaDocDuocSo(AbsoluteXyz, s, 2, 3, 4))
            || KhopVaDocDuocSo(RelativeXy, s, 1, 2)
            || (chapNhanXyz && KhopVaDocDuocSo(RelativeXyz, s, 1, 2, 3))
            || KhopVaDocDuocSo(Polar, s, 2, 3)
            || KhopVaDocDuocSo(DistanceOnly, s, 1);
    }

    private static bool KhopVaDocDuocSo(Regex mau, string s, params int[] nhom)
    {
        var m = mau.Match(s);
        if (!m.Success)
            return false;
        foreach (var nh in nhom)
        {
            if (!TryDouble(m.Groups[nh].Value, out _))
                return false;
        }
        return true;
    }

    private static Vec2 VeHeGoc(Vec2 trongUcs, Vec2 ucsGoc, double gocXoayDo) => ucsGoc + XoayTheoUcs(trongUcs, gocXoayDo);

    /// <summary>Quay vector từ UCS (trục X lệch <paramref name="gocXoayDo"/> độ) sang hệ thế giới; gốc UCS không dùng ở đây.</summary>
    private static Vec2 XoayTheoUcs(Vec2 v, double gocXoayDo)
    {
        // Skips trig for the world UCS so unrotated input comes back exactly, without cos/sin
        // rounding.
        if (Math.Abs(gocXoayDo) < 1e-12)
            return v;

        var th = gocXoayDo * Math.PI / 180.0;
        var c = Math.Cos(th);
        var s = Math.Sin(th);
        // Standard counterclockwise rotation: (1,0) at 90 degrees becomes (0,1).
        return new Vec2(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    /// <summary>Đọc số theo <see cref="CultureInfo.InvariantCulture"/> trước, rồi theo văn hóa hiện hành; loại NaN và vô cực.</summary>
    private static bool TryDouble(string s, out double v) =>
        (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v)
        || double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out v))
        && double.IsFinite(v);
}
