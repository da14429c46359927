/*
 * Reads the polar and XY parameters of a dynamic block's evaluation graph and turns each one, with
 * the actions tied to it, into a source record added to the given KhoiDongNguon. Both readers
 * follow the same path. They collect the graph nodes that have an expression, stop early if none
 * is the wanted parameter type, and map each node index to the indices its edges lead to. They
 * then walk every parameter, pairing it with its actions and mapping action entities to indices
 * through the chiSoCua callback. A parameter with an action that cannot be carried over is not
 * added; a "block / parameter: reason" line goes into boQuaDung instead.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Entity = ACadSharp.Entities.Entity;
using BlockAction = ACadSharp.Objects.Evaluations.BlockAction;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>Đọc tham số cực (Polar) của khối động cùng các hành động kéo giãn cực gắn với nó;
    /// gặp hành động chưa dựng được thì ghi lý do vào danh sách bỏ qua.</summary>
    private static void DocCuc(string tenKhoi, EvaluationGraph doThi, KhoiDongNguon nguon,
        Func<IEnumerable<Entity>, IEnumerable<int>> chiSoCua, List<string> boQuaDung)
    {
        List<EvaluationGraph.Node> nutCuc;
        // A node list that throws while being read ends the method with nothing added rather than
        // failing the import. Nodes with a null expression are dropped here, so later type tests
        // can read Expression directly.
        try { nutCuc = doThi.Nodes.Where(n => n?.Expression != null).ToList(); }
        catch (Exception) { return; }
        if (!nutCuc.Any(n => n.Expression is BlockPolarParameter)) return;

        // keCha maps an edge's source node index to the set of its target indices, and duplicate
        // edges collapse in the set. A null Edges list leaves the map empty, so linking then rests
        // only on the connection checks.
        Dictionary<int, HashSet<int>> keCha = new();
        foreach (EvaluationGraph.Edge e in doThi.Edges ?? new List<EvaluationGraph.Edge>())
        {
            if (e == null) continue;
            if (!keCha.TryGetValue(e.FromNodeIndex, out HashSet<int>? setCon))
                keCha[e.FromNodeIndex] = setCon = new HashSet<int>();
            setCon.Add(e.ToNodeIndex);
        }

        foreach (EvaluationGraph.Node node in nutCuc)
        {
            if (node.Expression is not BlockPolarParameter cuc) continue;
            // This fallback name is used only in skip messages; the record keeps the raw
            // ElementName or an empty string.
            string tenCuc = string.IsNullOrWhiteSpace(cuc.ElementName) ? "Cực" : cuc.ElementName!;
            try
            {
                ParameterValueSet? gd = cuc.DistanceValueSet;
                ParameterValueSet? gg = cuc.AngleValueSet;
                // A step is kept only when the value set carries the ValueList flag, otherwise
                // Buoc is 0. Angle bounds are stored in radians and converted to degrees, so a
                // Maximum of π/2 gives GocMax 90.
                bool coQuanTamD = (gd != null) && (gd.Type & ValueSetType.ValueList) != 0;
                bool coQuanTamG = (gg != null) && (gg.Type & ValueSetType.ValueList) != 0;
                CucNguon nguonCuc = new()
                {
                    Ten = cuc.ElementName ?? "", MaThamSo = cuc.Id,
                    A = new Vec2(cuc.FirstPoint.X, cuc.FirstPoint.Y),
                    B = new Vec2(cuc.SecondPoint.X, cuc.SecondPoint.Y),
                    Min = gd?.Minimum ?? 0, Max = gd?.Maximum ?? 0,
                    Buoc = coQuanTamD ? gd!.Increment : 0,
                    GocMin = (gg?.Minimum ?? 0) * 180.0 / Math.PI,
                    GocMax = (gg?.Maximum ?? 0) * 180.0 / Math.PI,
                    BuocGoc = coQuanTamG ? gg!.Increment * 180.0 / Math.PI : 0,
                };
                // A parameter with no outgoing edges gets an empty set, so only the connection
                // checks can link actions to it.
                HashSet<int> queHanhDong = keCha.TryGetValue(node.Index, out HashSet<int>? setCha)
                    ? setCha! : new HashSet<int>();
                string? haTang = null;
                // Every expression node is tried as an action. It belongs to this parameter if an
                // edge leads to it, or if one of its delta connections refers to this parameter's
                // id.
                foreach (EvaluationGraph.Node nodeCon in nutCuc)
                {
                    if (nodeCon.Expression is not BlockAction action) continue;
                    bool tro = queHanhDong.Contains(nodeCon.Index)
                        || ((action is BlockPolarStretchAction pA2
                                ? (OwnsPolarParam(pA2.BaseXDeltaConnection, cuc.Id)
                                   || OwnsPolarParam(pA2.BaseYDeltaConnection, cuc.Id))
                                : action is BlockMoveAction mM2
                                    ? (OwnsPolarParam(mM2.XDeltaConnection, cuc.Id) || OwnsPolarParam(mM2.YDeltaConnection, cuc.Id))
                                    : action is BlockStretchAction sA2
                                        ? (OwnsPolarParam(sA2.EndXDeltaConnection, cuc.Id) || OwnsPolarParam(sA2.EndYDeltaConnection, cuc.Id))
                                        : false));
                    if (!tro) continue;
                    if (action is BlockPolarStretchAction polar)
                    {
                        string gocX = polar.BaseXDeltaConnection?.Name ?? "";
                        string gocY = polar.BaseYDeltaConnection?.Name ?? "";
                        // A polar stretch whose X and Y connections both have names starting with
                        // Base (case-insensitive) is passed over without error. Anything other
                        // than both End with no ParametersIds marks the whole parameter as
                        // unsupported and stops the scan.
                        if (gocX.StartsWith("Base", StringComparison.OrdinalIgnoreCase)
                            && gocY.StartsWith("Base", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!(gocX.StartsWith("End", StringComparison.OrdinalIgnoreCase)
                              && gocY.StartsWith("End", StringComparison.OrdinalIgnoreCase)
                              && polar.ParametersIds is not { Count: > 0 }))
                        { haTang = "còn lái hành động " + TenHanhDong(polar) + " mà ZalleTia chưa dựng"; break; }
                        // DistanceMultiplier is copied unchanged, and the angle offset is
                        // converted from radians to degrees.
                        KeoCucNguon keKeo = new()
                        {
                            HeSo = polar.DistanceMultiplier,
                            GocLech = polar.AngleOffset * 180.0 / Math.PI,
                        };
                        // ChiSoKeo holds the stretched entities and ChiSoXoay the rotate-bound
                        // ones. Khung is the stretch frame, left empty when Boundary is null.
                        keKeo.ChiSoKeo.AddRange(chiSoCua(polar.Entities));
                        keKeo.ChiSoXoay.AddRange(chiSoCua(polar.RotateBindings));
                        foreach (XY dinh in polar.Boundary ?? new List<XY>())
                            keKeo.Khung.Add(new Vec2(dinh.X, dinh.Y));
                        nguonCuc.HanhDong.Add(keKeo);
                        continue;
                    }
                    // A linked move, stretch or other action blocks the parameter only when it has
                    // entities. An action without entities is ignored.
                    if (action.Entities is { Count: > 0 })
                    {
                        haTang = "còn lái hành động " + (action is BlockMoveAction ? "dời"
                            : action is BlockStretchAction ? "kéo giãn" : TenHanhDong(action))
                            + " mà ZalleTia chưa dựng";
                        break;
                    }
                }
                // At most one reason is recorded per parameter. A parameter whose actions were all
                // skipped or empty is dropped silently.
                if (haTang != null) boQuaDung.Add($"{tenKhoi} / {tenCuc}: {haTang}");
                else if (nguonCuc.HanhDong.Count > 0) nguon.Cuc.Add(nguonCuc);
            }
            catch (Exception) { boQuaDung.Add(tenKhoi + " / " + tenCuc + ": dữ liệu tham số đọc không trọn"); }
        }
    }

    /// <summary>Đọc tham số XY của khối động cùng các hành động dời / kéo giãn / co giãn gắn với nó;
    /// gặp hành động chưa dựng được thì ghi lý do vào danh sách bỏ qua.</summary>
    private static void DocXy(string tenKhoi, EvaluationGraph doThi, KhoiDongNguon nguon,
        Func<IEnumerable<Entity>, IEnumerable<int>> chiSoCua, List<string> boQuaDung)
    {
        List<EvaluationGraph.Node> nutXy;
        try { nutXy = doThi.Nodes.Where(n => n?.Expression != null).ToList(); }
        catch (Exception) { return; }
        // Same prelude as the polar reader, but it gates on the XY parameter type.
        if (!nutXy.Any(n => n.Expression is BlockXYParameter)) return;

        Dictionary<int, HashSet<int>> keCha = new();
        foreach (EvaluationGraph.Edge e in doThi.Edges ?? new List<EvaluationGraph.Edge>())
        {
            if (e == null) continue;
            if (!keCha.TryGetValue(e.FromNodeIndex, out HashSet<int>? setCon))
                keCha[e.FromNodeIndex] = setCon = new HashSet<int>();
            setCon.Add(e.ToNodeIndex);
        }

        foreach (EvaluationGraph.Node node in nutXy)
        {
            if (node.Expression is not BlockXYParameter xy) continue;
            string tenXy = string.IsNullOrWhiteSpace(xy.ElementName) ? "XY" : xy.ElementName!;
            try
            {
                ParameterValueSet? vx = xy.ValueSetX;
                ParameterValueSet? vy = xy.ValueSetY;
                // Steps are kept only when LaDayCoQuanTamXy accepts the value set. The X range
                // goes to Min/Max and the Y range to MinDoc/MaxDoc, with no unit conversion.
                XyNguon nguonXy = new()
                {
                    Ten = xy.ElementName ?? "", MaThamSo = xy.Id,
                    A = new Vec2(xy.FirstPoint.X, xy.FirstPoint.Y),
                    B = new Vec2(xy.SecondPoint.X, xy.SecondPoint.Y),
                    Min = vx?.Minimum ?? 0, Max = vx?.Maximum ?? 0,
                    Buoc = LaDayCoQuanTamXy(vx) ? vx!.Increment : 0,
                    MinDoc = vy?.Minimum ?? 0, MaxDoc = vy?.Maximum ?? 0,
                    BuocDoc = LaDayCoQuanTamXy(vy) ? vy!.Increment : 0,
                };
                HashSet<int> queHanhDong = keCha.TryGetValue(node.Index, out HashSet<int>? setCha)
                    ? setCha! : new HashSet<int>();
                string? haTang = null;
                foreach (EvaluationGraph.Node nodeCon in nutXy)
                {
                    if (nodeCon.Expression is not BlockAction action) continue;
                    // A scale action is linked through any of its three scale connections, and an
                    // array action through its base or end connection.
                    bool tro = queHanhDong.Contains(nodeCon.Index)
                        || ((action is BlockMoveAction mA ? (XyOwns(mA.XDeltaConnection, xy.Id) || XyOwns(mA.YDeltaConnection, xy.Id))
                                : action is BlockStretchAction sA ? (XyOwns(sA.EndXDeltaConnection, xy.Id) || XyOwns(sA.EndYDeltaConnection, xy.Id))
                                : action is BlockScaleAction cA ? (XyOwns(cA.ScaleConnection, xy.Id) || XyOwns(cA.XScaleConnection, xy.Id) || XyOwns(cA.YScaleConnection, xy.Id))
                                : action is BlockArrayAction arA ? (XyOwns(arA.BaseConnection, xy.Id) || XyOwns(arA.EndConnection, xy.Id))
                                : false));
                    if (!tro) continue;
                    if (action is BlockMoveAction || action is BlockStretchAction)
                    {
                        // The cast to BlockStretchAction holds because only move and stretch
                        // actions enter this branch. Move actions supply their delta connections
                        // and stretch actions their end connections.
                        EvalConnection? keX = action is BlockMoveAction mA_p ? mA_p.XDeltaConnection : (((BlockStretchAction)action).EndXDeltaConnection);
                        EvalConnection? keY = action is BlockMoveAction mA_q ? mA_q.YDeltaConnection : (((BlockStretchAction)action).EndYDeltaConnection);
                        double heSoCu = action is BlockMoveAction mcd ? mcd.DistanceMultiplier : (((BlockStretchAction)action).DistanceMultiplier);
                        double gocCu = action is BlockMoveAction mch ? mch.AngleOffset : (((BlockStretchAction)action).AngleOffset);
                        // Both the X and Y connections must refer to this parameter. A split
                        // across two parameters rejects the whole parameter.
                        if (!(XyOwns(keX, xy.Id) && XyOwns(keY, xy.Id)))
                        { haTang = "hành động nối X và Y vào hai tham số khác nhau"; break; }
                        // HeSoXy turns a connection name into a per-axis factor. A null for either
                        // axis means an unrecognised point, and both names are put in the reason.
                        double? hsX = HeSoXy(keX?.Name), hsY = HeSoXy(keY?.Name);
                        if (hsX == null || hsY == null)
                        { haTang = "hành động gắn vào điểm lạ ('" + keX?.Name + "/" + keY?.Name + "')"; break; }
                        // Only a zero angle offset (within 1e-12) and a finite multiplier are
                        // accepted. HeSo is each factor times the multiplier; for example, factors
                        // (1, 0) with multiplier 2 give (2, 0).
                        if (Math.Abs(gocCu) > 1e-12 || !double.IsFinite(heSoCu))
                        { haTang = "dữ liệu tham số đọc không trọn"; break; }
                        // An action that passes every check but has no entities is skipped without
                        // a reason.
                        if (action.Entities is not { Count: > 0 }) continue;
                        KeoXyNguon keKeo = new()
                        {
                            Kieu = action is BlockMoveAction ? BlockActionKind.Move : BlockActionKind.Stretch,
                            HeSo = new Vec2(hsX.Value * heSoCu, hsY.Value * heSoCu),
                        };
                        keKeo.ChiSoVat.AddRange(chiSoCua(action.Entities));
                        // Only stretch actions carry a boundary frame; move records keep Khung
                        // empty.
                        if (action is BlockStretchAction sAk)
                            foreach (XY dinh in sAk.Boundary ?? new List<XY>())
                                keKeo.Khung.Add(new Vec2(dinh.X, dinh.Y));
                        nguonXy.HanhDong.Add(keKeo);
                    }
                    else if (action is BlockScaleAction sc)
                    {
                        if (sc.Entities is not { Count: > 0 }) continue;
                        // A scale record keeps only the base point as GocCo; no scale factors are
                        // copied here.
                        KeoXyNguon keDoi = new() { Kieu = BlockActionKind.Scale, GocCo = new Vec2(sc.BasePoint.X, sc.BasePoint.Y) };
                        keDoi.ChiSoVat.AddRange(chiSoCua(sc.Entities));
                        nguonXy.HanhDong.Add(keDoi);
                    }
                    else
                    {
                        // Any other linked type, such as an array action, blocks the parameter
                        // only when it has entities.
                        if (action.Entities is { Count: > 0 })
                        { haTang = "còn lái hành động " + TenHanhDong(action) + " mà ZalleTia chưa dựng"; break; }
                    }
                }
                // If no reason was set and at least one move, stretch or scale record was built,
                // the parameter is added to nguon.Xy.
                if (haTang != null) boQuaDung.Add($"{tenKhoi} / {tenXy}: {haTang}");
                else if (nguonXy.HanhDong.Count > 0) nguon.Xy.Add(nguonXy);
            }
            catch (Exception) { boQuaDung.Add(tenKhoi + " / " + tenXy + ": dữ liệu tham số đọc không trọn"); }
        }
    }
}
