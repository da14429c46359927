/*
 * UNDO reads either a step count or a keyword at its first prompt. Most keywords act on ctx.Undo
 * at once: mark, back to mark, begin group, end group, or undo N steps. Control and Auto instead
 * open sub-prompts, tracked in _buoc, whose answers are written to ctx.Undo. Enter or blank input
 * at any prompt takes the bracketed default through OnEnter. REDO does all its work in Start: it
 * redoes at most one step, redraws, and releases itself through ctx.Commands.
 */
using System;
using System.Linq;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UNDO [số bước] [Auto Control Begin End Mark Back] — lùi một hay nhiều bước.
/// </summary>
public sealed class UndoCommand : CadCommandBase
{
    private enum Buoc { SoBuoc, MucDieuKhien, TuGom, GopThuPhong, GopLop }

    /// <summary>
    /// Start resets this to SoBuoc. The Auto and Control branches in OnText move it on, and the
    /// Control sub-prompt can move it again to GopThuPhong or GopLop.
    /// </summary>
    private Buoc _buoc;

    public override string Name => "UNDO";

    public override void Start(CommandContext ctx)
    {
        _buoc = Buoc.SoBuoc;
        // True only at the first prompt, where a step count may be typed. The Auto and Control
        // branches set it false when they leave for their keyword-only prompts.
        ExpectsNumericText = true;
        Prompt = "Số bước cần lùi hoặc [A=tự gom/C=điều khiển/BE=mở nhóm/E=đóng nhóm/M=đánh dấu/B=lùi về dấu] <1>:";
    }

    /// <summary>
    /// Enter takes the default shown in brackets for whichever prompt is active: full undo for
    /// Control, the current value for the toggles, one step otherwise.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => _buoc switch
    {
        Buoc.MucDieuKhien => DatMuc(MucHoanTac.Tat_ca, ctx),
        Buoc.TuGom => DatTuGom(ctx.Undo.TuGomTheoMuc, ctx),
        Buoc.GopThuPhong => DatGopThuPhong(ctx.Undo.GopThuPhongVaRe, ctx),
        Buoc.GopLop => DatGopLop(ctx.Undo.GopHopThoaiLop, ctx),
        _ => Lui(1, ctx)
    };

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so null or whitespace-only input behaves exactly like pressing
        // Enter.
        var s = (text ?? "").Trim();
        if (s.Length == 0) return OnEnter(ctx);

        // Once a sub-prompt is active, all text goes to TraLoiBuocCon, so the top-level keywords
        // and step counts are no longer recognised.
        if (_buoc != Buoc.SoBuoc) return TraLoiBuocCon(s, ctx);

        // Khop compares whole strings, so the order of these checks does not matter. For example,
        // "BE" never reaches the "B"/"BACK" branch.
        if (Khop(s, "A", "AUTO"))
        {
            _buoc = Buoc.TuGom;
            ExpectsNumericText = false;
            Prompt = "Tự gom theo mục trình đơn [ON/OFF] <" + (ctx.Undo.TuGomTheoMuc ? "ON" : "OFF") + ">:";
            return CommandResult.Continue;
        }
        if (Khop(s, "C", "CONTROL"))
        {
            _buoc = Buoc.MucDieuKhien;
            ExpectsNumericText = false;
            Prompt = "Mức điều khiển [A=tất cả/N=không/O=một/CO=gộp thu phóng/L=gộp hộp thoại lớp] <A>:";
            return CommandResult.Continue;
        }
        if (Khop(s, "M", "MARK"))
        {
            ctx.Undo.DatDauMoc();
            ctx.Msg("UNDO: đã đặt dấu.");
            return CommandResult.Completed;
        }
        if (Khop(s, "B", "BACK"))
        {
            // A negative result means no mark exists. Otherwise it is the number of steps undone,
            // and only then is the view redrawn.
            var lui = ctx.Undo.LuiVeDauMoc();
            if (lui < 0) ctx.Msg("UNDO: chưa đặt dấu nào — không lùi gì cả.");
            else
            {
                ctx.Msg($"UNDO: đã lùi {lui} bước về dấu.");
                ctx.Redraw();
            }
            return CommandResult.Completed;
        }
        if (Khop(s, "BE", "BEGIN"))
        {
            ctx.Undo.BeginGroup();
            ctx.Msg("UNDO: mở nhóm — các bước tiếp theo gộp thành một.");
            return CommandResult.Completed;
        }
        if (Khop(s, "E", "END"))
        {
            ctx.Undo.EndGroup("UNDO");
            ctx.Msg("UNDO: đã đóng nhóm.");
            return CommandResult.Completed;
        }

        // Unparseable input or values below 1 keep the command waiting with a hint instead of
        // ending it.
        if (!Geometry.NumberInput.TryParse(s, out var so) || so < 1)
        {
            ctx.Msg("UNDO: nhập số bước ≥ 1, hoặc A / C / BE / E / M / B.");
            return CommandResult.Continue;
        }
        // The count is rounded, so 2.6 undoes 3 steps and 1.2 undoes 1.
        return Lui((int)Math.Round(so), ctx);
    }

    private CommandResult TraLoiBuocCon(string s, CommandContext ctx)
    {
        switch (_buoc)
        {
            case Buoc.MucDieuKhien:
                // CO and L do not complete the command. They switch _buoc to a Y/N prompt that
                // shows the current setting as its default.
                if (Khop(s, "CO", "COMBINE"))
                {
                    _buoc = Buoc.GopThuPhong;
                    Prompt = "Gộp thu phóng và rê hình? [Y/N] <" + (ctx.Undo.GopThuPhongVaRe ? "Y" : "N") + ">:";
                    return CommandResult.Continue;
                }
                if (Khop(s, "L", "LAYER"))
                {
                    _buoc = Buoc.GopLop;
                    Prompt = "Gộp thay đổi trong hộp thoại lớp? [Y/N] <" + (ctx.Undo.GopHopThoaiLop ? "Y" : "N") + ">:";
                    return CommandResult.Continue;
                }
                if (Khop(s, "A", "ALL")) return DatMuc(MucHoanTac.Tat_ca, ctx);
                if (Khop(s, "N", "NONE")) return DatMuc(MucHoanTac.Khong, ctx);
                if (Khop(s, "O", "ONE")) return DatMuc(MucHoanTac.Mot, ctx);
                ctx.Msg("UNDO Control: nhập A / N / O / CO / L.");
                return CommandResult.Continue;

            case Buoc.TuGom:
                if (LaBat(s, out var bat)) return DatTuGom(bat, ctx);
                ctx.Msg("UNDO Auto: nhập ON hoặc OFF.");
                return CommandResult.Continue;

            case Buoc.GopThuPhong:
                if (LaCo(s, out var co)) return DatGopThuPhong(co, ctx);
                ctx.Msg("UNDO Combine: nhập Y hoặc N.");
                return CommandResult.Continue;

            case Buoc.GopLop:
                if (LaCo(s, out var co2)) return DatGopLop(co2, ctx);
                ctx.Msg("UNDO Layer: nhập Y hoặc N.");
                return CommandResult.Continue;
        }
        // Reached only when _buoc is SoBuoc, which OnText never routes here.
        return CommandResult.Continue;
    }

    private static CommandResult DatMuc(MucHoanTac muc, CommandContext ctx)
    {
        ctx.Undo.DatMuc(muc);
        // Any level other than Khong or Mot is reported as full undo.
        ctx.Msg(muc switch
        {
            MucHoanTac.Khong => "UNDO Control: tắt hoàn tác, đã xoá những gì đã ghi.",
            MucHoanTac.Mot => "UNDO Control: chỉ giữ một bước hoàn tác.",
            _ => "UNDO Control: hoàn tác đầy đủ."
        });
        return CommandResult.Completed;
    }

    private static CommandResult DatTuGom(bool bat, CommandContext ctx)
    {
        ctx.Undo.TuGomTheoMuc = bat;
        ctx.Msg("UNDO Auto: " + (bat ? "ON" : "OFF") + ".");
        return CommandResult.Completed;
    }

    private static CommandResult DatGopThuPhong(bool co, CommandContext ctx)
    {
        ctx.Undo.GopThuPhongVaRe = co;
        ctx.Msg("UNDO Combine: gộp thu phóng và rê hình = " + (co ? "có" : "không") + ".");
        return CommandResult.Completed;
    }

    private static CommandResult DatGopLop(bool co, CommandContext ctx)
    {
        ctx.Undo.GopHopThoaiLop = co;
        ctx.Msg("UNDO Layer: gộp hộp thoại lớp = " + (co ? "có" : "không") + ".");
        return CommandResult.Completed;
    }

    private static bool LaBat(string s, out bool bat)
    {
        // The return value says whether the input was ON or OFF at all. The out value is true only
        // for ON.
        bat = Khop(s, "ON");
        return bat || Khop(s, "OFF");
    }

    private static bool LaCo(string s, out bool co)
    {
        co = Khop(s, "Y", "YES");
        return co || Khop(s, "N", "NO");
    }

    private static CommandResult Lui(int soBuoc, CommandContext ctx)
    {
        // With undo turned off, nothing is undone and no redraw happens.
        if (ctx.Undo.Muc == MucHoanTac.Khong)
        {
            ctx.Msg("Hoàn tác đang tắt — dùng UNDO Control All để bật lại.");
            return CommandResult.Completed;
        }
        var da = 0;
        // Stops early once CanUndo is false. For example, asking for 5 steps with 2 recorded
        // undoes 2 and reports 2.
        while (da < soBuoc && ctx.Undo.CanUndo)
        {
            ctx.Undo.Undo();
            da++;
        }
        if (da == 0) ctx.Msg("Không còn gì để Undo.");
        else ctx.Msg($"UNDO: đã lùi {da} bước.");
        // The view is redrawn even when nothing was undone.
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Matching is on the whole string and ignores case: "auto" matches AUTO, but "AU" matches
    /// nothing.
    /// </summary>
    private static bool Khop(string s, params string[] chu) =>
        chu.Any(c => string.Equals(s, c, StringComparison.OrdinalIgnoreCase));
}

/// <summary>REDO — làm lại một bước vừa lùi.</summary>
public sealed class RedoCommand : CadCommandBase
{
    public override string Name => "REDO";

    public override void Start(CommandContext ctx)
    {
        // Only one step is redone per REDO.
        if (ctx.Undo.CanRedo) ctx.Undo.Redo();
        else ctx.Msg("Không còn gì để Redo.");
        ctx.Redraw();
        // The command ends itself here because it asks for no input. With no command manager,
        // nothing is released, and a later Enter still completes through OnEnter.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
