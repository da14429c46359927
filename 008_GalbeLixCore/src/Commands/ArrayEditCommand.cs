using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ARRAYEDIT — sửa mảng (array) liên kết.
///
/// Bắt đầu bằng một click chọn đối tượng (hoặc dùng đối tượng đã chọn sẵn) để mở phiên sửa.
/// Với mảng chữ nhật (<see cref="CadArray"/>, rows×cols): sửa số hàng/cột (áp lên toàn mảng),
/// sửa nguồn (S, kết thúc bằng ARRAYCLOSE), RESET, hoặc thoát (X/Enter).
/// </summary>
public sealed class ArrayEditCommand : CadCommandBase
{
    public override string Name => "ARRAYEDIT";

    /// <summary>Trạng thái hỏi tiếp của phiên sửa mảng chữ nhật.</summary>
    private RectPhase _phase = RectPhase.Option;

    /// <summary>Mảng chữ nhật đang sửa.</summary>
    private CadArray? _target;

    /// <summary>
    /// Refuses to start while the document already has an array edit open, so only one edit session
    /// exists per document at a time.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        if (ctx.Document.ArrayEditActive)
        {
            ctx.Msg("ARRAYEDIT: already editing an array.");
            return;
        }

        // Nếu chọn sẵn đúng một đối tượng, vào phiên luôn (bỏ qua bước click chọn).
        var preselected = GetPreselectedArrayTarget(ctx.Document);
        // A preselection skips the click step. Any entity enters the edit, but only a CadArray
        // gets the rows/columns prompt. Any other entity leaves the command with _target null.
        if (preselected != null)
        {
            EnterArrayEdit(ctx, preselected);
            if (preselected is CadArray arr)
            {
                // Mảng chữ nhật: mở phiên sửa hàng/cột cho toàn mảng.
                BeginRectSession(arr);
            }
            return;
        }

        Prompt = "Chọn đối tượng array (MVP: bất kỳ entity):";
        ctx.Msg("ARRAYEDIT — phiên sửa mảng: chọn một bản sao của mảng để bắt đầu.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Once a rectangular session is open, clicks are ignored and only typed options drive it.
        if (_target != null)
            return CommandResult.Continue;

        var target = TryPickArrayTarget(point, ctx, out _);
        if (target == null)
            return CommandResult.Continue;

        // EnterArrayEdit sets ArrayEditActive and opens an undo session before the type check. A
        // non-array pick therefore still marks the document as editing and returns Completed.
        var entered = EnterArrayEdit(ctx, target);

        // Mảng chữ nhật → sửa hàng/cột toàn mảng.
        if (target is CadArray arr)
        {
            // Returns Continue rather than the Completed from EnterArrayEdit, so the command stays
            // active to read R/C/S/X.
            BeginRectSession(arr);
            return CommandResult.Continue;
        }

        return entered;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text before a rectangular session has started is ignored. The user must pick first.
        if (_target == null)
            return CommandResult.Continue;

        return HandleRectOption(ctx, text.Trim());
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter inside a session is handled as an empty option, which means X (finish).
        if (_target != null)
            return HandleRectOption(ctx, ""); // Enter — xong sửa mảng
        if (ctx.Document.ArrayEditActive)
            return CommandResult.Completed; // Enter when already in edit — no-op
        ctx.Msg("ARRAYEDIT: chọn đối tượng array hoặc entity (MVP).");
        return CommandResult.Cancelled;
    }

    // -------------------------------------------------------------------------
    // Mảng chữ nhật — sửa số hàng/cột, áp lên toàn mảng.
    // -------------------------------------------------------------------------

    /// <summary>Các trạng thái hỏi tiếp của phiên sửa mảng chữ nhật.</summary>
    private enum RectPhase { Option, RowsCount, ColsCount }

    /// <summary>
    /// Every session entry goes through here, so the phase is reset to Option on each start.
    /// </summary>
    private void BeginRectSession(CadArray arr)
    {
        _target = arr;
        PromptRectOption(arr);
    }

    private void PromptRectOption(CadArray arr)
    {
        // Every return to this prompt resets the phase. Callers rely on this after a rows or
        // columns change and after an empty reply.
        _phase = RectPhase.Option;
        Prompt = $"Sửa mảng liên kết ({arr.Rows}×{arr.Cols}) " +
                 $"[S=sửa nguồn/R=số hàng/C=số cột/RESET=khôi phục/X=thoát] <X>:";
    }

    /// <summary>
    /// Mở "phiên sửa nguồn" (source-edit session) cho mảng chữ nhật (xem
    /// <see cref="ProjectDocument.MoPhienSuaNguonMang"/>). Kết thúc bằng ARRAYCLOSE.
    /// </summary>
    private CommandResult MoSuaNguon(CommandContext ctx, CadArray arr)
    {
        if (arr.SourceEntities.Count == 0)
        {
            ctx.Msg("ARRAYEDIT: mảng này không có nét nguồn nào để sửa.");
            PromptRectOption(arr);
            return CommandResult.Continue;
        }

        // Reads the undo session id opened by EnterArrayEdit. When none is open, this falls back
        // to the default value.
        var u = ctx.Undo.SanPhien.GetValueOrDefault();
        ctx.Document.MoPhienSuaNguonMang(arr, u, ctx.Camera.Target, ctx.Camera.Scale);
        ctx.Msg($"ARRAYEDIT: đang sửa NGUỒN của mảng ({arr.SourceEntities.Count} nét). " +
                "Sửa bằng các lệnh thường, rồi ARRAYCLOSE để lưu hoặc bỏ qua.");
        ctx.Redraw();
        // Releases the active command so ordinary commands can edit the source. The session ends
        // later with ARRAYCLOSE, not FinishRectSession.
        ctx.Commands?.ReleaseActive();
        return CommandResult.Completed;
    }

    /// <summary>Xử lý phản hồi hỏi tiếp của ARRAYEDIT khi mảng đang chọn là <see cref="CadArray"/>.</summary>
    private CommandResult HandleRectOption(CommandContext ctx, string input)
    {
        var arr = _target!;
        switch (_phase)
        {
            case RectPhase.Option:
                // An empty reply is the default <X> shown in the prompt.
                if (input.Length == 0 || IsOpt(input, "X", "EXIT"))
                    return FinishRectSession(ctx);
                if (IsOpt(input, "S", "SOURCE"))
                    return MoSuaNguon(ctx, arr);
                if (IsOpt(input, "R", "ROWS"))
                {
                    _phase = RectPhase.RowsCount;
                    Prompt = $"Số hàng <{arr.Rows}>:";
                    return CommandResult.Continue;
                }
                if (IsOpt(input, "C", "COLUMNS"))
                {
                    _phase = RectPhase.ColsCount;
                    Prompt = $"Số cột <{arr.Cols}>:";
                    return CommandResult.Continue;
                }
                if (IsOpt(input, "RESET"))
                {
                    ctx.Msg("ARRAYEDIT: RESET — ZalleTia chưa hỗ trợ xoá/ghi đè item riêng lẻ nên chưa có gì để khôi phục.");
                    PromptRectOption(arr);
                    return CommandResult.Continue;
                }
                ctx.Msg("ARRAYEDIT: gõ R (số hàng), C (số cột), RESET, hoặc X (thoát).");
                return CommandResult.Continue;
            case RectPhase.RowsCount:
                // An empty reply keeps the current value and goes back to the option prompt
                // without recording undo.
                if (input.Length == 0) { PromptRectOption(arr); return CommandResult.Continue; }
                // Values below 1 are rejected and the phase stays the same, so the user is asked
                // again.
                if (!int.TryParse(input, out var rows) || rows < 1 || (long)rows * arr.Cols > ArrayCommand.MaxArrayCount)
                {
                    ctx.Msg($"ARRAYEDIT: số hàng phải là số nguyên ≥ 1, hàng × cột tối đa {ArrayCommand.MaxArrayCount}.");
                    return CommandResult.Continue;
                }
                // The change runs inside ApplyRectChange so one undo step covers it.
                ApplyRectChange(ctx, arr, () => arr.Rows = rows);
                PromptRectOption(arr);
                return CommandResult.Continue;
            case RectPhase.ColsCount:
                if (input.Length == 0) { PromptRectOption(arr); return CommandResult.Continue; }
                if (!int.TryParse(input, out var cols) || cols < 1 || (long)arr.Rows * cols > ArrayCommand.MaxArrayCount)
                {
                    ctx.Msg($"ARRAYEDIT: số cột phải là số nguyên ≥ 1, hàng × cột tối đa {ArrayCommand.MaxArrayCount}.");
                    return CommandResult.Continue;
                }
                ApplyRectChange(ctx, arr, () => arr.Cols = cols);
                PromptRectOption(arr);
                return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Chụp before/after quanh một thay đổi hàng/cột rồi ghi undo.
    /// </summary>
    private static void ApplyRectChange(CommandContext ctx, CadArray arr, Action mutate)
    {
        // The order clone, mutate, clone is required. Cloning after the mutation would make before
        // equal after, and undo would do nothing.
        var before = arr.CloneEntity();
        mutate();
        var after = arr.CloneEntity();
        ctx.PushGeometryUndo(arr, before, after, "ARRAYEDIT");
        ctx.Msg($"ARRAYEDIT: {arr.Rows}×{arr.Cols}.");
        ctx.Redraw();
    }

    /// <summary>Kết thúc phiên sửa mảng chữ nhật (X hoặc Enter phản hồi cuối).</summary>
    private CommandResult FinishRectSession(CommandContext ctx)
    {
        // Closes the undo session opened in EnterArrayEdit before the flags are cleared.
        ArrayCloseCommand.DongPhienHoanTac(ctx, false);
        ctx.Document.ArrayEditActive = false;
        ctx.Document.ArrayEditTargetId = null;
        _target = null;
        ctx.Msg("ARRAYEDIT: đã xong.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static bool IsOpt(string input, params string[] words)
        => words.Any(w => input.Equals(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>True khi đối tượng là mảng <see cref="CadArray"/>.</summary>
    public static bool IsArrayEditTarget(Entity target) => target is CadArray;

    /// <summary>
    /// Preference order: a single selected array, then the first block reference, then the first
    /// selected entity. Returns null when nothing is selected or a session is already active.
    /// </summary>
    public static Entity? GetPreselectedArrayTarget(ProjectDocument doc)
    {
        if (doc.ArrayEditActive)
            return null;

        var selected = doc.SelectedEntities().ToList();
        if (selected.Count == 0)
            return null;

        var arrays = selected.Where(IsArrayEditTarget).ToList();
        if (arrays.Count == 1)
            return arrays[0];

        var blocks = selected.OfType<CadBlockReference>().ToList();
        if (blocks.Count == 1)
            return blocks[0];
        // With several block references selected, the first is taken, just as when there is one.
        if (blocks.Count > 1)
            return blocks[0];

        return selected[0];
    }

    public static Entity? TryPickArrayTarget(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        if (ctx.Document.ArrayEditActive)
        {
            rejected = true;
            ctx.Msg("ARRAYEDIT: already editing an array.");
            return null;
        }

        // The pick tolerance is 8 times the camera scale. For example, at scale 0.5 it is 4
        // drawing units.
        var aperture = ctx.Camera.Scale * 8;
        var target = SelectionService.PickEntity(ctx.Document, point, aperture, ctx.Settings);
        if (target == null)
            return null;

        return target;
    }

    public static string DescribeArrayTarget(Entity target)
        => target is CadBlockReference br
            ? (string.IsNullOrEmpty(br.BlockName) ? "(block)" : br.BlockName)
            : target.GetType().Name;

    /// <summary>
    /// Shared entry point for a session. It records the target id, sets the active flag, and opens
    /// an undo session. FinishRectSession undoes all three.
    /// </summary>
    public static CommandResult EnterArrayEdit(CommandContext ctx, Entity target)
    {
        if (ctx.Document.ArrayEditActive)
        {
            ctx.Msg("ARRAYEDIT: already editing an array.");
            return CommandResult.Cancelled;
        }

        ctx.Document.ArrayEditTargetId = target.Id;
        ctx.Document.ArrayEditActive = true;
        ctx.Undo.BatDauPhien();
        ctx.Msg(FormatEnterMessage(target));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static string FormatEnterMessage(Entity target)
        => $"ARRAYEDIT: editing {DescribeArrayTarget(target)}";
}
