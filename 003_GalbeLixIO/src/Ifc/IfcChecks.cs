using System.Collections.Generic;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// Record equality compares the Args and Refs lists by reference, not contents.
/// </summary>
public sealed record StepInstance(int Id, string Type, string RawArgs, List<string> Args, List<int> Refs);

/// <summary>Expected entity counts: doors, windows, and plain, slab and ceiling
/// openings.</summary>
public sealed record IfcCheckExpectation(
    int Doors, int Windows, int PlainOpenings, int SlabOpenings, int CeilingOpenings = 0);
