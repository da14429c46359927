using System.Globalization;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// A STEP instance reference: <c>#123</c> in the file, an integer key here.
/// Value type on purpose — it is a key, nothing more.
/// </summary>
public readonly struct StepRef
{
    public static readonly StepRef Null = new(0);

    public StepRef(int id) => Id = id;

    /// <summary>The integer after '#'. 0 is never a valid instance id.</summary>
    public int Id { get; }

    /// <summary>
    /// Negative ids are null too, matching StepFile.Get, which ignores every id &lt;= 0.
    /// </summary>
    public bool IsNull => Id <= 0;

    /// <summary>The file form back, <c>#123</c>, for diagnostics.</summary>
    public override string ToString() => "#" + Id.ToString(CultureInfo.InvariantCulture);
}
