namespace GalbeLix.Aec.Styles;

/// <summary>Một lớp cấu tạo của kiểu tường: bề dày, vật liệu, vai trò và mẫu hatch trên mặt bằng.</summary>
public sealed class WallLayer
{
    public string MaterialName { get; set; } = "";
    public double ThicknessMm { get; set; }
    public WallLayerRole Role { get; set; } = WallLayerRole.Finish;
    /// <summary>Tên mẫu hatch khi vẽ lớp trên mặt bằng.</summary>
    public string PlanHatch { get; set; } = "SOLID";
}
