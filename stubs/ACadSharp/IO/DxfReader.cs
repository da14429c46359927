// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using System.Globalization;
using System.Text;
using ACadSharp.Attributes;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp.IO;

/// <summary>
/// Reads ASCII DXF into a drawing: the sections <see cref="DxfWriter"/> writes, and the same
/// groups from other writers. Objects of types the stand-in does not know are skipped.
/// </summary>
public static class DxfReader
{
    private sealed class Rec(string type, List<(int Code, string Value)> pairs)
    {
        public string Type = type;
        public List<(int Code, string Value)> Pairs = pairs;
        public CadObject? Obj;
        public ulong XDict;
    }

    public static CadDocument Read(string path)
    {
        string text = File.ReadAllText(path, Encoding.UTF8);
        // ACadSharp reads binary DXF, but this stub throws NotSupportedException for it; it also
        // always decodes the text as UTF-8.
        if (text.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            throw new NotSupportedException($"'{Path.GetFileName(path)}' is a binary DXF, which the ACadSharp stand-in cannot read.");
        return Parse(text);
    }

    internal static CadDocument Parse(string text)
    {
        var lines = text.Split('\n');
        var all = new List<(int, string)>();
        for (int i = 0; i + 1 < lines.Length; i += 2)
            if (int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int c))
                all.Add((c, lines[i + 1].TrimEnd('\r')));

        var doc = new CadDocument();
        var byHandle = new Dictionary<ulong, CadObject>();
        var recs = new List<Rec>();
        string section = "";
        BlockRecord? block = null;
        Entity? sequenceOwner = null;
        bool firstObject = true;

        // Splits the pairs into records that each start at a group 0.
        var records = new List<Rec>();
        Rec? cur = null;
        foreach (var (c, v) in all)
        {
            if (c == 0) records.Add(cur = new Rec(v.Trim(), new()));
            else cur?.Pairs.Add((c, v));
        }

        foreach (var r in records)
        {
            string first2 = r.Pairs.FirstOrDefault(p => p.Code == 2).Value?.Trim() ?? "";
            switch (r.Type)
            {
                case "SECTION":
                    section = first2;
                    if (section == "HEADER") ReadHeader(doc, r.Pairs);
                    continue;
                case "ENDSEC": case "EOF": case "TABLE": case "ENDTAB": continue;
                case "SEQEND": sequenceOwner = null; continue;
            }
            if (section == "HEADER") continue;
            if (section == "CLASSES") { doc.Classes.AddOrUpdate(ReadClass(r.Pairs)); continue; }

            CadObject? o = null;
            if (section == "TABLES")
            {
                var t = doc.Tables.OfType<ITable>().FirstOrDefault(x => x.TableName == r.Type);
                if (t != null) o = t.Named(first2);
            }
            else if (section == "BLOCKS" && r.Type == "BLOCK")
            {
                block = doc.BlockRecords.Named(first2);
                o = block.BlockEntity;
            }
            else if (section == "BLOCKS" && r.Type == "ENDBLK")
            {
                o = block?.BlockEnd;
                block = null;
            }
            else if (section == "OBJECTS" && firstObject && r.Type == "DICTIONARY")
            {
                o = doc.RootDictionary;
                firstObject = false;
            }
            else if (TypeOf(r) is var type && (type != null || section is "BLOCKS" or "ENTITIES"))
            {
                o = type != null ? (CadObject)Activator.CreateInstance(type, nonPublic: true)! : new UnknownEntity(r.Type);
                if (o is Entity e && section is "BLOCKS" or "ENTITIES")
                {
                    if (e is AttributeEntity or Vertex) { if (sequenceOwner != null) sequenceOwner.AddToSequence(e); else o = null; }
                    else
                    {
                        var owner = block ?? (r.Pairs.Any(p => p.Code == 67 && p.Value.Trim() == "1") ? doc.PaperSpace : doc.ModelSpace);
                        owner.Entities.Add(e);
                        sequenceOwner = e.StartsSequence(r.Pairs) ? e : null;
                    }
                }
            }
            if (o == null) continue;
            o.Document = doc;
            r.Obj = o;
            recs.Add(r);
            // The head: handle, extension dictionary and owner, before the object's own groups.
            int k = 0;
            for (; k < r.Pairs.Count; k++)
            {
                var (c, v) = r.Pairs[k];
                if (c is 5 or 105 && ulong.TryParse(v.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h))
                { o.Handle = h; byHandle[h] = o; }
                else if (c == 102 && v.Trim() == "{ACAD_XDICTIONARY")
                {
                    for (k++; k < r.Pairs.Count && r.Pairs[k].Code != 102; k++)
                        if (r.Pairs[k].Code == 360) ulong.TryParse(r.Pairs[k].Value.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r.XDict);
                }
                else if (c == 102) { for (k++; k < r.Pairs.Count && r.Pairs[k].Code != 102; k++) { } }
                else if (c != 330) break;
            }
            r.Pairs = r.Pairs.Skip(k).ToList();
        }
        if (byHandle.Count > 0) doc.Header.HandleSeed = Math.Max(doc.Header.HandleSeed, byHandle.Keys.Max() + 1);

        // Table entries first, so that names resolve; then everything else.
        foreach (var r in recs.OrderBy(r => r.Obj is TableEntry ? 0 : 1))
        {
            if (r.Obj is CadDictionary d && d == doc.RootDictionary) d.Clear();
            int x = r.Pairs.FindIndex(p => p.Code == 1001);
            var body = x < 0 ? r.Pairs : r.Pairs.Take(x);
            r.Obj!.Map(new DxfMap(body, doc, byHandle));
            if (x >= 0) r.Obj.ExtendedData.Read(doc, r.Pairs.Skip(x));
            if (r.XDict != 0 && byHandle.TryGetValue(r.XDict, out var xd) && xd is CadDictionary xdict) r.Obj.SetXDictionary(xdict);
        }
        return doc;
    }

    /// <summary>The class of a record; DIMENSION and POLYLINE depend on their group 70.</summary>
    private static Type? TypeOf(Rec r)
    {
        int flags = int.TryParse(r.Pairs.FirstOrDefault(p => p.Code == 70).Value?.Trim(), out var f) ? f : 0;
        return r.Type switch
        {
            "DIMENSION" => Dimension.TypeOf(flags),
            "POLYLINE" => (flags & 8) != 0 ? typeof(Polyline3D) : typeof(Polyline2D),
            _ => DxfNameAttribute.TypeOf(r.Type),
        };
    }

    private static void ReadHeader(CadDocument doc, List<(int Code, string Value)> pairs)
    {
        for (int i = 0; i + 1 < pairs.Count; i++)
        {
            if (pairs[i].Code != 9) continue;
            string v = pairs[i + 1].Value.Trim();
            switch (pairs[i].Value.Trim())
            {
                case "$INSUNITS" when short.TryParse(v, CultureInfo.InvariantCulture, out var u): doc.Header.InsUnits = (Types.Units.UnitsType)u; break;
                case "$VISRETAIN": doc.Header.RetainXRefDependentVisibilitySettings = v != "0"; break;
                case "$HANDSEED" when ulong.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h): doc.Header.HandleSeed = h; break;
            }
        }
    }

    private static DxfClass ReadClass(List<(int Code, string Value)> pairs)
    {
        string S(int c) => pairs.FirstOrDefault(p => p.Code == c).Value?.Trim() ?? "";
        int I(int c) => int.TryParse(S(c), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
        return new DxfClass
        {
            DxfName = S(1), CppClassName = S(2), ApplicationName = S(3), ProxyFlags = (ProxyFlags)I(90),
            IsAnEntity = I(281) != 0,
        };
    }
}
