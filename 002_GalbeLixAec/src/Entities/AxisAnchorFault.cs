namespace GalbeLix.Aec.Entities;

/// <summary>Lỗi neo cấu kiện vào lưới trục.</summary>
public enum AxisAnchorFault
{
    MatLuoi,
    MatTruc,
    LechNeo,
}
