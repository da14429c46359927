/*
 * Builds a wipeout, a fully opaque SOLID CadHatch flagged IsWipeout, from one of three boundary
 * sources: vertices clicked one by one, two opposite rectangle corners, or an existing closed
 * polyline picked on screen. OnPoint, OnText and OnEnter each dispatch on _phase. Start must run
 * first to reset the phase, the vertex list, the rectangle corner and the picked polyline. Every
 * creating path goes through NewWipeout, applies the current color and linetype, and adds the
 * entity with undo. The F option instead rewrites the shared WipeoutFrame setting and ends the
 * command without creating anything.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>WIPEOUT — che nền bằng CadHatch SOLID.</summary>
public sealed class WipeoutCommand : CadCommandBase
{
    /// <summary>
    /// Steps of the command. OnPoint treats First and Next alike as vertex input, while OnText
    /// silently ignores text during RectCorner and PickPolyline.
    /// </summary>
    private enum Phase
    {
        First,
        /// <summary>
        /// At least one vertex has been collected, so text is read as C or U rather than F, P or R.
        /// </summary>
        Next,
        /// <summary>
        /// Waiting for two clicks; whether _rectCorner is null tells the first click from the
        /// second.
        /// </summary>
        RectCorner,
        Frame,
        PickPolyline,
        AskErase,
    }

    private Phase _phase = Phase.First;
    /// <summary>
    /// Clicked vertices in order. NewWipeout copies them with ToList, so the created entity does
    /// not share this list.
    /// </summary>
    private readonly List<Vec2> _dinh = new();
    /// <summary>
    /// Null until the first rectangle corner is given, and reset to null whenever the R option is
    /// chosen.
    /// </summary>
    private Vec2? _rectCorner;
    /// <summary>
    /// Polyline found in PickPolyline, held until the Y/N answer in AskErase decides whether it is
    /// removed.
    /// </summary>
    private CadPolyline? _polylineNguon;

    public override string Name => "WIPEOUT";

    /// <summary>
    /// Resets all per-run state so a reused instance starts over at First with no rubber band.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.First;
        _rectCorner = null;
        _dinh.Clear();
        _polylineNguon = null;
        RubberBandFrom = null;
        Prompt = "Chỉ điểm đầu hoặc [F=khung/P=polyline/R=chữ nhật] <P>:";
        ctx.Msg("WIPEOUT — che nền (CadHatch SOLID)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.RectCorner:
                if (_rectCorner is null)
                {
                    // The first corner also anchors the rubber band, so the preview follows the
                    // cursor toward the opposite corner.
                    _rectCorner = point;
                    RubberBandFrom = point;
                    Prompt = "Chỉ góc đối diện (chữ nhật):";
                    return CommandResult.Continue;
                }

                // The corners may come in any order, because RectBoundary sorts them into min and
                // max.
                return FinishRect(ctx, _rectCorner.Value, point);

            case Phase.PickPolyline:
            {
                // The pick tolerance is eight times ctx.Camera.Scale, so it follows the camera
                // instead of being a fixed drawing distance.
                double tol = ctx.Camera.Scale * 8;
                var pl = PickClosedPolyline(ctx, point, tol);
                // A miss keeps the phase, so the user can simply click again.
                if (pl is null)
                {
                    ctx.Msg("WIPEOUT: chưa trúng polyline kín nào.");
                    return CommandResult.Continue;
                }

                if (pl.Vertices.Count < 3)
                {
                    ctx.Msg("WIPEOUT: polyline cần ít nhất 3 đỉnh.");
                    return CommandResult.Continue;
                }

                // Only the reference is stored here; nothing is created until the erase question
                // is answered.
                _polylineNguon = pl;
                _phase = Phase.AskErase;
                Prompt = "Xoá polyline nguồn? [Y/N] <N>:";
                return CommandResult.Continue;
            }

            // Frame and AskErase reject points and leave every piece of state unchanged.
            case Phase.Frame:
                ctx.Msg("WIPEOUT: bước này cần ON / OFF / D, không phải một điểm.");
                return CommandResult.Continue;

            case Phase.AskErase:
                ctx.Msg("WIPEOUT: bước này cần Y / N, không phải một điểm.");
                return CommandResult.Continue;

            default:
                // A click within 1e-9 of the previous vertex is ignored, so the same spot given
                // twice adds no zero-length edge.
                if (_dinh.Count > 0 && Vec2.Distance(_dinh[^1], point) < 1e-9)
                {
                    ctx.Msg("WIPEOUT: điểm trùng đỉnh vừa chỉ, bỏ qua.");
                    return CommandResult.Continue;
                }

                _dinh.Add(point);
                RubberBandFrom = point;
                // The first point also moves the command out of First, which changes how OnText
                // reads later input.
                _phase = Phase.Next;
                // C is offered only from three vertices, the minimum that OnText and OnEnter
                // accept for closing.
                Prompt = _dinh.Count switch
                {
                    1 => "Chỉ đỉnh tiếp:",
                    2 => "Chỉ đỉnh tiếp hoặc [U=bỏ đỉnh]:",
                    _ => "Chỉ đỉnh tiếp hoặc [C=đóng/U=bỏ đỉnh]:",
                };
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank text acts as Enter. Other text is upper-cased with the invariant culture,
        // so "f" and "Frames" both match.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        string up = t.ToUpperInvariant();
        switch (_phase)
        {
            case Phase.First:
                if (up == "F" || up == "FRAMES")
                {
                    _phase = Phase.Frame;
                    // The prompt shows the current setting through TenKhung as the value Enter
                    // would keep.
                    Prompt = "Khung của wipeout [ON/OFF/D=hiện nhưng không in] <" + TenKhung(ctx.Settings.WipeoutFrame) + ">:";
                    return CommandResult.Continue;
                }

                if (up == "P" || up == "POLYLINE")
                    return BatDauChonPolyline();

                if (up == "R" || up == "RECT")
                {
                    _phase = Phase.RectCorner;
                    // The corner is cleared so the next click is treated as the first corner.
                    _rectCorner = null;
                    RubberBandFrom = null;
                    Prompt = "Chỉ góc thứ nhất (chữ nhật):";
                    ctx.Msg("WIPEOUT: chữ nhật — chỉ hai góc.");
                    return CommandResult.Continue;
                }

                // Unrecognised text at First falls through and is ignored without a message.
                break;

            case Phase.Frame:
                // ON, OFF and D map to 1, 0 and 2, the same codes WipeoutFrameCommand accepts.
                int? khung = up switch
                {
                    "ON" => 1,
                    "OFF" => 0,
                    "D" or "DISPLAY" => 2,
                    _ => null,
                };
                if (khung is null)
                {
                    ctx.Msg("WIPEOUT: chỉ nhận ON, OFF hoặc D.");
                    return CommandResult.Continue;
                }

                // Setting the frame ends the whole command; no wipeout is drawn on this path.
                return DatKhung(ctx, khung.Value);

            case Phase.AskErase:
                if (up == "Y" || up == "YES")
                    return FinishFromPolyline(ctx, xoaNguon: true);
                if (up == "N" || up == "NO")
                    return FinishFromPolyline(ctx, xoaNguon: false);
                ctx.Msg("WIPEOUT: trả lời Y (xoá) hoặc N (giữ).");
                return CommandResult.Continue;

            case Phase.Next:
                if (up == "C" || up == "CLOSE")
                {
                    if (_dinh.Count < 3)
                    {
                        ctx.Msg("WIPEOUT: cần ít nhất 3 đỉnh mới đóng được.");
                        return CommandResult.Continue;
                    }

                    return FinishPolygon(ctx);
                }

                if (up == "U" || up == "UNDO")
                {
                    if (_dinh.Count == 0)
                    {
                        ctx.Msg("WIPEOUT: chưa có đỉnh nào để bỏ.");
                        return CommandResult.Continue;
                    }

                    // The rubber band moves back to the new last vertex, or is cleared when none
                    // remain.
                    _dinh.RemoveAt(_dinh.Count - 1);
                    RubberBandFrom = _dinh.Count > 0 ? _dinh[^1] : null;
                    // Removing the only vertex returns to First, so F, P and R become available
                    // again and the next click starts a new outline.
                    if (_dinh.Count == 0)
                    {
                        _phase = Phase.First;
                        Prompt = "Chỉ điểm đầu hoặc [F=khung/P=polyline/R=chữ nhật] <P>:";
                    }
                    else
                    {
                        Prompt = _dinh.Count >= 3
                            ? "Chỉ đỉnh tiếp hoặc [C=đóng/U=bỏ đỉnh]:"
                            : "Chỉ đỉnh tiếp hoặc [U=bỏ đỉnh]:";
                    }

                    ctx.Msg($"WIPEOUT: bỏ đỉnh vừa chỉ, còn {_dinh.Count}.");
                    ctx.Redraw();
                    return CommandResult.Continue;
                }

                // Any other text in Next is ignored without a message.
                break;
        }

        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter takes each step's default: P at First, close at Next, N at AskErase, and the current
    /// value at Frame. Steps with no usable default cancel the command.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.First:
                return BatDauChonPolyline();

            case Phase.Next:
                // With fewer than three vertices, Enter cancels the whole command instead of
                // waiting for more points.
                if (_dinh.Count >= 3)
                    return FinishPolygon(ctx);
                ctx.Msg("WIPEOUT: cần ít nhất 3 đỉnh.");
                return CommandResult.Cancelled;

            case Phase.AskErase:
                return FinishFromPolyline(ctx, xoaNguon: false);

            case Phase.Frame:
                // The current value is written back unchanged, which completes the command and
                // reports the setting.
                return DatKhung(ctx, ctx.Settings.WipeoutFrame);

            case Phase.PickPolyline:
                ctx.Msg("WIPEOUT: chưa chọn polyline kín nào.");
                return CommandResult.Cancelled;

            default:
                ctx.Msg("WIPEOUT: cần hai góc (chữ nhật).");
                return CommandResult.Cancelled;
        }
    }

    /// <summary>
    /// Switches to picking; the rubber band is cleared because no vertex is anchored.
    /// </summary>
    private CommandResult BatDauChonPolyline()
    {
        _phase = Phase.PickPolyline;
        RubberBandFrom = null;
        Prompt = "Chọn polyline kín:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Any value other than 0 or 2, including out-of-range ones, is shown as ON.
    /// </summary>
    private static string TenKhung(int khung) => khung switch
    {
        0 => "OFF",
        2 => "D",
        _ => "ON",
    };

    /// <summary>
    /// Writes the value without a range check. In this class it only receives 0, 1 or 2 from the
    /// ON/OFF/D map, or the existing setting.
    /// </summary>
    private static CommandResult DatKhung(CommandContext ctx, int khung)
    {
        ctx.Settings.WipeoutFrame = khung;
        ctx.Msg("WIPEOUT: khung = " + WipeoutFrameCommand.FormatWipeoutFrame(khung) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Plan 9A: WIPEOUT = CadHatch SOLID + IsWipeout.</summary>
    public static CadHatch NewWipeout(IReadOnlyList<Vec2> boundary, Guid layerId, Guid levelId) =>
        new()
        {
            Boundary = boundary.ToList(),
            Pattern = "SOLID",
            FillOpacity = 255,
            IsWipeout = true,
            LayerId = layerId,
            LevelId = levelId,
        };

    /// <summary>
    /// Uses the current layer and active level. Color and linetype are applied before AddWithUndo,
    /// so the entity enters the document already styled.
    /// </summary>
    private CommandResult FinishPolygon(CommandContext ctx)
    {
        var e = NewWipeout(_dinh, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        ColorCommand.ApplyCurrentColor(e, ctx);
        LinetypeCommand.ApplyCurrentLinetype(e, ctx);
        ctx.AddWithUndo(e, "WIPEOUT");
        ctx.Msg($"WIPEOUT — {e.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    private CommandResult FinishRect(CommandContext ctx, Vec2 a, Vec2 b)
    {
        // Four corners in the order min-min, max-min, max-max, min-max, whatever order the user
        // clicked.
        var boundary = RectBoundary(a, b);
        var e = NewWipeout(boundary, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        ColorCommand.ApplyCurrentColor(e, ctx);
        LinetypeCommand.ApplyCurrentLinetype(e, ctx);
        ctx.AddWithUndo(e, "WIPEOUT");
        ctx.Msg($"WIPEOUT chữ nhật — {e.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Called only from AskErase; a null source polyline cancels. Enter and N keep the source, Y
    /// removes it.
    /// </summary>
    private CommandResult FinishFromPolyline(CommandContext ctx, bool xoaNguon)
    {
        var pl = _polylineNguon;
        if (pl is null)
            return CommandResult.Cancelled;

        // Arcs are flattened into straight segments, because the hatch boundary is a plain vertex
        // list.
        var boundary = pl.HasArcs ? pl.Flatten() : pl.Vertices;
        var e = NewWipeout(boundary, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        // The wipeout takes the source polyline's layer instead of the current layer, while the
        // level stays the active one.
        e.LayerId = pl.LayerId;
        ColorCommand.ApplyCurrentColor(e, ctx);
        LinetypeCommand.ApplyCurrentLinetype(e, ctx);

        if (!xoaNguon)
        {
            ctx.AddWithUndo(e, "WIPEOUT");
            ctx.Msg($"WIPEOUT từ polyline — {e.Boundary.Count} đỉnh.");
            return CommandResult.Completed;
        }

        // The add and the remove share one undo group, so a single undo brings the polyline back
        // and removes the wipeout. The finally block closes the group even if either call throws.
        ctx.Undo.BeginGroup();
        try
        {
            ctx.AddWithUndo(e, "WIPEOUT");
            ctx.RemoveWithUndo([pl], "WIPEOUT");
        }
        finally
        {
            ctx.Undo.EndGroup("WIPEOUT");
        }

        ctx.Msg($"WIPEOUT từ polyline — {e.Boundary.Count} đỉnh, đã xoá polyline nguồn.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Example: a=(5,1), b=(2,4) gives x0=2, x1=5, y0=1, y1=4, so the result is (2,1), (5,1),
    /// (5,4), (2,4).
    /// </summary>
    private static List<Vec2> RectBoundary(Vec2 a, Vec2 b)
    {
        double x0 = Math.Min(a.X, b.X);
        double x1 = Math.Max(a.X, b.X);
        double y0 = Math.Min(a.Y, b.Y);
        double y1 = Math.Max(a.Y, b.Y);
        return new List<Vec2>
        {
            new(x0, y0),
            new(x1, y0),
            new(x1, y1),
            new(x0, y1),
        };
    }

    /// <summary>
    /// Candidates are closed polylines with at least three vertices on a visible, unlocked layer,
    /// or on a layer not found in Layers. Among all hits, the last one in ActiveEntities order is
    /// returned.
    /// </summary>
    private static CadPolyline? PickClosedPolyline(CommandContext ctx, Vec2 point, double tol) =>
        ctx.Document.ActiveEntities.OfType<CadPolyline>()
            .Where(p => p.IsClosed && p.Vertices.Count >= 3)
            .Where(p =>
            {
                // A missing layer is treated as pickable rather than hidden.
                var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == p.LayerId);
                return layer is null || (layer.IsVisible && !layer.IsLocked);
            })
            .Where(p => PolylinePickHit(p, point, tol))
            .LastOrDefault();

    /// <summary>
    /// Counts as a hit when the point lies within tol of the outline, or anywhere inside the raw
    /// vertex polygon.
    /// </summary>
    private static bool PolylinePickHit(CadPolyline pl, Vec2 point, double tol)
    {
        if (pl.HitTest(point, tol))
            return true;

        // An inside test needs at least a triangle.
        if (pl.Vertices.Count < 3)
            return false;

        return PointInPolygon(point, pl.Vertices);
    }

    /// <summary>
    /// Even-odd ray test. Each edge that crosses the horizontal line through p to the right of p
    /// flips inside. Example: for the square (0,0), (1,0), (1,1), (0,1) and p=(0.5,0.5), only the
    /// edge at x=1 qualifies (0.5&lt;1), so the result is true.
    /// </summary>
    private static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> verts)
    {
        bool inside = false;
        // j trails i, so the first pass tests the closing edge from the last vertex back to vertex
        // 0.
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            var a = verts[i];
            var b = verts[j];
            // One end must be strictly above p.Y and the other not. The right-hand side is the X
            // where the edge meets y=p.Y.
            if ((a.Y > p.Y) != (b.Y > p.Y) &&
                p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y + double.Epsilon) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
