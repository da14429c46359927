namespace GalbeLix.Aec.Entities;

/// <summary>Mốc của cao độ lắp thiết bị điện: sàn hay trần.</summary>
public enum ElectricalMountReference
{
    Floor,
    Ceiling,
}
