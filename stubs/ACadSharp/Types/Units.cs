// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Types.Units;

/// <summary>Drawing units ($INSUNITS).</summary>
public enum UnitsType : short
{
    Unitless = 0, Inches = 1, Feet = 2, Miles = 3, Millimeters = 4, Centimeters = 5, Meters = 6,
    Kilometers = 7, Microinches = 8, Mils = 9, Yards = 10,
}

/// <summary>Angle display format (DIMAUNIT).</summary>
public enum AngularUnitFormat : short
{
    DecimalDegrees = 0, DegreesMinutesSeconds = 1, Radians = 3,
}
