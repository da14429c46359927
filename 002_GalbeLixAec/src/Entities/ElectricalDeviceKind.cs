namespace GalbeLix.Aec.Entities;

/// <summary>Loại thiết bị điện.</summary>
public enum ElectricalDeviceKind
{
    Outlet,
    Switch,
    Light,
    Fan,
    AirConditioner,
    Other,
}
