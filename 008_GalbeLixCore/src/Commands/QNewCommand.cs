using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

// ─────────────────────────────────────────────────────────────
//  QNEW — bản vẽ mới nhanh (Prompt #1: YES/NO/CANCEL)
// ─────────────────────────────────────────────────────────────

/// <summary>
/// <c>QNEW</c> — tạo bản vẽ mới giống <see cref="NewCommand"/>, kèm prompt lưu nếu dirty.
/// Nếu document sạch: tạo ngay (chỉ log, không Start prompt).
/// Nếu dirty: hiện <c>Prompt = "QNEW: lưu thay đổi? [Y/N/C]:"</c> →
/// YES → lưu tại chỗ + tạo bản vẽ mới; NO → bỏ qua, tạo ngay;
/// CANCEL → huỷ, giữ bản vẽ hiện tại.
/// </summary>
public sealed class QNewCommand : CadCommandBase
{
    /// <summary>True khi đang chờ người dùng chọn Y/N/C sau dirty prompt.</summary>
    private bool _awaitingSavePrompt;

    /// <inheritdoc />
    public override string Name => "QNEW";


    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        ctx.Msg("QNEW");
        // Reset first so a reused command instance never starts out waiting on a prompt left over
        // from an earlier run.
        _awaitingSavePrompt = false;
        Prompt = "";

        // The dirty check only runs when MoBanVeMoi is null; when it is set, the new drawing is
        // created without asking to save.
        if (ctx.MoBanVeMoi == null)
        {
            // A null IsDocumentDirty callback counts as clean, so the drawing is replaced without
            // a prompt.
            if (ctx.IsDocumentDirty?.Invoke() == true)
            {
                _awaitingSavePrompt = true;
                Prompt = "QNEW: lưu thay đổi? [Y/N/C]:";
                ctx.Msg("QNEW: document có thay đổi chưa lưu — Y=lưu, N=không lưu, C=hủy.");
                return;
            }
        }

        ApplyQuickNew(ctx);
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Input that arrives when no prompt is pending just ends the command; nothing is parsed.
        if (!_awaitingSavePrompt)
            return CommandResult.Completed;

        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return ContinueSavePrompt(ctx);

        // Matching is done on the upper-cased text, so "y", "Có" and "cancel" are all accepted;
        // note "C" means cancel here, not "có".
        switch (input.ToUpperInvariant())
        {
            case "YES" or "CÓ" or "CO" or "Y":
                return HandleYes(ctx);

            case "NO" or "KHÔNG" or "KHONG" or "N":
                return HandleNo(ctx);

            case "HỦY" or "HUY" or "CANCEL" or "C":
                return HandleCancel(ctx);

            default:
                // Unrecognised answers never cancel; the prompt is shown again until the user
                // gives Y, N or C.
                return ContinueSavePrompt(ctx);
        }
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Empty ENTER while awaiting → re-prompt (don't cancel).
        if (_awaitingSavePrompt)
            return ContinueSavePrompt(ctx);
        return CommandResult.Completed;
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        // Clear the prompt state before the base cancel so a later Start begins from a clean
        // state.
        _awaitingSavePrompt = false;
        Prompt = "";
        base.OnCancel(ctx);
    }

    // ── Shared apply (QNEW + QQNEW) ────────────────────────────

    /// <summary>Tạo project mới và reset presentation state — áp cho QNEW/QQNEW.</summary>
    public static void ApplyQuickNew(CommandContext ctx, Func<ProjectDocument>? factory = null)
        => NewCommand.ApplyNew(ctx, factory, "QNEW: bản vẽ mới");

    // ── Prompt actions ─────────────────────────────────────────

    /// <summary>Lưu in-place rồi tạo bản vẽ mới; ở lại QNEW nếu không lưu được.</summary>
    private CommandResult HandleYes(CommandContext ctx)
    {
        // Saving must succeed before the drawing is replaced; every failure branch below returns
        // Continue so the unsaved work stays open.
        var save = QsaveCommand.TrySaveInPlace(ctx, out var detail);
        switch (save)
        {
            case InPlaceSaveResult.Saved:
                ctx.Msg($"QNEW: đã lưu {detail}");
                break;
            case InPlaceSaveResult.NoPath:
                // With no file path the user stays in the prompt and can still answer N or C
                // instead of losing work.
                ctx.Msg("QNEW: chưa có file — dùng SAVEAS để lưu lần đầu, hoặc N để bỏ qua / C để hủy.");
                return CommandResult.Continue;
            case InPlaceSaveResult.NoSaver:
                ctx.Msg("QNEW: không có project saver (App chưa wire).");
                return CommandResult.Continue;
            case InPlaceSaveResult.Error:
                ctx.Msg($"QNEW: lỗi lưu — {detail}");
                return CommandResult.Continue;
        }

        // Only reached on Saved: clear the prompt state, then create the new drawing.
        _awaitingSavePrompt = false;
        Prompt = "";
        ApplyQuickNew(ctx);
        return CommandResult.Completed;
    }

    private CommandResult HandleNo(CommandContext ctx)
    {
        // N discards unsaved changes and creates the new drawing with no save attempt.
        _awaitingSavePrompt = false;
        Prompt = "";
        ApplyQuickNew(ctx);
        return CommandResult.Completed;
    }

    private CommandResult HandleCancel(CommandContext ctx)
    {
        // Cancel keeps the current drawing untouched and reports Cancelled rather than Completed.
        _awaitingSavePrompt = false;
        Prompt = "";
        ctx.Msg("QNEW: đã hủy.");
        return CommandResult.Cancelled;
    }

    private CommandResult ContinueSavePrompt(CommandContext ctx)
    {
        // Re-arms the same prompt text used by Start, so an empty or unknown answer looks
        // identical to the first ask.
        Prompt = "QNEW: lưu thay đổi? [Y/N/C]:";
        ctx.Msg("QNEW: nhập Y (lưu), N (không lưu), hoặc C (hủy).");
        return CommandResult.Continue;
    }
}
