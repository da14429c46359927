/*
 * Converts ACadSharp entities read from a DWG into the program's core entities, with the
 * text-specific conversions and the legacy Vietnamese encoding rules that go with them.
 * MapAcEntityByType switches on the runtime type and either builds simple geometry inline or hands
 * off to a dedicated mapper; it returns null for anything it skips. MapText and MapMText first
 * resolve alignment, mirroring, height and rotation. They then decode Unicode escapes before
 * decoding legacy font encodings, and the legacy table comes from the text style's font or from
 * inline MText font codes. Paired write-side helpers push alignment, mirror flags, columns and
 * legacy re-encoding back into ACadSharp objects for export.
 */
using ACadSharp;
using ACadSharp.Attributes;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Objects;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;
using GalbeLix.Aec;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using Ac = ACadSharp.Entities;
using CadDoc = ACadSharp.CadDocument;

namespace GalbeLix.IO.Dwg
{
    public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
    {
        // ===================================================================
        // ANH XA THUC THE ACADSHARP -> CORE
        // chon loai chinh xac (typed cast)
        // ===================================================================
        private static GalbeLix.Core.Entities.Entity? MapAcEntityByType(
            Ac.Entity ent, Guid layerId, Guid levelId, bool kieuDaoDocDuoc)
        {
            // Cases are tested top to bottom and the first matching type wins, so a type derived
            // from another listed type has to stay above it or it would be caught by the broader
            // case.
            switch (ent)
            {
            case Ac.Line acLine:
            {
                var cadLine = new GalbeLix.Core.Entities.CadLine
                {
                    Start = new Vec2(acLine.StartPoint.X, acLine.StartPoint.Y),
                    End   = new Vec2(acLine.EndPoint.X, acLine.EndPoint.Y),
                };
                // Layer and level ids are set after the initializer; every geometry branch built
                // inline here assigns both the same way before returning.
                cadLine.LayerId = layerId;
                cadLine.LevelId = levelId;
                return cadLine;
            }

            case Ac.Arc arc:
            {
                var cadArc = new GalbeLix.Core.Entities.CadArc
                {
                    Start = PointOnArc(arc, arc.StartAngle),
                    Mid   = PointOnArc(arc, arc.StartAngle + NormalizePositive(arc.EndAngle - arc.StartAngle) / 2.0),
                    End   = PointOnArc(arc, arc.EndAngle),
                };
                cadArc.LayerId = layerId;
                cadArc.LevelId = levelId;
                return cadArc;
            }

            case Ac.Circle circle:
            {
                var cadCircle = new GalbeLix.Core.Entities.CadCircle
                {
                    Center = new Vec2(circle.Center.X, circle.Center.Y),
                    Radius = circle.Radius,
                };
                cadCircle.LayerId = layerId;
                cadCircle.LevelId = levelId;
                return cadCircle;
            }

            case Ac.LwPolyline lw:
            {
                var poly = new GalbeLix.Core.Entities.CadPolyline
                {
                    Vertices = lw.Vertices.Select(v =>
                        new Vec2(v.Location.X, v.Location.Y)).ToList(),
                    Bulges = DocBulge(lw.Vertices.Select(v => v.Bulge)),
                    IsClosed = lw.IsClosed,
                    LinetypeGen = lw.Flags.HasFlag(LwPolylineFlags.Plinegen),
                };
                poly.LayerId = layerId;
                poly.LevelId = levelId;

                // ㊲ Bề rộng nét polyline. Một con số cho cả đường: ConstantWidth,
                // hoặc mỗi đỉnh.
                var widths = lw.Vertices.Select(v => (v.StartWidth, v.EndWidth)).ToList();
                // Both the single constant width and the per-vertex start/end pairs are passed on,
                // and DocBeRong chooses between them; the widths list is index-aligned with
                // poly.Vertices because both come from lw.Vertices in order.
                double ngayBong = lw.ConstantWidth;
                return DocBeRong(poly, ngayBong, widths);
            }

            case Ac.AttributeDefinition attDef:
                return MapAttributeDefinition(attDef, layerId, levelId);

            case Ac.TextEntity textEntity:
                return MapText(textEntity, layerId, levelId);

            case Ac.MText mText:
            {
                // MText là thành phần phụ của MLeader thì bỏ qua — chữ đó
                // đã được đọc cùng đường dẫn.
                if (LaThanhPhanPhuMLeader(mText)) return null;
                return MapMText(mText, layerId, levelId);
            }

            case Ac.DimensionArc aDim:
                // Each dimension case builds the core dimension with its own mapper, then passes
                // the source ACadSharp dimension to GanXDataKichThuoc together with the result.
                return GanXDataKichThuoc(MapArcDimension(aDim, layerId, levelId), aDim);

            case Ac.DimensionLinear lDim:
                // Linear and aligned dimensions share one mapper: linear passes false plus its own
                // Rotation, while aligned passes true and no rotation.
                return GanXDataKichThuoc(MapAlignedDimension(
                    lDim, layerId, levelId, false, lDim.Rotation), lDim);

            case Ac.DimensionAligned aDimLine:
                return GanXDataKichThuoc(MapAlignedDimension(
                    aDimLine, layerId, levelId, true), aDimLine);

            case Ac.DimensionRadius radDim:
                // Radius and diameter also share a mapper, told apart only by the trailing flag
                // (false for radius, true for diameter).
                return GanXDataKichThuoc(MapRadialDimension(radDim, layerId, levelId, false), radDim);

            case Ac.DimensionDiameter diaDim:
                return GanXDataKichThuoc(MapRadialDimension(diaDim, layerId, levelId, true), diaDim);

            case Ac.DimensionOrdinate ordDim:
                return GanXDataKichThuoc(MapOrdinateDimension(ordDim, layerId, levelId), ordDim);

            case Ac.DimensionAngular2Line ang2Dim:
                return GanXDataKichThuoc(MapAngularDimension(ang2Dim, layerId, levelId), ang2Dim);

            case Ac.DimensionAngular3Pt ang3Dim:
                return GanXDataKichThuoc(MapAngular3PtDimension(ang3Dim, layerId, levelId), ang3Dim);

            case Ac.MultiLeader multiLeader:
                return DocMultiLeader(multiLeader, layerId, levelId);

            case Ac.Hatch hatch:
                // Only the hatch mapper receives kieuDaoDocDuoc.
                return MapHatch(hatch, layerId, levelId, kieuDaoDocDuoc);

            case Ac.Leader legacyLeader:
                if (LaThanhPhanPhuMLeader(legacyLeader)) return null;
                // DocMLeader is tried first and MapLeader is used only when it returns null; the
                // cast gives both operands of ?? the common base Entity type.
                return (GalbeLix.Core.Entities.Entity?)DocMLeader(legacyLeader, layerId, levelId) ?? MapLeader(legacyLeader, layerId, levelId);

            case Ac.Ellipse ellipse:
                return MapEllipse(ellipse, layerId, levelId);

            case Ac.Spline spline:
                return MapSpline(spline, layerId, levelId);

            case Ac.Point cadPoint:
            {
                var point = new GalbeLix.Core.Entities.CadPoint
                {
                    Position = new Vec2(cadPoint.Location.X, cadPoint.Location.Y)
                };
                point.LayerId = layerId;
                point.LevelId = levelId;
                return point;
            }

            case Ac.Polyline2D p2d:
                return MapPolyline2D(p2d, layerId, levelId);

            case Ac.Polyline3D p3d:
                return MapPolyline3D(p3d, layerId, levelId);

            case Ac.Solid solid:
                return MapSolid(solid, layerId, levelId);

            case Ac.Face3D face3D:
                return MapFace3D(face3D, layerId, levelId);

            case Ac.Wipeout wipeout:
                return MapWipeout(wipeout, layerId, levelId);

            case Ac.RasterImage rasterImage:
                return MapRasterImage(rasterImage, layerId, levelId);

            case Ac.Insert insert:
                return MapInsert(insert, layerId, levelId);

            default:
                // Types not listed, including any unhandled dimension subtype, produce null.
                return null;
            }
        }

        /// <summary>Canh lề DWG → canh lề + điểm neo Core.</summary>
        private static (TextJustify ngang, TextVerticalJustify doc, Vec2 chanChu)
            DocCanhLe(TextHorizontalAlignment ngang, TextVerticalAlignmentType doc,
                      CSMath.XYZ insert, CSMath.XYZ alignment)
        {
            // Middle horizontal alignment maps to Center; Left, Aligned, Fit and any other value
            // fall through to Left.
            TextJustify xang = ngang switch
            {
                TextHorizontalAlignment.Center => TextJustify.Center, TextHorizontalAlignment.Right => TextJustify.Right, TextHorizontalAlignment.Middle => TextJustify.Center, _ => TextJustify.Left
            };
            // When the vertical value is Baseline or unknown, a Middle horizontal alignment forces
            // vertical Middle, because that DWG option centres the text both ways; otherwise the
            // result is Baseline.
            TextVerticalJustify xDoc = doc switch
            {
                TextVerticalAlignmentType.Middle => TextVerticalJustify.Middle, TextVerticalAlignmentType.Top => TextVerticalJustify.Top, TextVerticalAlignmentType.Bottom => TextVerticalJustify.Bottom, _ => ngang == TextHorizontalAlignment.Middle ? TextVerticalJustify.Middle : TextVerticalJustify.Baseline
            };
            // Canh trái/Baseline → điểm neo là `insert`; còn lại là `alignment`.
            var chanChu = xang == TextJustify.Left && xDoc == TextVerticalJustify.Baseline
                ? new Vec2(insert.X, insert.Y)
                : new Vec2(alignment.X, alignment.Y);
            // For example, Right with Baseline anchors at the alignment point. Aligned or Fit with
            // Baseline resolves to Left/Baseline here and so anchors at the insert point.
            return (xang, xDoc, chanChu);
        }

        /// <summary>
        /// Góc nghiêng DXF (50, rad) → ObliqueDeg (độ, chuẩn hoá
        /// (-180,180]).
        /// </summary>
        private static double DocGocNghieng(double rad)
        {
            // C# % keeps the sign of the dividend, so the degree value lands in (-360, 360) and
            // the two branches fold it into (-180, 180]. For example, 6 rad is about 343.77°,
            // which becomes -16.23°, and -π gives -180°, which becomes 180°.
            double doIXCad = rad * 180.0 / System.Math.PI % 360.0;
            if (doIXCad > 180.0) doIXCad -= 360;
            else if (doIXCad <= -180.0) doIXCad += 360;
            return doIXCad;
        }

        /// <summary>TextMirrorFlag (74) → TextMirror Core.</summary>
        private static GalbeLix.Core.Entities.TextMirror DocCoLat(TextMirrorFlag co)
            => (co.HasFlag(TextMirrorFlag.Backward)
                ? GalbeLix.Core.Entities.TextMirror.Backward : 0)
               | (co.HasFlag(TextMirrorFlag.UpsideDown)
                ? GalbeLix.Core.Entities.TextMirror.UpsideDown : 0);

        /// <summary>TextMirror Core → TextMirrorFlag (DXF 74).</summary>
        private static TextMirrorFlag GhiCoLat(GalbeLix.Core.Entities.TextMirror co)
            => (co.HasFlag(GalbeLix.Core.Entities.TextMirror.Backward)
                ? TextMirrorFlag.Backward : TextMirrorFlag.None)
               | (co.HasFlag(GalbeLix.Core.Entities.TextMirror.UpsideDown)
                ? TextMirrorFlag.UpsideDown : TextMirrorFlag.None);

        /// <summary>Ghi Core canh/điểm neo vào TextEntity AcCad.</summary>
        private static void GhiCanhLe(Ac.TextEntity te, TextJustify ngang,
                                      TextVerticalJustify doc,
                                      Vec2 neo, Vec2 chanChu)
        {
            te.HorizontalAlignment = ngang switch
            {
                TextJustify.Center => TextHorizontalAlignment.Center, TextJustify.Right => TextHorizontalAlignment.Right, _ => TextHorizontalAlignment.Left
            };
            // The cast copies the numeric value directly, so this depends on the core vertical
            // enum using the same numbers as TextVerticalAlignmentType.
            te.VerticalAlignment = (TextVerticalAlignmentType)(short)doc;
            // Both points are always written with Z set to 0; the caller supplies chanChu as the
            // insert point and neo as the alignment point.
            te.InsertPoint = new CSMath.XYZ(chanChu.X, chanChu.Y, 0);
            te.AlignmentPoint = new CSMath.XYZ(neo.X, neo.Y, 0);
        }

        // ===================================================================
        // TEXT
        // ===================================================================
        private static GalbeLix.Core.Entities.CadText MapText(Ac.TextEntity text,
            Guid layerId, Guid levelId)
        {
            // Alignment is resolved from the stored alignment values and both points.
            // DoiCanhTheoCoLat then adjusts the horizontal and vertical alignment for mirrored
            // text before anything else uses them.
            var (ngang, doc, diemNeo) = DocCanhLe(
                text.HorizontalAlignment, text.VerticalAlignment,
                text.InsertPoint, text.AlignmentPoint);
            // Chữ lật gương → đổi canh theo cờ lật.
            (ngang, doc) = DoiCanhTheoCoLat(DocCoLat(text.Mirror), ngang, doc);

            // Unicode escape codes are decoded first, and only then is the legacy font encoding of
            // the style applied to the result.
            string content = DichMaCuNeuCanThiet(GalbeLix.Core.Text.MaUnicodeChu.GiaiChu(text.Value), text.Style);
            // A zero or negative stored height falls back to CaoChuKetCau, and a non-positive
            // width factor falls back to 1.0.
            double height = text.Height > 0 ? text.Height : CaoChuKetCau;
            double widthFactor = text.WidthFactor > 0 ? text.WidthFactor : 1.0;
            double rotationDeg = text.Rotation * 180.0 / Math.PI;

            // Aligned and Fit stretch text between the insert and alignment points; the
            // content.Length check keeps empty strings out of the recalculation.
            bool isAligned = text.HorizontalAlignment == TextHorizontalAlignment.Aligned ||
                             text.HorizontalAlignment == TextHorizontalAlignment.Fit;

            // Align/Fit: chữ trải giữa hai điểm — góc theo hai điểm, cao và
            // hệ số rộng tính lại theo khoảng cách.
            if (isAligned && content.Length > 0)
            {
                var diem0 = new Vec2(text.InsertPoint.X, text.InsertPoint.Y);
                var diem1 = new Vec2(text.AlignmentPoint.X, text.AlignmentPoint.Y);
                double khoangCach = Vec2.Distance(diem0, diem1);

                // When the two points coincide, the stored rotation and height are kept.
                if (khoangCach > 1e-9)
                {
                    // For example, insert (0,0) and alignment (10,10) give a rotation of 45°.
                    rotationDeg = Math.Atan2(diem1.Y - diem0.Y, diem1.X - diem0.X) * 180.0 / Math.PI;
                    var (caoMoi, heSoRong) = GalbeLix.Core.Entities.CanhDeuHaiDiem.Tinh(
                        text.HorizontalAlignment == TextHorizontalAlignment.Aligned,
                        content,
                        ((ACadSharp.Tables.TableEntry?)text.Style)?.Name ?? "",
                        height,
                        khoangCach);
                    // CanhDeuHaiDiem.Tinh is told whether this is Aligned (true) or Fit (false).
                    // When it returns no height, both the height and width factor computed above
                    // stay unchanged.
                    if (caoMoi.HasValue)
                    {
                        height = caoMoi.Value;
                        widthFactor = heSoRong;
                    }
                }
            }

            var cadText = new GalbeLix.Core.Entities.CadText
            {
                Position     = diemNeo,
                Justify      = ngang,
                VerticalJustify = doc,
                Content      = content,
                Height       = height,
                WidthFactor  = widthFactor,
                RotationDeg  = rotationDeg,
                Mirror       = DocCoLat(text.Mirror),
                ObliqueDeg   = DocGocNghieng(text.ObliqueAngle),
                StyleName    = ((ACadSharp.Tables.TableEntry?)text.Style)?.Name ?? "",
            };
            cadText.LayerId = layerId;
            cadText.LevelId = levelId;
            return cadText;
        }

        /// <summary>
        /// Reads MText into a multiline CadText, preferring formatted content and falling back to
        /// plain text.
        /// </summary>
        private static GalbeLix.Core.Entities.CadText MapMText(Ac.MText mtext, Guid layerId, Guid levelId)
        {
            double height = mtext.Height > 0 ? mtext.Height : CaoChuKetCau;
            // Giải mã Unicode trong chuỗi MText trước.
            string daGiai = GalbeLix.Core.Text.MaUnicodeChu.GiaiMText(mtext.Value);
            // If Unicode decoding changed nothing, ACadSharp's own PlainText of the entity is
            // used; otherwise a throwaway MText holding the decoded value supplies the plain text.
            string okUni = daGiai == (mtext.Value ?? "")
                ? mtext.PlainText
                : new Ac.MText { Value = daGiai }.PlainText;
            // Chuyển định dạng MText sang dạng Core; null thì dùng chữ thường.
            string? giaiMa = GalbeLix.Core.Text.MTextFormat
                .FromExchange(daGiai, height);
            // Content falls back in order: the converted formatted string, then the plain text if
            // it is not blank, then the decoded string with its codes stripped.
            string content = giaiMa
                ?? (!string.IsNullOrWhiteSpace(okUni)
                    ? okUni : StripMTextCodes(daGiai));

            // The attachment point's numeric value is converted into a horizontal and vertical
            // justification pair.
            var (xx, doc) = GalbeLix.Core.Entities.TextJustifyCode
                .FromAttachmentPoint((int)mtext.AttachmentPoint);

            // Formatted content is legacy-decoded segment by segment per inline font. Plain
            // content is decoded by the style and then escaped so it reads as formatted text. A
            // zero, negative or infinite rectangle width is stored as 0.
            var cadText = new GalbeLix.Core.Entities.CadText
            {
                Position     = new Vec2(mtext.InsertPoint.X, mtext.InsertPoint.Y),
                Justify      = xx,
                VerticalJustify = doc,
                // Chữ đã định dạng: giải mã cũ theo font từng đoạn; chữ thường:
                // giải mã cũ theo kiểu rồi escape.
                Content      = giaiMa != null
                    ? DichMTextMaCu(giaiMa, mtext.Style)
                    : GalbeLix.Core.Text.MTextFormat.Escape(
                        DichMaCuNeuCanThiet(content, mtext.Style)),
                Height       = height,
                RotationDeg  = mtext.Rotation * 180.0 / Math.PI,
                StyleName    = ((ACadSharp.Tables.TableEntry?)mtext.Style)?.Name ?? "",
                IsMultiline  = true,
                WrapWidthMm  = mtext.RectangleWidth > 0 && !double.IsInfinity(mtext.RectangleWidth)
                    ? mtext.RectangleWidth : 0,
            };
            // Columns are read after the initializer because DocCotMText only copies the column
            // width when WrapWidthMm is still 0.
            cadText.LayerId = layerId;
            cadText.LevelId = levelId;
            // Chế độ cột, bề rộng, khoảng cách cột — ㊳b.
            DocCotMText(mtext, cadText);
            return cadText;
        }

        /// <summary>
        /// Ghi cột của CadText Core vào ColumnData của MText ACad (㊳b).
        /// </summary>
        private static void GhiCotMText(Ac.MText mt,
            GalbeLix.Core.Entities.CadText text)
        {
            // A count of 1 means a single column and nothing is written; without existing
            // ColumnData there is nothing to fill either.
            if (text.ColumnCount == 1 || mt.ColumnData == null) return;
            var cd = mt.ColumnData;
            // A core count of 0 means dynamic columns; any other value is static, and the count
            // written is at least 1.
            cd.ColumnType = text.ColumnCount == 0
                ? ColumnType.DynamicColumns : ColumnType.StaticColumns;
            cd.ColumnCount = Math.Max(1, text.ColumnCount);
            cd.Width = text.WrapWidthMm;
            cd.Gutter = text.ColumnGutterMm;
            // A non-positive column height means automatic height. A positive height is written to
            // RectangleHeight and also repeated once per column in Heights.
            cd.AutoHeight = text.ColumnHeightMm <= 0;
            if (text.ColumnHeightMm > 0)
            {
                mt.RectangleHeight = text.ColumnHeightMm;  // cao cột ghi vào RectangleHeight
            }

            // Heights is cleared before refilling so stale entries never survive. For example, 3
            // columns at 80 gives Heights [80, 80, 80] and RectangleHeight 80, while automatic
            // height leaves Heights empty.
            cd.Heights.Clear();
            if (!cd.AutoHeight)
            {
                for (int i = 0; i < cd.ColumnCount; i++) cd.Heights.Add(text.ColumnHeightMm);
            }
        }

        /// <summary>
        /// Cột của MText ACad → CadText Core (㊳b). Cột động cho
        /// ColumnCount = 0.
        /// </summary>
        private static void DocCotMText(Ac.MText mtext,
            GalbeLix.Core.Entities.CadText t)
        {
            var cd = mtext.ColumnData;
            // With no column data, or NoColumns, the CadText keeps its column defaults.
            if (cd == null || cd.ColumnType == ColumnType.NoColumns) return;
            // Dynamic columns become ColumnCount 0; a static count below 1 is raised to 1,
            // matching the encoding GhiCotMText writes back.
            t.ColumnCount = cd.ColumnType == ColumnType.DynamicColumns
                ? 0 : Math.Max(1, cd.ColumnCount);
            // Only a positive gutter replaces the default, and the column width is used only when
            // the rectangle width gave nothing.
            if (cd.Gutter > 0) t.ColumnGutterMm = cd.Gutter;
            if (t.WrapWidthMm <= 0 && cd.Width > 0) t.WrapWidthMm = cd.Width;
            // Cao cột lấy từ RectangleHeight khi không tự động.
            if (!cd.AutoHeight && mtext.RectangleHeight > 0)
                t.ColumnHeightMm = mtext.RectangleHeight;
        }

        /// <summary>
        /// Giải chữ mã tiếng Việt cũ sang Unicode theo bảng mã của font
        /// trong kiểu chữ.
        /// </summary>
        private static string DichMaCuNeuCanThiet(string content,
                                                  ACadSharp.Tables.TextStyle? style)
        {
            // Null or empty content is returned as it came, without looking up the style.
            if (string.IsNullOrEmpty(content)) return content;
            var (bangMa, hoa) = BangMaCuaKieu(style);
            return GalbeLix.Core.Text.LegacyVietnameseFont.Decode(content, bangMa, hoa);
        }

        /// <summary>
        /// Giải chữ mã cũ của MText theo từng đoạn font inline \f: đoạn có
        /// font riêng giải bằng bảng mã của font đó, còn lại theo kiểu chữ.
        /// </summary>
        private static string DichMTextMaCu(string content,
                                            ACadSharp.Tables.TextStyle? style)
        {
            if (string.IsNullOrEmpty(content)) return content;
            var (bangMa, hoa) = BangMaCuaKieu(style);
            // MapTextByFont calls the lambda once per text segment, passing the segment's inline
            // font name or null. Segments without a font use the style's table and uppercase flag,
            // and the others use the table and flag of their own font.
            return GalbeLix.Core.Text.MTextFormat.MapTextByFont(content,
                (s, phong) => phong == null
                    ? GalbeLix.Core.Text.LegacyVietnameseFont.Decode(s, bangMa, hoa)
                    : GalbeLix.Core.Text.LegacyVietnameseFont.Decode(
                        s,
                        GalbeLix.Core.Text.LegacyVietnameseFont.EncodingOfFont(phong),
                        GalbeLix.Core.Text.LegacyVietnameseFont.IsUppercaseFont(phong)));
        }

        /// <summary>
        /// Bảng mã cũ và cờ font chữ hoa của kiểu chữ ACad.
        /// </summary>
        private static (GalbeLix.Core.Text.LegacyEncoding bangMa, bool hoa) BangMaCuaKieu(
            ACadSharp.Tables.TextStyle? style)
        {
            // Without a style there is no legacy table and no uppercase flag, so decoding leaves
            // text as it is.
            if (style == null) return (GalbeLix.Core.Text.LegacyEncoding.None, false);
            // The encoding is chosen from the style name, the resolved font name and the big-font
            // file name. The uppercase flag comes from the resolved font alone.
            string phong = TenPhongKhiNhap(style);
            return (GalbeLix.Core.Text.LegacyVietnameseFont.EncodingOfStyle(
                        style.Name, phong, style.BigFontFilename),
                    GalbeLix.Core.Text.LegacyVietnameseFont.IsUppercaseFont(phong));
        }

        /// <summary>Tên font TrueType và số nguyên trong XDATA ACAD của kiểu chữ.</summary>
        private static (string? phong, int? soNho) DocHoTrueType(ACadSharp.Tables.TextStyle style)
        {
            // Only the extended data registered under AppAcad is read; the first string record is
            // the font name and the first 32-bit integer record is the number.
            if (style.ExtendedData == null ||
                !style.ExtendedData.TryGet(GalbeLix.IO.Dwg.ACadSharpDwgExchange.AppAcad, out var ed))
                return (null, null);
            string? ten = ed.Records.OfType<ExtendedDataString>().FirstOrDefault()?.Value;
            int? nho = ed.Records.OfType<ExtendedDataInteger32>().FirstOrDefault()?.Value;
            // A blank font name is reported as null so callers can treat it as absent.
            return (string.IsNullOrWhiteSpace(ten) ? null : ten, nho);
        }

        /// <summary>
        /// Tên font khi NHẬP: ưu tiên font cũ trong XDATA TrueType; không có
        /// thì Filename, còn lại tên trong XDATA.
        /// </summary>
        private static string TenPhongKhiNhap(ACadSharp.Tables.TextStyle style)
        {
            // The XDATA font wins only when it is a known legacy font; otherwise a non-blank
            // Filename is used, then the XDATA name, then an empty string.
            string? tt = DocHoTrueType(style).phong;
            if (GalbeLix.Core.Text.LegacyVietnameseFont.IsLegacyFont(tt)) return tt;
            if (!string.IsNullOrWhiteSpace(style.Filename)) return style.Filename;
            return tt ?? "";
        }

        /// <summary>Bảng mã cũ của kiểu chữ trong tài liệu.</summary>
        private static (GalbeLix.Core.Text.LegacyEncoding bangMa, bool hoa) BangMaCuaKieu(
            GalbeLix.Core.Document.ProjectDocument doc, string? tenKieu)
        {
            // This overload resolves the encoding from the core document's style table rather than
            // an ACadSharp style.
            var tep = doc.TextStyles.Styles;
            // A blank style name is looked up as Standard; a missing style yields no legacy table.
            if (!tep.TryGetValue(string.IsNullOrWhiteSpace(tenKieu) ? "Standard" : tenKieu,
                                out var ks))
                return (GalbeLix.Core.Text.LegacyEncoding.None, false);
            return (GalbeLix.Core.Text.LegacyVietnameseFont.EncodingOfStyle(
                        ks.Name, ks.FontName, ks.BigFontName),
                    GalbeLix.Core.Text.LegacyVietnameseFont.IsUppercaseFont(ks.FontName));
        }

        /// <summary>
        /// Mã chữ Unicode của MText sang bảng mã cũ theo font từng đoạn;
        /// đoạn không mã được thì bọc font Arial.
        /// </summary>
        private static string MaHoaMTextTheoKieu(string content,
            GalbeLix.Core.Text.LegacyEncoding bangMaKieu)
        {
            return GalbeLix.Core.Text.MTextFormat.MapTextByFont(content,
                (s, phong) =>
                {
                    // Đoạn không có font riêng thì theo kiểu chữ.
                    var bang = phong == null
                        ? bangMaKieu
                        : GalbeLix.Core.Text.LegacyVietnameseFont.EncodingOfFont(phong);
                    // When the segment's table is None, the text is returned unchanged.
                    if (bang == GalbeLix.Core.Text.LegacyEncoding.None) return s;
                    var sb = new System.Text.StringBuilder(s.Length + 16);
                    // The segment is split into maximal runs. Each run that can be encoded is
                    // converted as a whole, and each run that cannot is copied inside an Arial
                    // font group. For example, a b c where only b cannot be encoded produces
                    // encoded a, then {\fArial;b}, then encoded c.
                    for (int i = 0; i < s.Length; )
                    {
                        // Đoạn mã được → mã sang bảng cũ.
                        int j = i;
                        if (GalbeLix.Core.Text.LegacyVietnameseFont.CanEncode(s[i], bang))
                        {
                            // The character at i always satisfies its branch's loop condition, so
                            // j advances at least once and the outer loop always makes progress.
                            while (j < s.Length
                                   && GalbeLix.Core.Text.LegacyVietnameseFont.CanEncode(s[j], bang))
                            {
                                j++;
                            }
                            sb.Append(GalbeLix.Core.Text.LegacyVietnameseFont
                                .Encode(s.Substring(i, j - i), bang));
                        }
                        else
                        {
                            // Đoạn không mã được → bọc font Arial.
                            while (j < s.Length
                                   && !GalbeLix.Core.Text.LegacyVietnameseFont.CanEncode(s[j], bang))
                            {
                                j++;
                            }
                            // The extra 16 characters of StringBuilder capacity leave room for
                            // these font-group wrappers; Append(s, i, j - i) copies the run
                            // without creating a substring.
                            sb.Append("{\\fArial;").Append(s, i, j - i).Append('}');
                        }
                        i = j;
                    }
                    return sb.ToString();
                });
        }
    }
}
