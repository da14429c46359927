/*
 * Edits one existing multileader by adding or removing leader arrows, replacing its text, or
 * moving its arrow or landing point. A single preselected multileader starts editing at once;
 * otherwise the user picks one. Editing begins in add-arrow mode, where typing R or A switches
 * between adding and removing, and T, A or L (from add mode) switch to the text, arrow-move or
 * landing-move steps. Arrow additions and removals are batched: _truoc holds a clone taken when
 * editing begins and _daDoi counts changes, so one undo entry is pushed on leaving those modes and
 * cancelling restores the clone. The text, arrow and landing edits each push their own undo
 * through public static Apply methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// MLEADEREDIT — thêm/bỏ mũi tên trên CadMLeader đã chọn (preselect hoặc chỉ một entity).
    /// </summary>
    public sealed class MLeaderEditCommand : CadCommandBase
    {
        /// <summary>
        /// These are the modes that can be entered by typing while in the add or remove arrow
        /// steps.
        /// </summary>
        public enum EditOption
        {
            Text,
            Arrow,
            Landing,
        }

        /// <summary>
        /// Pick waits for a target; AddLeader and RemoveLeader accept repeated clicks; Text, Arrow
        /// and Landing each end on one valid input.
        /// </summary>
        private enum Step
        {
            Pick,
            AddLeader,
            RemoveLeader,
            Text,
            Arrow,
            Landing,
        }

        private Step _step;
        private CadMLeader? _target;
        /// <summary>
        /// Clone of the target taken in BeginEdit; it serves as the before state for the batched
        /// add/remove undo and as the restore source on cancel.
        /// </summary>
        private Entity? _truoc;
        /// <summary>Số lần đổi (add/remove) để quyết có undo hay không.</summary>
        private int _daDoi;

        public override string Name => "MLEADEREDIT";

        public override void Start(CommandContext ctx)
        {
            _target = null;
            _truoc = null;
            _daDoi = 0;

            // Non-multileader entities in the selection are ignored, so one multileader selected
            // alongside other objects still counts as preselected.
            var pre = GetPreselectedMLeader(ctx.Document.SelectedEntities());
            if (pre != null)
            {
                BeginEdit(pre, ctx);
                return;
            }

            _step = Step.Pick;
            Prompt = "Chọn multileader (CadMLeader):";
            ctx.Msg(
                "MLEADEREDIT — thêm/bỏ mũi tên; T=chữ / A=dời mũi tên / L=dời landing");
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            switch (_step)
            {
                case Step.Pick:
                    // The step stays in Pick until a multileader is hit.
                    var ml = TryPickMLeader(point, ctx, out var rejected);
                    if (ml == null)
                    {
                        ctx.Msg("MLEADEREDIT: chưa trúng multileader nào.");
                        return CommandResult.Continue;
                    }
                    ctx.Msg("1 found");

                    BeginEdit(ml, ctx);
                    return CommandResult.Continue;

                case Step.AddLeader:
                    if (_target == null)
                        return CommandResult.Cancelled;

                    // A false return is reported as a duplicate arrow point, and the step
                    // continues without counting a change.
                    if (!_target.AddLeader(point))
                    {
                        ctx.Msg("MLEADEREDIT: điểm trùng mũi tên đã có, không thêm.");
                        return CommandResult.Continue;
                    }

                    // The change count is what later triggers the batched undo entry and the
                    // restore on cancel.
                    _daDoi++;
                    ctx.Msg($"MLEADEREDIT: thêm mũi tên {_target.LeaderCount} — ({point.X:0.##}, {point.Y:0.##}).");
                    ctx.Redraw();
                    return CommandResult.Continue;

                case Step.RemoveLeader:
                    if (_target == null)
                        return CommandResult.Cancelled;

                    // The last arrow cannot be removed; at least one must remain.
                    if (_target.LeaderCount <= 1)
                    {
                        ctx.Msg("MLEADEREDIT: multileader chỉ còn một mũi tên, không bỏ được mũi tên cuối — dùng ERASE nếu muốn xoá cả ghi chú.");
                        return CommandResult.Continue;
                    }

                    // Removes the arrow nearest the click; a negative index is treated as none
                    // found, and the message shows idx + 1 as a one-based number.
                    var idx = _target.NearestLeaderIndex(point, out _);
                    if (idx < 0 || !_target.RemoveLeaderAt(idx))
                    {
                        ctx.Msg("MLEADEREDIT: không tìm ra mũi tên để bỏ.");
                        return CommandResult.Continue;
                    }

                    _daDoi++;
                    ctx.Msg($"MLEADEREDIT: bỏ mũi tên {idx + 1}, còn {_target.LeaderCount}.");
                    ctx.Redraw();
                    return CommandResult.Continue;

                case Step.Arrow:
                    if (_target == null)
                        return CommandResult.Cancelled;
                    // The arrow and landing steps hand off to the static Apply methods, whose
                    // result decides whether the command ends or asks again.
                    return ApplyArrow(ctx, _target, point);

                case Step.Landing:
                    if (_target == null)
                        return CommandResult.Cancelled;
                    return ApplyLanding(ctx, _target, point);

                default:
                    return CommandResult.Continue;
            }
        }

        public override CommandResult OnText(string text, CommandContext ctx)
        {
            // Typed input before a target exists, that is during Pick, is ignored.
            if (_target == null)
                return CommandResult.Continue;

            var raw = (text ?? "").Trim();
            // Empty input behaves like Enter, so in the Text step it keeps the current text.
            if (raw.Length == 0)
                return OnEnter(ctx);

            var token = raw.ToUpperInvariant();
            switch (_step)
            {
                // R in AddLeader switches to removal and A in RemoveLeader switches back to
                // adding; in AddLeader, A instead falls through below and selects the arrow-move
                // option.
                case Step.AddLeader when token is "R" or "REMOVE":
                    _step = Step.RemoveLeader;
                    Prompt = "Chỉ gần mũi tên cần bỏ hoặc [A=thêm mũi tên]:";
                    return CommandResult.Continue;

                case Step.RemoveLeader when token is "A" or "ADD":
                    _step = Step.AddLeader;
                    PromptThem();
                    return CommandResult.Continue;

                case Step.Text:
                    // The untrimmed text is passed on; ApplyText does its own trimming.
                    return ApplyText(ctx, _target, text);

                case Step.AddLeader:
                case Step.RemoveLeader:
                    break;

                default:
                    // Typed input is ignored in the Arrow and Landing steps, which wait for a
                    // point.
                    return CommandResult.Continue;
            }

            // T / A / L khi đang thêm/bỏ mũi tên = chế độ khác (TEXT, ARROW, LANDING).
            if (!TryParseOption(raw, out var opt, out var msg))
            {
                ctx.Msg(msg);
                return CommandResult.Continue;
            }
            // Before entering another mode, pending add/remove changes are committed as one undo
            // entry and the counter is reset, so a later cancel will not roll them back.
            if (_daDoi > 0 && _truoc != null)
            {
                ctx.PushGeometryUndo(_target, _truoc, _target.CloneEntity(), "MLEADEREDIT");
                _daDoi = 0;
            }
            return BeginOption(opt, ctx);
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter while picking ends the command as Cancelled.
            if (_step == Step.Pick)
                return CommandResult.Cancelled;

            if (_step == Step.Text && _target != null)
            {
                ctx.Msg("MLEADEREDIT Text: giữ nguyên.");
                ctx.Redraw();
                return CommandResult.Completed;
            }

            if ((_step == Step.AddLeader || _step == Step.RemoveLeader) && _target != null)
            {
                // Finishing add/remove pushes one undo entry from the BeginEdit clone to the
                // current state, but only when something changed.
                if (_daDoi > 0 && _truoc != null)
                    ctx.PushGeometryUndo(_target, _truoc, _target.CloneEntity(), "MLEADEREDIT");

                ctx.Msg($"MLEADEREDIT: xong — {_target.LeaderCount} mũi tên.");
                ctx.Redraw();
                return CommandResult.Completed;
            }

            // Enter does nothing in the Arrow and Landing steps; a point is still awaited.
            return CommandResult.Continue;
        }

        /// <summary>Huỷ giữa chừng: khôi phục shape — không để lại clone lệch.</summary>
        public override void OnCancel(CommandContext ctx)
        {
            // Only uncommitted add/remove changes are rolled back; once edits are pushed to undo,
            // _daDoi is 0 and they stay in place.
            if (_target != null && _truoc != null && _daDoi > 0)
            {
                EntityGeometry.CopyGeom(_truoc, _target);
                ctx.Redraw();
            }
            base.OnCancel(ctx);
        }

        /// <summary>Đúng một CadMLeader đang chọn; nhiều đối tượng → null.</summary>
        public static CadMLeader? GetPreselectedMLeader(IEnumerable<Entity> selected)
        {
            var list = selected.OfType<CadMLeader>().ToList();
            // Two or more selected multileaders give null, which sends the command to the Pick
            // step.
            return list.Count == 1 ? list[0] : null;
        }

        /// <summary>Các CadMLeader trong tập đang chọn.</summary>
        public static List<CadMLeader> GetSelectedMLeaders(CommandContext ctx) =>
            ctx.Document.SelectedEntities().OfType<CadMLeader>().ToList();

        /// <summary>
        /// Chọn entity gần điểm — chấp nhận CadMLeader,
        /// từ chối entity khác kèm thông báo.
        /// </summary>
        public static CadMLeader? TryPickMLeader(Vec2 point, CommandContext ctx, out bool rejected)
        {
            rejected = false;
            // Pick tolerance is 8 times ctx.Camera.Scale, the same factor MLEADERCOLLECT uses.
            var tol = ctx.Camera.Scale * 8.0;
            var ent = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
            if (ent == null)
                return null;

            if (ent is CadMLeader ml)
                return ml;

            ctx.Msg("MLEADEREDIT: chọn CadMLeader.");
            rejected = true;
            return null;
        }

        /// <summary>Chuyển chuỗi người dùng → EditOption; sai thì false + hint.</summary>
        public static bool TryParseOption(string input, out EditOption option, out string message)
        {
            // The outputs are assigned first so every path sets them; option is meaningless when
            // false is returned.
            option = EditOption.Text;
            message = "";
            // Matching ignores case and surrounding spaces, and accepts full words as well as
            // single-letter shortcuts.
            switch (input.Trim().ToUpperInvariant())
            {
                case "TEXT":
                case "NOIDUNG":
                case "T":
                    option = EditOption.Text;
                    return true;
                case "ARROW":
                case "MUITEN":
                case "A":
                    option = EditOption.Arrow;
                    return true;
                case "DIEM":
                case "LANDING":
                case "L":
                    option = EditOption.Landing;
                    return true;
                default:
                    message =
                        $"MLEADEREDIT: chỉ một điểm mũi tên, hoặc R (bỏ mũi tên) / T (chữ) / A (dời mũi tên) / L (dời landing).";
                    return false;
            }
        }

        /// <summary>
        /// Any value outside the three defined options gives "?".
        /// </summary>
        public static string OptionLabel(EditOption option) => option switch
        {
            EditOption.Text => "text",
            EditOption.Arrow => "mũi tên",
            EditOption.Landing => "landing",
            _ => "?",
        };

        public static CommandResult ApplyText(
            CommandContext ctx,
            CadMLeader ml,
            string? text)
        {
            var content = text?.Trim() ?? "";
            // The comparison is ordinal, so a change of case alone counts as a change; identical
            // text completes without an undo entry.
            if (string.Equals(ml.Text, content, StringComparison.Ordinal))
            {
                ctx.Msg("MLEADEREDIT Text: không đổi.");
                ctx.Redraw();
                return CommandResult.Completed;
            }

            var before = ml.CloneEntity();
            ml.Text = content;
            var after = ml.CloneEntity();
            ctx.PushGeometryUndo(ml, before, after, "MLEADEREDIT Text");
            ctx.Msg($"MLEADEREDIT Text: \"{content}\".");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult ApplyArrow(
            CommandContext ctx,
            CadMLeader ml,
            Vec2 newArrow)
        {
            // A point within 1e-6 of the current arrow completes with no change, while one within
            // 1e-9 of the landing keeps the step open for another click.
            if (Vec2.Distance(ml.ArrowPoint, newArrow) < 1e-6)
            {
                ctx.Msg("MLEADEREDIT Arrow: điểm trùng mũi tên hiện tại.");
                return CommandResult.Completed;
            }
            if (Vec2.Distance(newArrow, ml.LandingPoint) < 1e-9)
            {
                ctx.Msg("MLEADEREDIT: mũi tên và landing không được trùng.");
                return CommandResult.Continue;
            }

            // Cloning before and after the assignment makes the undo entry record exactly this one
            // move.
            var before = ml.CloneEntity();
            ml.ArrowPoint = newArrow;
            var after = ml.CloneEntity();
            ctx.PushGeometryUndo(ml, before, after, "MLEADEREDIT Arrow");
            ctx.Msg($"MLEADEREDIT Arrow — ({newArrow.X:0.##}, {newArrow.Y:0.##}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult ApplyLanding(
            CommandContext ctx,
            CadMLeader ml,
            Vec2 newLanding)
        {
            // The same checks as ApplyArrow with the roles swapped: an unchanged landing
            // completes, and a landing on the arrow point asks again.
            if (Vec2.Distance(ml.LandingPoint, newLanding) < 1e-6)
            {
                ctx.Msg("MLEADEREDIT Landing: điểm trùng landing hiện tại.");
                return CommandResult.Completed;
            }
            if (Vec2.Distance(ml.ArrowPoint, newLanding) < 1e-9)
            {
                ctx.Msg("MLEADEREDIT: mũi tên và landing không được trùng.");
                return CommandResult.Continue;
            }

            var before = ml.CloneEntity();
            ml.LandingPoint = newLanding;
            var after = ml.CloneEntity();
            ctx.PushGeometryUndo(ml, before, after, "MLEADEREDIT Landing");
            ctx.Msg($"MLEADEREDIT Landing — ({newLanding.X:0.##}, {newLanding.Y:0.##}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        private CommandResult BeginOption(EditOption option, CommandContext ctx)
        {
            switch (option)
            {
                case EditOption.Text:
                    _step = Step.Text;
                    // The current text is shown in the prompt; Enter or empty input then keeps it.
                    Prompt = "Nhập text mới <" + _target!.Text + ">:";
                    ctx.Msg("MLEADEREDIT Text — hiện tại \"" + _target.Text + "\".");
                    return CommandResult.Continue;

                case EditOption.Arrow:
                    _step = Step.Arrow;
                    Prompt = "Chỉ điểm mũi tên mới:";
                    ctx.Msg("MLEADEREDIT Arrow — chỉ vị trí mũi tên.");
                    return CommandResult.Continue;

                case EditOption.Landing:
                    _step = Step.Landing;
                    Prompt = "Chỉ điểm landing / text mới:";
                    ctx.Msg("MLEADEREDIT Landing — chỉ vị trí landing.");
                    return CommandResult.Continue;

                default:
                    return CommandResult.Continue;
            }
        }

        private void PromptThem() =>
            Prompt =
                "Chỉ điểm mũi tên thêm hoặc [R=bỏ mũi tên/T=chữ/A=dời mũi tên/L=dời landing]:";

        private void BeginEdit(CadMLeader ml, CommandContext ctx)
        {
            _target = ml;
            // The snapshot is taken before any add or remove, so undo and cancel both return to
            // this state.
            _truoc = ml.CloneEntity();
            _daDoi = 0;
            // Editing always begins in add-arrow mode.
            _step = Step.AddLeader;
            PromptThem();
            ctx.Msg(
                $"MLEADEREDIT — \"{ml.Text}\", đang có {ml.LeaderCount} mũi tên.");
        }
    }
}
