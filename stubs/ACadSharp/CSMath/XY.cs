// Stand-in for the ACadSharp library (CSMath): written from its callers in 003_GalbeLixIO, not from the library.
namespace CSMath;

/// <summary>A 2D point or vector.</summary>
public readonly record struct XY(double X, double Y);

/// <summary>A 3D point or vector.</summary>
public readonly record struct XYZ(double X, double Y, double Z)
{
    public static readonly XYZ Zero = new(0, 0, 0);
    public static readonly XYZ AxisZ = new(0, 0, 1);
}
