/*
 * Runs the CHPROP command as a small state machine that moves from Select to Property to Value,
 * then back to Property after each successful change, so one run can change several properties in
 * turn. At the Value step the input goes to a static Apply method. Each such method rereads the
 * current selection and checks the input. It then changes the entities and pushes one LambdaUndo
 * that holds their earlier values. Bad input returns Continue so the same prompt stays open. An
 * empty selection returns Cancelled, which ends the command. The field _daDoi decides whether the
 * final Enter reports Completed or Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CHPROP</c> — chọn đối tượng, rồi hỏi <b>sửa thuộc tính nào</b>: lớp, màu, kiểu nét, bề rộng
/// nét hoặc độ trong suốt.
///
/// Luồng: chọn (và bấm <c>Enter</c> khi xong nếu cần) → hỏi kiểu &lt;LA/C/LT/LW/TR&gt;
/// (<c>Enter</c> kết thúc) → hỏi giá trị của kiểu đó → áp → lặp.
/// </summary>
public sealed class ChPropCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override string Name => "CHPROP";

    private const string PromptThuocTinh =
        "Thuộc tính [C=màu/LA=lớp/LT=kiểu nét/LW=bề rộng nét/TR=trong suốt] <Enter=xong>:";

    /// <summary>
    /// The steps go in this order: Select only when nothing is preselected, then Property, then
    /// Value, which loops back to Property after a change is applied.
    /// </summary>
    private enum Step { Select, Property, Value }

    private Step _step;
    /// <summary>
    /// Set only while waiting at the Value step. It is reset to null after each successful apply.
    /// </summary>
    private ChPropKind? _kind;
    /// <summary>
    /// Counts the properties applied in this run. For example, changing colour and then layer
    /// leaves it at 2.
    /// </summary>
    private int _daDoi;

    public override void Start(CommandContext ctx)
    {
        _kind = null;
        _daDoi = 0;
        // With a preselection the Select step is skipped, and the first prompt asks which property
        // to change.
        if (ctx.Document.SelectedEntities().Any())
        {
            _step = Step.Property;
            Prompt = PromptThuocTinh;
            ExpectsSelection = false;
        }
        else
        {
            _step = Step.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }
        ctx.Msg("CHPROP — đổi thuộc tính cho tập chọn");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // Pressing Enter at Select with nothing chosen ends the command, because none of
                // the later steps could act.
                if (!ctx.Document.SelectedEntities().Any())
                {
                    ctx.Msg("CHPROP: chọn ít nhất một đối tượng.");
                    return CommandResult.Cancelled;
                }
                _step = Step.Property;
                Prompt = PromptThuocTinh;
                ExpectsSelection = false;
                return CommandResult.Continue;

            case Step.Property:
                // Enter at the property prompt ends the command. With _daDoi at 2 the result is
                // Completed. When Enter comes before any change, the result is Cancelled and this
                // command has pushed no undo entries.
                return _daDoi > 0 ? CommandResult.Completed : CommandResult.Cancelled;

            // This covers the Value step. Enter here does not cancel and only repeats the request
            // for a value.
            default:
                ctx.Msg("CHPROP: nhập giá trị.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank or whitespace text is handled as Enter, so an empty value is never passed to an
        // Apply method.
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        if (_step == Step.Property)
        {
            if (!TryParseKind(trimmed, out var kind))
            {
                ctx.Msg("CHPROP: nhập C (màu), LA (lớp), LT (kiểu nét), LW (bề rộng nét), TR (trong suốt), hoặc Enter để xong.");
                return CommandResult.Continue;
            }
            _kind = kind;
            _step = Step.Value;
            // The flag is on only for lineweight and transparency, which take numbers. The other
            // three kinds take names.
            ExpectsNumericText = kind is ChPropKind.Lineweight or ChPropKind.Transparency;
            Prompt = kind switch
            {
                ChPropKind.Layer       => "Tên layer:",
                ChPropKind.Color       => "Màu (chỉ số ACI hoặc tên):",
                ChPropKind.Linetype    => "Tên kiểu nét:",
                ChPropKind.Lineweight  => "Bề rộng nét (mm):",
                _                      => "Độ trong suốt (0–90 %):",
            };
            return CommandResult.Continue;
        }

        if (_step == Step.Value)
        {
            // This guard is for a Value step reached with no kind stored. It ends the command
            // instead of guessing a kind.
            if (_kind is null)
                return CommandResult.Cancelled;
            var result = _kind.Value switch
            {
                ChPropKind.Layer       => ApplyLayer(ctx, trimmed),
                ChPropKind.Color       => ApplyColor(ctx, trimmed),
                ChPropKind.Linetype    => ApplyLinetype(ctx, trimmed),
                ChPropKind.Lineweight  => ApplyLineweight(ctx, trimmed),
                _                      => ApplyTransparency(ctx, trimmed),
            };
            // Cancelled from an Apply method means the selection became empty, so the whole
            // command stops. Continue means the value was rejected, and the Value step stays for
            // another try.
            if (result == CommandResult.Cancelled)
                return result;
            // Only a completed apply returns to the property prompt. A rejected value keeps _kind
            // and the current prompt.
            if (result == CommandResult.Completed)
            {
                _daDoi++;
                _kind = null;
                _step = Step.Property;
                ExpectsNumericText = false;
                Prompt = PromptThuocTinh;
            }
            return CommandResult.Continue;
        }

        // Text typed during the Select step is ignored, and selection continues.
        return CommandResult.Continue;
    }

    // ── Phân tích và áp thuộc tính ──────────────────────────────────────────────

    /// <summary>Nhập gì lúc hỏi thuộc tính → kiểu. Nhận bộ viết tắt <c>LA/C/LT/LW/TR</c> và cả
    /// tên đầy đủ của thuộc tính.</summary>
    public static bool TryParseKind(string input, out ChPropKind kind)
    {
        // The out parameter must be assigned on every path. Its value is meaningful only when the
        // method returns true.
        kind = ChPropKind.Layer;
        switch (input.Trim().ToUpperInvariant())
        {
            // A bare "L" means layer, not linetype, because linetype needs "LT". For example, "lt"
            // becomes "LT" after upper-casing and maps to Linetype.
            case "LA": case "LAYER": case "LAY": case "L":
                kind = ChPropKind.Layer;
                return true;
            case "COLOR": case "COL": case "C":
                kind = ChPropKind.Color;
                return true;
            case "LT": case "LTYPE": case "LINETYPE":
                kind = ChPropKind.Linetype;
                return true;
            case "LW": case "LWEIGHT": case "LINEWEIGHT":
                kind = ChPropKind.Lineweight;
                return true;
            case "TR": case "TRANSPARENCY":
                kind = ChPropKind.Transparency;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Đổi layer cho tập chọn.</summary>
    public static CommandResult ApplyLayer(CommandContext ctx, string layerName)
    {
        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHPROP: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }
        return ApplyLayerToEntities(ctx, entities, layerName);
    }

    /// <summary>Đổi màu (ACI 0–256, 0=ByBlock, 256=ByLayer). Nhận cả chỉ số và <b>tên màu</b>
    /// (xem <see cref="AciColor"/>).</summary>
    public static CommandResult ApplyColor(CommandContext ctx, string colorText)
    {
        // A colour name is tried first. If that fails, the text must be a whole number from 0 to
        // 256, and the int parse overwrites colorIndex. For example, "300" fails both checks,
        // shows the message and keeps the Value step.
        if (!AciColor.TryParse(colorText, out var colorIndex, out _) &&
            !(int.TryParse(colorText.Trim(), out colorIndex) && colorIndex >= 0 && colorIndex <= 256))
        {
            ctx.Msg("CHPROP: màu không hợp lệ — chỉ số 0–256 hoặc tên màu.");
            return CommandResult.Continue;
        }

        // The selection is checked only after the value passes. A bad value therefore gets a retry
        // message even when nothing is selected.
        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHPROP: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }
        return ApplyColorToEntities(ctx, entities, colorIndex);
    }

    /// <summary>Đổi kiểu nét — tái dùng <see cref="LinetypeCommand.AssignToEntities"/>.</summary>
    public static CommandResult ApplyLinetype(CommandContext ctx, string linetypeName)
    {
        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHPROP: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }
        return LinetypeCommand.AssignToEntities(ctx, entities, linetypeName.Trim());
    }

    /// <summary>Đổi bề rộng nét (mm) — tái dùng <see cref="LweightCommand.AssignToEntities"/>.</summary>
    public static CommandResult ApplyLineweight(CommandContext ctx, string text)
    {
        // Negative widths are rejected here. A width of zero is accepted and passed on to
        // LweightCommand.
        if (!NumberInput.TryParse(text, out var value) || value < 0)
        {
            ctx.Msg("CHPROP: bề rộng nét phải là số ≥ 0 (mm).");
            return CommandResult.Continue;
        }

        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("CHPROP: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }
        return LweightCommand.AssignToEntities(ctx, entities, value);
    }

    /// <summary>Đổi trong suốt — tái dùng <see cref="TransparencyCommand.AssignKindToEntities"/> khi
    /// nhà thiết kế gõ ra một <u>kiểu</u>, hoặc <see cref="TransparencyCommand.TryParsePercent"/>
    /// khi gõ ra một con <u>số</u>.</summary>
    public static CommandResult ApplyTransparency(CommandContext ctx, string text)
    {
        // A transparency keyword is checked before a percentage. Text that matches a kind never
        // reaches TryParsePercent.
        if (TransparencyCommand.TryParseKind(text, out var value))
        {
            // Áp kiểu trên cả tập chọn — nhiều đối tượng một lệnh, một lần Undo.
            var entCho = ctx.Document.SelectedEntities().ToList();
            if (entCho.Count == 0)
            {
                ctx.Msg("CHPROP: không có đối tượng được chọn.");
                return CommandResult.Cancelled;
            }
            return TransparencyCommand.AssignKindToEntities(ctx, entCho, value);
        }
        if (!TransparencyCommand.TryParsePercent(text, out var percent, out var error))
        {
            // When the parser gives no error text, a general message is shown instead.
            ctx.Msg($"CHPROP: {error ?? "độ trong suốt không hợp lệ."}");
            return CommandResult.Continue;
        }

        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0)
        {
            ctx.Msg("CHPROP: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        // Giữ cả giá trị số và kiểu cũ để hoàn tác.
        var before = sel.Select(e => (e, e.Transparency, e.TransparencyMode)).ToList();
        foreach (var e in sel)
            EntityTransparency.GanSo(e, percent);
        // Redo applies the same percent to the captured list sel, not to whatever is selected when
        // redo runs.
        ctx.Undo.Push(new LambdaUndo("CHPROP",
            undo: () => { foreach (var (e, t, mode) in before) { e.Transparency = t; e.TransparencyMode = mode; } ctx.Redraw(); },
            redo: () => { foreach (var e in sel) EntityTransparency.GanSo(e, percent); ctx.Redraw(); }));
        ctx.Msg($"CHPROP: {sel.Count} đối tượng → trong suốt {percent}%.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // ── Lõi dùng chung ──────────────────────────────────────────────────────────

    /// <summary>Thân của <see cref="ApplyLayer"/>, nhận thẳng danh sách thay vì đọc từ tài liệu.</summary>
    internal static CommandResult ApplyLayerToEntities(
        CommandContext ctx, IReadOnlyList<Entity> entities, string layerName)
    {
        // Tra tên không phân biệt hoa thường, không tự tạo lớp.
        var layer = ctx.Document.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, (layerName ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        // The lookup ignores case and never creates a layer. A missing name returns Continue, so
        // the user can type another name without leaving the command.
        if (layer == null)
        {
            ctx.Msg($"CHPROP: không có layer '{layerName}' — tạo lớp bằng -LAYER (N) trước.");
            return CommandResult.Continue;
        }
        // The stored spelling is used from here on. For example, typing "walls" for a layer named
        // "Walls" applies, and redoes, "Walls".
        layerName = layer.Name; // gán dưới tên chính tắc

        // The earlier LayerId of each entity is captured before the change, so undo can restore
        // mixed layers one by one.
        var before = entities.Select(e => (e, e.LayerId)).ToList();
        EntityProperties.SetLayerByName(ctx.Document, entities, layerName);
        ctx.Undo.Push(new LambdaUndo("CHPROP",
            undo: () => { foreach (var (e, id) in before) e.LayerId = id; ctx.Redraw(); },
            redo: () => { EntityProperties.SetLayerByName(ctx.Document, entities, layerName); ctx.Redraw(); }));
        ctx.Msg($"CHPROP: {entities.Count} đối tượng → layer '{layer.Name}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Thân của <see cref="ApplyColor"/>, nhận thẳng danh sách thay vì đọc từ tài liệu.</summary>
    internal static CommandResult ApplyColorToEntities(
        CommandContext ctx, IReadOnlyList<Entity> entities, int colorIndex)
    {
        // The earlier colour indexes are captured before SetColorByIndex runs, so undo can give
        // each entity back its own colour, whether by-layer or explicit.
        var before = entities.Select(e => (e, e.ColorIndex)).ToList();
        EntityProperties.SetColorByIndex(ctx.Document, entities, colorIndex);
        // Redo calls SetColorByIndex again on the same entity list with the same index, and undo
        // writes the saved indexes back directly.
        ctx.Undo.Push(new LambdaUndo("CHPROP",
            undo: () => { foreach (var (e, c) in before) e.ColorIndex = c; ctx.Redraw(); },
            redo: () => { EntityProperties.SetColorByIndex(ctx.Document, entities, colorIndex); ctx.Redraw(); }));
        ctx.Msg($"CHPROP: {entities.Count} đối tượng → màu {colorIndex}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
