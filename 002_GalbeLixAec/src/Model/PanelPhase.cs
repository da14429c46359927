namespace GalbeLix.Aec.Model;

/// <summary>Số pha của tủ/mạch điện.</summary>
public enum PanelPhase
{
    MotPha,
    BaPha,
}
