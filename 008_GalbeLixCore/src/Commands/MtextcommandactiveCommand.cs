using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// v3.49 — Trạng thái cho biết có đang soạn chữ MTEXT tại chỗ hay không.
/// Đây là biến chỉ đọc: 1 khi đang gõ chữ MTEXT tại chỗ, 0 khi không.
/// Giá trị tính TỰ ĐỘNG: khi ô văn bản MTEXT tại chỗ đang mở
/// (ctx.Commands.Active là IInPlaceTextEdit) là 1, ngược lại 0.
/// </summary>
public sealed class MtextcommandactiveCommand : CadCommandBase
{
    public override string Name => "MTEXTCOMMANDACTIVE";

    /// <summary>1 khi ô soạn chữ MTEXT tại chỗ đang mở (Active là IInPlaceTextEdit), 0 khi không.</summary>
    public static int Current(CommandContext ctx)
        => ctx.Commands?.Active is IInPlaceTextEdit ? 1 : 0;

    /// <summary>
    /// The prompt shows the state computed at the moment the command starts, not a stored setting.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        Prompt = $"MTEXTCOMMANDACTIVE (chỉ đọc, 0-1) <{Current(ctx)}>:";
        ctx.Msg(FormatStatus(ctx));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // Any non-empty input is refused, yet the command still completes through Finish instead
        // of staying open.
        ctx.Msg("MTEXTCOMMANDACTIVE: biến chỉ đọc — giá trị tính từ ô soạn chữ tại chỗ, không đặt được.");
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTCOMMANDACTIVE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        ctx.Msg(FormatStatus(ctx));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // LastRun is the only setting written. Unlike the other commands, there is no Redraw here.
        ctx.Settings.MtextcommandactiveLastRun = true;
        ctx.Msg(FormatRecorded(ctx));
        return CommandResult.Completed;
    }

    public static string FormatStatus(CommandContext ctx)
    {
        // Current returns 0 when ctx.Commands is null, so the status never throws for a missing
        // command stack.
        var active = Current(ctx);
        return $"MTEXTCOMMANDACTIVE hiện tại: count={active}, " +
               $"lastRun={(ctx.Settings.MtextcommandactiveLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(CommandContext ctx)
    {
        var active = Current(ctx);
        return $"MTEXTCOMMANDACTIVE: đã đọc trạng thái soạn chữ tại chỗ (count={active}) — " +
               $"biến chỉ đọc, không đụng OPTIONS / không đụng STATUSBAR / không đụng RIBBONSTATE / không đụng CLISTATE";
    }
}
