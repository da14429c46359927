using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Thu vien rang buoc: hinh hoc va ten-gia tri. Rang buoc tham chieu entity bang Id,
/// khong tro object.
/// </summary>
public sealed class ConstraintLibrary
{
    public List<GeometricConstraint> Geometric { get; set; } = [];
    public List<DimensionalConstraint> Dimensional { get; set; } = [];

    /// <summary>Bat/tat toan bo thanh rang buoc.</summary>
    public bool GeometricBarsVisible { get; set; } = true;
    public bool DimensionalVisible { get; set; } = true;

    /// <summary>
    /// This is the total across both lists. RemoveFor uses it to report how many were removed.
    /// </summary>
    public int Count => Geometric.Count + Dimensional.Count;

    public void Add(GeometricConstraint c) => Geometric.Add(c);
    public void Add(DimensionalConstraint c) => Dimensional.Add(c);

    public string NextName(string prefix)
    {
        var i = 1;
        // Finds the lowest free suffix, ignoring case. With d1 and D2 taken, prefix "d" gives
        // "d3". Only dimensional names are checked.
        while (Dimensional.Any(d => string.Equals(d.Name, prefix + i, StringComparison.OrdinalIgnoreCase)))
            i++;
        return prefix + i;
    }

    public DimensionalConstraint? FindByName(string name) =>
        Dimensional.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Xoa moi rang buoc tro vao mot trong cac entity (vat bi xoa/cat).</summary>
    public int RemoveFor(IEnumerable<Guid> entityIds)
    {
        var ids = entityIds.ToHashSet();
        var before = Count;
        // A constraint is dropped if either end is in the set, so one deleted entity removes every
        // constraint it shares.
        Geometric.RemoveAll(c => ids.Contains(c.FirstId) || ids.Contains(c.SecondId));
        Dimensional.RemoveAll(c => ids.Contains(c.FirstId) || ids.Contains(c.SecondId));
        return before - Count;
    }

    /// <summary>Go moi rang buoc tro vao cac entity, kem chi so vi tri cu trong danh sach,
    /// de PutBack tra rang buoc lai dung o vi tri cu.</summary>
    public (IReadOnlyList<(int Index, GeometricConstraint Value)> Geometric,
        IReadOnlyList<(int Index, DimensionalConstraint Value)> Dimensional) TakeFor(IEnumerable<Guid> entityIds)
    {
        var ids = entityIds.ToHashSet();
        var geom = new List<(int, GeometricConstraint)>();
        for (var i = 0; i < Geometric.Count; i++)
        {
            var c = Geometric[i];
            if (ids.Contains(c.FirstId) || ids.Contains(c.SecondId))
                geom.Add((i, c));
        }

        var dim = new List<(int, DimensionalConstraint)>();
        for (var i = 0; i < Dimensional.Count; i++)
        {
            var c = Dimensional[i];
            if (ids.Contains(c.FirstId) || ids.Contains(c.SecondId))
                dim.Add((i, c));
        }

        // Xoa tu duoi len: chi so da ghi o tren khong bi lech khi xoa phan tu phia sau.
        for (var i = geom.Count - 1; i >= 0; i--)
            Geometric.RemoveAt(geom[i].Item1);
        for (var i = dim.Count - 1; i >= 0; i--)
            Dimensional.RemoveAt(dim[i].Item1);

        return (geom, dim);
    }

    public void PutBack(IReadOnlyList<(int Index, GeometricConstraint Value)> geometric,
        IReadOnlyList<(int Index, DimensionalConstraint Value)> dimensional)
    {
        // Entries arrive in ascending index order from TakeFor, so inserting in that order
        // rebuilds the list exactly. If b and d were taken from [a,b,c,d,e] at 1 and 3, b goes
        // back at 1, then d at 3. An index past the end is clamped, so the item is appended
        // instead of throwing.
        foreach (var (index, c) in geometric)
            Geometric.Insert(Math.Min(index, Geometric.Count), c);
        foreach (var (index, c) in dimensional)
            Dimensional.Insert(Math.Min(index, Dimensional.Count), c);
    }

    public IEnumerable<string> Describe()
    {
        foreach (var c in Geometric)
            yield return $"{c.Kind}";
        foreach (var d in Dimensional)
            yield return $"{d.Name} = {d.Value:0.###} ({d.Kind})";
    }

    public ConstraintLibrary Clone()
    {
        var copy = new ConstraintLibrary { GeometricBarsVisible = GeometricBarsVisible, DimensionalVisible = DimensionalVisible };
        // Each constraint is rebuilt field by field, so editing the copy leaves this library
        // unchanged. Ids are kept so lookups by constraint Id still match.
        foreach (var c in Geometric)
            copy.Geometric.Add(new GeometricConstraint { Id = c.Id, Kind = c.Kind, FirstId = c.FirstId, SecondId = c.SecondId, FixedPoint = c.FixedPoint });
        foreach (var d in Dimensional)
            copy.Dimensional.Add(new DimensionalConstraint { Id = d.Id, Name = d.Name, Kind = d.Kind, FirstId = d.FirstId, SecondId = d.SecondId, Value = d.Value });
        return copy;
    }

    public void CopyFrom(ConstraintLibrary other)
    {
        // The lists are cleared and refilled rather than replaced, so existing references to them
        // stay valid. The constraint objects themselves are shared with other, not copied.
        Geometric.Clear();
        Dimensional.Clear();
        Geometric.AddRange(other.Geometric);
        Dimensional.AddRange(other.Dimensional);
        GeometricBarsVisible = other.GeometricBarsVisible;
        DimensionalVisible = other.DimensionalVisible;
    }
}
