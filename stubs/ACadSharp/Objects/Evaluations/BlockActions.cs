// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Entities;
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Objects.Evaluations;

/// <summary>An action of a dynamic block on some of its entities (named by handle, group 331).</summary>
public abstract class BlockAction : BlockElement
{
    public XYZ LabelPosition { get; set; }
    public List<Entity> Entities { get; } = new();
    /// <summary>Ids of the parameters the action follows.</summary>
    public List<long> ParametersIds { get; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockAction");
        LabelPosition = m.P(1010, LabelPosition);
        Refs(m, 71, Entities);
        m.Values(70, ParametersIds, v => m.L(91, v));
    }

    /// <summary>Entities by handle after their count; reading, those not in the file are left out.</summary>
    private protected static void Refs(DxfMap m, int countCode, List<Entity> list)
    {
        var read = new List<Entity?>();
        m.Values(countCode, m.Reading ? read : list.Cast<Entity?>().ToList(), e => m.H(331, e));
        if (m.Reading) { list.Clear(); list.AddRange(read.OfType<Entity>()); }
    }
}

/// <summary>An action moved by a distance and an angle.</summary>
public abstract class BlockActionBasePt : BlockAction
{
    public double DistanceMultiplier { get; set; } = 1;
    /// <summary>Radians.</summary>
    public double AngleOffset { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        DistanceMultiplier = m.D(140, DistanceMultiplier);
        AngleOffset = m.D(141, AngleOffset);
    }
}

[Attributes.DxfName("BLOCKMOVEACTION")]
public sealed class BlockMoveAction : BlockActionBasePt
{
    public EvalConnection? XDeltaConnection { get; set; }
    public EvalConnection? YDeltaConnection { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockMoveAction");
        XDeltaConnection = EvalConnection.Map(m, XDeltaConnection, 92, 301);
        YDeltaConnection = EvalConnection.Map(m, YDeltaConnection, 93, 302);
    }
}

/// <summary>The vertices of one entity that a stretch moves, by index.</summary>
public sealed class StretchEntityBind
{
    public StretchEntityBind(Entity entity, IEnumerable<int> indices) { Entity = entity; Indices = indices.ToList(); }
    public Entity Entity { get; }
    public List<int> Indices { get; }
}

[Attributes.DxfName("BLOCKSTRETCHACTION")]
public sealed class BlockStretchAction : BlockActionBasePt
{
    public EvalConnection? EndXDeltaConnection { get; set; }
    public EvalConnection? EndYDeltaConnection { get; set; }
    /// <summary>The stretch frame.</summary>
    public List<XY> Boundary { get; } = new();
    public List<StretchEntityBind> StretchBindings { get; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockStretchAction");
        EndXDeltaConnection = EvalConnection.Map(m, EndXDeltaConnection, 92, 301);
        EndYDeltaConnection = EvalConnection.Map(m, EndYDeltaConnection, 93, 302);
        m.Values(72, Boundary, p => m.P2(1011, p));
        var binds = new List<StretchEntityBind>();
        m.Values(73, m.Reading ? binds : StretchBindings, b =>
        {
            var e = m.H(331, b?.Entity);
            var idx = new List<int>();
            m.Values(74, m.Reading ? idx : b!.Indices, i => m.I(76, i));
            return m.Reading ? (e == null ? null! : new StretchEntityBind(e, idx)) : b!;
        });
        if (m.Reading) { StretchBindings.Clear(); StretchBindings.AddRange(binds.Where(b => b != null)); }
    }
}

[Attributes.DxfName("BLOCKPOLARSTRETCHACTION")]
public sealed class BlockPolarStretchAction : BlockActionBasePt
{
    public EvalConnection? BaseXDeltaConnection { get; set; }
    public EvalConnection? BaseYDeltaConnection { get; set; }
    public List<XY> Boundary { get; } = new();
    /// <summary>The entities rotated rather than stretched.</summary>
    public List<Entity> RotateBindings { get; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockPolarStretchAction");
        BaseXDeltaConnection = EvalConnection.Map(m, BaseXDeltaConnection, 92, 301);
        BaseYDeltaConnection = EvalConnection.Map(m, BaseYDeltaConnection, 93, 302);
        m.Values(72, Boundary, p => m.P2(1011, p));
        Refs(m, 75, RotateBindings);
    }
}

[Attributes.DxfName("BLOCKSCALEACTION")]
public sealed class BlockScaleAction : BlockAction
{
    public XYZ BasePoint { get; set; }
    public EvalConnection? ScaleConnection { get; set; }
    public EvalConnection? XScaleConnection { get; set; }
    public EvalConnection? YScaleConnection { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockScaleAction");
        BasePoint = m.P(1011, BasePoint);
        ScaleConnection = EvalConnection.Map(m, ScaleConnection, 92, 301);
        XScaleConnection = EvalConnection.Map(m, XScaleConnection, 93, 302);
        YScaleConnection = EvalConnection.Map(m, YScaleConnection, 94, 303);
    }
}

[Attributes.DxfName("BLOCKARRAYACTION")]
public sealed class BlockArrayAction : BlockAction
{
    public EvalConnection? BaseConnection { get; set; }
    public EvalConnection? EndConnection { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockArrayAction");
        BaseConnection = EvalConnection.Map(m, BaseConnection, 92, 301);
        EndConnection = EvalConnection.Map(m, EndConnection, 93, 302);
    }
}
