using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO;

/// <summary>
/// Bản DTO của <see cref="PaperViewportStub"/> cho JSON — lưu cả hai điểm góc (cùng kiểu với
/// <c>PlotRectDto</c>). Phần mở rộng chỉ ghi ra khi nó khác mặc định — viewport chưa cấu hình vẫn ra
/// JSON chỉ gồm ID và hai điểm góc.
/// </summary>
public sealed class PaperViewportDto
{
    /// <summary>ID của viewport.</summary>
    public Guid Id { get; set; }

    /// <summary>Điểm góc rìa dưới trái.</summary>
    public Vec2 Min { get; set; }

    /// <summary>Điểm góc rìa trên phải.</summary>
    public Vec2 Max { get; set; }

    /// <summary>Tâm đang xem; null = chưa đồng bộ.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2? ViewCenter { get; set; }

    /// <summary>Tỉ lệ tuỳ biến; 0 = chưa đặt.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double Scale { get; set; }

    /// <summary>Đã khoá chế độ chỉnh sửa.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Locked { get; set; }

    /// <summary>Gốc UCS riêng của viewport này (null khi gốc là <see cref="Vec2.Zero"/> = chưa đặt UCS riêng).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Vec2? UcsOrigin { get; set; }

    /// <summary>Độ xoay UCS riêng của viewport (0 nếu chưa đặt).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double UcsAngleDeg { get; set; }

    /// <summary>Gói <paramref name="vp"/> thành DTO.</summary>
    public static PaperViewportDto From(PaperViewportStub vp)
        => new()
        {
            Id = vp.Id,
            Min = vp.Min,
            Max = vp.Max,
            ViewCenter = vp.ViewCenter,
            Scale = vp.Scale,
            Locked = vp.Locked,
            UcsOrigin = vp.UcsOrigin.Equals(Vec2.Zero) ? null : vp.UcsOrigin,
            UcsAngleDeg = vp.UcsAngleDeg,
        };

    /// <summary>Chuyển ngược thành <see cref="PaperViewportStub"/>.</summary>
    public PaperViewportStub ToStub()
        => new(Id, Min, Max, ViewCenter, Scale, Locked, UcsOrigin ?? Vec2.Zero, UcsAngleDeg);
}
