namespace GalbeLix.Aec.Styles;

/// <summary>Đơn vị bóc khối lượng / tính giá của vật liệu.</summary>
public enum MaterialTakeoffUnit
{
    Volume,
    Area,
    Count,
}
