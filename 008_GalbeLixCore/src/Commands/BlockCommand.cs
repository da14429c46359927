/*
 * Turns a set of drawing entities into a named block definition and leaves one block reference in
 * their place, as a single undo step that reverses both the block table change and the entity
 * swap. BlockCommand asks for a name, a Yes/No answer if the name exists, a base point and then a
 * selection. WblockCommand asks for a selection, then a name, then a base point. Both end in
 * BlockPacking.Pack. Pack drops references that would make the block contain itself, copies the
 * rest shifted so the base point becomes the block origin, swaps the originals for a reference,
 * and pushes undo/redo closures.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BlockCommand.cs — lệnh <c>BLOCK</c> (block định nghĩa trong bản vẽ).
///
/// Luồng: tên -> base point -> chọn entity (hoặc picked/implied) -> gom thành
/// <see cref="BlockDefinition"/> + chèn <see cref="CadBlockReference"/> ngay
/// vị trí cũ, xóa entity nguồn khỏi Construct. Undo/redo phục hồi cả hai phía.
/// </summary>
public sealed class BlockCommand : CadCommandBase
{
    /// <summary>
    /// Set as soon as a non-empty name is typed, even before the redefine question is answered, so
    /// any later text input is ignored.
    /// </summary>
    private string? _name;
    /// <summary>
    /// Stored only when no selection existed at the time of the click; OnEnter later packs around
    /// it.
    /// </summary>
    private Vec2? _base;
    /// <summary>
    /// True once the base point is stored; from then on, clicks go to the selection helper instead
    /// of being taken as points.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Corner of a selection box in progress, passed by ref to ImpliedSelect so it is kept between
    /// clicks.
    /// </summary>
    private Vec2? _boxStart;
    /// <summary>
    /// True while waiting for the Yes/No answer about replacing an existing block; points are
    /// ignored and Enter counts as No.
    /// </summary>
    private bool _hoiDinhNghiaLai;

    public override string Name => "BLOCK";

    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        // Resets every field so a reused instance starts again from the name prompt.
        _name = null;
        _base = null;
        _selecting = false;
        _boxStart = null;
        _hoiDinhNghiaLai = false;
        Prompt = "Tên block:";
        ctx.Msg("BLOCK");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_hoiDinhNghiaLai)
        {
            // Hỏi định nghĩa lại block đã có: Yes = thay thế; No/Enter = giữ nguyên.
            string yn = text.Trim();
            // Only Y or YES, in any case, accepts; the already stored name is kept and the flow
            // moves on to the base point.
            if (yn.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                yn.Equals("YES", StringComparison.OrdinalIgnoreCase))
            {
                _hoiDinhNghiaLai = false;
                Prompt = "Chỉ điểm chèn (base point):";
                ctx.Msg($"BLOCK '{_name}' — định nghĩa lại, chỉ điểm chèn.");
                return CommandResult.Continue;
            }
            // Empty text, N or NO ends the command and leaves the existing definition untouched.
            if (yn.Length == 0 || yn.Equals("N", StringComparison.OrdinalIgnoreCase) ||
                yn.Equals("NO", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Msg($"BLOCK: giữ nguyên định nghĩa cũ của '{_name}'.");
                return CommandResult.Cancelled;
            }
            // Any other answer repeats the question without leaving the redefine step.
            ctx.Msg("BLOCK: trả lời Yes hoặc No.");
            return CommandResult.Continue;
        }

        if (_name is not null)
        {
            return CommandResult.Continue;
        }

        string name = text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return CommandResult.Continue;
        }
        _name = name;
        // A name already in the block table leads to the redefine question instead of going
        // straight to the base point.
        if (ctx.Document.Blocks.ContainsKey(name))
        {
            // Tên đã có trong bảng block: hỏi định nghĩa lại.
            _hoiDinhNghiaLai = true;
            Prompt = $"Block \"{name}\" đã tồn tại. Định nghĩa lại (Redefine)? [Yes/No] <N>:";
            return CommandResult.Continue;
        }
        Prompt = "Chỉ điểm chèn (base point):";
        ctx.Msg($"BLOCK '{_name}' — chỉ điểm chèn.");
        return CommandResult.Continue;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points arriving before a name is set, or while the redefine question is open, are
        // ignored.
        if (_name is null || _hoiDinhNghiaLai)
        {
            return CommandResult.Continue;
        }

        // Once selecting, each click goes to ImpliedSelect with the stored box corner; the
        // callback stores the point it is given in RubberBandFrom.
        if (_selecting)
        {
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);
        }

        // With entities already selected, this first point is the base point and the block is
        // created at once, skipping the selection step.
        if (ctx.Document.SelectedEntities().Any())
        {
            return Apply(ctx, _name, point);
        }

        _base = point;
        _selecting = true;
        Prompt = "Chọn đối tượng:";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_hoiDinhNghiaLai)
        {
            // Mặc định <N> (Enter) = giữ định nghĩa cũ.
            return OnText("", ctx);
        }
        // Enter cancels unless a name and a base point exist and the selection step is active.
        if (!_selecting || _name is null || _base is not { } bp)
        {
            return CommandResult.Cancelled;
        }
        // Enter tại prompt chọn đối tượng: đóng gói quanh điểm chèn đã lưu.
        return ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled
            ? CommandResult.Cancelled
            : Apply(ctx, _name, bp);
    }

    /// <summary>
    /// Packs the current document selection around basePoint and can be called without the
    /// interactive steps. An empty selection cancels with a message. The message shows up to four
    /// decimals, so (3.14159, 2) prints as 3.1416,2.
    /// </summary>
    public static CommandResult Apply(CommandContext ctx, string name, Vec2 basePoint)
    {
        List<Entity> selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 0)
        {
            ctx.Msg("BLOCK: chưa chọn đối tượng nào.");
            return CommandResult.Cancelled;
        }
        return BlockPacking.Pack(ctx, selected, name, basePoint, "BLOCK",
            def => $"Block '{name}' đã tạo ({def.Entities.Count} entity), " +
                   $"điểm chèn {basePoint.X:0.####},{basePoint.Y:0.####}.");
    }
}

/// <summary>
/// WblockCommand.cs — lệnh <c>WBLOCK</c>.
///
/// Luồng: chọn đối tượng (hoặc dùng selection sẵn có) -> tên -> điểm gốc,
/// rồi đóng gói thành block như <see cref="BlockCommand"/>.
/// </summary>
public sealed class WblockCommand : CadCommandBase
{
    /// <summary>
    /// Steps in order: Pick collects entities by clicking, Name takes the block name, and BasePoint
    /// takes the origin and finishes.
    /// </summary>
    private enum Phase { Pick, Name, BasePoint }

    private Phase _phase;
    /// <summary>
    /// Entities hit during Pick, without duplicates; used only when the document has no current
    /// selection.
    /// </summary>
    private readonly List<Entity> _picked = new();
    private string? _name;

    public override string Name => "WBLOCK";

    public override void Start(CommandContext ctx)
    {
        _picked.Clear();
        _name = null;
        // An existing selection skips Pick and goes straight to the name prompt.
        if (ctx.Document.SelectedEntities().Any())
        {
            _phase = Phase.Name;
            Prompt = "Tên block:";
        }
        else
        {
            _phase = Phase.Pick;
            Prompt = "Chọn đối tượng (Enter khi xong):";
        }
        ctx.Msg("WBLOCK");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_phase == Phase.Pick)
        {
            // Pick tolerance scales with the camera: with Camera.Scale 0.5 it is 4 drawing units.
            double tolerance = ctx.Camera.Scale * 8;
            Entity? hit = SelectionService.PickEntity(ctx.Document, point, tolerance, ctx.Settings);
            if (hit is null)
            {
                return CommandResult.Continue;
            }

            // The hit is marked selected and added to _picked only once; clicking it again adds
            // nothing.
            hit.IsSelected = true;
            if (!_picked.Contains(hit))
            {
                _picked.Add(hit);
            }

            return CommandResult.Continue;
        }

        // A point finishes the command only in the BasePoint phase with a non-empty name, and
        // targets are resolved again at that moment.
        if (_phase == Phase.BasePoint && !string.IsNullOrEmpty(_name))
        {
            return ApplyWblock(ctx, ResolveTargets(ctx), _name, point);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter only ends the Pick phase; in later phases it is ignored.
        if (_phase != Phase.Pick)
        {
            return CommandResult.Continue;
        }

        if (ResolveTargets(ctx).Count == 0)
        {
            ctx.Msg("WBLOCK: chưa chọn đối tượng.");
            return CommandResult.Cancelled;
        }

        _phase = Phase.Name;
        Prompt = "Tên block:";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase != Phase.Name)
        {
            return CommandResult.Continue;
        }

        // A blank name keeps the name prompt open.
        _name = text.Trim();
        if (string.IsNullOrEmpty(_name))
        {
            return CommandResult.Continue;
        }
        // Targets are checked here as well because Start can skip Pick, so when a selection
        // existed at start this is the first check.
        if (ResolveTargets(ctx).Count == 0)
        {
            ctx.Msg("WBLOCK: chưa chọn đối tượng.");
            return CommandResult.Cancelled;
        }
        _phase = Phase.BasePoint;
        Prompt = "Điểm gốc block:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Prefers the document's current selection; only when it is empty are the clicked entities
    /// used, returned as a new list.
    /// </summary>
    private List<Entity> ResolveTargets(CommandContext ctx)
    {
        List<Entity> selected = ctx.Document.SelectedEntities().ToList();
        return selected.Count > 0 ? selected : _picked.ToList();
    }

    /// <summary>
    /// Checks targets and name, then packs. The message rounds the base point to whole numbers, so
    /// (12.6, 3.2) shows as (13, 3).
    /// </summary>
    public static CommandResult ApplyWblock(CommandContext ctx,
        IReadOnlyList<Entity> sources, string name, Vec2 basePoint)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("WBLOCK: chưa chọn đối tượng.");
            return CommandResult.Cancelled;
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            ctx.Msg("WBLOCK: cần tên block.");
            return CommandResult.Cancelled;
        }

        return BlockPacking.Pack(ctx, sources, name, basePoint, "WBLOCK",
            def => $"WBLOCK '{name}' ({def.Entities.Count} entity) tại " +
                   $"({basePoint.X:F0}, {basePoint.Y:F0}).");
    }
}

/// <summary>
/// Đóng gói entity thành <see cref="BlockDefinition"/> + chèn instance, dùng
/// chung cho <see cref="BlockCommand"/> và <see cref="WblockCommand"/>.
/// </summary>
internal static class BlockPacking
{
    /// <summary>
    /// Loại vòng: bỏ mọi <see cref="CadBlockReference"/> mà tên của nó, ở bất kỳ
    /// độ sâu nào qua <see cref="ProjectDocument.Blocks"/>, dẫn ngược về
    /// <paramref name="ten"/>. Trả về (nguồn sạch, số instance vòng bị loại).
    /// Duyệt có tập đã-xét nên cây khối tuần hoàn không treo.
    /// </summary>
    private static (List<Entity> heSach, int soVongBoLoai) LocVongKhoi(
        ProjectDocument doc, IReadOnlyList<Entity> nguon, string ten)
    {
        var sach = new List<Entity>(nguon.Count);
        int boLoai = 0;
        foreach (Entity e in nguon)
        {
            // Each reference gets a fresh visited set, so names seen while checking one reference
            // do not affect the next.
            if (e is CadBlockReference r && DanNguocVe(doc, r.BlockName, ten, new HashSet<string>()))
            {
                boLoai++;
                continue;
            }
            sach.Add(e);
        }
        return (sach, boLoai);
    }

    /// <summary>
    /// Depth-first test of whether block tenDangXet is tenDich, or holds at any depth a reference
    /// leading to it; names compare to the target case-insensitively. Example: target A and a
    /// reference to B, where B holds a reference to C and C holds a reference to a; B→C→a matches,
    /// so the result is true.
    /// </summary>
    private static bool DanNguocVe(ProjectDocument doc, string tenDangXet, string tenDich,
        HashSet<string> daXet)
    {
        if (string.Equals(tenDangXet, tenDich, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A name already visited, or one missing from the block table, ends this branch with
        // false; the visited set keeps cyclic block trees from recursing forever.
        if (!daXet.Add(tenDangXet) || !doc.Blocks.TryGetValue(tenDangXet, out BlockDefinition? def))
        {
            return false;
        }
        foreach (Entity e in def.Entities)
        {
            if (e is CadBlockReference r && DanNguocVe(doc, r.BlockName, tenDich, daXet))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared core of both commands. It needs an active construct, and undo and redo act on that
    /// captured construct even if another one becomes active later.
    /// </summary>
    internal static CommandResult Pack(CommandContext ctx,
        IReadOnlyList<Entity> sources, string name, Vec2 basePoint, string undoName,
        Func<BlockDefinition, string> thongBao)
    {
        ProjectDocument doc = ctx.Document;
        Construct? construct = doc.ActiveConstruct;
        if (construct is null)
        {
            ctx.Msg($"{undoName}: không có construct active.");
            return CommandResult.Cancelled;
        }

        // Loại nguồn dẫn ngược về chính khối đích: giữ lại sẽ thành định nghĩa
        // khối chứa instance của chính nó.
        var (sach, boVong) = LocVongKhoi(doc, sources, name);
        // If filtering dropped every source, nothing changes and the command cancels.
        if (sach.Count == 0)
        {
            ctx.Msg($"{undoName}: mọi vật đang chọn đều dẫn ngược về khối '{name}' — " +
                    "một khối không thể chứa chính nó.");
            return CommandResult.Cancelled;
        }
        if (boVong > 0)
        {
            ctx.Msg($"{undoName}: bỏ qua {boVong} bản chèn dẫn ngược về '{name}' — " +
                    "một khối không thể chứa chính nó.");
        }

        // Mẫu hóa: dời về gốc tọa độ block + bản sao độc lập.
        var definitionEntities = Entity.CloneSet(sach);
        // The definition holds independent copies moved so basePoint becomes the origin: with base
        // (10,5), a point at (12,7) is stored as (2,2).
        foreach (Entity entity in definitionEntities)
        {
            entity.Transform(p => p - basePoint);
        }

        var def = new BlockDefinition { Name = name, Entities = definitionEntities };
        // The filtered originals, removed now and restored on undo.
        var removed = sach.ToList();
        // Any existing definition with this name is captured before being overwritten, so undo can
        // put it back.
        bool hadBlock = doc.Blocks.TryGetValue(name, out BlockDefinition? priorDef);

        // Overwriting the table entry is what makes a redefinition replace the old block.
        doc.Blocks[name] = def;
        // Giữ LastDetach trước lệnh để undo khôi phục.
        GalbeLix.Core.Undo.ReferenceDetach chuyenTayCam = doc.LastDetach;
        // Holds what RemoveEntities detached; undo and redo replay it.
        var goMoiNoi = doc.RemoveEntities(removed, true);
        // Starts empty and is filled during undo with the references detached from the insert,
        // which redo then reattaches.
        var goKhoiChen = GalbeLix.Core.Undo.ReferenceDetach.Empty;
        // Constraints tied to the removed entity ids are taken out and kept, so undo can reinstate
        // them.
        var goRangBuoc = GalbeLix.Core.Undo.ConstraintDetach.Take(doc.Constraints,
            removed.Select(e => e.Id).ToHashSet());
        // The single replacement reference sits at basePoint on the current layer and active
        // level, so the block shows where the originals were.
        var insert = new CadBlockReference
        {
            BlockName = name,
            Insertion = basePoint,
            LayerId = doc.CurrentLayerId,
            LevelId = doc.ActiveLevelId
        };
        doc.AddEntity(insert);

        // Undo runs the forward steps in reverse: it takes out the insert and detaches what
        // referenced it, restores the originals with their detached links and constraints, then
        // restores the block table and LastDetach.
        ctx.Undo.Push(new LambdaUndo(undoName,
            () =>
            {
                doc.RemoveEntitiesFrom(construct, new[] { insert });
                goKhoiChen = doc.DetachReferencesIn(construct, new HashSet<Guid> { insert.Id }, false);
                doc.RestoreEntities(construct, removed);
                goMoiNoi.Undo();
                goRangBuoc.Undo();
                // A name with no earlier definition is removed entirely; otherwise the prior
                // definition returns.
                if (hadBlock && priorDef is not null)
                {
                    doc.Blocks[name] = priorDef;
                }
                else
                {
                    doc.Blocks.Remove(name);
                }
                doc.LastDetach = chuyenTayCam;
                ctx.Redraw();
            },
            () =>
            {
                // Redo repeats the forward steps on the same objects, re-adding the same insert
                // and reattaching what undo detached from it.
                doc.Blocks[name] = def;
                doc.RemoveEntitiesFrom(construct, removed);
                goMoiNoi.Redo();
                goRangBuoc.Redo();
                doc.RestoreEntities(construct, new[] { insert });
                goKhoiChen.Undo();
                // LastDetach changes only when the removal actually detached something.
                if (!goMoiNoi.IsEmpty)
                {
                    doc.LastDetach = goMoiNoi;
                }
                ctx.Redraw();
            }));

        ctx.Msg(thongBao(def));
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
