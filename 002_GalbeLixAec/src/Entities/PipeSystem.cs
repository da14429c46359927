namespace GalbeLix.Aec.Entities;

/// <summary>Hệ ống cấp thoát nước.</summary>
public enum PipeSystem
{
    ColdSupply,
    HotSupply,
    Drain,
    SoilDrain,
    WasteDrain,
    StormDrain,
    Vent,
}
