// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Types.Units;

namespace ACadSharp.Header;

/// <summary>The header variables the exchange reads and writes.</summary>
public sealed class CadHeader
{
    /// <summary>$INSUNITS.</summary>
    public UnitsType InsUnits { get; set; } = UnitsType.Millimeters;
    /// <summary>$VISRETAIN.</summary>
    public bool RetainXRefDependentVisibilitySettings { get; set; } = true;
    /// <summary>$HANDSEED: the next free handle.</summary>
    internal ulong HandleSeed { get; set; } = 1;
}
