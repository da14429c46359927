/*
 * Edits either the attribute values of a block reference or the default value and prompt of a
 * picked attribute definition. For a block reference, BatDauSua refuses references on locked
 * layers. It then either hands the attribute list to an optional dialog callback or prompts for
 * each entry whose Hang flag is false, one at a time. The answers are gathered and written in a
 * single ThuocTinhBanChen.ApDung call. An attribute definition is reached only when no block
 * reference is hit and the last hit is a CadAttributeDef; the steps then go DefaultValue, then
 * Prompt, then ApplyEdit. Start resets all per-run state, and a single preselected, editable block
 * reference skips the pick step entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

// EATTEDIT — edit the attribute values of a block reference, or the default value / prompt of a
// picked CadAttributeDef (ATTDEF). Editing an attribute definition mutates it in place and pushes a
// paired geometry undo record.

public sealed class EatteditCommand : CadCommandBase
{
    /// <summary>
    /// Pick leads either to DefaultValue and then Prompt (attribute definition path) or to
    /// GiaTriBanChen (block reference path); the step decides how OnText and OnEnter behave.
    /// </summary>
    private enum Step { Pick, DefaultValue, Prompt, GiaTriBanChen }

    // Nhánh sửa thuộc tính bản chèn: hỏi từng giá trị, Enter giữ nguyên giá trị đang có.
    private Step _step = Step.Pick;
    private string _newDefault = "";
    private CadAttributeDef? _target;
    private CadBlockReference? _banChen;
    /// <summary>
    /// _canHoi holds the entries still to be asked about, and _i is the index of the one currently
    /// prompted.
    /// </summary>
    private readonly List<DongThuocTinh> _canHoi = new();
    /// <summary>
    /// One entry is added for each typed answer. Enter adds nothing, so only tags that were
    /// answered are passed to ApDung.
    /// </summary>
    private readonly List<SuaMotThuocTinh> _thayDoi = new();
    private int _i;

    public override string Name => "EATTEDIT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Pick;
        _target = null;
        _newDefault = "";
        _banChen = null;
        _canHoi.Clear();
        _thayDoi.Clear();
        _i = 0;
        ExpectsFreeText = false;
        Prompt = "Chọn bản chèn có thuộc tính:";
        // Locked entities are included so that a preselected reference on a locked layer reaches
        // BatDauSua, which reports the lock.
        var sel = ctx.Document.SelectedEntitiesIncludingLocked().ToList();
        if (sel.Count == 1
            && sel[0] is CadBlockReference pre
            && ThuocTinhBanChen.CoThuocTinhSuaDuoc(ctx.Document, pre))
        {
            ctx.Document.ClearSelection();
            // Start cannot return a result, so when BatDauSua finishes at once (dialog, locked
            // layer, nothing editable), the active command is released here. dangHoiChon false
            // makes the locked case return Completed.
            if (BatDauSua(pre, ctx, dangHoiChon: false) != CommandResult.Continue)
                ctx.Commands?.ReleaseActive();
            return;
        }
        ctx.Msg("EATTEDIT — sửa thuộc tính của một bản chèn.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // The pick tolerance is the larger of Camera.Scale × 8 and ImpliedSelect.PickTol. For
        // example, a scale of 0.5 gives 4.0, and if PickTol returns 6, then 6 is used.
        var viewPx = Math.Max(ctx.Camera.Scale * 8.0,
            ImpliedSelect.PickTol(ctx));
        var hits = SelectionService.PickEntities(ctx.Document, point, viewPx, ctx.Settings,
            false, true,
            false);
        // A block reference anywhere in the hits wins, and the last one is taken; an attribute
        // definition is used only when it is the very last hit and no reference was hit.
        var br = hits.OfType<CadBlockReference>().LastOrDefault();
        if (br == null && hits.LastOrDefault() is CadAttributeDef recPick)
        {
            _target = recPick;
            _step = Step.DefaultValue;
            _newDefault = "";
            ExpectsFreeText = true;
            Prompt = "Nhập giá trị mặc định mới (Enter = trống):";
            ctx.Msg($"EATTEDIT — tag {recPick.Tag}, default \"{recPick.DisplayText}\", prompt \"{recPick.Prompt}\".");
            return CommandResult.Continue;
        }

        if (br == null)
        {
            ctx.Msg(hits.Count == 0
                ? "EATTEDIT: không trúng vật nào — bấm vào một bản chèn có thuộc tính."
                : "EATTEDIT: vật vừa chọn không phải bản chèn — bấm vào một bản chèn có thuộc tính.");
            return CommandResult.Continue;
        }

        // Same editability test as the preselection path in Start, so both entry points reject the
        // same references.
        if (!ThuocTinhBanChen.CoThuocTinhSuaDuoc(ctx.Document, br))
        {
            ctx.Msg($"EATTEDIT: bản chèn '{br.BlockName}' không có thuộc tính nào sửa được.");
            return CommandResult.Continue;
        }

        return BatDauSua(br, ctx, dangHoiChon: true);
    }

    private CommandResult BatDauSua(CadBlockReference br, CommandContext ctx, bool dangHoiChon)
    {
        if (ThuocTinhBanChen.NamTrenLopKhoa(ctx.Document, br, out var lopKhoa))
        {
            ctx.Msg($"EATTEDIT: bản chèn '{br.BlockName}' nằm trên lớp '{lopKhoa}' đang khoá — mở khoá lớp rồi sửa lại.");
            // During interactive picking the command continues so another reference can be chosen;
            // from preselection there is no pick prompt to return to, so it completes.
            return dangHoiChon ? CommandResult.Continue : CommandResult.Completed;
        }

        var ds = ThuocTinhBanChen.DocDanhSach(ctx.Document, br);

        // FILEDIA bật và có hộp thoại thì sửa trong hộp thoại; huỷ → giữ nguyên, sửa → ghi một lần.
        var hop = ctx.HopThoaiSuaThuocTinh;
        // The dialog is used only when the callback exists and FileDia is on. A null return means
        // cancel and nothing is written; otherwise the changes are applied at once and no prompts
        // follow.
        if (hop != null && ctx.Settings.FileDia)
        {
            var thayDoi = hop(br, ds);
            if (thayDoi == null)
            {
                ctx.Msg("EATTEDIT: đã huỷ — bản chèn giữ nguyên.");
                return CommandResult.Completed;
            }
            ThuocTinhBanChen.ApDung(ctx, br, thayDoi, "EATTEDIT");
            return CommandResult.Completed;
        }

        _banChen = br;
        _canHoi.Clear();
        // Entries whose Hang flag is true are never prompted.
        _canHoi.AddRange(ds.Where(d => !d.Hang));
        _thayDoi.Clear();
        _i = 0;
        // Returning Completed here avoids calling HoiGiaTri, which indexes _canHoi[_i] and needs
        // at least one entry.
        if (_canHoi.Count == 0)
        {
            ctx.Msg($"EATTEDIT: bản chèn '{br.BlockName}' chỉ có thuộc tính hằng — không có gì để sửa.");
            return CommandResult.Completed;
        }

        _step = Step.GiaTriBanChen;
        ctx.Msg($"EATTEDIT — bản chèn '{br.BlockName}', {_canHoi.Count} thuộc tính sửa được (Enter = giữ nguyên).");
        HoiGiaTri();
        return CommandResult.Continue;
    }

    private void HoiGiaTri()
    {
        var d = _canHoi[_i];
        ExpectsFreeText = true;
        // The current value is shown in the brackets; pressing Enter keeps it by adding nothing to
        // _thayDoi.
        Prompt = $"Giá trị cho {d.Tag} <{d.GiaTri}>:";
    }

    private CommandResult SangThuocTinhKe(CommandContext ctx)
    {
        // When the last entry has been answered, the collected changes are applied in a single
        // ApDung call, even if every answer was Enter.
        _i++;
        if (_i < _canHoi.Count)
        {
            HoiGiaTri();
            return CommandResult.Continue;
        }

        ExpectsFreeText = false;
        if (_banChen != null)
            ThuocTinhBanChen.ApDung(ctx, _banChen, _thayDoi, "EATTEDIT");
        return CommandResult.Completed;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step == Step.GiaTriBanChen)
        {
            // Any typed text, even text equal to the current value, is recorded as a change; null
            // is stored as an empty string.
            _thayDoi.Add(new SuaMotThuocTinh { Tag = _canHoi[_i].Tag, GiaTri = text ?? "" });
            return SangThuocTinhKe(ctx);
        }

        // Outside the attribute-definition path there is no _target, so text is ignored.
        if (_target == null)
            return CommandResult.Continue;

        return _step switch
        {
            Step.DefaultValue => OnDefaultValue(text, ctx),
            Step.Prompt => OnPrompt(text, ctx),
            _ => CommandResult.Continue
        };
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.GiaTriBanChen)
            return SangThuocTinhKe(ctx);
        // Enter at the default-value step sets an empty default, the same as typing nothing, and
        // moves on to the prompt step.
        if (_step == Step.DefaultValue)
        {
            _newDefault = "";
            _step = Step.Prompt;
            Prompt = "Nhập prompt mới (Enter = giữ nguyên):";
            return CommandResult.Continue;
        }

        // Enter at the prompt step applies the new default and keeps the existing prompt.
        if (_step == Step.Prompt && _target != null)
            return ApplyEdit(ctx, _target, newDefaultValue: _newDefault, keepPrompt: true);

        // Enter while picking cancels the command; at any other step it is ignored.
        return _step == Step.Pick ? CommandResult.Cancelled : CommandResult.Continue;
    }

    private CommandResult OnDefaultValue(string text, CommandContext ctx)
    {
        // The text is stored untrimmed and is applied only after the prompt step.
        _newDefault = text;
        _step = Step.Prompt;
        Prompt = "Nhập prompt mới (Enter = giữ nguyên):";
        return CommandResult.Continue;
    }

    private CommandResult OnPrompt(string text, CommandContext ctx) => _target == null
        ? CommandResult.Cancelled
        : ApplyEdit(ctx, _target, newDefaultValue: _newDefault, keepPrompt: false, newPrompt: text);

    /// <summary>
    /// A single pick with tolerance Camera.Scale × 8 and no PickTol. A miss returns null with
    /// rejected false; hitting something other than an attribute definition prints a message and
    /// sets rejected true.
    /// </summary>
    public static CadAttributeDef? TryPickAttdef(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        var doc = ctx.Document;
        var settings = ctx.Settings;
        var viewPixels = ctx.Camera.Scale * 8.0;
        var e = SelectionService.PickEntity(doc, point, viewPixels, settings,
            false, false,
            false);
        if (e == null)
            return null;

        if (e is CadAttributeDef ad)
            return ad;

        ctx.Msg("EATTEDIT: chọn CadAttributeDef (ATTDEF).");
        rejected = true;
        return null;
    }

    public static CommandResult ApplyEdit(
        CommandContext ctx,
        CadAttributeDef attdef,
        string? newDefaultValue,
        bool keepPrompt,
        string? newPrompt = null)
    {
        // The before clone must be taken before the mutation below so that the undo record holds
        // the state before the edit; the after clone is taken once both fields are set.
        var before = (CadAttributeDef)attdef.CloneEntity();

        // DefaultValue is always overwritten, even with null or an empty string; the prompt
        // changes only when keepPrompt is false, with null becoming an empty string.
        attdef.DefaultValue = newDefaultValue;
        if (!keepPrompt)
            attdef.Prompt = newPrompt ?? "";

        var after = (CadAttributeDef)attdef.CloneEntity();
        ctx.PushGeometryUndo(attdef, before, after, "EATTEDIT");
        ctx.Msg($"EATTEDIT — tag {attdef.Tag}, hiển thị \"{attdef.DisplayText}\", prompt \"{attdef.Prompt}\".");
        return CommandResult.Completed;
    }
}
