/*
 * Draws one enclosure around each selected CadText: a circle, a six-vertex slot polyline or a
 * closed rectangle. The command moves through the steps Select, Shape and Offset. A click toggles
 * a picked text, and Enter or typed input moves to the next step, until the Offset step calls
 * ApplyTCircle with the chosen shape and factor. Every shape starts from ComputePaddedBBox, which
 * estimates the text's extent from its effective height, estimated width and line count, shifts it
 * by the justify anchor, and pads each side by height × factor × 0.25. ApplyTCircle adds all new
 * entities and pushes one undo entry that removes or re-adds that same list.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TCIRCLE: đánh text (TEXT/MTEXT) bao quanh bằng circle / slot (capsule) / rectangle.
/// Khung ngoài dựa trên padded text bbox (reuse JUSTIFYTEXT central padding 25%).
/// </summary>
public sealed class TCircleCommand : CadCommandBase
{
    /// <summary>
    /// Chooses which builder CreateEnclosure calls; any value that is not Slot or Rectangle falls
    /// back to Circle there and in FormatShape.
    /// </summary>
    public enum ShapeMode
    {
        Circle,
        Slot,
        Rectangle,
    }

    /// <summary>
    /// Used when Enter skips the offset prompt, and also replaces a non-positive factor inside
    /// ComputePadding.
    /// </summary>
    public const double DefaultOffsetFactor = 1.0;
    /// <summary>
    /// Padding per side is height × factor × this scale: for example height 250 and factor 1 give
    /// 62.5 on every side.
    /// </summary>
    public const double PaddingScale = 0.25;

    /// <summary>
    /// The current prompt stage: OnPoint acts only in Select, and OnEnter and OnText dispatch on
    /// it.
    /// </summary>
    private enum Step
    {
        Select,
        Shape,
        Offset,
    }

    private Step _step;
    private ShapeMode _shape;

    public override string Name => "TCIRCLE";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _shape = ShapeMode.Circle;
        RubberBandFrom = null;

        // If texts are already selected when the command starts, it skips picking and goes
        // straight to the shape prompt.
        if (GetSelectedTexts(ctx).Count >= 1)
        {
            BeginShape(ctx);
        }
        else
        {
            Prompt = "Chọn TEXT/MTEXT (Enter khi xong, ≥1):";
            ctx.Msg("TCIRCLE — bao text bằng circle / slot / rectangle");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select) return CommandResult.Continue;

        // The rejected flag is ignored here; a non-text hit has already printed a message and
        // returns null, so nothing is toggled.
        var hit = TryPickTextEntity(point, ctx, out _);
        if (hit is not null)
        {
            // The selection is toggled, so clicking the same text a second time deselects it.
            hit.IsSelected = !hit.IsSelected;
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // Pressing Enter with no text selected cancels the whole command rather than
                // asking again.
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("TCIRCLE: chọn ít nhất 1 CadText.");
                    return CommandResult.Cancelled;
                }
                BeginShape(ctx);
                return CommandResult.Continue;

            case Step.Shape:
                // Enter at the shape prompt takes the default Circle and moves on to the offset
                // prompt.
                _shape = ShapeMode.Circle;
                BeginOffset(ctx);
                return CommandResult.Continue;

            case Step.Offset:
                // The selection is read again at apply time, so it uses whatever is selected when
                // Enter is pressed.
                return ApplyTCircle(ctx, GetSelectedTexts(ctx), _shape, DefaultOffsetFactor);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Input is trimmed. Typed text during the Select step falls to the default branch and is
        // ignored.
        string t = text.Trim();

        switch (_step)
        {
            case Step.Shape:
                // Blank input acts like Enter and chooses Circle.
                if (t.Length == 0)
                {
                    _shape = ShapeMode.Circle;
                    BeginOffset(ctx);
                    return CommandResult.Continue;
                }
                // Unrecognised input prints a hint and stays on the Shape step so the user can
                // type again.
                if (!TryParseShape(t, out var parsed))
                {
                    ctx.Msg("TCIRCLE: nhập C (Circle), S (Slot), hoặc R (Rectangle).");
                    return CommandResult.Continue;
                }
                _shape = parsed;
                BeginOffset(ctx);
                return CommandResult.Continue;

            case Step.Offset:
                // A blank offset applies the default factor 1.0 at once.
                if (t.Length == 0)
                {
                    return ApplyTCircle(ctx, GetSelectedTexts(ctx), _shape, DefaultOffsetFactor);
                }
                // A factor that does not parse or is not positive keeps the Offset step open
                // instead of cancelling.
                if (!TryParseOffsetFactor(t, out var factor))
                {
                    ctx.Msg("TCIRCLE: hệ số offset > 0 (Enter = 1.0).");
                    return CommandResult.Continue;
                }
                return ApplyTCircle(ctx, GetSelectedTexts(ctx), _shape, factor);

            default:
                return CommandResult.Continue;
        }
    }

    private void BeginShape(CommandContext ctx)
    {
        _step = Step.Shape;
        Prompt = "Kiểu [C=Circle/S=Slot/R=Rectangle] <C>:";
        ctx.Msg($"TCIRCLE — {GetSelectedTexts(ctx).Count} text; Enter = Circle");
    }

    private void BeginOffset(CommandContext ctx)
    {
        _step = Step.Offset;
        Prompt = "Hệ số offset <1.0>:";
        ctx.Msg($"TCIRCLE — kiểu {FormatShape(_shape)}; Enter = offset 1.0");
    }

    public static List<CadText> GetSelectedTexts(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<CadText>().ToList();

    public static bool IsTargetText(Entity entity) => entity is CadText;

    public static Entity? TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance is eight times the camera's Scale, so for example a Scale of 0.5
        // gives 4 units.
        double tol = ctx.Camera.Scale * 8.0;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings,
            false, false, false);
        if (hit is null) return null;
        // Only a CadText is returned; any other hit prints a message, sets rejected and yields
        // null.
        if (hit is CadText) return hit;

        ctx.Msg("TCIRCLE: chọn CadText (TEXT/MTEXT).");
        rejected = true;
        return null;
    }

    public static bool TryParseShape(string? input, out ShapeMode shape)
    {
        shape = ShapeMode.Circle;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Upper-casing with the invariant culture makes matching case-insensitive, so "tròn"
        // matches "TRÒN" and "s" matches "S".
        string t = input.Trim().ToUpperInvariant();
        if (t is "C" or "CIRCLE" or "TRON" or "TRÒN")
        {
            shape = ShapeMode.Circle;
            return true;
        }
        if (t is "S" or "SLOT" or "CAPSULE" or "VIEN" or "VIỀN")
        {
            shape = ShapeMode.Slot;
            return true;
        }
        if (t is "R" or "RECT" or "RECTANGLE" or "CN" or "HCN")
        {
            shape = ShapeMode.Rectangle;
            return true;
        }
        return false;
    }

    public static bool TryParseOffsetFactor(string? input, out double factor)
    {
        factor = DefaultOffsetFactor;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // The invariant culture is tried first, so "1.5" parses in any locale. If that fails, the
        // current culture is tried, so "1,5" can parse where the comma is the decimal separator.
        if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out factor)
            && !double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out factor))
        {
            return false;
        }
        // Zero and negative values return false; NaN also fails this comparison.
        return factor > 0;
    }

    public static string FormatShape(ShapeMode shape) => shape switch
    {
        ShapeMode.Slot => "Slot",
        ShapeMode.Rectangle => "Rectangle",
        _ => "Circle",
    };

    /// <summary>Số ký tự lớn nhất trên 1 dòng (newline-separated).</summary>
    public static int MaxLineLength(CadText text)
    {
        // Null content counts as empty. Lines split only on '\n', so "AB\nCDE" gives 3.
        string raw = text.DisplayContent ?? "";
        if (raw.Length == 0) return 0;
        int max = 0;
        foreach (string line in raw.Split('\n'))
        {
            if (line.Length > max) max = line.Length;
        }
        return max;
    }

    /// <summary>Height &gt; 0 → dùng giá trị thực; còn lại (ByBlock/ByLayer) → 250mm default.</summary>
    public static double EffectiveHeight(CadText text)
    {
        // Any height that is not positive, including 0, is treated as 250.
        return text.Height > 0 ? text.Height : 250.0;
    }

    /// <summary>Bề rộng text (mm) xấp xỉ — dùng CadText.EstimatedWidthAt theo height hiệu dụng.</summary>
    public static double DoBeRong(CadText text)
    {
        // Width is estimated at the effective height, so a text with zero height is measured as if
        // it were 250 tall.
        return text.EstimatedWidthAt(EffectiveHeight(text));
    }

    /// <summary>Chiều cao text (mm) xấp xỉ: height * lineCount.</summary>
    public static double ApproximateHeight(CadText text)
    {
        // LineCount is clamped to at least 1, so a text reporting 0 lines still gets one line of
        // height.
        return EffectiveHeight(text) * Math.Max(1, text.LineCount);
    }

    /// <summary>Padding công thức: height * offsetFactor * PaddingScale (0.25).</summary>
    public static double ComputePadding(CadText text, double offsetFactor)
    {
        // A non-positive factor is replaced by 1.0 here, although ApplyTCircle already rejects
        // such factors before any shape is built.
        if (offsetFactor <= 0) offsetFactor = DefaultOffsetFactor;
        return EffectiveHeight(text) * offsetFactor * PaddingScale;
    }

    /// <summary>Tính padded bbox (XY) giống JUSTIFYTEXT math: text.Position + Justify-X text + padding.</summary>
    public static (Vec2 Min, Vec2 Max, Vec2 Center) ComputePaddedBBox(CadText text, double offsetFactor)
    {
        double textWidth = DoBeRong(text);
        double textHeight = ApproximateHeight(text);
        double pad = ComputePadding(text, offsetFactor);
        // The anchor offset for the text's Justify is subtracted from Position.X, so the unpadded
        // box starts that far left of the insertion point.
        double anchorOffsetX = JustifyTextCommand.AnchorOffsetX(text.Justify, textWidth);

        // Example: position (0,0), width 1000, one line of height 250, factor 1 and anchor offset
        // 0 give pad 62.5, min (-62.5,-62.5), max (1062.5,312.5) and center (500,125).
        double minX = text.Position.X - anchorOffsetX - pad;
        double maxX = text.Position.X - anchorOffsetX + textWidth + pad;
        // Vertically the box grows upward from Position.Y by the approximate height; justification
        // shifts only X.
        double minY = text.Position.Y - pad;
        double maxY = text.Position.Y + textHeight + pad;

        var min = new Vec2(minX, minY);
        var max = new Vec2(maxX, maxY);
        var center = new Vec2((minX + maxX) / 2.0, (minY + maxY) / 2.0);
        return (min, max, center);
    }

    /// <summary>Bán kính circle bao khung chữ nhật padded (center = bbox center, radius = half diagonal).</summary>
    public static double ComputeCircleRadius(Vec2 min, Vec2 max)
    {
        // The radius is half the box diagonal, so the circle passes through all four padded
        // corners. A 1125 × 375 box gives dw 562.5, dh 187.5 and a radius of about 592.9. Abs
        // makes the result independent of corner order.
        double dw = Math.Abs(max.X - min.X) / 2.0;
        double dh = Math.Abs(max.Y - min.Y) / 2.0;
        return Math.Sqrt(dw * dw + dh * dh);
    }

    public static CadCircle CreateCircle(CadText text, double offsetFactor)
    {
        var (min, max, center) = ComputePaddedBBox(text, offsetFactor);
        double radius = ComputeCircleRadius(min, max);
        // The new shape takes its layer and level from the text it encloses.
        return new CadCircle
        {
            Center = center,
            Radius = radius,
            LayerId = text.LayerId,
            LevelId = text.LevelId,
        };
    }

    /// <summary>4 đỉnh (CCW): min → (max.X, min.Y) → max → (min.X, max.Y).</summary>
    public static CadPolyline CreateRectangle(CadText text, double offsetFactor)
    {
        // The center from the box is not needed, because the four corners come straight from min
        // and max.
        var (min, max, _) = ComputePaddedBBox(text, offsetFactor);
        return new CadPolyline
        {
            Vertices = new List<Vec2>(4)
            {
                new(min.X, min.Y),
                new(max.X, min.Y),
                new(max.X, max.Y),
                new(min.X, max.Y),
            },
            IsClosed = true,
            LayerId = text.LayerId,
            LevelId = text.LevelId,
        };
    }

    /// <summary>
    /// Slot (capsule/stadium) polyline xấp xỉ bằng 6 đỉnh, đặt theo trục dài hơn của bbox padded.
    /// </summary>
    public static CadPolyline CreateSlot(CadText text, double offsetFactor)
    {
        var (min, max, center) = ComputePaddedBBox(text, offsetFactor);
        double dw = Math.Abs(max.X - min.X);
        double dh = Math.Abs(max.Y - min.Y);

        List<Vec2> verts;
        // Ties go to the horizontal branch. For a square box r equals half the side, so flat1 and
        // flat2 meet at the center and the six vertices collapse to a diamond with two repeated
        // points.
        if (dw >= dh)
        {
            // Horizontal slot: radius = dh/2, stadium axis along X.
            double r = dh / 2.0;
            // Example: a 1125 × 375 box gives r = 187.5, and the flat edges run from min.X+187.5
            // to max.X−187.5. Each rounded end is a single vertex at mid-height on the box edge,
            // so the ends are pointed rather than true arcs.
            double flat1 = min.X + r;
            double flat2 = max.X - r;
            verts = new List<Vec2>(6)
            {
                new(flat1, min.Y),
                new(flat2, min.Y),
                new(max.X, center.Y),
                new(flat2, max.Y),
                new(flat1, max.Y),
                new(min.X, center.Y),
            };
        }
        else
        {
            // Vertical slot: radius = dw/2, stadium axis along Y.
            double r = dw / 2.0;
            double flat1 = min.Y + r;
            double flat2 = max.Y - r;
            // This mirrors the horizontal case with the axes swapped: the flats run along the left
            // and right edges, and the end points sit at center.X on the top and bottom edges.
            verts = new List<Vec2>(6)
            {
                new(min.X, flat1),
                new(min.X, flat2),
                new(center.X, max.Y),
                new(max.X, flat2),
                new(max.X, flat1),
                new(center.X, min.Y),
            };
        }

        return new CadPolyline
        {
            Vertices = verts,
            IsClosed = true,
            LayerId = text.LayerId,
            LevelId = text.LevelId,
        };
    }

    public static Entity CreateEnclosure(CadText text, ShapeMode shape, double offsetFactor)
    {
        return shape switch
        {
            ShapeMode.Slot => CreateSlot(text, offsetFactor),
            ShapeMode.Rectangle => CreateRectangle(text, offsetFactor),
            _ => CreateCircle(text, offsetFactor),
        };
    }

    public static CommandResult ApplyTCircle(
        CommandContext ctx,
        IReadOnlyList<CadText> texts,
        ShapeMode shape,
        double offsetFactor)
    {
        // Both checks return Cancelled before any entity is created, so a failed call leaves the
        // document and undo stack unchanged.
        if (texts.Count < 1)
        {
            ctx.Msg("TCIRCLE: cần ít nhất 1 CadText.");
            return CommandResult.Cancelled;
        }
        if (offsetFactor <= 0)
        {
            ctx.Msg("TCIRCLE: hệ số offset > 0.");
            return CommandResult.Cancelled;
        }

        // Every enclosure is built before any is added, so the list the undo entry captures is
        // complete.
        var created = new List<Entity>(texts.Count);
        foreach (var text in texts)
        {
            created.Add(CreateEnclosure(text, shape, offsetFactor));
        }

        foreach (var e in created)
        {
            // The current lineweight is applied before each entity enters the document.
            LweightCommand.ApplyCurrentLineweight(e, ctx);
            ctx.Document.AddEntity(e);
        }

        // Undo and redo close over the same created instances, so redo re-adds the identical
        // objects rather than rebuilding them.
        ctx.Undo.Push(new LambdaUndo(
            "TCIRCLE",
            () =>
            {
                ctx.Document.RemoveEntities(created, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in created) ctx.Document.AddEntity(e);
                ctx.Redraw();
            }));

        // The offset is printed with up to three decimals, so 1.0 shows as "1" and 1.25 as "1.25".
        ctx.Msg($"TCIRCLE: {created.Count} khung ({FormatShape(shape)}, offset={offsetFactor:0.###}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
