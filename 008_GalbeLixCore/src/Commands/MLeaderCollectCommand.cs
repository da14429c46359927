/*
 * Lines up the landing points of two or more multileaders into one vertical column, starting at an
 * anchor point and stepping downward. Only each leader's LandingPoint is written; the arrow points
 * are left untouched. The interactive command first gathers leaders by picking, or skips straight
 * to the anchor step when two or more are already selected. It then takes a clicked anchor, or
 * Enter to use the first leader's landing as the anchor. The static helpers form a chain:
 * ResolveSpacing derives the gap, ComputeCollectedLandings computes targets without touching the
 * scene, CollectLandings writes them, and ApplyCollect wraps that write in one undo entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// MLEADERCOLLECT — sắp các landing/text của nhiều CadMLeader thành một cột dọc đều nhau.
    /// </summary>
    public sealed class MLeaderCollectCommand : CadCommandBase
    {
        /// <summary>
        /// Row pitch is the reference text height times this factor; for example, a height of 2.5
        /// gives 3.75 between landings.
        /// </summary>
        public const double SpacingFactor = 1.5;

        /// <summary>
        /// Select gathers leaders by repeated picks; CollectPoint waits for the anchor point or
        /// Enter.
        /// </summary>
        private enum Step
        {
            Select,
            CollectPoint
        }

        private Step _step;
        /// <summary>
        /// The order of this list sets the column order: index 0 becomes the top row, placed at the
        /// anchor.
        /// </summary>
        private List<CadMLeader> _leaders = new();

        public override string Name => "MLEADERCOLLECT";

        public override void Start(CommandContext ctx)
        {
            _step = Step.Select;
            _leaders = GetSelectedMLeaders(ctx);
            // With two or more multileaders already selected, the pick step is skipped entirely.
            if (_leaders.Count >= 2)
            {
                BeginCollectPoint(ctx);
                return;
            }

            Prompt = "Chọn CadMLeader (Enter khi xong, ≥2):";
            ctx.Msg("MLEADERCOLLECT — gom landing/text multileader thành nhóm xếp dọc");
        }

        private void BeginCollectPoint(CommandContext ctx)
        {
            _step = Step.CollectPoint;
            // The selection is re-read here so the list reflects any toggles made during the
            // Select step.
            _leaders = GetSelectedMLeaders(ctx);
            Prompt = "Điểm gom (Enter = landing đầu tiên):";
            ctx.Msg($"MLEADERCOLLECT — {_leaders.Count} mleader; Enter = dùng landing đầu làm neo");
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            switch (_step)
            {
                case Step.Select:
                    // Pick tolerance is 8 times ctx.Camera.Scale.
                    var tol = ctx.Camera.Scale * 8.0;
                    var pick = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings)
                        as CadMLeader;
                    if (pick == null)
                    {
                        ctx.Msg("MLEADERCOLLECT: chọn CadMLeader.");
                        return CommandResult.Continue;
                    }

                    // Picking toggles the selection, so clicking the same leader twice deselects
                    // it; _leaders is only rebuilt when Enter is pressed.
                    pick.IsSelected = !pick.IsSelected;
                    return CommandResult.Continue;

                case Step.CollectPoint:
                    return ApplyCollect(ctx, _leaders, point);

                default:
                    return CommandResult.Continue;
            }
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            switch (_step)
            {
                case Step.Select:
                    _leaders = GetSelectedMLeaders(ctx);
                    // Fewer than two leaders ends the command as Cancelled instead of prompting
                    // again.
                    if (_leaders.Count < 2)
                    {
                        ctx.Msg("MLEADERCOLLECT: chọn ít nhất 2 CadMLeader.");
                        return CommandResult.Cancelled;
                    }

                    BeginCollectPoint(ctx);
                    return CommandResult.Continue;

                case Step.CollectPoint:
                    // Anchoring at the first leader's own landing means that leader stays put (its
                    // distance is 0) and only the others move below it.
                    return ApplyCollect(ctx, _leaders, _leaders[0].LandingPoint);

                default:
                    return CommandResult.Continue;
            }
        }

        /// <summary>CadMLeader đang chọn hoặc IsSelected (không cần ERASE rỗng).</summary>
        public static List<CadMLeader> GetSelectedMLeaders(CommandContext ctx) =>
            ctx.Document.SelectedEntities().OfType<CadMLeader>().ToList();

        /// <summary>Spacing theo text height reference × <see cref="SpacingFactor"/>.</summary>
        public static double ResolveSpacing(IReadOnlyList<CadMLeader> leaders)
        {
            // With no leaders, or a first leader whose TextHeight is zero or negative, the height
            // falls back to 250, giving a gap of 375.
            if (leaders.Count == 0)
                return 250.0 * SpacingFactor;

            // Only the first leader's text height is used, even when the other leaders differ.
            var h = leaders[0].TextHeight;
            if (h <= 1e-9)
                h = 250.0;

            return h * SpacingFactor;
        }

        /// <summary>
        /// Tính vị trí landing mục tiêu (cột dọc) cho từng leader — không sửa scene.
        /// Dòng 1 tại <paramref name="collectPoint"/>, các dòng sau xuống dưới đều nhau.
        /// </summary>
        public static IReadOnlyList<(CadMLeader Leader, Vec2 Landing)> ComputeCollectedLandings(
            IReadOnlyList<CadMLeader> leaders,
            Vec2 collectPoint,
            double? spacing = null)
        {
            if (leaders.Count == 0)
                return Array.Empty<(CadMLeader, Vec2)>();

            var gap = spacing ?? ResolveSpacing(leaders);
            var result = new List<(CadMLeader Leader, Vec2 Landing)>(leaders.Count);
            for (var i = 0; i < leaders.Count; i++)
            {
                // Row i sits i gaps below the anchor at the same X; for example, anchor (10, 20)
                // with gap 3.75 gives (10, 20), (10, 16.25) and (10, 12.5).
                var newLanding = new Vec2(collectPoint.X, collectPoint.Y - i * gap);
                result.Add((leaders[i], newLanding));
            }

            return result;
        }

        /// <summary>
        /// Gọi trực tiếp từ engine/API: gom landing vào cột dọc (cùng X, Y giảm dần).
        /// </summary>
        public static void CollectLandings(
            IReadOnlyList<CadMLeader> leaders,
            Vec2 collectPoint,
            double? spacing = null)
        {
            // This mutates LandingPoint directly and records no undo; ApplyCollect is the undoable
            // path.
            foreach (var (leader, newLanding) in ComputeCollectedLandings(leaders, collectPoint, spacing))
                leader.LandingPoint = newLanding;
        }

        /// <summary>Gom + một undo entry; có thể gọi từ CommandHost/API.</summary>
        public static CommandResult ApplyCollect(
            CommandContext ctx,
            IReadOnlyList<CadMLeader> leaders,
            Vec2 collectPoint,
            double? spacing = null)
        {
            // The check is repeated here because ApplyCollect is public and can be reached without
            // passing through OnEnter's count check.
            if (leaders.Count < 2)
            {
                ctx.Msg("MLEADERCOLLECT: cần ít nhất 2 CadMLeader.");
                return CommandResult.Cancelled;
            }

            // Spacing is resolved once and passed down, so the targets, the write and the message
            // all use the same value.
            var resolvedSpacing = spacing ?? ResolveSpacing(leaders);
            var targets = ComputeCollectedLandings(leaders, collectPoint, resolvedSpacing);
            var changing = new List<CadMLeader>();
            foreach (var (leader, newLanding) in targets)
            {
                // Leaders already within 1e-6 of their target are left out of the undo snapshots.
                if (Vec2.Distance(leader.LandingPoint, newLanding) >= 1e-6)
                    changing.Add(leader);
            }

            // When nothing needs to move, the result is reported as completed and no undo entry is
            // pushed.
            if (changing.Count == 0)
            {
                ctx.Msg($"MLEADERCOLLECT: {leaders.Count} mleader — đã gom (spacing {resolvedSpacing:0.##}).");
                ctx.Redraw();
                return CommandResult.Completed;
            }

            // The snapshots must be cloned before CollectLandings mutates the leaders; otherwise
            // the before and after snapshots would be identical.
            var before = changing.Select(m => m.CloneEntity()).ToList();
            CollectLandings(leaders, collectPoint, resolvedSpacing);
            var after = changing.Select(m => m.CloneEntity()).ToList();

            // Undo and redo copy a snapshot list back onto the live leaders in changing; both
            // snapshot lists are built from changing in the same order.
            ctx.Undo.Push(new LambdaUndo(
                "MLEADERCOLLECT",
                () =>
                {
                    EntityGeometry.CopyAll(before, changing);
                    ctx.Redraw();
                },
                () =>
                {
                    EntityGeometry.CopyAll(after, changing);
                    ctx.Redraw();
                }));

            ctx.Msg(
                $"MLEADERCOLLECT: {leaders.Count} mleader — gom dọc ({changing.Count} cập nhật, spacing {resolvedSpacing:0.##}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }
}
