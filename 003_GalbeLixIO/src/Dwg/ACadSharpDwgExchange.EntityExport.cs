/*
 * Converts one document entity into zero or more ACadSharp entities for DWG export, choosing the
 * mapping by runtime type in a single switch inside an iterator. Array members and block-backed
 * items call back into the same method, so nested entities pass through the same rules. Core CAD
 * primitives become ACadSharp lines, circles, polylines, ellipses, splines, text, attributes and
 * dimensions; text is encoded with a legacy code page when possible and otherwise moved to a
 * Unicode companion style. AEC elements are broken into lines, polylines, circles, arcs and text
 * labels using their own geometry methods. The cases that need cross-entity lookups share the
 * optional AecPlanIndex and build one from the document when it is null. Because results are
 * yielded lazily, the CadDocument's style and block tables are read only as the caller enumerates.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using CSMath;
using System;
using System.Collections.Generic;
using System.Linq;
using Ac = ACadSharp.Entities;
using AcTables = ACadSharp.Tables;
using GeomTextJustify = GalbeLix.Core.Entities.TextJustifyCode;

namespace GalbeLix.IO.Dwg;

/// <summary>
/// Bridge tài liệu &lt;-&gt; ACadSharp: doc layer → CadDocument (xuất), và ngược lại.
/// </summary>
public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    // ================================================================= XUẤT

    /// <summary>
    /// Đổi một thực thể của tài liệu thành các thực thể ACadSharp tương ứng.
    /// </summary>
    private static IEnumerable<Ac.Entity> ToAcEntities(Entity ent, ProjectDocument doc, ACadSharp.CadDocument cad, AecPlanIndex? plan = null)
    {
        // The first matching case wins, so case order matters; an entity that matches no case
        // yields nothing.
        switch (ent)
        {
            // Arrays are flattened recursively, and the same plan index is passed down so members
            // reuse it instead of rebuilding it.
            case CadArray arr:
            {
                foreach (Entity member in arr.Members())
                    foreach (Ac.Entity acEnt in ToAcEntities(member, doc, cad, plan))
                        yield return acEnt;
                break;
            }
            case CadTable table:
            {
                // Tables are handed to ToAcBang, which may yield several entities for one table.
                foreach (Ac.Entity acEnt in ToAcBang(table, doc, cad))
                    yield return acEnt;
                break;
            }
            case CadLine line:
                // All output is flat: every source point is written with Z = 0.
                yield return new Ac.Line(new XYZ(line.Start.X, line.Start.Y, 0), new XYZ(line.End.X, line.End.Y, 0));
                break;
            case CadCircle circle:
                yield return new Ac.Circle
                {
                    Center = new XYZ(circle.Center.X, circle.Center.Y, 0),
                    Radius = circle.Radius,
                };
                break;
            case CadPolyline pl:
            {
                // The closed flag is copied, and each source vertex becomes one LwPolyline vertex
                // in the same order, so bulge and width indices stay aligned.
                var lw = new Ac.LwPolyline { IsClosed = pl.IsClosed };
                // Per-vertex widths and a constant width are exclusive here; CoBeRongTungDoan
                // decides which of the two is written.
                bool beRongTungDoan = pl.CoBeRongTungDoan();
                for (int i = 0; i < pl.Vertices.Count; i++)
                {
                    // BulgeAt(i) is stored on vertex i, which in the DXF convention describes the
                    // segment from vertex i to the next one.
                    var vertex = new Ac.LwPolyline.Vertex(new XY(pl.Vertices[i].X, pl.Vertices[i].Y))
                    {
                        Bulge = pl.BulgeAt(i),
                    };
                    if (beRongTungDoan)
                    {
                        var (w0, w1) = pl.WidthAt(i);
                        // Non-finite or non-positive widths become 0; for example NaN gives 0 and
                        // a width of -2 gives 0.
                        vertex.StartWidth = double.IsFinite(w0) && w0 > 0 ? w0 : 0;
                        vertex.EndWidth = double.IsFinite(w1) && w1 > 0 ? w1 : 0;
                    }
                    lw.Vertices.Add(vertex);
                }
                // A constant width is written only when there are no per-vertex widths and the
                // width is a finite positive number.
                if (!beRongTungDoan && double.IsFinite(pl.Width) && pl.Width > 0)
                    lw.ConstantWidth = pl.Width;
                // Plinegen asks CAD to run the linetype pattern continuously across vertices
                // instead of restarting it at each one.
                if (pl.LinetypeGen)
                    lw.Flags |= Ac.LwPolylineFlags.Plinegen;
                yield return lw;
                break;
            }
            case CadArc arc:
            {
                // When TryCreateAcArc cannot build an arc from the three points, the arc is
                // treated as degenerate.
                if (TryCreateAcArc(arc, out Ac.Arc acArc))
                {
                    yield return acArc;
                    break;
                }
                // Cung suy biến: xuất hai đoạn thẳng qua điểm giữa.
                yield return new Ac.Line(new XYZ(arc.Start.X, arc.Start.Y, 0), new XYZ(arc.Mid.X, arc.Mid.Y, 0));
                // The second segment starts at Mid, so together the two lines still pass through
                // Start, Mid and End.
                yield return new Ac.Line(new XYZ(arc.Mid.X, arc.Mid.Y, 0), new XYZ(arc.End.X, arc.End.Y, 0));
                break;
            }
            case CadEllipse el:
            {
                // An ACadSharp ellipse needs its major axis to be the longer one (ratio at most
                // 1), so the axes are swapped when the minor radius is larger by more than 1e-9.
                bool doiTruc = el.MinorRadius > el.MajorRadius + 1e-9;
                // When swapped, the major axis vector is the minor unit direction scaled by the
                // minor radius; for major 10 and minor 20 it has length 20 along the minor
                // direction.
                Vec2 trucChinh = doiTruc ? el.MinorAxisUnit * el.MinorRadius : el.MajorAxisEnd - el.Center;
                double banKinhChinh = doiTruc ? el.MinorRadius : el.MajorRadius;
                double banKinhPhu = doiTruc ? el.MajorRadius : el.MinorRadius;
                // Turning the reference axis by 90° moves the parameter origin, so partial
                // parameters are shifted by -π/2 to keep the same start and end points.
                double lech = doiTruc ? -Math.PI / 2 : 0;
                double thamSoDau, thamSoCuoi;
                // A full ellipse is written directly as 0 to 2π, so start and end are a full turn
                // apart.
                if (el.IsFull)
                {
                    thamSoDau = 0;
                    thamSoCuoi = 2 * Math.PI;
                }
                else
                {
                    thamSoDau = ChuanHoaThamSo(el.StartParam + lech);
                    // The end parameter is the start plus the sweep, shifted the same way as the
                    // start before normalizing.
                    thamSoCuoi = ChuanHoaThamSo(el.StartParam + el.Sweep + lech);
                }
                // RadiusRatio is minor over major, clamped to [1e-6, 1]; for major 20 and minor 10
                // it is 0.5, and a major radius of 1e-9 or less falls back to 1.
                yield return new Ac.Ellipse
                {
                    Center = new XYZ(el.Center.X, el.Center.Y, 0),
                    MajorAxisEndPoint = new XYZ(trucChinh.X, trucChinh.Y, 0),
                    RadiusRatio = banKinhChinh > 1e-9 ? Math.Clamp(banKinhPhu / banKinhChinh, 1e-6, 1) : 1,
                    StartParameter = thamSoDau,
                    EndParameter = thamSoCuoi,
                };
                break;
            }
            case CadSpline sp:
            {
                // A spline with fewer than two control points produces no output.
                if (sp.ControlPoints.Count < 2)
                    break;
                if (sp.LaNurbs)
                {
                    // The NURBS path uses the control points, weights, knots and degree returned
                    // together by KhaiNurbsHieuDung, not the raw ControlPoints list.
                    var (ctrl, weights, knots, degree) = sp.KhaiNurbsHieuDung();
                    // Degree is kept between 1 and control count minus 1; for example 3 control
                    // points with degree 5 give degree 2, and a single point still gives 1.
                    degree = Math.Clamp(degree, 1, Math.Max(1, ctrl.Count - 1));
                    var nurbs = new Ac.Spline { IsClosed = sp.IsClosed, Degree = degree };
                    foreach (Vec2 p in ctrl)
                        nurbs.ControlPoints.Add(new XYZ(p.X, p.Y, 0));
                    foreach (double k in knots)
                        nurbs.Knots.Add(k);
                    // Weights are written only when there is exactly one per control point; a
                    // mismatched list is dropped entirely rather than written partly.
                    if (weights.Count == ctrl.Count)
                    {
                        foreach (double w in weights)
                            nurbs.Weights.Add(w);
                    }
                    yield return nurbs;
                    break;
                }
                // Non-NURBS splines are exported as fit-point splines of degree 3, with the source
                // ControlPoints used as fit points.
                var fit = new Ac.Spline { IsClosed = sp.IsClosed, Degree = 3 };
                foreach (Vec2 p in sp.ControlPoints)
                    fit.FitPoints.Add(new XYZ(p.X, p.Y, 0));
                // End tangents are optional and written only when the source defines them.
                if (sp.TiepTuyenDau is Vec2 t0)
                    fit.StartTangent = new XYZ(t0.X, t0.Y, 0);
                if (sp.TiepTuyenCuoi is Vec2 t1)
                    fit.EndTangent = new XYZ(t1.X, t1.Y, 0);
                // Fit tolerance is set only when positive, otherwise ACadSharp's default stays.
                if (sp.SaiSoKhop > 0)
                    fit.FitTolerance = sp.SaiSoKhop;
                // Deu maps to Uniform and CanBacHai to SquareRoot; every other knot kind is
                // written as Chord.
                fit.KnotParametrization = sp.KieuNut switch
                {
                    NutSpline.Deu => Ac.KnotParametrization.Uniform,
                    NutSpline.CanBacHai => Ac.KnotParametrization.SquareRoot,
                    _ => Ac.KnotParametrization.Chord,
                };
                yield return fit;
                break;
            }
            case CadPoint point:
                yield return new Ac.Point(new XYZ(point.Position.X, point.Position.Y, 0));
                break;
            case CadAttributeDef ad:
            {
                // When the style name does not resolve in the CadDocument, BangMaCuaKieu is asked
                // with a null name, so the encoding is chosen without that style.
                var kieu = ResolveTextStyle(cad, ad.StyleName);
                var (bangMa, _) = BangMaCuaKieu(doc, kieu == null ? null : ad.StyleName);
                // Prompt and default value are checked together, so both get one decision: both
                // encoded or both kept as Unicode.
                bool choDuoc = LegacyVietnameseFont.CanEncode(ad.Prompt + ad.DefaultValue, bangMa);
                // Text the legacy code page cannot hold switches to a Unicode companion style
                // obtained from KieuUnicodeDiKem, named after the source style or "Standard" when
                // the name is blank.
                if (!choDuoc)
                    kieu = KieuUnicodeDiKem(cad, kieu, string.IsNullOrWhiteSpace(ad.StyleName) ? "Standard" : ad.StyleName);

                // MaHoa encodes only when the whole text was found encodable, and returns the
                // string unchanged otherwise.
                string MaHoa(string s) => choDuoc ? LegacyVietnameseFont.Encode(s, bangMa) : s;

                // Height falls back to CaoChuKetCau when not positive, and the width factor falls
                // back to 1; degree angles become radians, so 90° is written as π/2. Each of the
                // four boolean options adds its own flag bit.
                var attDef = new Ac.AttributeDefinition
                {
                    Tag = ad.Tag,
                    Prompt = MaHoa(ad.Prompt),
                    Value = MaHoa(ad.DefaultValue),
                    Height = ad.Height > 0 ? ad.Height : CaoChuKetCau,
                    Rotation = ad.RotationDeg * Math.PI / 180,
                    WidthFactor = ad.WidthFactor > 0 ? ad.WidthFactor : 1,
                    Mirror = GhiCoLat(ad.Mirror),
                    ObliqueAngle = ad.ObliqueDeg * Math.PI / 180,
                    Flags = (ad.Invisible ? Ac.AttributeFlags.Hidden : Ac.AttributeFlags.None)
                          | (ad.Constant ? Ac.AttributeFlags.Constant : Ac.AttributeFlags.None)
                          | (ad.Verify ? Ac.AttributeFlags.Verify : Ac.AttributeFlags.None)
                          | (ad.Preset ? Ac.AttributeFlags.Preset : Ac.AttributeFlags.None),
                };
                // GhiCanhLeCoLat places the attribute from the source position, baseline origin,
                // mirror, justification and rotation, and returns the vertical justification to
                // use.
                TextVerticalJustify canhDoc = GhiCanhLeCoLat(attDef, ad.Mirror, ad.Justify, ad.VerticalJustify, ad.Position, ad.BaselineOrigin, attDef.Height, ad.RotationDeg);
                // The returned value is cast numerically into ACadSharp's vertical alignment type,
                // so the two enumerations must keep matching numeric values.
                attDef.VerticalAlignment = (Ac.TextVerticalAlignmentType)canhDoc;
                // A null style leaves ACadSharp's default style on the attribute.
                if (kieu != null)
                    attDef.Style = kieu;
                yield return attDef;
                break;
            }
            case CadImageReference img:
            {
                var raster = ToAcRasterImage(img, cad);
                if (raster != null)
                    yield return raster;
                break;
            }
            case CadText txt:
            {
                var kieu = ResolveTextStyle(cad, txt.StyleName);
                // Only the code page from BangMaCuaKieu is used here; the second tuple item is
                // ignored.
                LegacyEncoding bangMa = BangMaCuaKieu(doc, kieu == null ? null : txt.StyleName).Item1;
                // Multiline text becomes an MText; single-line text continues below as a
                // TextEntity.
                if (txt.IsMultiline)
                {
                    Vec2 diemChen = txt.Position;
                    // MText has no baseline attachment, so for Baseline justification the insert
                    // point is moved one text height up from the baseline origin, perpendicular to
                    // the rotation. For rotation 0, height 2.5 and origin (100, 50) it becomes
                    // (100, 52.5); at 90° it becomes (97.5, 50).
                    if (txt.VerticalJustify == TextVerticalJustify.Baseline)
                    {
                        double goc = txt.RotationDeg * Math.PI / 180;
                        Vec2 chanDong = txt.BaselineOrigin;
                        diemChen = new Vec2(chanDong.X - txt.Height * Math.Sin(goc), chanDong.Y + txt.Height * Math.Cos(goc));
                    }
                    // Content goes through MaHoaMTextTheoKieu and then MTextFormat.ToExchange;
                    // this path does not call CanEncode or switch to a Unicode companion style.
                    // Height falls back to CaoChuKetCau, and the attachment point is cast
                    // numerically from ToAttachmentPoint.
                    var mtext = new Ac.MText(MTextFormat.ToExchange(MaHoaMTextTheoKieu(txt.Content, bangMa)))
                    {
                        InsertPoint = new XYZ(diemChen.X, diemChen.Y, 0),
                        Height = txt.Height > 0 ? txt.Height : CaoChuKetCau,
                        AttachmentPoint = (Ac.AttachmentPointType)GeomTextJustify.ToAttachmentPoint(txt.Justify, txt.VerticalJustify),
                    };
                    // Rotation is written as the unit direction vector in AlignmentPoint, and only
                    // when it is not essentially zero; 30° gives (0.866, 0.5).
                    if (Math.Abs(txt.RotationDeg) > 1e-9)
                    {
                        double rad = txt.RotationDeg * Math.PI / 180;
                        mtext.AlignmentPoint = new XYZ(Math.Cos(rad), Math.Sin(rad), 0);
                    }
                    // The wrap width is written only when positive, otherwise RectangleWidth keeps
                    // its default.
                    if (txt.WrapWidthMm > 0)
                        mtext.RectangleWidth = txt.WrapWidthMm;
                    GhiCotMText(mtext, txt);
                    if (kieu != null)
                        mtext.Style = kieu;
                    yield return mtext;
                    break;
                }
                // Single-line text uses the same encode-or-fallback rule as attribute definitions,
                // applied to the content alone.
                bool choDuoc = LegacyVietnameseFont.CanEncode(txt.Content, bangMa);
                if (!choDuoc)
                    kieu = KieuUnicodeDiKem(cad, kieu, string.IsNullOrWhiteSpace(txt.StyleName) ? "Standard" : txt.StyleName);
                // Unlike MText and attribute definitions, the height is copied as-is with no
                // fallback for zero.
                var text = new Ac.TextEntity
                {
                    Value = choDuoc ? LegacyVietnameseFont.Encode(txt.Content, bangMa) : txt.Content,
                    Height = txt.Height,
                    Rotation = txt.RotationDeg * Math.PI / 180,
                    WidthFactor = txt.WidthFactor > 0 ? txt.WidthFactor : 1,
                    Mirror = GhiCoLat(txt.Mirror),
                    ObliqueAngle = txt.ObliqueDeg * Math.PI / 180,
                };
                // The vertical justification returned here is discarded; only the placement done
                // inside GhiCanhLeCoLat is kept.
                GhiCanhLeCoLat(text, txt.Mirror, txt.Justify, txt.VerticalJustify, txt.Position, txt.BaselineOrigin, txt.Height, txt.RotationDeg);
                if (kieu != null)
                    text.Style = kieu;
                yield return text;
                break;
            }
            case CadDimension dim:
            {
                // The dimension's own style is tried first, then the document's current dimension
                // style; if neither resolves, the ACadSharp default is kept.
                AcTables.DimensionStyle? dimStyle = ResolveDimStyle(cad, dim.StyleName)
                    ?? ResolveDimStyle(cad, doc.DimStyles.CurrentStyleName);
                // ToAcDimension can yield several entities; only those that are Ac.Dimension get
                // style, attachment, xdata and text, and the rest pass through unchanged.
                foreach (Ac.Entity acEnt in ToAcDimension(dim, doc.DimStyles))
                {
                    if (acEnt is Ac.Dimension acDim)
                    {
                        if (dimStyle != null)
                            acDim.Style = dimStyle;
                        // Every exported dimension uses MiddleCenter attachment.
                        acDim.AttachmentPoint = Ac.AttachmentPointType.MiddleCenter;
                        GhiXDataKichThuoc(cad, acDim, dim);
                        // A non-blank override text wins; otherwise arc-length dimensions exported
                        // as something other than DimensionArc get their label written explicitly
                        // from DimInspectGeometry.LabelText.
                        if (!string.IsNullOrWhiteSpace(dim.TextOverride))
                            acDim.Text = dim.TextOverride;
                        else if (dim.IsArcLength && acDim is not Ac.DimensionArc)
                            acDim.Text = DimInspectGeometry.LabelText(dim, doc.DimStyles, 0);
                    }
                    yield return acEnt;
                }
                break;
            }
            case CadHatch hatch:
            {
                // Wipeouts take their own conversion, and a null result yields nothing.
                if (hatch.IsWipeout)
                {
                    var wipeout = ToAcWipeout(hatch);
                    if (wipeout != null)
                        yield return wipeout;
                    break;
                }
                var acHatch = ToAcHatch(hatch, cad);
                // Annotative scales are written only when the hatch converted, is flagged
                // annotative and has scales stored under its Id; both helpers get the same scale
                // set.
                if (acHatch != null && hatch.IsAnnotative && doc.ObjectAnnotationScales.TryGetValue(hatch.Id, out var scales))
                {
                    GhiTiLeChuGiaiVungTo(cad, acHatch, scales);
                    DangKyTiLeChuGiaiGoc(cad, acHatch, scales);
                }
                if (acHatch != null)
                    yield return acHatch;
                break;
            }
            case CadMLeader mleader:
            {
                // Multileaders are delegated entirely to GhiMLeader, which can yield several
                // entities.
                foreach (Ac.Entity acEnt in GhiMLeader(cad, mleader))
                    yield return acEnt;
                break;
            }
            case CadLeader leader:
            {
                // A leader needs at least two vertices; its arrowhead is always enabled, and its
                // text height falls back to CaoChuKetCau when not positive.
                if (leader.Vertices.Count < 2)
                    break;
                var acLeader = new Ac.Leader
                {
                    Vertices = leader.Vertices.Select(v => new XYZ(v.X, v.Y, 0)).ToList(),
                    TextHeight = leader.TextHeight > 0 ? leader.TextHeight : CaoChuKetCau,
                    ArrowHeadEnabled = true,
                };
                GhiDauMutDuongDan(cad, acLeader, leader);
                yield return acLeader;
                break;
            }
            case CadBlockReference br:
            {
                // TenBanGhiCuaChen returns the block record name to insert, or null, in which case
                // the reference is skipped.
                string? tenBanGhi = TenBanGhiCuaChen(cad, doc, br);
                if (tenBanGhi == null)
                    break;
                // The block record is looked up by that name in the CadDocument. Mirroring is
                // written as a negative X scale: SoiGuong with scale 2 gives XScale -2. Rotation
                // is already in radians.
                var insert = new Ac.Insert(cad.BlockRecords[tenBanGhi])
                {
                    InsertPoint = new XYZ(br.Insertion.X, br.Insertion.Y, 0),
                    XScale = br.SoiGuong ? -br.Scale : br.Scale,
                    YScale = br.ScaleY,
                    ZScale = br.ScaleZ,
                    Rotation = br.RotationRad,
                };
                // Attribute values are attached after the Insert exists, since they hang off it.
                GhiThuocTinh(insert, br, doc, cad);
                yield return insert;
                break;
            }
            case CadXref xref:
            {
                // Xrefs are delegated to XrefRaInsert, which can yield several entities.
                foreach (Ac.Entity acEnt in XrefRaInsert(xref, cad))
                    yield return acEnt;
                break;
            }
            case AecWall wall:
            {
                // Without a supplied plan, each wall builds a fresh index from the whole document,
                // which holds the joints and openings the outline needs.
                var index = plan ?? AecPlanIndex.Build(doc);
                var segs = new List<(Vec2, Vec2)>(8);
                // Outline fills segs with segments that take wall joints and hosted openings into
                // account, and each segment becomes one Line.
                WallPlanGeometry.Outline(wall, index.Joints, index.Openings, segs);
                foreach (var (a, b) in segs)
                    yield return new Ac.Line(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0));
                break;
            }
            case AecDoor door:
            {
                // The host wall is found by a linear search over the model entities; if it is
                // missing, enumeration ends and the door yields nothing.
                var host = doc.ModelEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == door.HostWallId);
                if (host == null)
                    yield break;
                foreach (var (a, b) in door.GetPlanSegments(host))
                    yield return new Ac.Line(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0));
                break;
            }
            case AecWindow window:
            {
                var host = doc.ModelEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == window.HostWallId);
                if (host == null)
                    yield break;
                foreach (var (a, b) in window.GetPlanSegments(host))
                    yield return new Ac.Line(new XYZ(a.X, a.Y, 0), new XYZ(b.X, b.Y, 0));
                break;
            }
            case AecOpening opening:
            {
                var host = doc.ModelEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == opening.HostWallId);
                if (host == null)
                    yield break;
                // ResolveGeometry is called on the host before Parameter and Width are read.
                opening.ResolveGeometry(host);
                // The opening is drawn as one line centred at PointAt(Parameter) along the wall
                // direction; a width of 900 extends 450 each side.
                Vec2 p0 = host.PointAt(opening.Parameter) - host.Direction * (opening.Width / 2);
                Vec2 p1 = host.PointAt(opening.Parameter) + host.Direction * (opening.Width / 2);
                yield return new Ac.Line(new XYZ(p0.X, p0.Y, 0), new XYZ(p1.X, p1.Y, 0));
                break;
            }
            case AecSpace space:
            {
                // Spaces need at least two boundary points; the closed outline comes from
                // GetBoundaryLoop, not directly from Boundary.
                if (space.Boundary.Count < 2)
                    break;
                yield return new Ac.LwPolyline(space.GetBoundaryLoop().Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                // The space label is Unicode text at the centroid, with no legacy encoding and no
                // style assigned.
                yield return new Ac.TextEntity
                {
                    InsertPoint = new XYZ(space.Centroid.X, space.Centroid.Y, 0),
                    Value = AecSpaceLabel.Text(space, AecSpaceLabelCharset.Unicode),
                    Height = CaoChuKetCau,
                };
                break;
            }
            case AecFoundation foundation:
            {
                // An empty path yields nothing; the outline polyline is written only when it has
                // at least three points.
                if (foundation.Path.Count <= 0)
                    break;
                var outline = foundation.GetOutline();
                if (outline.Count >= 3)
                    yield return new Ac.LwPolyline(outline.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                foreach (var (a, b) in foundation.GetCenterMarks())
                    yield return NetAc(a, b);
                Vec2 tam = foundation.Centroid;
                yield return ChuAc(tam, foundation.SizeLabel, CaoChuKetCau);
                // The base level label sits 300 below the size label at the centroid.
                yield return ChuAc(new Vec2(tam.X, tam.Y - 300), foundation.BaseLevelLabel, CaoChuKetCau);
                break;
            }
            case AecCeiling ceiling:
            {
                // Ceilings and each of their openings need at least three boundary points; a short
                // opening is skipped on its own.
                if (ceiling.Boundary.Count < 3)
                    break;
                yield return new Ac.LwPolyline(ceiling.Boundary.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                foreach (SlabOpening op in ceiling.Openings)
                {
                    if (op.Boundary.Count < 3)
                        continue;
                    yield return new Ac.LwPolyline(op.Boundary.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                }
                // The drop label is always written at the centroid, even when it is blank.
                yield return ChuAc(ceiling.Centroid, ceiling.DropLabel, CaoChuKetCau);
                break;
            }
            case AecRamp ramp:
            {
                // The negated comparison also rejects a NaN run length, not just lengths of 1e-9
                // or less.
                if (!(ramp.RunLengthMm > 1e-9))
                    break;
                var outline = ramp.GetOutline();
                if (outline.Count >= 3)
                    yield return new Ac.LwPolyline(outline.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                foreach (var (a, b) in ramp.GetArrowLines())
                    yield return NetAc(a, b);
                yield return ChuAc(ramp.Midpoint, ramp.SlopeLabel, CaoChuKetCau);
                break;
            }
            case AecRebar rebar:
            {
                var index = plan ?? AecPlanIndex.Build(doc);
                // The host member must exist in the plan index and be describable by
                // RebarHost.TryDescribe; otherwise the rebar yields nothing.
                if (!index.Members.TryGetValue(rebar.HostMemberId, out var hostEntity)
                    || !RebarHost.TryDescribe(hostEntity, out var host))
                    break;
                // The section is built from this rebar alone, plus the host's stirrup from the
                // index, which is the default value when the host has none.
                var section = RebarSection.Build(host, [rebar], index.StirrupByMember.GetValueOrDefault(rebar.HostMemberId), rebar.Marker);
                foreach (var (a, b) in section.Outline)
                    yield return NetAc(a, b);
                foreach (RebarDot bar in section.Bars)
                    yield return VongAc(bar.Center, bar.DiameterMm / 2);
                // The label sits below the marker by half the host depth plus 300; a depth of 500
                // puts it 550 below.
                yield return ChuAc(new Vec2(rebar.Marker.X, rebar.Marker.Y - host.DepthMm / 2 - 300), rebar.Label, CaoChuKetCau);
                break;
            }
            case AecStirrup stirrup:
            {
                var index = plan ?? AecPlanIndex.Build(doc);
                if (!index.Members.TryGetValue(stirrup.HostMemberId, out var hostEntity)
                    || !RebarHost.TryDescribe(hostEntity, out var host))
                    break;
                // A stirrup section is built with an empty rebar list, so only the outline and the
                // stirrup lines are drawn.
                var section = RebarSection.Build(host, [], stirrup, stirrup.Marker);
                foreach (var (a, b) in section.Outline)
                    yield return NetAc(a, b);
                foreach (var (a, b) in section.Stirrup)
                    yield return NetAc(a, b);
                // The stirrup label sits 300 further down than a rebar label; a depth of 500 puts
                // it 850 below the marker.
                yield return ChuAc(new Vec2(stirrup.Marker.X, stirrup.Marker.Y - host.DepthMm / 2 - 600), stirrup.Label, CaoChuKetCau);
                break;
            }
            // Items that expose a block reference whose block exists in the document are exported
            // as that block through the recursive call. Entities matched here never reach the
            // later AecElectricalDevice, AecPlumbingFixture or AecAcUnit cases.
            case IHinhTuKhoi hinh when hinh.BanChenHinh() is CadBlockReference chen && doc.Blocks.ContainsKey(chen.BlockName):
            {
                foreach (Ac.Entity acEnt in ToAcEntities(chen, doc, cad, plan))
                    yield return acEnt;
                // Only devices and fixtures carry a tag here; other types get an empty tag and
                // therefore no label.
                var (tag, anchor) = ent switch
                {
                    AecElectricalDevice device => (device.Tag, device.LabelAnchor),
                    AecPlumbingFixture fixture => (fixture.Tag, fixture.LabelAnchor),
                    _ => ("", default(Vec2)),
                };
                if (!string.IsNullOrWhiteSpace(tag))
                    yield return ChuAc(anchor, tag, CaoChuCoDien);
                break;
            }
            case AecElectricalDevice device:
            {
                // When KhoiCoDienRa returns an entity, only that entity is written, without the
                // drawn geometry or any label.
                var khoi = KhoiCoDienRa(device, doc, cad, plan);
                if (khoi != null)
                {
                    yield return khoi;
                    break;
                }
                foreach (var (a, b) in device.GetPlanSegments())
                    yield return NetAc(a, b);
                foreach (var (tam, banKinh) in device.GetPlanCircles())
                    yield return VongAc(tam, banKinh);
                foreach (var (tam, banKinh, gocDau, gocCuoi) in device.GetPlanArcs())
                    yield return CungAc(tam, banKinh, gocDau, gocCuoi);
                // Devices not referenced to the floor show only the tag; floor-mounted ones show
                // "tag mountLabel", or just the mount label when the tag is blank.
                string nhan = device.MountReference != ElectricalMountReference.Floor
                    ? device.Tag
                    : !string.IsNullOrWhiteSpace(device.Tag) ? device.Tag + " " + device.MountLabel : device.MountLabel;
                // A blank label produces no text entity.
                if (!string.IsNullOrWhiteSpace(nhan))
                    yield return ChuAc(device.LabelAnchor, nhan, CaoChuCoDien);
                break;
            }
            case AecPlumbingFixture fixture:
            {
                var khoi = KhoiCoDienRa(fixture, doc, cad, plan);
                if (khoi != null)
                {
                    yield return khoi;
                    break;
                }
                foreach (var (a, b) in fixture.GetPlanSegments())
                    yield return NetAc(a, b);
                foreach (var (tam, banKinh) in fixture.GetPlanCircles())
                    yield return VongAc(tam, banKinh);
                foreach (var (tam, banKinh, gocDau, gocCuoi) in fixture.GetPlanArcs())
                    yield return CungAc(tam, banKinh, gocDau, gocCuoi);
                // Unlike devices, the fixture label is always written, even when it ends up blank.
                string nhan = !string.IsNullOrWhiteSpace(fixture.Tag)
                    ? fixture.Tag + " " + fixture.MountLabel
                    : fixture.MountLabel;
                yield return ChuAc(fixture.LabelAnchor, nhan, CaoChuCoDien);
                break;
            }
            case AecElectricalCircuit circuit:
            {
                foreach (var (a, b) in circuit.GetPlanSegments())
                    yield return NetAc(a, b);
                yield return ChuAc(circuit.LabelAnchor, circuit.PlanLabel, CaoChuKetCau);
                break;
            }
            case AecWireRun wire:
            {
                if (wire.Path.Count < 2)
                    break;
                // The run body comes from ThanTuyenAc with the run's Id and path, then conductor
                // ticks are added using 300 as the tick argument.
                foreach (Ac.Entity acEnt in ThanTuyenAc(plan, wire.Id, wire.Path))
                    yield return acEnt;
                foreach (var (a, b) in wire.GetConductorTicks(300))
                    yield return NetAc(a, b);
                // Run labels are added only when NhanDocTuyen.CoNhan accepts the label spacing.
                if (!NhanDocTuyen.CoNhan(wire.LabelSpacingMm))
                    break;
                var circuits = (plan ?? AecPlanIndex.Build(doc)).Circuits;
                // The circuit is looked up by CircuitId; a missing circuit passes the default
                // value to GetRunLabels.
                foreach (NhanTuyen nhan in wire.GetRunLabels(circuits.GetValueOrDefault(wire.CircuitId)))
                    yield return ChuDocTuyenAc(nhan);
                break;
            }
            case AecPipeRun pipe:
            {
                if (pipe.Path.Count < 2)
                    break;
                // A pipe that resolves to a riser is drawn only as a circle and its label, and the
                // run body, arrows and run labels are skipped.
                if (pipe.GetRiserCircle() is { } riser)
                {
                    yield return VongAc(riser.Item1, riser.Item2);
                    yield return ChuAc(pipe.RiserLabelAnchor, pipe.RiserLabelText, CaoChuCoDien);
                    break;
                }
                foreach (Ac.Entity acEnt in ThanTuyenAc(plan, pipe.Id, pipe.Path))
                    yield return acEnt;
                foreach (var (a, b) in pipe.GetFlowArrows(300))
                    yield return NetAc(a, b);
                // A legacy label replaces the run labels; the two are exclusive.
                if (pipe.HasLegacyLabel)
                {
                    yield return ChuAc(pipe.LabelAnchor, pipe.PlanLabel, CaoChuCoDien);
                    break;
                }
                foreach (NhanTuyen nhan in pipe.GetRunLabels())
                    yield return ChuDocTuyenAc(nhan);
                break;
            }
            case AecCableTray tray:
            {
                if (tray.Path.Count < 2)
                    break;
                foreach (var (a, b) in tray.GetPlanSegments())
                    yield return NetAc(a, b);
                foreach (NhanTuyen nhan in tray.GetRunLabels())
                    yield return ChuDocTuyenAc(nhan);
                break;
            }
            case AecDuctRun duct:
            {
                if (duct.Path.Count < 2)
                    break;
                // Both the centreline segments and the outline segments are written, followed by
                // one label.
                foreach (var (a, b) in duct.GetPlanSegments())
                    yield return NetAc(a, b);
                foreach (var (a, b) in duct.GetPlanOutline())
                    yield return NetAc(a, b);
                string nhan = !string.IsNullOrWhiteSpace(duct.Tag)
                    ? duct.Tag + " " + duct.SizeLabel
                    : duct.SizeLabel;
                yield return ChuAc(duct.LabelAnchor, nhan, CaoChuCoDien);
                break;
            }
            case AecAirTerminal terminal:
            {
                foreach (var (a, b) in terminal.GetPlanSegments())
                    yield return NetAc(a, b);
                string nhan = !string.IsNullOrWhiteSpace(terminal.Tag)
                    ? terminal.Tag + " " + terminal.SizeLabel
                    : terminal.SizeLabel;
                yield return ChuAc(terminal.LabelAnchor, nhan, CaoChuCoDien);
                break;
            }
            case AecDuctFitting fitting:
            {
                // Fittings get segments and arcs only, with no label.
                foreach (var (a, b) in fitting.GetPlanSegments())
                    yield return NetAc(a, b);
                foreach (var (tam, banKinh, gocDau, gocCuoi) in fitting.GetPlanArcs())
                    yield return CungAc(tam, banKinh, gocDau, gocCuoi);
                break;
            }
            case AecAcUnit acUnit:
            {
                // AC units follow the device rule: a block entity from KhoiCoDienRa replaces both
                // geometry and label.
                var khoi = KhoiCoDienRa(acUnit, doc, cad, plan);
                if (khoi != null)
                {
                    yield return khoi;
                    break;
                }
                foreach (var (a, b) in acUnit.GetPlanSegments())
                    yield return NetAc(a, b);
                yield return ChuAc(acUnit.LabelAnchor, acUnit.PlanLabel, CaoChuCoDien);
                break;
            }
            case AecColumn column:
            {
                // Columns may have several plan loops; loops with fewer than three points are
                // skipped, and no label is written.
                foreach (IReadOnlyList<Vec2> loop in column.GetPlanLoops())
                {
                    if (loop.Count < 3)
                        continue;
                    yield return new Ac.LwPolyline(loop.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                }
                break;
            }
            case AecBeam beam:
            {
                foreach (var (a, b) in beam.GetPlanOutline())
                    yield return NetAc(a, b);
                // Besides its outline, a beam also gets a line from Start to End.
                yield return NetAc(beam.Start, beam.End);
                break;
            }
            case AecSlab slab:
            {
                if (slab.Boundary.Count < 3)
                    break;
                yield return new Ac.LwPolyline(slab.Boundary.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                foreach (SlabOpening op in slab.Openings)
                {
                    if (op.Boundary.Count < 3)
                        continue;
                    yield return new Ac.LwPolyline(op.Boundary.Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                }
                foreach (var (a, b) in slab.GetOpeningCrossMarks())
                    yield return NetAc(a, b);
                // Unlike ceilings, a slab's label is written only when DropLabel is non-null.
                string? nhan = slab.DropLabel;
                if (nhan != null)
                    yield return ChuAc(slab.Centroid, nhan, CaoChuKetCau);
                break;
            }
            case AecStair stair:
            {
                if (stair.Run.Count < 2)
                    break;
                // The stair run is an open polyline, followed by stringer and riser lines.
                yield return new Ac.LwPolyline(stair.Run.Select(v => new XY(v.X, v.Y))) { IsClosed = false };
                foreach (var (a, b) in stair.GetStringerLines())
                    yield return NetAc(a, b);
                foreach (var (a, b) in stair.GetRiserLines())
                    yield return NetAc(a, b);
                break;
            }
            case AecRoof roof:
            {
                // The guard counts Boundary points, but the polyline is drawn from
                // GetEaveBoundary.
                if (roof.Boundary.Count < 3)
                    break;
                yield return new Ac.LwPolyline(roof.GetEaveBoundary().Select(v => new XY(v.X, v.Y))) { IsClosed = true };
                foreach (var (a, b) in roof.GetRidgeHints())
                    yield return NetAc(a, b);
                break;
            }
            case AecRailing railing:
            {
                if (railing.Path.Count < 2)
                    break;
                yield return new Ac.LwPolyline(railing.Path.Select(v => new XY(v.X, v.Y))) { IsClosed = false };
                foreach (var (a, b) in railing.GetFaceLines())
                    yield return NetAc(a, b);
                // Posts come from GetPostPoints with 1000 as the argument, and each one is written
                // as an ACadSharp point.
                foreach (Vec2 post in railing.GetPostPoints(1000))
                    yield return new Ac.Point(new XYZ(post.X, post.Y, 0));
                break;
            }
            case AecCurtainWall curtain:
            {
                // Curtain walls have no point-count guard; the base line is always written first.
                yield return NetAc(curtain.Start, curtain.End);
                foreach (var (a, b) in curtain.GetFaceLines())
                    yield return NetAc(a, b);
                foreach (var (a, b) in curtain.GetMullionLines())
                    yield return NetAc(a, b);
                break;
            }
            case AecAxisGrid grid:
            {
                double banKinhBong = grid.BubbleRadiusMm;
                // The bubble text height is 0.45 of the bubble diameter; a diameter of 800 gives
                // text 360 high.
                double caoChu = grid.BubbleDiameterMm * 0.45;
                foreach (AxisGridRun run in grid.Runs())
                {
                    yield return NetAc(run.Start, run.End);
                    // A non-positive bubble radius leaves only the grid lines, with no bubbles or
                    // labels.
                    if (banKinhBong <= 0)
                        continue;
                    foreach (Vec2 tam in new[] { run.BubbleStart, run.BubbleEnd })
                    {
                        yield return VongAc(tam, banKinhBong);
                        // Each run gets a bubble and label at both ends, with the label moved down
                        // by 0.36 of its height; for text 360 high that is 129.6.
                        yield return ChuAc(new Vec2(tam.X, tam.Y - caoChu * 0.36), run.Label, caoChu);
                    }
                }
                break;
            }
        }
    }
}
