/*
 * Divides a picked line, polyline, circle or arc at fractions i/N and places a point marker or,
 * after the B option, a block reference at each division point. DivideCommand walks through
 * phases: a pick resolves the entity into a DivisibleCurve and keeps its layer and level, then
 * text input supplies N or a block name and an alignment answer. The static Apply methods build
 * the fraction list and hand it to DivideMeasureBlock. Its helpers create the entities, call
 * LweightCommand.ApplyCurrentLineweight on each, and push one undo step per call that removes and
 * re-adds those same objects.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>DIVIDE: line/polyline/circle/arc → point marker chia đều N đoạn, hoặc chèn khối tại điểm chia.</summary>
public sealed class DivideCommand : CadCommandBase
{
    public override string Name => "DIVIDE";

    /// <summary>
    /// B in Count detours through BlockName and Align, after which CountAfterBlock reads N. Without
    /// B, Count jumps straight to CountAfterBlock.
    /// </summary>
    private enum Phase { Pick, Count, BlockName, Align, CountAfterBlock }

    private Phase _phase = Phase.Pick;
    private DivisibleCurve? _curve;
    private Guid _layerId;
    private Guid _levelId;
    /// <summary>
    /// A non-null _blockName is what switches the final step from point markers to block
    /// references.
    /// </summary>
    private string? _blockName;
    /// <summary>
    /// Defaults to true, matching the &lt;Y&gt; default in the alignment prompt.
    /// </summary>
    private bool _align = true;

    public override void Start(CommandContext ctx)
    {
        // Every field that steers the final step is reset here; _layerId and _levelId are instead
        // overwritten on the next successful pick.
        _phase = Phase.Pick;
        _curve = null;
        _blockName = null;
        _align = true;
        ExpectsFreeText = false;
        Prompt = "Chọn đối tượng cần chia:";
        ctx.Msg("DIVIDE — chia đều line/polyline/circle/arc, đặt marker point (hiện theo PDMODE/PDSIZE) hoặc chèn khối (B)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Clicks after the pick phase are ignored.
        if (_phase != Phase.Pick)
            return CommandResult.Continue;
        // Pick tolerance scales with ctx.Camera.Scale: a scale of 0.5 gives 4.
        double pickTol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, pickTol, ctx.Settings, false, false, false);
        if (hit == null)
            return CommandResult.Continue;
        // Entities that DivisibleCurve.TryResolve cannot handle are refused, and the pick phase
        // stays active.
        if (!DivisibleCurve.TryResolve(hit, out var curve))
        {
            ctx.Msg("DIVIDE: chỉ nhận line, polyline, circle hoặc arc — ellipse và spline chưa làm.");
            return CommandResult.Continue;
        }
        _curve = curve;
        // Markers and blocks go on the picked entity's own layer and level.
        _layerId = hit.LayerId;
        _levelId = hit.LevelId;
        _phase = Phase.Count;
        Prompt = "Số đoạn (N ≥ 2) hoặc [B=chèn khối]:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        switch (_phase)
        {
            case Phase.Count:
                // B or BLOCK in any letter case starts block mode; any other text falls through to
                // the N parsing via goto.
                if (raw.Equals("B", StringComparison.OrdinalIgnoreCase) || raw.Equals("BLOCK", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.BlockName;
                    ExpectsFreeText = true;
                    Prompt = "Tên khối cần chèn:";
                    return CommandResult.Continue;
                }
                goto case Phase.CountAfterBlock;
            case Phase.BlockName:
                if (raw.Length == 0)
                {
                    ctx.Msg("DIVIDE: cần tên khối.");
                    return CommandResult.Continue;
                }
                // Matching ignores case; candidate carries the name as it is stored in the
                // document.
                if (!DivideMeasureBlock.TryResolveBlockName(ctx, raw, out var candidate))
                {
                    ctx.Msg($"DIVIDE: không có khối '{raw}' trong bản vẽ.");
                    return CommandResult.Continue;
                }
                _blockName = candidate;
                ExpectsFreeText = false;
                _phase = Phase.Align;
                Prompt = "Căn khối theo nét? [Y/N] <Y>:";
                return CommandResult.Continue;
            case Phase.Align:
                // A null answer means the reply was not recognised and the question is asked
                // again; blank counts as Y.
                var ans = DivideMeasureBlock.DocCanKhoi(raw);
                if (ans == null)
                {
                    ctx.Msg("DIVIDE: trả lời Y (căn theo nét) hoặc N.");
                    return CommandResult.Continue;
                }
                _align = ans.Value;
                _phase = Phase.CountAfterBlock;
                Prompt = "Số đoạn (N ≥ 2):";
                return CommandResult.Continue;
            case Phase.CountAfterBlock:
                if (raw.Length == 0)
                    return CommandResult.Continue;
                // Parsed with the current culture. N below 2, or non-integer text, keeps the
                // prompt open.
                if (!int.TryParse(raw, out int segB) || segB < 2)
                {
                    ctx.Msg("DIVIDE: N phải là số nguyên ≥ 2.");
                    return CommandResult.Continue;
                }
                // Without a picked curve the command cancels instead of dividing.
                if (_curve == null)
                    return CommandResult.Cancelled;
                if (_blockName != null)
                    return ApplyDivideBlock(ctx, _curve, segB, _blockName, _align, _layerId, _levelId);
                return ApplyDivide(ctx, _curve, segB, _layerId, _levelId);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in the Align phase is treated as blank text so the Y default applies. In every
        // other phase, Enter ends the command without placing anything.
        if (_phase == Phase.Align)
            return OnText("", ctx);
        return CommandResult.Completed;
    }

    /// <summary>DIVIDE: chèn khối tại các điểm chia (căn theo tiếp tuyến khi căn theo nét).</summary>
    public static CommandResult ApplyDivideBlock(CommandContext ctx, DivisibleCurve curve, int segments, string blockName, bool align, Guid layerId, Guid levelId)
    {
        if (segments < 2)
        {
            ctx.Msg("DIVIDE: N phải ≥ 2.");
            return CommandResult.Cancelled;
        }
        if (curve.Length < 1e-9)
        {
            ctx.Msg("DIVIDE: đối tượng có độ dài 0.");
            return CommandResult.Cancelled;
        }

        // Fraction 1 is never produced, so an open curve skips both ends and gets N-1 items, while
        // a closed curve starts at 0 and gets N. For N = 4, open gives 1/4, 2/4, 3/4 and closed
        // adds 0.
        int from = curve.IsClosed ? 0 : 1;
        var fractions = Enumerable.Range(from, segments - from).Select(i => (double)i / segments);
        var blocks = DivideMeasureBlock.ChenKhoi(ctx, curve, fractions, blockName, align, layerId, levelId, "DIVIDE");
        ctx.Msg($"DIVIDE: {segments} đoạn → {blocks.Count} khối '{blockName}'{(align ? " căn theo nét" : "")}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryResolveSegment(Entity? hit, out Vec2 start, out Vec2 end)
    {
        // A line yields its two ends, and an open polyline with at least two vertices yields only
        // its first segment. Closed polylines and other entities give false with default points.
        switch (hit)
        {
            case CadLine line:
                start = line.Start;
                end = line.End;
                return true;
            case CadPolyline pl when !pl.IsClosed && pl.Vertices.Count >= 2:
                start = pl.Vertices[0];
                end = pl.Vertices[1];
                return true;
            default:
                start = default;
                end = default;
                return false;
        }
    }

    public static CommandResult ApplyDivide(CommandContext ctx, Vec2 start, Vec2 end, int segments, Guid layerId, Guid levelId)
    {
        if (Vec2.Distance(start, end) < 1e-9)
        {
            ctx.Msg("DIVIDE: đoạn có độ dài 0.");
            return CommandResult.Cancelled;
        }

        // This CadLine only serves to build a DivisibleCurve and is not added to the document
        // here; the markers are placed by the curve overload.
        var line = new CadLine { Start = start, End = end };
        // A plain line is expected to resolve; failure throws rather than returning a result.
        if (!DivisibleCurve.TryResolve(line, out var curve) || curve == null)
            throw new InvalidOperationException("CadLine luôn dựng được DivisibleCurve.");
        return ApplyDivide(ctx, curve, segments, layerId, levelId);
    }

    public static CommandResult ApplyDivide(CommandContext ctx, DivisibleCurve curve, int segments, Guid layerId, Guid levelId)
    {
        if (segments < 2)
        {
            ctx.Msg("DIVIDE: N phải ≥ 2.");
            return CommandResult.Cancelled;
        }
        if (curve.Length < 1e-9)
        {
            ctx.Msg("DIVIDE: đối tượng có độ dài 0.");
            return CommandResult.Cancelled;
        }

        // Same fraction list as ApplyDivideBlock, so marker and block counts agree for the same N.
        int from = curve.IsClosed ? 0 : 1;
        var created = DivideMeasureBlock.DatDiem(ctx, curve,
            Enumerable.Range(from, segments - from).Select(i => (double)i / segments), layerId, levelId, "DIVIDE");

        ctx.Msg($"DIVIDE: {segments} đoạn → {created.Count} marker point.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/// <summary>Chèn khối tại điểm chia dùng chung cho DIVIDE/MEASURE.</summary>
public static class DivideMeasureBlock
{
    /// <summary>
    /// Một point marker tại mỗi phân số dọc nét, lớp / tầng cho trước, nét in hiện hành; một bước undo giữ đúng các
    /// đối tượng đó để làm lại thêm lại chính chúng.
    /// </summary>
    public static List<Entity> DatDiem(CommandContext ctx, DivisibleCurve curve, IEnumerable<double> fractions, Guid layerId, Guid levelId, string undoName)
    {
        var created = new List<Entity>();
        // Each fraction gets one CadPoint, with the current lineweight applied before it is added.
        foreach (double fraction in fractions)
        {
            var point = new CadPoint { Position = curve.PointAtFraction(fraction), LayerId = layerId, LevelId = levelId };
            LweightCommand.ApplyCurrentLineweight(point, ctx);
            ctx.Document.AddEntity(point);
            created.Add(point);
        }
        // Empty fractions create nothing and push no undo step.
        if (created.Count > 0)
            ctx.Undo.Push(new LambdaUndo(undoName,
                () => { ctx.Document.RemoveEntities(created, true); ctx.Redraw(); },
                () => { foreach (var entity in created) ctx.Document.AddEntity(entity); ctx.Redraw(); }));
        return created;
    }

    public static bool TryResolveBlockName(CommandContext ctx, string input, out string name)
    {
        name = "";
        string query = (input ?? "").Trim();
        if (query.Length == 0)
            return false;

        // Linear scan over Blocks.Keys: the first case-insensitive match wins and its stored
        // spelling is returned.
        foreach (var key in ctx.Document.Blocks.Keys)
        {
            if (key.Equals(query, StringComparison.OrdinalIgnoreCase))
            {
                name = key;
                return true;
            }
        }
        return false;
    }

    /// <summary>Chèn một khối tại mỗi tham số; căn theo tiếp tuyến tại điểm chia nếu align.</summary>
    public static List<CadBlockReference> ChenKhoi(CommandContext ctx, DivisibleCurve curve, IEnumerable<double> fractions, string blockName, bool align, Guid layerId, Guid levelId, string undoName)
    {
        var blocks = new List<CadBlockReference>();
        foreach (double fraction in fractions)
        {
            double rotation = 0;
            // Without align, rotation stays 0. With it, Atan2 turns the tangent into radians, e.g.
            // tangent (0, 1) gives π/2.
            if (align)
            {
                var tangent = curve.TangentAtFraction(fraction);
                rotation = Math.Atan2(tangent.Y, tangent.X);
            }
            var block = new CadBlockReference
            {
                BlockName = blockName,
                Insertion = curve.PointAtFraction(fraction),
                Scale = 1,
                RotationRad = rotation,
                LayerId = layerId,
                LevelId = levelId
            };
            LweightCommand.ApplyCurrentLineweight(block, ctx);
            ctx.Document.AddEntity(block);
            blocks.Add(block);
        }

        // Nothing was inserted, so no undo step is pushed.
        if (blocks.Count == 0)
            return blocks;

        // The undo closures capture this list as Entity so RemoveEntities and AddEntity work on
        // the very instances just inserted.
        var created = blocks.Cast<Entity>().ToList();
        ctx.Undo.Push(new LambdaUndo(undoName, () =>
        {
            ctx.Document.RemoveEntities(created, true);
            ctx.Redraw();
        }, () =>
        {
            foreach (var entity in created)
                ctx.Document.AddEntity(entity);
            ctx.Redraw();
        }));
        return blocks;
    }

    public static bool? DocCanKhoi(string input)
    {
        string u = (input ?? "").Trim().ToUpperInvariant();
        // Upper-casing with the invariant culture makes "yes" and "n" work. "", Y and YES give
        // true, N and NO give false, and anything else gives null.
        return u is "" or "Y" or "YES" ? true : u is "N" or "NO" ? false : null;
    }
}
