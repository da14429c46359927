// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp.IO;

/// <summary>Options of <see cref="DxfWriter"/>.</summary>
public class DxfWriterConfiguration
{
    private readonly List<string> _headerVariables = new();
    /// <summary>Write the dynamic block objects (evaluation graphs and their nodes).</summary>
    public bool WriteDynamicBlockData { get; set; }
    /// <summary>Asks for a header variable; the stand-in always writes those it keeps ($INSUNITS, $VISRETAIN ...).</summary>
    public void AddHeaderVariable(string name) { if (!_headerVariables.Contains(name)) _headerVariables.Add(name); }
}

/// <summary>
/// Writes a drawing as ASCII DXF: HEADER, CLASSES, TABLES, BLOCKS, ENTITIES and OBJECTS, every
/// object with its handle (group 5), owner (330), extension dictionary (102/360) and X-Data (1001...).
/// </summary>
public static class DxfWriter
{
    public static void Write(string path, CadDocument doc, bool binary = false, DxfWriterConfiguration? configuration = null)
    {
        // Asking for binary output throws NotSupportedException in this stub, unlike ACadSharp,
        // which can also write binary DXF.
        if (binary) throw new NotSupportedException("The stand-in writes ASCII DXF only.");
        File.WriteAllText(path, ToText(doc, configuration ?? new DxfWriterConfiguration()), new UTF8Encoding(false));
    }

    internal static string ToText(CadDocument doc, DxfWriterConfiguration cfg, bool dwg = false)
    {
        var body = new StringBuilder();
        var m = new DxfMap(body, doc) { Dwg = dwg };
        foreach (var o in Everything(doc, cfg).Where(o => o.Handle == 0)) o.Handle = doc.Header.HandleSeed++;

        Section(m, "CLASSES", () =>
        {
            foreach (var c in doc.Classes)
            {
                m.Write(0, "CLASS");
                m.Write(1, c.DxfName);
                m.Write(2, c.CppClassName);
                m.Write(3, c.ApplicationName);
                m.L(90, (long)c.ProxyFlags);
                // Group 91 is always 0 and group 280 always false in this stub, where ACadSharp
                // writes each class's instance count and its was-a-proxy flag.
                m.I(91, 0);
                m.B(280, false);
                m.B(281, c.IsAnEntity);
            }
        });
        Section(m, "TABLES", () =>
        {
            foreach (var t in doc.Tables)
            {
                m.Write(0, "TABLE");
                m.Write(2, ((ITable)t).TableName);
                Head(m, t);
                t.Map(m);
                foreach (var e in t.Children()) WriteObject(m, e);
                m.Write(0, "ENDTAB");
            }
        });
        Section(m, "BLOCKS", () =>
        {
            foreach (var b in doc.BlockRecords)
            {
                WriteObject(m, b.BlockEntity);
                if (b != doc.ModelSpace) foreach (var e in b.Entities) WriteEntity(m, e);
                WriteObject(m, b.BlockEnd);
            }
        });
        Section(m, "ENTITIES", () => { foreach (var e in doc.Entities) WriteEntity(m, e); });
        Section(m, "OBJECTS", () =>
        {
            foreach (var o in Everything(doc, cfg).OfType<NonGraphicalObject>()) WriteObject(m, o);
        });
        m.Write(0, "EOF");

        var head = new StringBuilder();
        var h = new DxfMap(head, doc);
        Section(h, "HEADER", () =>
        {
            // This stub writes only these four header variables and always names version AC1032,
            // whereas ACadSharp writes the header from the document's own header values, its
            // version included.
            h.Write(9, "$ACADVER"); h.Write(1, "AC1032");
            h.Write(9, "$HANDSEED"); h.Write(5, DxfMap.Hex(doc.Header.HandleSeed));
            h.Write(9, "$INSUNITS"); h.E(70, doc.Header.InsUnits);
            h.Write(9, "$VISRETAIN"); h.B(290, doc.Header.RetainXRefDependentVisibilitySettings);
        });
        return head.Append(body).ToString();
    }

    private static void Section(DxfMap m, string name, Action body)
    {
        m.Write(0, "SECTION");
        m.Write(2, name);
        body();
        m.Write(0, "ENDSEC");
    }

    /// <summary>Every object of the drawing once: the objects tree first, then tables, blocks and what hangs on them.</summary>
    internal static IEnumerable<CadObject> Everything(CadDocument doc, DxfWriterConfiguration cfg)
    {
        var seen = new HashSet<CadObject>(ReferenceEqualityComparer.Instance);
        var order = new List<CadObject>();
        void Walk(CadObject o)
        {
            if (!seen.Add(o)) return;
            if (o is Objects.Evaluations.EvaluationGraph && !cfg.WriteDynamicBlockData) return;
            order.Add(o);
            if (o.XDictionary != null) Walk(o.XDictionary);
            foreach (var c in o.Children()) Walk(c);
            if (o is BlockRecord b) { Walk(b.BlockEntity); foreach (var e in b.Entities) Walk(e); Walk(b.BlockEnd); }
        }
        Walk(doc.RootDictionary);
        foreach (var t in doc.Tables) Walk(t);
        return order;
    }

    internal static void Head(DxfMap m, CadObject o)
    {
        m.Write(o is DimensionStyle ? 105 : 5, DxfMap.Hex(o.Handle));
        if (o.XDictionary != null)
        {
            m.Write(102, "{ACAD_XDICTIONARY");
            m.Write(360, DxfMap.Hex(o.XDictionary.Handle));
            m.Write(102, "}");
        }
        m.Write(330, DxfMap.Hex(o.Owner?.Handle ?? 0));
    }

    private static void WriteObject(DxfMap m, CadObject o)
    {
        m.Write(0, o.ObjectName);
        Head(m, o);
        o.Map(m);
        o.ExtendedData.Write(m);
    }

    /// <summary>An entity, then the attributes or vertices that follow it and their SEQEND.</summary>
    private static void WriteEntity(DxfMap m, Entity e)
    {
        WriteObject(m, e);
        var seq = e.Children().ToList();
        if (seq.Count == 0) return;
        foreach (var c in seq) WriteObject(m, c);
        m.Write(0, "SEQEND");
        m.Write(5, DxfMap.Hex(m.Document.Header.HandleSeed++));
        m.Write(330, DxfMap.Hex(e.Handle));
        m.Write(100, "AcDbEntity");
        m.Write(8, e.Layer?.Name ?? "0");
    }
}
