// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Objects.Evaluations;

/// <summary>Bits of a value set's type. The increment is the step of the value list, so both names share bit 4.</summary>
[Flags]
public enum ValueSetType : short { None = 0, Enabled = 1, HasLimits = 2, HasIncrement = 4, ValueList = 4 }

/// <summary>The value set type named as the writer's callers name it.</summary>
public static class ParameterValueSetType
{
    public const ValueSetType Enabled = ValueSetType.Enabled;
    public const ValueSetType HasLimits = ValueSetType.HasLimits;
    public const ValueSetType HasIncrement = ValueSetType.HasIncrement;
}

/// <summary>The values a parameter may take: limits, a step and a list.</summary>
public sealed class ParameterValueSet
{
    public ValueSetType Type { get; set; }
    public double Minimum { get; set; }
    public double Maximum { get; set; }
    public double Increment { get; set; }
    public List<double> Values { get; } = new();

    internal static ParameterValueSet Map(DxfMap m, ParameterValueSet? v)
    {
        v ??= new ParameterValueSet();
        v.Type = m.E(96, v.Type);
        v.Minimum = m.D(141, v.Minimum);
        v.Maximum = m.D(142, v.Maximum);
        v.Increment = m.D(143, v.Increment);
        m.Values(175, v.Values, d => m.D(144, d));
        return v;
    }
}

/// <summary>The values other nodes read from a parameter's point.</summary>
public sealed class ParameterConnections
{
    public List<EvalConnection> Connections { get; } = new();

    internal void Map(DxfMap m) => m.Items(94, Connections, () => new EvalConnection(), c =>
    {
        var r = EvalConnection.Map(m, c);
        if (m.Reading && r != null) { c.Id = r.Id; c.Name = r.Name; }
    });
}

/// <summary>A named element of a dynamic block.</summary>
public abstract class BlockElement : EvaluationExpression
{
    public string? ElementName { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockElement");
        ElementName = m.S(300, ElementName);
    }
}

public abstract class BlockParameter : BlockElement
{
    public bool ShowProperties { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockParameter");
        ShowProperties = m.B(280, ShowProperties);
    }
}

/// <summary>A parameter on two points.</summary>
public abstract class Block2PtParameter : BlockParameter
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public List<long> GripIds { get; } = new();
    public ParameterConnections SecondPointDisplacementX { get; } = new();
    public ParameterConnections SecondPointDisplacementY { get; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlock2PtParameter");
        FirstPoint = m.P(1010, FirstPoint);
        SecondPoint = m.P(1011, SecondPoint);
        m.Values(170, GripIds, g => m.L(91, g));
        SecondPointDisplacementX.Map(m);
        SecondPointDisplacementY.Map(m);
    }
}

/// <summary>An XY parameter (BLOCKXYPARAMETER): a base point and a point moved in X and Y.</summary>
[Attributes.DxfName("BLOCKXYPARAMETER")]
public sealed class BlockXYParameter : Block2PtParameter
{
    public string LabelX { get; set; } = "";
    public string LabelY { get; set; } = "";
    public string DescriptionX { get; set; } = "";
    public string DescriptionY { get; set; } = "";
    public double LabelOffsetX { get; set; }
    public double LabelOffsetY { get; set; }
    public ParameterValueSet ValueSetX { get; set; } = new();
    public ParameterValueSet ValueSetY { get; set; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockXYParameter");
        LabelX = m.S(305, LabelX);
        DescriptionX = m.S(306, DescriptionX);
        LabelY = m.S(307, LabelY);
        DescriptionY = m.S(308, DescriptionY);
        LabelOffsetX = m.D(1040, LabelOffsetX);
        LabelOffsetY = m.D(1041, LabelOffsetY);
        ValueSetX = ParameterValueSet.Map(m, ValueSetX);
        ValueSetY = ParameterValueSet.Map(m, ValueSetY);
    }
}

/// <summary>A polar parameter (BLOCKPOLARPARAMETER): a distance and an angle from a base point.</summary>
[Attributes.DxfName("BLOCKPOLARPARAMETER")]
public sealed class BlockPolarParameter : Block2PtParameter
{
    public ParameterValueSet DistanceValueSet { get; set; } = new();
    public ParameterValueSet AngleValueSet { get; set; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockPolarParameter");
        DistanceValueSet = ParameterValueSet.Map(m, DistanceValueSet);
        AngleValueSet = ParameterValueSet.Map(m, AngleValueSet);
    }
}

/// <summary>A grip of a parameter.</summary>
public abstract class BlockGrip : BlockElement
{
    public XYZ Location { get; set; }
    public bool Cycling { get; set; }
    public int ExpressionId1 { get; set; }
    public int ExpressionId2 { get; set; }
    public int Value93 { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockGrip");
        ExpressionId1 = m.I(91, ExpressionId1);
        ExpressionId2 = m.I(92, ExpressionId2);
        Location = m.P(1010, Location);
        Cycling = m.B(280, Cycling);
        Value93 = m.I(94, Value93);
    }
}

[Attributes.DxfName("BLOCKXYGRIP")]
public sealed class BlockXYGrip : BlockGrip
{
    internal override void Map(DxfMap m) { base.Map(m); m.S(100, "AcDbBlockXYGrip"); }
}

/// <summary>A value of a grip's position (BLOCKGRIPLOCATIONCOMPONENT).</summary>
[Attributes.DxfName("BLOCKGRIPLOCATIONCOMPONENT")]
public sealed class BlockGripLocationComponent : EvaluationExpression
{
    public EvalConnection? Connection { get; set; }
    /// <summary>Written as its code in group 70, then the value under that code.</summary>
    public DxfValuePair? EvaluatedValue { get; set; }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbBlockGripExpr");
        Connection = EvalConnection.Map(m, Connection);
        int code = m.I(70, (int)(EvaluatedValue?.Code ?? DxfCode.Real));
        if (!m.Reading) { m.Write(code, DxfCodes.Format(EvaluatedValue?.Value ?? 0.0)); return; }
        // The exchange may move the value to group 140 afterwards.
        int at = m.Has(code) ? code : code + 100;
        if (m.Has(at)) EvaluatedValue = new DxfValuePair((DxfCode)code, DxfCodes.Parse(at, m.S(at, "")));
    }
}
