using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RESUME — tiếp tục chạy phần còn lại của script bị cắt ngang.
/// </summary>
public sealed class ResumeCommand : CadCommandBase
{
    public override string Name => "RESUME";

    public override void Start(CommandContext ctx)
    {
        ApplyRemaining(ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx) => ApplyRemaining(ctx);

    public override CommandResult OnText(string text, CommandContext ctx) => ApplyRemaining(ctx);

    /// <summary>Replay phần còn lại của script đã lưu.</summary>
    public static CommandResult ApplyRemaining(CommandContext ctx)
    {
        var state = Resolve(ctx);
        if (state == null || !state.CanResume)
        {
            ctx.Msg("RESUME: không có script để tiếp tục");
            return CommandResult.Completed;
        }

        if (ctx.Commands == null)
        {
            ctx.Msg("RESUME: không có command engine (App chưa wire Commands).");
            return CommandResult.Completed;
        }

        var lines = state.RemainingLines;
        ctx.Msg($"RESUME: tiếp tục{(string.IsNullOrWhiteSpace(state.Path) ? "" : $" '{state.Path}'")} — {lines.Count} dòng.");
        // The saved state is cleared before replay, so if the script stops again a new state can
        // be stored without mixing with the old one.
        Clear(ctx);

        var engine = ctx.Commands;
        ScriptRunner.Run(engine, ctx, lines, true, state.Path);
        // If the replay leaves a command still waiting for input, RESUME stays active so later
        // input reaches that command.
        if (engine.Active == null)
            return CommandResult.Completed;

        return CommandResult.Continue;
    }

    /// <summary>Lấy phần còn lại đã lưu (ưu tiên command engine, sau đó document).</summary>
    public static ScriptResumeState? Resolve(CommandContext ctx)
    {
        // The engine's state wins when it can resume; the document's state is used only as the
        // next choice.
        var engine = ctx.Commands?.ScriptResume;
        if (engine != null && engine.CanResume)
            return engine;

        var document = ctx.Document.ScriptResume;
        if (document != null && document.CanResume)
            return document;

        // When neither can resume, a non-resumable state may still be returned, and ApplyRemaining
        // treats it as nothing to resume.
        return engine ?? document;
    }

    /// <summary>Lưu phần còn lại của script bị cắt (gọi từ <see cref="ScriptRunner"/>).</summary>
    public static void Store(CommandContext ctx, string? path, IReadOnlyList<string> remainingLines)
    {
        var state = new ScriptResumeState
        {
            Path = string.IsNullOrWhiteSpace(path) ? null : path,
            RemainingLines = remainingLines.Count == 0
                ? Array.Empty<string>()
                : remainingLines.ToList()
        };

        // State is written to both places so Resolve finds it whether or not a command engine is
        // present.
        if (ctx.Commands != null)
            ctx.Commands.ScriptResume = state;
        ctx.Document.ScriptResume = state;
    }

    /// <summary>Xoá phần còn lại đã lưu (script đọc hết hoặc RESUME xong).</summary>
    public static void Clear(CommandContext ctx)
    {
        if (ctx.Commands != null)
            ctx.Commands.ScriptResume = null;
        ctx.Document.ScriptResume = null;
    }
}
