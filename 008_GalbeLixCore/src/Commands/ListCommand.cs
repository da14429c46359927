using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LIST (<c>LI</c>) — hiển thị thông tin chi tiết của các đối tượng được chọn dưới dạng văn bản trên vùng
/// COMMAND (y chang AutoCAD). Khác biệt với <c>ID</c> (chỉ hiển thị tọa độ một điểm):
/// <list type="bullet">
/// <item><description><b>Line</b>: Xuất điểm đầu, điểm cuối, độ dài, góc trong mặt phẳng XY, và hiệu tọa độ Delta X/Y.</description></item>
/// <item><description><b>Circle</b>: Tâm, bán kính, chu vi và diện tích.</description></item>
/// <item><description><b>Arc</b>: Tâm, bán kính, góc đầu, góc cuối và độ dài cung.</description></item>
/// <item><description><b>Text</b>: Kiểu chữ, điểm đầu, cao chữ, nội dung, góc xoay, hệ số rộng, canh lề.</description></item>
/// <item><description><b>Polyline (LwPolyline)</b>: Trạng thái kín/hở, bề rộng, chiều dài/chu vi, diện tích, và từng đỉnh vertex.</description></item>
/// <item><description><b>Point / Block Reference</b>: Vị trí chèn, tên khối.</description></item>
/// <item><description><b>Hatch / Region</b>: Diện tích và chu vi biên của vùng mẫu tô.</description></item>
/// <item><description><b>Dimension</b>: Độ đo, kèm Bounding box.</description></item>
/// <item><description>Các đối tượng khác chỉ in Bounding box.</description></item>
/// </list>
/// Thực thi luồng hỏi đáp y hệt <see cref="IdCommand"/>: có đối tượng được chọn trước → liệt kê ngay;
/// chưa → hỏi "Chọn đối tượng:"; Enter rỗng kết thúc lệnh, Escape để hủy.
/// Tất cả dòng in qua <see cref="CommandContext.Msg"/> — đúng cách AutoCAD in LIST ra command line.
/// </summary>
public sealed class ListCommand : CadCommandBase
{
    /// <summary>LIST hỏi-đáp: hiện khung chọn, chọn đối tượng xong thì <c>Enter</c> (mục “chọn trước”) mới trả lời — quy ước y như <c>ID</c>/<c>AR</c>.</summary>
    public override bool NhaTapChonSauKhiXong => true;

    /// <summary>Giống ID.</summary>
    public override bool ChonQuaImpliedSelect => true;

    /// <inheritdoc />
    public override string Name => "LIST";

    /// <summary>
    /// True only while waiting for the user to pick objects; when false, any point is ignored and
    /// any text or Enter ends the command.
    /// </summary>
    private bool _selecting;
    /// <summary>Điểm đầu của khung chọn cửa sổ (điểm đầu tiên <see cref="OnPoint"/>, chờ điểm thứ hai).</summary>
    private Vec2? _boxStart;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // Reset both fields because the same instance may be started again; a stale window corner
        // would otherwise start a box from an old point.
        _selecting = false;
        _boxStart = null;
        // Objects picked before the command are listed at once and the command never asks for a
        // selection.
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count > 0)
        {
            InDanhSach(ctx, sel);
            return;
        }

        // Only now do point clicks feed the window selection and Enter finish the command.
        _selecting = true;
        Prompt = "Chọn đối tượng:";
        ctx.Msg("LIST");
    }

    /// <inheritdoc />
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        !_selecting ? CommandResult.Continue : ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed text while selecting is not a keyword here, so it only repeats the hint and keeps
        // waiting.
        if (!_selecting) return CommandResult.Completed; // bất cứ dòng nào cũng chốt lệnh
        ctx.Msg("LIST: chọn đối tượng, hoặc Enter khi xong.");
        return CommandResult.Continue;
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!_selecting) return CommandResult.Completed;
        // A cancelled selection step cancels the whole command before anything is printed.
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
            return CommandResult.Cancelled;
        // Clear selecting mode and the rubber band before printing so the preview box disappears
        // and later input ends the command.
        _selecting = false;
        RubberBandFrom = null;
        // Reads the selection again from the document, since the window picks were added there
        // rather than kept in this command.
        InDanhSach(ctx, ctx.Document.SelectedEntities().ToList());
        return CommandResult.Completed;
    }

    /// <summary>Tên kiểu mục — tên kiểu bỏ tiền tố <c>Cad</c> rồi viết hoa, vd
    /// <c>CadLine</c>→<c>LINE</c>, <c>CadText</c>→<c>TEXT</c>; riêng <c>CadPolyline</c>→<c>LWPOLYLINE</c>
    /// và <c>CadBlockReference</c>→<c>BLOCK REFERENCE</c>.</summary>
    public static string TenKieu(Entity e)
    {
        // These two types are checked first because their listed names do not follow the
        // strip-and-uppercase rule.
        if (e is CadPolyline) return "LWPOLYLINE";
        if (e is CadBlockReference) return "BLOCK REFERENCE";
        // Ordinal comparison keeps the prefix match exact and culture-independent; a type name
        // without the prefix is only uppercased.
        return (e.EntityType.StartsWith("Cad", StringComparison.Ordinal) ? e.EntityType[3..] : e.EntityType).ToUpperInvariant();
    }

    /// <summary>Các dòng mô tả một đối tượng: dòng đầu gồm tên kiểu, lớp và Id; tiếp theo màu, kiểu nét, tỉ lệ nét
    /// (nếu khác mặc định) rồi các thông số hình học theo từng kiểu. Độ dài theo LUPREC, góc theo AUPREC (hệ Toán).</summary>
    public static IEnumerable<string> MoTa(Entity e, string layerName, Drafting.DraftingSettings settings)
    {
        static string D(double v, Drafting.DraftingSettings a) => LuprecCommand.DinhDangDoDai(v, a);
        static string P(Vec2 p, Drafting.DraftingSettings a) => "X=" + D(p.X, a) + "  Y=" + D(p.Y, a);
        // Góc hướng từ a tới b theo hệ Toán, không phải compass.
        static string Gt(Vec2 a, Vec2 b, Drafting.DraftingSettings s) => AuprecCommand.DinhDangGoc(AuprecCommand.GocToanHoc(a, b), s);

        // Chung: tên kiểu + layer; màu, kiểu nét và tỉ lệ nét chỉ in khi mục ghi đè giá trị mặc định.
        yield return "  " + TenKieu(e) + "  Lớp: \"" + layerName + "\"  Id=" + e.Id.ToString()[..8];
        // 256 is treated as the default colour and is not printed; any other index is described.
        if (e.ColorIndex != 256)
            yield return "      Màu: " + AciColor.Describe(e.ColorIndex);
        if (!LinetypeLibrary.LaByLayer(e.LinetypeName))
            yield return "      Kiểu nét: " + e.LinetypeName;
        // The 1e-9 tolerance stops a scale that differs from 1.0 only by floating-point error from
        // being printed.
        if (Math.Abs(e.LinetypeScale - 1.0) > 1e-9)
            yield return "      Tỉ lệ nét: " + D(e.LinetypeScale, settings);

        switch (e)
        {
            case CadLine line:
                yield return "      từ điểm  " + P(line.Start, settings);
                yield return "      tới điểm " + P(line.End, settings);
                // The angle is measured from Start toward End, so reversing a line changes it by
                // 180 degrees while the length stays the same.
                yield return "      Độ dài = " + D(Vec2.Distance(line.Start, line.End), settings) + ",  góc trong mặt phẳng XY = " + Gt(line.Start, line.End, settings);
                yield return "      Delta X = " + D(line.End.X - line.Start.X, settings) + ",  Delta Y = " + D(line.End.Y - line.Start.Y, settings);
                break;
            case CadCircle c:
                yield return "      tâm  " + P(c.Center, settings);
                yield return "      bán kính  " + D(c.Radius, settings);
                yield return "      chu vi  " + D(2 * Math.PI * c.Radius, settings);
                yield return "      diện tích  " + D(Math.PI * c.Radius * c.Radius, settings);
                break;
            // An arc whose circle cannot be recovered matches no other case and falls to the
            // default branch, which prints only its bounds.
            case CadArc arc when arc.TryGetCircle(out var cc, out var r):
                yield return "      tâm  " + P(cc, settings);
                yield return "      bán kính  " + D(r, settings);
                // Both angles are directions from the centre to the end points, using the same
                // mathematical convention as lines.
                yield return "      góc đầu  " + Gt(cc, arc.Start, settings);
                yield return "      góc cuối  " + Gt(cc, arc.End, settings);
                yield return "      độ dài cung  " + D(ModifyGeometry.ArcLength(arc), settings);
                break;
            case CadText t:
                if (!string.IsNullOrEmpty(t.StyleName))
                    yield return "      Kiểu chữ = \"" + t.StyleName + "\"";
                yield return "      điểm đầu  " + P(t.Position, settings);
                yield return "      cao chữ  " + D(t.Height, settings);
                yield return "      nội dung  " + t.Content;
                // Text rotation is already stored in degrees, unlike block rotation, which is
                // stored in radians.
                yield return "      góc xoay  " + AuprecCommand.DinhDangGoc(t.RotationDeg, settings);   // độ, theo AUPREC
                yield return "      hệ số rộng  " + D(t.WidthFactor, settings);   // Width Factor
                yield return "      canh lề  " + t.Justify + "/" + t.VerticalJustify;
                break;
            case CadPolyline pl:
                yield return pl.IsClosed ? "      Kín" : "      Hở";
                if (pl.CoBeRongTungDoan())
                {
                    // Có độ rộng riêng từng đoạn.
                    var soDoan = pl.IsClosed ? pl.Vertices.Count : Math.Max(0, pl.Vertices.Count - 1);
                    yield return "      bề rộng theo từng đoạn";
                    for (var i = 0; i < soDoan; i++)
                    {
                        var (d, d2) = pl.WidthAt(i);
                        yield return "        đoạn " + (i + 1) + "  đầu " + D(d, settings) + "  cuối " + D(d2, settings);
                    }
                }
                else
                {
                    yield return "      bề rộng không đổi  " + D(pl.Width, settings);
                }
                // Area is printed only when the closed outline can enclose space: at least three
                // vertices, or two vertices joined by arcs.
                if (pl.IsClosed && (pl.Vertices.Count >= 3 || (pl.Vertices.Count == 2 && pl.HasArcs)))
                    yield return "      diện tích  " + D(PolylinePathGeometry.ComputeArea(pl), settings);
                yield return "      " + (pl.IsClosed ? "chu vi" : "độ dài") + "  " + D(PolylinePathGeometry.ComputeLength(pl), settings);
                foreach (var v in pl.Vertices)
                    yield return "      tại điểm  " + P(v, settings);
                break;
            case CadPoint p:
                yield return "      tại điểm  " + P(p.Position, settings);
                break;
            case CadBlockReference br:
                yield return "      tên khối  \"" + br.BlockName + "\"";
                yield return "      điểm chèn  " + P(br.Insertion, settings);
                yield return "      tỉ lệ  " + D(br.Scale, settings);
                // Converts radians to degrees; for example, pi/2 becomes 90 before AUPREC
                // formatting is applied.
                yield return "      góc xoay  " + AuprecCommand.DinhDangGoc(br.RotationRad * 180.0 / Math.PI, settings);   // radian → độ
                break;
            case CadHatch h:
                yield return h.IsRegion ? "      Vùng (REGION)" : "      mẫu tô  " + h.Pattern;
                // With fewer than three boundary points no area or perimeter is printed.
                if (h.Boundary.Count >= 3)
                {
                    yield return "      diện tích  " + D(AreaCommand.PolygonArea(h.Boundary), settings);
                    yield return "      chu vi  " + D(AreaCommand.HatchPerimeter(h.Boundary), settings);
                }
                break;
            case CadDimension dim:
                // Độ đo của kích thước, rồi Bounding box.
                yield return "      độ đo  " + DimInspectGeometry.MeasurementText(dim, null);
                // If bounds are not available, only the measurement line is printed.
                if (e.TryGetBounds(out var dimMin, out var dimMax))
                {
                    yield return "      góc dưới-trái  " + P(dimMin, settings);
                    yield return "      góc trên-phải  " + P(dimMax, settings);
                }
                break;
            default:
                // Mục còn lại: chỉ in Bounding box.
                if (e.TryGetBounds(out var mn, out var mx))
                {
                    yield return "      góc dưới-trái  " + P(mn, settings);
                    yield return "      góc trên-phải  " + P(mx, settings);
                }
                break;
        }
    }

    /// <summary>In các mục đã chọn ra command line, mỗi mục theo các dòng của <see cref="MoTa"/>.</summary>
    public static void InDanhSach(CommandContext ctx, IReadOnlyList<Entity> sel)
    {
        // Tra tên lớp theo Id; lớp không còn thì in "?".
        var tenLop = ctx.Document.Layers.ToDictionary(l => l.Id, l => l.Name);
        // Each object is described in full before the next one begins, so its lines stay together
        // in selection order.
        foreach (var e in sel)
            foreach (var dong in MoTa(e, tenLop.GetValueOrDefault(e.LayerId) ?? "?", ctx.Settings))
                ctx.Msg(dong);
    }
}
