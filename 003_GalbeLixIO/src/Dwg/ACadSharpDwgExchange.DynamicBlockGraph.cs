/*
 * Turns a GalbeLix block definition into an AutoCAD dynamic block on an ACadSharp block record,
 * and adds two helpers used in DWG/DXF exchange. Call BiLoaiKhoiDongGhi first. It returns a reason
 * string when the definition falls outside the one supported shape: a single linear parameter
 * driving move or stretch actions over lines and polylines that map one to one. Otherwise it hands
 * back the matching record, which DungDoThi fills with an evaluation graph in an extended
 * dictionary. VaNhomGiaTriThanhPhanViTriDxf patches a written DXF, DocKhungNhinLuu reads a plan
 * viewport, and GiaTriDe builds an extended data value.
 */
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Objects.Evaluations;
using ACadSharp.Tables;
using ACadSharp.XData;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>
    /// Returns null and sets ghi when the definition can be written; otherwise returns a short
    /// reason and leaves ghi null. Checks stop at the first failure, and DungDoThi relies on every
    /// one of them.
    /// </summary>
    internal static string? BiLoaiKhoiDongGhi(BlockDefinition def, CadDocument cad, out BlockRecord ghi)
    {
        // True only within 1e-12 of 0 or 1, since each axis multiplier must pick either the base
        // or the end displacement.
        static bool Is01(double v) => Math.Abs(v) < 1e-12 || Math.Abs(v - 1) < 1e-12;
        static bool HuuHan(Vec2 p) => double.IsFinite(p.X) && double.IsFinite(p.Y);
        ghi = null!;
        if (def.Parameters.Count != 1) return "không đúng một tham số";
        var p0 = def.Parameters[0];
        if (p0.Kind != BlockParamKind.Linear) return $"tham số {p0.Kind} chưa ghi";
        if (!HuuHan(p0.BasePoint) || !HuuHan(p0.HandlePoint)) return "điểm tham số không hữu hạn";
        if (string.IsNullOrWhiteSpace(p0.Name)) return "tham số không tên";
        if (p0.ValueList is not null || p0.VerticalList is not null) return "tập giá trị LIST chưa ghi";
        if (def.Actions.Count == 0) return "không có hành động";
        foreach (var a in def.Actions)
        {
            // Names compare ignoring case, so an action naming "Len" matches a parameter "LEN".
            if (!string.Equals(a.ParameterName, p0.Name, StringComparison.OrdinalIgnoreCase)) return "hành động của tham số khác";
            if (a.Kind is not (BlockActionKind.Move or BlockActionKind.Stretch)) return $"hành động {a.Kind} chưa ghi";
            if (a.MovesFlipAxisOf is not null) return "dời trục lật";
            if (a.TargetIds.Count == 0) return "hành động không chọn vật";
            var m = a.XyMultiplier ?? new Vec2(1, 1);
            // Each component must be 0 or 1 and at least one must be 1: (1,0) passes and moves
            // along X only, while (0,0) and (0.5,1) are rejected. A missing multiplier counts as
            // (1,1).
            if (!Is01(m.X) || !Is01(m.Y) || (m.X == 0 && m.Y == 0)) return "hệ số trục ngoài 0/1";
            if (Math.Abs(a.DistanceMultiplier - 1) > 1e-12) return "hệ số khoảng cách ≠ 1";
        }
        if (!cad.BlockRecords.Contains(def.Name)) return "không có bản ghi khối";
        var banGhi = cad.BlockRecords[def.Name];
        // DungDoThi creates the extended dictionary itself, so a record that already has one is
        // refused.
        if (banGhi.XDictionary is not null) return "bản ghi khối đã có từ điển mở rộng";
        var ents = banGhi.Entities.ToList();
        // Entities are paired by position, so counts must match and each pair must be line-to-Line
        // or polyline-to-LwPolyline with equal vertex counts; stretch bindings later reuse
        // polyline vertex indices directly.
        if (ents.Count != def.Entities.Count) return "vật của khối không ra 1–1";
        for (int k = 0; k < def.Entities.Count; k++)
            if (!(def.Entities[k] is CadLine && ents[k] is ACadSharp.Entities.Line
                  || def.Entities[k] is CadPolyline pl && ents[k] is ACadSharp.Entities.LwPolyline lw
                     && lw.Vertices.Count == pl.Vertices.Count))
                return "vật của khối không phải đoạn/đa tuyến ghi 1–1";
        ghi = banGhi;
        return null;
    }

    /// <summary>Điền đồ thị ACAD_ENHANCEDBLOCK cho bản ghi khối: tham số XY,
    /// nút kéo cuối, hai thành phần vị trí và các hành động dời/kéo giãn.</summary>
    private static void DungDoThi(BlockDefinition def, BlockRecord ghi,
        System.Reflection.MethodInfo[] datNut)
    {
        const double Lech = LechNhanKhoiDong;
        // Limits are flagged when min or max is positive and an increment when the step is
        // positive, so (0, 0, 0) gives a set that is only enabled.
        static ParameterValueSet Tap(double min, double max, double buoc)
        {
            var hy = ParameterValueSetType.Enabled;
            if (min > 0 || max > 0) hy |= ParameterValueSetType.HasLimits;
            if (buoc > 0) hy |= ParameterValueSetType.HasIncrement;
            return new ParameterValueSet { Type = hy, Minimum = min, Maximum = max, Increment = buoc };
        }
        // Bound to the named output of node 1, the parameter; its value is the placeholder that
        // VaNhomGiaTriThanhPhanViTriDxf searches for in a written DXF.
        static BlockGripLocationComponent Vitri(string ten)
        {
            var v = new BlockGripLocationComponent { Connection = new EvalConnection { Id = 1, Name = ten } };
            v.EvaluatedValue = new DxfValuePair(DxfCode.Real, GiaTriChuaTinh);
            return v;
        }
        var g = new EvaluationGraph { Name = "ACAD_ENHANCEDBLOCK" };
        var pr = def.Parameters[0];
        var bd = pr.BasePoint;
        var kn = pr.HandlePoint;
        var ents = ghi.Entities.ToList();
        var vat = new Dictionary<Guid, ACadSharp.Entities.Entity>();
        // Maps each source entity id to the record entity at the same position, relying on the
        // order checked by BiLoaiKhoiDongGhi.
        for (int i = 0; i < def.Entities.Count; i++) vat[def.Entities[i].Id] = ents[i];
        // The label sits Lech beyond the handle horizontally and Lech on the far side of the base
        // vertically: base (0,0) and handle (10,5) give (10+Lech, -Lech).
        var nhan = new CSMath.XYZ(
            kn.X + (kn.X >= bd.X ? Lech : -Lech),
            bd.Y + (kn.Y >= bd.Y ? -Lech : Lech), 0.0);
        var thamSo = new BlockXYParameter
        {
            ElementName = pr.Name,
            FirstPoint = new CSMath.XYZ(bd.X, bd.Y, 0.0),
            SecondPoint = new CSMath.XYZ(kn.X, kn.Y, 0.0),
            ShowProperties = true,
            LabelX = "NG", LabelY = "DO",
            LabelOffsetX = 2 * Lech, LabelOffsetY = 2 * Lech,
            DescriptionX = "", DescriptionY = "",
            ValueSetX = Tap(pr.MinValue, pr.MaxValue, pr.ValueIncrement),
            ValueSetY = Tap(pr.VerticalMin, pr.VerticalMax, pr.VerticalIncrement)
        };
        thamSo.GripIds.AddRange(new long[] { 0, 2, 0, 0 });
        thamSo.SecondPointDisplacementX.Connections.Add(new EvalConnection { Id = 2, Name = "DisplacementX" });
        thamSo.SecondPointDisplacementY.Connections.Add(new EvalConnection { Id = 2, Name = "DisplacementY" });
        // Node ids here (1 parameter, 2 grip, 3 and 4 location components, 5+k actions) are what
        // EvalConnection.Id and the grip's expression ids refer to.
        g.Add(thamSo, 1);
        g.Add(new BlockXYGrip
        {
            ElementName = "End Grip",
            Location = new CSMath.XYZ(kn.X, kn.Y, 0),
            Cycling = true,
            ExpressionId1 = 3, ExpressionId2 = 4, Value93 = -1
        }, 2);
        g.Add(Vitri("UpdatedEndX"), 3);
        g.Add(Vitri("UpdatedEndY"), 4);
        // Equals the number of nodes added: four fixed nodes plus one per action.
        int bd0 = 4 + def.Actions.Count;
        for (int k = 0; k < def.Actions.Count; k++)
        {
            var a = def.Actions[k];
            var m = a.XyMultiplier ?? new Vec2(1, 1);
            // A multiplier of 1 takes the end point displacement and 0 the base point one, so
            // (1,0) yields EndXDelta and BaseYDelta.
            string dx = m.X > 0.5 ? "EndXDelta" : "BaseXDelta";
            string dy = m.Y > 0.5 ? "EndYDelta" : "BaseYDelta";
            var vt = def.Entities.Where(e => a.TargetIds.Contains(e.Id)).ToList();
            EvaluationExpression hd;
            if (a.Kind == BlockActionKind.Move)
            {
                var mv = new BlockMoveAction
                {
                    ElementName = "Move", DistanceMultiplier = 1.0,
                    XDeltaConnection = new EvalConnection { Id = 1, Name = dx },
                    YDeltaConnection = new EvalConnection { Id = 1, Name = dy },
                    LabelPosition = nhan
                };
                foreach (var e in vt) mv.Entities.Add(vat[e.Id]);
                hd = mv;
            }
            else
            {
                // Corners are normalized, so the boundary is always lower-left then upper-right
                // however the frame was drawn.
                var lo = new Vec2(Math.Min(a.FrameMin.X, a.FrameMax.X), Math.Min(a.FrameMin.Y, a.FrameMax.Y));
                var hi = new Vec2(Math.Max(a.FrameMin.X, a.FrameMax.X), Math.Max(a.FrameMin.Y, a.FrameMax.Y));
                var st = new BlockStretchAction
                {
                    ElementName = "Stretch", DistanceMultiplier = 1.0,
                    EndXDeltaConnection = new EvalConnection { Id = 1, Name = dx },
                    EndYDeltaConnection = new EvalConnection { Id = 1, Name = dy },
                    LabelPosition = nhan
                };
                st.Boundary.Add(new CSMath.XY(lo.X, lo.Y));
                st.Boundary.Add(new CSMath.XY(hi.X, hi.Y));
                foreach (var e in vt)
                {
                    st.Entities.Add(vat[e.Id]);
                    var diem = e is CadLine l ? new List<Vec2> { l.Start, l.End } :
                        e is CadPolyline pl ? pl.Vertices.ToList() : new();
                    bool Trong(Vec2 q) => q.X >= lo.X - 1e-9 && q.X <= hi.X + 1e-9
                        && q.Y >= lo.Y - 1e-9 && q.Y <= hi.Y + 1e-9;
                    // Collects indices of points inside the frame with 1e-9 tolerance. For a line,
                    // 0 is the start and 1 the end, so a line from (0,0) to (5,0) with frame
                    // (4,-1)-(6,1) binds [1]. An entity with no point inside is still listed but
                    // gets no binding.
                    var chi = Enumerable.Range(0, diem.Count).Where(i => Trong(diem[i])).ToList();
                    if (chi.Count > 0) st.StretchBindings.Add(new StretchEntityBind(vat[e.Id], chi));
                }
                hd = st;
            }
            g.Add(hd, 5 + k);
        }
        g.Value96 = bd0;
        g.Value97 = bd0;
        // Edges are (tracked count, source, target), using positions in g.Nodes in the order the
        // nodes were added: 0 parameter, 1 grip, 2 and 3 location components, 4+k actions.
        var canh = new List<(int cap, int nguon, int dich)>();
        canh.Add((1, 0, 2));
        canh.Add((1, 0, 3));
        canh.Add((2, 1, 0));
        for (int k = 0; k < def.Actions.Count; k++) canh.Add((2, 0, 4 + k));
        // Data3 and Data4 chain edges sharing a source to the previous and next such edge, with -1
        // at either end. With one action, edges 0, 1 and 3 leave node 0, so edge 1 gets 0 and 3.
        for (int i0 = 0; i0 < canh.Count; i0++)
        {
            var theoNguon = canh.Select((c, i) => (c.nguon, i)).Where(x => x.nguon == canh[i0].nguon)
                .Select(x => x.i).ToList();
            int chi = theoNguon.IndexOf(i0);
            g.Edges.Add(new EvaluationGraph.Edge
            {
                Index = i0, FromNodeIndex = canh[i0].nguon, ToNodeIndex = canh[i0].dich,
                TrackedCount = canh[i0].cap, Flags = 0, Data1 = -1, Data2 = -1,
                Data3 = chi > 0 ? theoNguon[chi - 1] : -1,
                Data4 = chi >= 0 && chi < theoNguon.Count - 1 ? theoNguon[chi + 1] : -1,
                Data5 = -1
            });
        }
        // For each node, records the first and last incoming and outgoing edge index, or -1 if
        // none, through the four setters in datNut in that order.
        var nut = g.Nodes.ToList();
        for (int n = 0; n < nut.Count; n++)
        {
            int theo = -1, tra = -1, ls = -1, lt = -1;
            for (int i = 0; i < canh.Count; i++)
            {
                if (canh[i].dich == n) { if (theo < 0) theo = i; tra = i; }
                if (canh[i].nguon == n) { if (ls < 0) ls = i; lt = i; }
            }
            datNut[0].Invoke(nut[n], new object[] { theo });
            datNut[1].Invoke(nut[n], new object[] { tra });
            datNut[2].Invoke(nut[n], new object[] { ls });
            datNut[3].Invoke(nut[n], new object[] { lt });
        }
        // The graph and purge preventer go into the record's new extended dictionary, which owns
        // them.
        var ext = ghi.CreateExtendedDictionary();
        ext.HardOwnerFlag = true;
        ext.ClonningFlags = DictionaryCloningFlags.KeepExisting;
        ext.Add(g);
        var pre = new DynamicBlockPurgePreventer { Name = "AcDbDynamicBlockRoundTripPurgePreventer", Version = 1 };
        ext.Add(pre);
    }

    /// <summary>Đổi mã nhóm giá trị thành phần vị trí trong DXF (40→140).</summary>
    internal static void VaNhomGiaTriThanhPhanViTriDxf(string path)
    {
        var raw = File.ReadAllBytes(path);
        // A UTF-8 byte order mark is stripped before decoding and restored before writing.
        bool bom = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF;
        var text = new System.Text.UTF8Encoding(false)
            .GetString(raw, bom ? 3 : 0, raw.Length - (bom ? 3 : 0));
        // Uses CRLF if the file contains any and LF otherwise, so the pattern matches the writer's
        // line breaks.
        var sep = text.Contains("\r\n") ? "\r\n" : "\n";
        // Round-trip formatting in the invariant culture reproduces the placeholder text as
        // written.
        string dich = GiaTriChuaTinh.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Matches group code 70 with value 40, then code 40 followed by the placeholder. Only that
        // 40 becomes 140, in every occurrence, and the file is left untouched when nothing
        // matches.
        var tu = " 70" + sep + "40" + sep + " 40" + sep + dich;
        if (!text.Contains(tu)) return;
        var thay = " 70" + sep + "40" + sep + "140" + sep + dich;
        var noiDung = new System.Text.UTF8Encoding(false).GetBytes(text.Replace(tu, thay));
        if (bom)
        {
            var kem = new List<byte> { 0xEF, 0xBB, 0xBF };
            kem.AddRange(noiDung);
            noiDung = kem.ToArray();
        }
        File.WriteAllBytes(path, noiDung);
    }

    /// <summary>Khung nhìn của bảng *Active; null nếu hướng nhìn xiên/xoay
    /// hoặc không đọc được.</summary>
    private static KhungNhinLuu? DocKhungNhinLuu(CadDocument cad)
    {
        // Any exception while reading yields null, the same as an unsuitable view.
        try
        {
            var vp = cad.VPorts.FirstOrDefault(v =>
                string.Equals(v.Name, "*Active", StringComparison.OrdinalIgnoreCase));
            if (vp is null) return null;
            var hg = vp.Direction;
            // Accepts only a view looking straight down +Z with no twist, so it maps to a plain 2D
            // center and height.
            if (!(Math.Abs(hg.X) < 1e-9 && Math.Abs(hg.Y) < 1e-9 && hg.Z > 0)
                || Math.Abs(vp.TwistAngle) > 1e-9) return null;
            // Written as !(h > 0) so NaN is rejected along with zero and negative heights.
            if (!(vp.ViewHeight > 0) || !double.IsFinite(vp.ViewHeight)) return null;
            // DWG lưu tâm khung nhìn tương đối với điểm mục tiêu.
            return new KhungNhinLuu(
                new Vec2(vp.Target.X + vp.Center.X, vp.Target.Y + vp.Center.Y),
                vp.ViewHeight);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// With so true this gives a real. Otherwise the value is rounded to even and clamped to Int16,
    /// so 2.5 becomes 2, 3.5 becomes 4 and 40000 becomes 32767.
    /// </summary>
    private static ExtendedDataRecord GiaTriDe(bool so, double v) => so
        ? new ExtendedDataReal(v)
        : new ExtendedDataInteger16((short)Math.Clamp((int)Math.Round(v), short.MinValue, short.MaxValue));
}
