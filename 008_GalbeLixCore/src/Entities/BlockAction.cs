using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Hành động khối động: khi tham số <see cref="ParameterName"/> đổi giá trị, các vật
/// <see cref="TargetIds"/> được dời / kéo giãn / co / xoay / lật / nhân mảng.
/// </summary>
public sealed class BlockAction
{
    public string ParameterName { get; set; } = "";
    public BlockActionKind Kind { get; set; }
    public List<Guid> TargetIds { get; set; } = new();

    /// <summary>Khung kéo giãn (toạ độ khối): đỉnh trong khung đi theo tay cầm.</summary>
    public Vec2 FrameMin { get; set; }
    public Vec2 FrameMax { get; set; }

    /// <summary>Hệ số nhân độ dời theo khoảng cách (0 = đứng yên, 1 = theo trọn, 0.5 = nửa).</summary>
    public double DistanceMultiplier { get; set; } = 1d;
    /// <summary>Hệ số nhân riêng hai trục cho tham số XY; null = (1, 1).</summary>
    public Vec2? XyMultiplier { get; set; }
    /// <summary>Góc lệch (độ) cộng vào hướng dời.</summary>
    public double AngleOffset { get; set; }
    /// <summary>Hướng dời riêng (đơn vị); độ dài 0 = theo hướng tham số.</summary>
    public Vec2 Direction { get; set; }

    /// <summary>Gốc co giãn (toạ độ khối) và hệ số dời gốc theo thay đổi giá trị.</summary>
    public Vec2 ScaleBase { get; set; }
    public double ScaleBaseMultiplier { get; set; }

    /// <summary>Kéo cực: những vật chỉ xoay theo, không co giãn.</summary>
    public List<Guid> RotateIds { get; set; } = new();

    /// <summary>Mảng: khoảng cách cột / hàng và tham số điều khiển hàng.</summary>
    public double ColumnSize { get; set; }
    public double RowSize { get; set; }
    public string? RowParameterName { get; set; }

    /// <summary>Tên tham số lật có trục lật bị hành động này dời theo.</summary>
    public string? MovesFlipAxisOf { get; set; }

    /// <summary>Mã các vật đã có bản nhân sẵn trong tệp nguồn (giữ khi đọc DWG).</summary>
    public List<Guid>? BanNhanSan { get; set; }

    public BlockAction Clone()
    {
        var c = (BlockAction)MemberwiseClone();
        c.TargetIds = new List<Guid>(TargetIds ?? new());
        c.RotateIds = new List<Guid>(RotateIds ?? new());
        c.BanNhanSan = BanNhanSan is null ? null : new List<Guid>(BanNhanSan);
        return c;
    }
}
