using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Hình dạng tiết diện ngang của cấu kiện đang chứa thép.
/// </summary>
/// <remarks>
/// <para>
/// Không dùng <see cref="AecComposition"/>: đó là gạch mm cắt thẳng đứng để đếm hàng xếp chồng,
/// còn thép cần mặt cắt ngang — hai phép hoàn toàn độc lập, cùng nhận một hộp cột.
/// </para>
/// </remarks>
public static class RebarHost
{
    /// <summary>Hạng cấu kiện có thể chứa thép. <paramref name="shape"/> là giá trị mặc định khi hạng không đọc được.</summary>
    public static bool TryDescribe(Entity host, out MemberShape shape)
    {
        if (host is AecColumn column)
        {
            shape = new MemberShape(column.Width, column.Depth, column.HeightMm, "cột");
            return true;
        }

        if (host is AecBeam beam)
        {
            // A beam's section is width × height, and its length is the distance between its end
            // points.
            shape = new MemberShape(beam.Width, beam.HeightMm, Vec2.Distance(beam.Start, beam.End), "dầm");
            return true;
        }

        // Other entities get the default shape with a null label, so callers must check the return
        // value first.
        shape = default;
        return false;
    }

    /// <summary>Tên hiển thị cho bản kế hoạch cắt thép.</summary>
    public static string Describe(MemberShape s) =>
        $"{s.Ten} {s.WidthMm:0}×{s.DepthMm:0}, dài {s.LengthMm:0} mm";

    /// <param name="Ten">Nhãn vào bản cắt thép — "cột", "dầm".</param>
    public readonly record struct MemberShape(double WidthMm, double DepthMm, double LengthMm, string Ten);
}
