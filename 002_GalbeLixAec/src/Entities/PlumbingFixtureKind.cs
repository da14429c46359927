namespace GalbeLix.Aec.Entities;

/// <summary>Loại thiết bị vệ sinh.</summary>
public enum PlumbingFixtureKind
{
    Lavatory,
    WaterCloset,
    Urinal,
    FloorDrain,
    WashingMachine,
    RoofDrain,
    BalconyDrain,
    Other,
}
