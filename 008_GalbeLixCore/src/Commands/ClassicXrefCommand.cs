namespace GalbeLix.Core.Commands;

/// <summary>
/// Dialog liên-hệ-ngoài <b>classic MVP</b> (<c>CLASSICXREF</c>) — quản lý
/// xref trong bản vẽ — <c>L</c> liệt kê (tên/đường dẫn/trạng thái),
/// <c>R</c> nạp lại, <c>U</c> gỡ nạp, <c>D</c> tháo.
/// <para>
/// Trong khi lệnh active, cờ <c>ClassicXrefDialog</c> bật. Khi một bước
/// <c>L</c>/<c>R</c>/<c>U</c>/<c>D</c> (hoặc gọi tắt có tên) hoàn tất, hoặc khi hủy lệnh,
/// lệnh kết thúc và đóng dialog.
/// Gọi tắt: <c>R &lt;tên&gt;</c>, <c>U &lt;tên&gt;</c>, <c>D &lt;tên&gt;</c>.
/// </para>
/// </summary>
public sealed class ClassicXrefCommand : CadCommandBase
{
    /// <summary>
    /// Holds whether the next non-empty text is an option (L/R/U/D) or the xref name for a chosen
    /// action.
    /// </summary>
    private Step _step;
    /// <summary>
    /// Action chosen with R/U/D but still waiting for a name; None until then.
    /// </summary>
    private PendingAction _pending;

    public override string Name => "CLASSICXREF";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Option;
        _pending = PendingAction.None;
        // The dialog flag stays on until a step returns Completed or the command is cancelled; an
        // input that returns Continue leaves it open.
        ctx.Settings.ClassicXrefDialog = true;
        // Counted only for the opening message; the list is enumerated again when L runs.
        int n = ExternalReferencesCommand.EnumerateXrefs(ctx).Count;
        // Option-first: KHÔNG hỏi tên ngay lúc Start — Enter liệt kê xref (L);
        // chọn R/U/D rồi mới hỏi tên.
        Prompt = "CLASSICXREF [L]ist / [R]eload / [U]nload / [D]etach:";
        ctx.Msg("CLASSICXREF: mở trình quản lý xref (classic MVP)");
        ctx.Msg($"CLASSICXREF: {n} xref (Enter = liệt kê).");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // While a name is pending, Enter does not list; it repeats the request for a name and
        // stays in the command.
        if (_step == Step.Name)
        {
            ctx.Msg(NeedNameMessage(_pending));
            return CommandResult.Continue;
        }
        // In the option step, a bare Enter acts like L, which lists and completes.
        return List(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Null or blank text is treated exactly like Enter, so it never reaches option parsing.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        // Both paths go through FinishAction so the dialog closes only when the action reports
        // Completed.
        return _step == Step.Name
            ? FinishAction(ApplyPending(ctx, trimmed), ctx)
            : FinishAction(HandleOption(trimmed, ctx), ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        base.OnCancel(ctx);
        CloseDialog(ctx);
    }

    // ------------------------------------------------------------------ option

    private CommandResult HandleOption(string input, CommandContext ctx)
    {
        // Only the first space splits the option from the name, so "R my ref" gives option "R" and
        // name "my ref".
        int space = input.IndexOf(' ');
        string opt;
        string? rest = null;
        // A leading space never happens here because the input was trimmed, so space > 0 means
        // there is an option word.
        if (space > 0)
        {
            opt = input[..space].Trim();
            string tail = input[(space + 1)..].Trim();
            // "R " with nothing after it gives a null name, so the command asks for the name
            // instead of running.
            rest = tail.Length == 0 ? null : tail;
        }
        else opt = input;

        // Option words are matched case-insensitively; "reload", "R" and "r" all select Reload.
        switch (opt.ToUpperInvariant())
        {
            case "LIST" or "?" or "L":
                return List(ctx);
            case "RELOAD" or "R":
                return BeginOrRun(PendingAction.Reload, rest, ctx);
            case "UNLOAD" or "U":
                return BeginOrRun(PendingAction.Unload, rest, ctx);
            case "DETACH" or "D":
                return BeginOrRun(PendingAction.Detach, rest, ctx);
            default:
                ctx.Msg("CLASSICXREF: dùng L (liệt kê), R (nạp lại), U (gỡ nạp), D (tháo).");
                return CommandResult.Continue;
        }
    }

    private CommandResult BeginOrRun(PendingAction action, string? rest, CommandContext ctx)
    {
        // A name given inline runs the action at once without entering the name step.
        if (rest != null) return RunAction(action, rest, ctx);
        _pending = action;
        _step = Step.Name;
        Prompt = action switch
        {
            PendingAction.Reload => "CLASSICXREF R — tên xref cần nạp lại:",
            PendingAction.Unload => "CLASSICXREF U — tên xref cần gỡ nạp:",
            PendingAction.Detach => "CLASSICXREF D — tên xref cần tháo:",
            _ => Prompt
        };
        ctx.Msg(NeedNameMessage(action));
        return CommandResult.Continue;
    }

    private CommandResult ApplyPending(CommandContext ctx, string name) =>
        RunAction(_pending, name, ctx);

    private static string NeedNameMessage(PendingAction action) => action switch
    {
        PendingAction.Reload => "CLASSICXREF R: cần tên xref để nạp lại.",
        PendingAction.Unload => "CLASSICXREF U: cần tên xref để gỡ nạp.",
        PendingAction.Detach => "CLASSICXREF D: cần tên xref để tháo.",
        _ => "CLASSICXREF: cần tên xref."
    };

    // ------------------------------------------------------------------ actions

    /// <summary>Liệt kê xref trong bản vẽ rồi kết thúc (L).</summary>
    public static CommandResult List(CommandContext ctx)
    {
        // The list is rebuilt on each call; L always completes and closes the dialog, even when
        // there are no xrefs.
        var xrefs = ExternalReferencesCommand.EnumerateXrefs(ctx);
        if (xrefs.Count == 0)
        {
            ctx.Msg("CLASSICXREF L: chưa gắn xref nào (dùng XREF / XATTACH để gắn).");
            CloseDialog(ctx);
            return CommandResult.Completed;
        }
        ctx.Msg($"CLASSICXREF L — {xrefs.Count} xref:");
        foreach (Entities.CadXref xref in xrefs)
        {
            string name = ExternalReferencesCommand.DeriveName(xref);
            string status = ExternalReferencesCommand.FormatStatus(xref, ctx.Document.GocGiaiThamChieu);
            ctx.Msg($"  {name} | {xref.Path} | {status}");
        }
        CloseDialog(ctx);
        return CommandResult.Completed;
    }

    /// <summary>
    /// None maps to Continue, so a name entered without a pending action leaves the command open.
    /// </summary>
    private static CommandResult RunAction(PendingAction action, string name, CommandContext ctx) =>
        action switch
        {
            PendingAction.Reload => ExternalReferencesCommand.Reload(ctx, name),
            PendingAction.Unload => ExternalReferencesCommand.Unload(ctx, name),
            PendingAction.Detach => ExternalReferencesCommand.Detach(ctx, name),
            _ => CommandResult.Continue
        };

    // ------------------------------------------------------------------ dialog

    private static CommandResult FinishAction(CommandResult result, CommandContext ctx)
    {
        // Continue and other results keep the dialog flag on so the user can try again.
        if (result == CommandResult.Completed) CloseDialog(ctx);
        return result;
    }

    /// <summary>Đóng dialog CLASSICXREF (sau khi kết thúc).</summary>
    public static void CloseDialog(CommandContext ctx)
    {
        ctx.Settings.ClassicXrefDialog = false;
    }

    /// <summary>True khi dialog CLASSICXREF đang mở.</summary>
    public static bool IsDialogOpen(Drafting.DraftingSettings settings) =>
        settings.ClassicXrefDialog;

    private enum PendingAction
    {
        None,
        Reload,
        Unload,
        Detach
    }

    private enum Step
    {
        Option,
        Name
    }
}
