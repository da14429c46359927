// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Objects.Evaluations;

/// <summary>
/// The evaluation graph of a dynamic block (ACAD_EVALUATION_GRAPH), kept in the block record's
/// extension dictionary as ACAD_ENHANCEDBLOCK: nodes hold the parameters, grips and actions;
/// edges say which node feeds which.
/// </summary>
[Attributes.DxfName("ACAD_EVALUATION_GRAPH")]
public sealed class EvaluationGraph : NonGraphicalObject
{
    public List<Node> Nodes { get; } = new();
    public List<Edge> Edges { get; } = new();
    public int Value96 { get; set; }
    public int Value97 { get; set; }

    /// <summary>Adds a node for <paramref name="expression"/>, which takes <paramref name="id"/>.</summary>
    public void Add(EvaluationExpression expression, int id)
    {
        expression.Id = id;
        expression.Owner = this;
        Nodes.Add(new Node { Index = Nodes.Count, Expression = expression });
    }

    public sealed class Node
    {
        public int Index { get; set; }
        public EvaluationExpression? Expression { get; set; }
        /// <summary>The first and last edge ending at this node, then the first and last starting from it (-1 for none).</summary>
        public int Data1 { get; internal set; } = -1;
        public int Data2 { get; internal set; } = -1;
        public int Data3 { get; internal set; } = -1;
        public int Data4 { get; internal set; } = -1;
    }

    public sealed class Edge
    {
        public int Index { get; set; }
        public int Flags { get; set; }
        public int TrackedCount { get; set; }
        public int FromNodeIndex { get; set; }
        public int ToNodeIndex { get; set; }
        public int Data1 { get; set; } = -1;
        public int Data2 { get; set; } = -1;
        public int Data3 { get; set; } = -1;
        public int Data4 { get; set; } = -1;
        public int Data5 { get; set; } = -1;
    }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbEvalGraph");
        Value96 = m.I(96, Value96);
        Value97 = m.I(97, Value97);
        m.Items(98, Nodes, () => new Node(), n =>
        {
            n.Index = m.I(91, n.Index);
            m.I(93, 32);
            n.Expression = m.H(360, n.Expression);
            n.Data1 = m.I(92, n.Data1);
            n.Data2 = m.I(92, n.Data2);
            n.Data3 = m.I(92, n.Data3);
            n.Data4 = m.I(92, n.Data4);
        });
        m.Items(99, Edges, () => new Edge(), e =>
        {
            e.Index = m.I(90, e.Index);
            e.Flags = m.I(93, e.Flags);
            e.TrackedCount = m.I(94, e.TrackedCount);
            e.FromNodeIndex = m.I(91, e.FromNodeIndex);
            e.ToNodeIndex = m.I(91, e.ToNodeIndex);
            e.Data1 = m.I(92, e.Data1);
            e.Data2 = m.I(92, e.Data2);
            e.Data3 = m.I(92, e.Data3);
            e.Data4 = m.I(92, e.Data4);
            e.Data5 = m.I(92, e.Data5);
        });
    }

    internal override IEnumerable<CadObject> Children() => Nodes.Where(n => n.Expression != null).Select(n => (CadObject)n.Expression!);
}

/// <summary>A node's object: a parameter, grip, action or other expression, known in the graph by <see cref="Id"/>.</summary>
public abstract class EvaluationExpression : NonGraphicalObject
{
    public int Id { get; internal set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbEvalExpr");
        Id = m.I(90, Id);
    }
}

/// <summary>A link to a value another node gives, by its id and the value's name.</summary>
public sealed class EvalConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    internal static EvalConnection? Map(DxfMap m, EvalConnection? c, int idCode = 91, int nameCode = 301)
    {
        int id = m.I(idCode, c?.Id ?? -1);
        string name = m.S(nameCode, c?.Name);
        return id < 0 ? null : m.Reading ? new EvalConnection { Id = id, Name = name } : c;
    }
}
