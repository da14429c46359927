/*
 * Feeds script lines to a CommandEngine one at a time as if they were typed, all inside one undo
 * group so that a single undo reverts the whole run. Blank lines are skipped, and the Enter and
 * Escape tokens become key presses. When the engine is idle, a line starts a new command;
 * otherwise the line goes to the active command as input. The first line the engine refuses ends
 * the run with a message and a result that records where it stopped.
 */
using GalbeLix.Core.Commands;

namespace GalbeLix.Core.Assist;

/// <summary>Chạy một script qua CommandEngine trong một nhóm hoàn tác; dừng ở dòng đầu tiên không chạy được.</summary>
public static class AssistRunner
{
    public static AssistRunResult Run(CommandEngine engine, CommandContext ctx, CommandScript script) =>
        Run(engine, ctx, script.Lines);

    public static AssistRunResult Run(CommandEngine engine, CommandContext ctx, IReadOnlyList<string> lines)
    {
        engine.HuyLenhDangDo(ctx);
        ctx.Undo.BeginGroup();
        try
        {
            return RunLines(engine, ctx, lines);
        }
        finally
        {
            // The group is closed in finally so it still ends when a line throws, which keeps
            // BeginGroup and EndGroup paired.
            ctx.Undo.EndGroup("Trợ lý");
        }
    }

    private static AssistRunResult RunLines(CommandEngine engine, CommandContext ctx, IReadOnlyList<string> lines)
    {
        int processed = 0;
        int errors = 0;
        foreach (string raw in lines)
        {
            string line = (raw ?? "").Trim();
            if (line.Length == 0) continue;
            processed++;

            if (string.Equals(line, CommandScript.EnterToken, StringComparison.OrdinalIgnoreCase))
            {
                engine.SubmitEnter(ctx);
                continue;
            }
            if (string.Equals(line, CommandScript.EscapeToken, StringComparison.OrdinalIgnoreCase))
            {
                engine.Cancel(ctx);
                continue;
            }

            if (engine.IsIdle)
            {
                engine.ReleaseActive();
                if (engine.TryStart(line, ctx)) continue;
                errors++;
                ctx.Msg($"Trợ lý: dừng ở dòng {processed} — không chạy được \"{line}\". Ctrl+Z để hoàn tác.");
                return new AssistRunResult
                {
                    LinesProcessed = processed,
                    Errors = errors,
                    Stopped = true,
                    StoppedAt = line,
                    LeftCommandOpen = engine.Active != null,
                };
            }

            string commandName = engine.Active?.Name ?? "lệnh";
            if (!engine.SubmitText(line, ctx))
            {
                errors++;
                ctx.Msg($"Trợ lý: dừng ở dòng {processed} — {commandName} không nhận \"{line}\". Ctrl+Z để hoàn tác.");
                return new AssistRunResult
                {
                    LinesProcessed = processed,
                    Errors = errors,
                    Stopped = true,
                    StoppedAt = line,
                    LeftCommandOpen = engine.Active != null,
                };
            }
        }

        // Ending with a command still open is not counted as an error. It is only reported so that
        // the user can finish or cancel it.
        if (engine.Active != null)
            ctx.Msg("Trợ lý: lệnh " + engine.Active.Name + " còn đang mở — bấm tiếp trên bản vẽ hoặc Esc để huỷ.");

        return new AssistRunResult
        {
            LinesProcessed = processed,
            Errors = errors,
            Stopped = false,
            LeftCommandOpen = engine.Active != null,
        };
    }
}
