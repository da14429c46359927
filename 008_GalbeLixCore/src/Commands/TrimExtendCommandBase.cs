#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// TRIM / EXTEND — two Commands over one shared engine.
    ///
    /// Same Step machine, same main prompt builder, same edge selection, same fence,
    /// same crossing, same quick/standard gating. They differ in exactly four places:
    ///
    ///   direction   With no shift, TRIM cuts and EXTEND extends. Holding shift inverts it.
    ///   the letter  TRIM asks for cutting edges = letter T; EXTEND asks for boundary = B.
    ///   edge noun   "cutting edges" vs "boundary edges".
    ///   erase       TRIM has [Erase]; EXTEND does not.
    /// </summary>
    public abstract class TrimExtendCommandBase : CadCommandBase
    {
        /// <summary>
        /// Steps of the command's prompt state machine. The shared handlers (OnEnter, OnText,
        /// OnPoint) switch on the current value, so input is routed by step.
        /// </summary>
        private enum Step
        {
            Main, SelectEdges, AskProject, AskMode, AskEdgeMode, Erase, Fence, Crossing,
        }

        private Step _step = Step.Main;

        /// <summary>
        /// Holds the edges in pick order, without duplicate Ids. It stays empty until at least one
        /// edge is picked.
        /// </summary>
        private readonly List<Entity> _edges = new();
        /// <summary>
        /// Fence vertices in click order. It is cleared on every return to the main prompt, so no
        /// old fence carries over.
        /// </summary>
        private readonly List<Vec2> _fence = new();
        private bool _edgesChosen;
        /// <summary>
        /// The first crossing corner. While it is null, the next click sets the corner; once set,
        /// the next click applies the box.
        /// </summary>
        private Vec2? _crossCorner;
        /// <summary>
        /// Number of changes made in this invocation. UNDO only steps back while it is above zero,
        /// so it never undoes work from before the command started.
        /// </summary>
        private int _applied;

        public override bool BoTapChonSanKhiBatDau => true;

        /// <summary>
        /// An empty edge selection is valid (it means "all"), so _edges alone cannot tell
        /// "not chosen yet" apart from "chosen: everything". This flag does.
        /// </summary>
        private IReadOnlyList<CadLine>? Edges =>
            _edgesChosen ? TrimExtendOps.SegmentsOf(_edges) : null;

        protected abstract bool TrimsByDefault { get; }
        protected abstract string EdgeLetter { get; }
        protected abstract string EdgeLabel { get; }
        protected abstract bool HasErase { get; }

        /// <summary>
        /// The cutter list the trim/extend actually operates against: the explicit selection
        /// when one was made, otherwise every cutter in the drawing.
        /// </summary>
        public IReadOnlyList<CadLine> EffectiveEdges(CommandContext ctx) =>
            Edges ?? TrimExtendOps.AllCutters(ctx);

        /// <summary>
        /// Reads the live shift state each call; shift inverts the default direction.
        /// </summary>
        public bool WouldTrim(CommandContext ctx) =>
            ctx.Commands?.ShiftPressed ?? false ? !TrimsByDefault : TrimsByDefault;

        /// <summary>
        /// True only while the main prompt is up, so the free-drag channel is armed.
        /// </summary>
        public bool NhanKeoTuDo => _step == Step.Main;

        /// <summary>
        /// Applies a free-hand drag path as a fence, using the live shift direction. A path with
        /// fewer than two points, or a drag outside the main prompt, is ignored.
        /// </summary>
        public CommandResult ApDungDuongKeoTuDo(IReadOnlyList<Vec2> duong, CommandContext ctx)
        {
            if (_step != Step.Main || duong == null || duong.Count < 2)
                return CommandResult.Continue;

            // Direction is read once before applying, so a shift change during the operation
            // cannot split the result.
            bool cat = WouldTrim(ctx);
            // Everything the drag changes goes into one undo group. The finally block closes the
            // group even if ApplyFence throws.
            ctx.Undo.BeginGroup();
            int soDaXu;
            try { soDaXu = TrimExtendOps.ApplyFence(ctx, duong, cat, Edges); }
            finally { ctx.Undo.EndGroup(Name); }

            // Records the whole drag as one change, matching its single undo group, so a later
            // UNDO steps back one whole drag.
            GhiKetQua(soDaXu > 0 ? 1 : 0, ctx);
            string thao_tac = cat ? "cắt" : "kéo dài";
            ctx.Msg(soDaXu > 0 ? $"{Name}: {thao_tac} {soDaXu} nét theo đường kéo."
                               : $"{Name}: đường kéo không cắt qua nét nào {thao_tac} được.");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        // ── flow ───────────────────────────────────────────────────────────────

        public override void Start(CommandContext ctx)
        {
            // Resets all per-invocation state. The same command instance may be started again, and
            // stale edges or an undo marker would otherwise leak into the new run.
            _step = Step.Main;
            _edges.Clear();
            _edgesChosen = false;
            _fence.Clear();
            _crossCorner = null;
            _applied = 0;
            _nacRong = null;

            TrimExtendOps.EchoSettings(ctx);

            // Quick mode goes straight to the main prompt rather than asking for edges up front.
            if (TrimExtendOps.IsQuick(ctx)) { PromptMain(ctx); return; }
            // Standard mode asks for edges first.
            PromptSelectEdges(ctx);
        }

        // Main prompt builder. In quick mode the edge letter (T for TRIM, B for EXTEND)
        // is offered to pick edges again.
        private void PromptMain(CommandContext ctx)
        {
            // Any return to the main prompt drops a half-built fence or crossing box.
            _step = Step.Main;
            _fence.Clear();
            _crossCorner = null;

            List<string> mucTin = new();
            if (TrimExtendOps.IsQuick(ctx))
                mucTin.Add(EdgeLetter + "=" + EdgeLabel);
            mucTin.AddRange(new[] { "F=fence", "C=crossing", "O=chế độ", "P=chiếu" });
            if (!TrimExtendOps.IsQuick(ctx)) mucTin.Add("E=cạnh");   // EDGE only appears in standard mode
            if (HasErase) mucTin.Add("R=xoá");                        // Erase is TRIM-only
            if (!TrimExtendOps.IsQuick(ctx)) mucTin.Add("U=hoàn tác"); // UNDO excluded in quick mode
            string muc = string.Join("/", mucTin);

            Prompt = TrimsByDefault
                ? "Chọn đối tượng cần cắt, hoặc shift-chọn để kéo dài, hoặc [" + muc + "]:"
                : "Chọn đối tượng cần kéo dài, hoặc shift-chọn để cắt, hoặc [" + muc + "]:";
        }

        // Edge selection: Enter with nothing picked means all objects.
        private void PromptSelectEdges(CommandContext ctx)
        {
            _step = Step.SelectEdges;
            _edges.Clear();
            _edgesChosen = false;
            Prompt = "Chọn " + EdgeLabel + " <Enter = chọn tất cả>:";
            ctx.Msg(Name + ": chọn " + EdgeLabel + " ...");
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            switch (_step)
            {
                case Step.SelectEdges: // Enter = all edges
                    // Enter with no picks leaves _edgesChosen false, so Edges stays null and every
                    // cutter in the drawing is used.
                    _edgesChosen = _edges.Count > 0;
                    ctx.Msg(_edgesChosen
                        ? $"{Name}: {_edges.Count} {EdgeLabel}."
                        : Name + ": lấy tất cả làm " + EdgeLabel + ".");
                    PromptMain(ctx);
                    return CommandResult.Continue;

                case Step.Fence:
                {
                    // The typed fence uses the default direction, unlike the drag and click paths,
                    // which read shift. It is not wrapped in an undo group here.
                    int soDaXu = TrimExtendOps.ApplyFence(ctx, _fence, TrimsByDefault, Edges);
                    GhiKetQua(soDaXu, ctx);
                    ctx.Msg(soDaXu > 0
                        ? (TrimsByDefault ? $"{Name}: cắt {soDaXu} nét theo đường fence."
                                          : $"{Name}: kéo dài {soDaXu} nét theo đường fence.")
                        : Name + ": đường fence không cắt qua nét nào.");
                    PromptMain(ctx);
                    return CommandResult.Continue;
                }

                // Enter on a sub-option returns to the main prompt instead of ending the command.
                case Step.AskProject:
                case Step.AskMode:
                case Step.AskEdgeMode:
                case Step.Erase:
                case Step.Crossing:
                    PromptMain(ctx);
                    return CommandResult.Continue;

                // Enter at the main prompt ends the command.
                default:
                    return CommandResult.Completed;
            }
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            string s = (text ?? "").Trim();
            // Blank or whitespace-only text counts as Enter.
            if (s.Length == 0) return OnEnter(ctx);

            switch (_step)
            {
                case Step.AskProject:
                    if (!TrimExtendOps.TrySetProject(s, ctx))
                    {
                        ctx.Msg(Name + ": trả lời N / U / V.");
                        return CommandResult.Continue;
                    }
                    PromptMain(ctx);
                    return CommandResult.Continue;

                case Step.AskMode:
                    // An unrecognised answer keeps the step, so the same question is asked again.
                    if (!TrimExtendModeCommand.TryParse(s, out int mode))
                    {
                        ctx.Msg(Name + ": trả lời Q (nhanh) hoặc S (chuẩn).");
                        return CommandResult.Continue;
                    }
                    ctx.Settings.TrimExtendMode = mode;
                    ctx.Msg(Name + ": chế độ " + TrimExtendModeCommand.Format(mode) + ".");
                    // In quick mode, edge selection is deferred to the main prompt.
                    if (TrimExtendOps.IsQuick(ctx)) { PromptMain(ctx); }
                    else { PromptSelectEdges(ctx); }
                    return CommandResult.Continue;

                case Step.AskEdgeMode:
                    if (FilletCommand.OptionIs(s, "E", "EXTEND"))       ctx.Settings.EdgeMode = 1;
                    else if (FilletCommand.OptionIs(s, "N", "NOEXTEND")) ctx.Settings.EdgeMode = 0;
                    else
                    {
                        ctx.Msg(Name + ": trả lời E (kéo dài cạnh) hoặc N (không).");
                        return CommandResult.Continue;
                    }
                    ctx.Msg($"Edge = " + EdgeModeCommand.FormatEdgeMode(ctx.Settings.EdgeMode) + ".");
                    PromptMain(ctx);
                    return CommandResult.Continue;

                case Step.SelectEdges:
                    // Typed text while picking edges is ignored; the hint is shown again.
                    ctx.Msg(Name + ": bấm vào nét để lấy làm " + EdgeLabel + ", hoặc Enter để xong.");
                    return CommandResult.Continue;
            }

            // At Main, Fence and Crossing, typed text is treated as a main-prompt option.
            return MainOption(s, ctx);
        }

        private CommandResult MainOption(string s, CommandContext ctx)
        {
            // Erase is TRIM-only.
            if (HasErase && FilletCommand.OptionIs(s, "R", "ERASE"))
            {
                _step = Step.Erase;
                Prompt = TrimsByDefault
                    ? "Chọn đối tượng để xoá hẳn (Enter quay lại cắt):"
                    : "Chọn đối tượng để xoá hẳn (Enter quay lại kéo dài):";
                return CommandResult.Continue;
            }

            if (FilletCommand.OptionIs(s, "P", "PROJECT"))
            {
                _step = Step.AskProject;
                Prompt = $"Kiểu chiếu [N=không/U=UCS/V=view] <{ctx.Settings.ProjMode}>:";
                return CommandResult.Continue;
            }

            if (FilletCommand.OptionIs(s, "O", "MODE"))
            {
                _step = Step.AskMode;
                Prompt = "Chế độ [Q=nhanh/S=chuẩn] <" + TrimExtendModeCommand.Format(ctx.Settings.TrimExtendMode) + ">:";
                return CommandResult.Continue;
            }

            // Edge mode; standard mode only
            if (!TrimExtendOps.IsQuick(ctx) && FilletCommand.OptionIs(s, "E", "EDGE"))
            {
                _step = Step.AskEdgeMode;
                Prompt = "Kiểu cạnh [E=kéo dài/N=không] <" + EdgeModeCommand.FormatEdgeMode(ctx.Settings.EdgeMode) + ">:";
                return CommandResult.Continue;
            }

            if (!TrimExtendOps.IsQuick(ctx) && FilletCommand.OptionIs(s, "U", "UNDO"))
            {
                // Each UNDO reverses one entry on the undo stack and lowers _applied by one. This
                // count only lines up with the stack when each applied change was pushed as its
                // own entry.
                if (_applied == 0) { ctx.Msg(TrimsByDefault ? Name + ": chưa cắt gì trong lệnh này để hoàn tác." : Name + ": chưa kéo dài gì trong lệnh này để hoàn tác."); return CommandResult.Continue; }
                ctx.Undo.Undo();
                _applied--;
                ctx.Msg(TrimsByDefault ? Name + ": đã hoàn tác nhát cắt vừa rồi." : Name + ": đã hoàn tác nhát kéo dài vừa rồi.");
                ctx.Redraw();
                return CommandResult.Continue;
            }

            // Quick-mode T/B edge switching (TRIM T / EXTEND B).
            if (TrimExtendOps.IsQuick(ctx) && FilletCommand.OptionIs(s, EdgeLetter, TrimsByDefault ? "CUTTINGEDGES" : "BOUNDARY"))
            {
                PromptSelectEdges(ctx);
                return CommandResult.Continue;
            }

            if (FilletCommand.OptionIs(s, "F", "FENCE"))
            {
                _step = Step.Fence;
                _fence.Clear();
                Prompt = "Chỉ điểm đầu đường fence:";
                return CommandResult.Continue;
            }

            if (FilletCommand.OptionIs(s, "C", "CROSSING"))
            {
                _step = Step.Crossing;
                _crossCorner = null;
                Prompt = "Chỉ góc thứ nhất của khung crossing:";
                return CommandResult.Continue;
            }

            ctx.Msg(Name + ": chọn một nét, hoặc một trong các chữ trong ngoặc vuông.");
            return CommandResult.Continue;
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            switch (_step)
            {
                case Step.SelectEdges:
                    return OnEdgePoint(point, ctx);

                case Step.Fence:
                    // Points are only collected here; the fence is applied on Enter.
                    _fence.Add(point);
                    RubberBandFrom = point;
                    Prompt = TrimsByDefault
                        ? "Chỉ điểm tiếp của đường fence (Enter để cắt):"
                        : "Chỉ điểm tiếp của đường fence (Enter để kéo dài):";
                    return CommandResult.Continue;

                case Step.Crossing:
                    return OnCrossingPoint(point, ctx);

                case Step.Erase:
                    // Erase stays active after each click until Enter returns to the main prompt.
                    if (!TrimExtendOps.TryEraseAt(ctx, point))
                        ctx.Msg(Name + ": chưa trúng đối tượng nào để xoá.");
                    return CommandResult.Continue;

                default:
                    return OnTargetPoint(point, ctx);
            }
        }

        private CommandResult OnEdgePoint(Vec2 point, CommandContext ctx)
        {
            Entity? hit = SelectionService.PickEntity(
                ctx.Document, point, ImpliedSelect.PickTol(ctx), ctx.Settings);
            if (hit == null) { ctx.Msg(Name + ": chưa trúng nét nào."); return CommandResult.Continue; }

            // Only entities that can serve as cutting or boundary edges are accepted.
            if (!TrimExtendOps.LaDaoDuoc(hit))
            {
                ctx.Msg($"{Name}: {hit.GetType().Name} chưa dùng được làm {EdgeLabel} — chọn nét thẳng, polyline, cung, đường tròn hay đường dựng hình.");
                return CommandResult.Continue;
            }
            // An edge is matched by Id, not by reference, so picking the same entity twice is
            // refused.
            if (_edges.Any(e => e.Id == hit.Id)) { ctx.Msg(Name + ": hình này đã có trong danh sách " + EdgeLabel + "."); return CommandResult.Continue; }

            _edges.Add(hit);
            Prompt = $"Chọn {EdgeLabel} (Enter để xong) — đã có {_edges.Count}:";
            return CommandResult.Continue;
        }

        private CommandResult OnCrossingPoint(Vec2 point, CommandContext ctx)
        {
            if (_crossCorner == null)
            {
                _crossCorner = point;
                RubberBandFrom = point;
                Prompt = "Chỉ góc đối diện của khung crossing:";
                return CommandResult.Continue;
            }

            // The crossing box applies in the default direction, ignoring shift.
            int soDaXu = TrimExtendOps.ApplyCrossing(
                ctx, _crossCorner.Value, point, TrimsByDefault, Edges);

            GhiKetQua(soDaXu, ctx);
            ctx.Msg(
                soDaXu > 0
                    ? (TrimsByDefault ? $"{Name}: cắt {soDaXu} nét trong khung crossing."
                                      : $"{Name}: kéo dài {soDaXu} nét trong khung crossing.")
                    : (TrimsByDefault ? Name + ": khung crossing không chạm nét nào cắt được."
                                      : Name + ": khung crossing không chạm nét nào kéo dài được."));

            // Clears the rubber band once the box is done, so the next main-prompt click does not
            // draw from the old corner.
            RubberBandFrom = null;
            PromptMain(ctx);
            return CommandResult.Continue;
        }

        private CommandResult OnTargetPoint(Vec2 point, CommandContext ctx)
        {
            // Shift is read at click time, so a shift-click inverts only that one pick.
            bool cat = WouldTrim(ctx);

            // Clicking empty space reports the target message; a click that changed
            // nothing is still recorded as a result.
            if (TrimExtendOps.NearestTarget(ctx, point) == null)
            {
                ctx.Msg(TrimsByDefault
                    ? Name + ": chỗ bấm không có nét nào để cắt."
                    : Name + ": chỗ bấm không có nét nào để kéo dài.");
                // A miss still goes through GhiKetQua, so even a run with no changes leaves its
                // single empty undo entry.
                GhiKetQua(0, ctx);
                return CommandResult.Continue;
            }

            bool applied = cat ? TrimExtendOps.TryTrimAt(ctx, point, Edges)
                               : TrimExtendOps.TryExtendAt(ctx, point, Edges);
            if (!applied)
                ctx.Msg(cat ? "Không có giao cắt." : "Không tìm thấy biên để kéo dài.");
            GhiKetQua(applied ? 1 : 0, ctx);
            return CommandResult.Continue;
        }

        private IUndoable? _nacRong;

        /// <summary>
        /// A click that changed nothing still leaves one empty undo entry per command
        /// invocation; the first successful change removes it again.
        /// </summary>
        private void GhiKetQua(int soDaXu, CommandContext ctx)
        {
            if (soDaXu > 0)
            {
                _applied += soDaXu;
                // The first real change drops the empty marker, so the undo stack holds only real
                // work from that point on.
                if (_nacRong != null) { ctx.Undo.BoBanGhi(_nacRong); _nacRong = null; }
                return;
            }

            if (_applied > 0 || _nacRong != null) return;

            // Undo and redo of this marker do nothing. It is pushed only once per invocation,
            // while nothing has been applied and no marker exists yet.
            _nacRong = new LambdaUndo(Name, () => { }, () => { });
            ctx.Undo.Push(_nacRong);
        }
    }
}
